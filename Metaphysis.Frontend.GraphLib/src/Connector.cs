using System.Windows;
using System.Windows.Controls;

namespace Metaphysis.Frontend.GraphLib
{
    /// <summary>
    /// The side of a connector that its connections leave from.
    /// </summary>
    public enum ConnectorOrientation
    {
        Left,
        Top,
        Right,
        Bottom
    }

    /// <summary>
    /// An end point of connections, at Position in the graph's coordinates.
    /// </summary>
    public class Connector : Control
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Point), typeof(Connector), new FrameworkPropertyMetadata(new Point()));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(ConnectorOrientation), typeof(Connector), new FrameworkPropertyMetadata(ConnectorOrientation.Left));

        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public ConnectorOrientation Orientation
        {
            get { return (ConnectorOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
    }
}
