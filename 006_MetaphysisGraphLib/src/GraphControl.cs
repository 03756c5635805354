using System.Windows;
using System.Windows.Controls;

namespace Metaphysis.Frontend.GraphLib
{
    /// <summary>
    /// Surface of a node graph: items, connectors and connections are placed by their Canvas.Left
    /// and Canvas.Top, and connections draw in the same coordinates.
    /// </summary>
    public class GraphControl : Canvas
    {
        public void Clear()
        {
            Children.Clear();
        }

        public void AddChild(UIElement element)
        {
            Children.Add(element);
        }
    }
}
