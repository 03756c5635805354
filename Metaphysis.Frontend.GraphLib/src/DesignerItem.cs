using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Metaphysis.Frontend.GraphLib
{
    /// <summary>
    /// A node of the graph: its content framed by its Background, BorderBrush and BorderThickness.
    /// </summary>
    public class DesignerItem : ContentControl
    {
        protected override void OnRender(DrawingContext drawingContext)
        {
            Pen border = BorderBrush == null ? null : new Pen(BorderBrush, BorderThickness.Left);
            drawingContext.DrawRectangle(Background, border, new Rect(RenderSize));
        }
    }
}
