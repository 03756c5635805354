using System;
using System.Windows;
using System.Windows.Controls;

namespace Metaphysis.Frontend.GraphLib
{
    /// <summary>
    /// Surface of a node graph: items, connectors and connections are placed by their Canvas.Left
    /// and Canvas.Top, and connections draw in the same coordinates. Its desired size is the
    /// extent of its children, so a container knows how large the graph is.
    /// </summary>
    public class GraphControl : Canvas
    {
        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            Size extent = new Size();
            foreach (UIElement child in InternalChildren)
            {
                double left = GetLeft(child);
                double top = GetTop(child);
                extent.Width = Math.Max(extent.Width, (double.IsNaN(left) ? 0.0 : left) + child.DesiredSize.Width);
                extent.Height = Math.Max(extent.Height, (double.IsNaN(top) ? 0.0 : top) + child.DesiredSize.Height);
            }
            return extent;
        }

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
