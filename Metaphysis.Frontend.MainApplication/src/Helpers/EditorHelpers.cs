using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    public delegate void CoefficientsChangedEventHandler(object sender, CoefficientsChangedEventArgs e);

    /// <summary>
    /// The triangle edge a rotation is picked up at.
    /// </summary>
    public enum RotateEdge
    {
        None,
        EdgeX,
        EdgeY
    }

    /// <summary>
    /// The triangle corner a vertex move works on: the origin O or the X or Y axis end.
    /// </summary>
    public enum Vertex
    {
        None,
        O,
        X,
        Y
    }

    /// <summary>
    /// Short forms for placing and styling the shapes of the triangle editor on its canvas.
    /// </summary>
    public static class FrameworkHelpers
    {
        public static void Move(Line line, double x1, double y1, double x2, double y2)
        {
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;
        }

        public static void Move(FrameworkElement element, double x, double y)
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
        }

        public static void Size(FrameworkElement element, double width, double height)
        {
            element.Width = width;
            element.Height = height;
        }

        public static void Stroke(Shape shape, double thickness, Brush brush)
        {
            shape.StrokeThickness = thickness;
            shape.Stroke = brush;
        }

        public static void Fill(Shape shape, Brush brush)
        {
            shape.Fill = brush;
        }

        public static void Blend(UIElement element, double opacity, bool visible)
        {
            element.Opacity = opacity;
            element.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Dashes and gaps of the given length, in multiples of the stroke thickness.
        /// </summary>
        public static void Dash(Shape shape, double length)
        {
            shape.StrokeDashArray = new DoubleCollection(new double[] { length, length });
        }

        public static void Char(Label label, char character, double x, double y, Brush brush)
        {
            label.Content = character.ToString();
            label.Foreground = brush;
            Move(label, x, y);
        }
    }
}
