using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Metaphysis.Frontend.GraphLib
{
    /// <summary>
    /// A curve from one connector to another that leaves each end in the direction of its
    /// connector's orientation and follows the connectors when they move. A disabled connection
    /// is drawn grey and dashed.
    /// </summary>
    public class Connection : Shape
    {
        /// <summary>
        /// Distance of each Bezier control point from its end point; a connector at (100, 50)
        /// facing Right gives the control point (140, 50).
        /// </summary>
        private const double _bend = 40.0;
        private readonly Connector _source;
        private readonly Connector _sink;

        public Connection(Connector source, Connector sink)
        {
            _source = source;
            _sink = sink;
            Stroke = Brushes.Black;
            StrokeThickness = 1.5;
            // Hit testing is off so a curve never takes clicks meant for the nodes it passes over.
            IsHitTestVisible = false;
            foreach (Connector connector in new[] { source, sink })
            {
                // Position and orientation changes both rebuild the curve, so a connection follows
                // its connectors while they move.
                DependencyPropertyDescriptor.FromProperty(Connector.PositionProperty, typeof(Connector)).AddValueChanged(connector, OnConnectorChanged);
                DependencyPropertyDescriptor.FromProperty(Connector.OrientationProperty, typeof(Connector)).AddValueChanged(connector, OnConnectorChanged);
            }
            IsEnabledChanged += delegate
            {
                Stroke = IsEnabled ? Brushes.Black : Brushes.Gray;
                StrokeDashArray = IsEnabled ? null : new DoubleCollection(new double[] { 4, 2 });
            };
        }

        private void OnConnectorChanged(object sender, System.EventArgs e)
        {
            // Invalidating measure as well as visual makes the shape read DefiningGeometry again
            // with the new end points.
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the control point _bend units out from the connector on its orientation side;
        /// Bottom is handled by the default branch.
        /// </summary>
        private static Point Leave(Connector connector)
        {
            Point p = connector.Position;
            switch (connector.Orientation)
            {
                case ConnectorOrientation.Left: return new Point(p.X - _bend, p.Y);
                case ConnectorOrientation.Top: return new Point(p.X, p.Y - _bend);
                case ConnectorOrientation.Right: return new Point(p.X + _bend, p.Y);
                default: return new Point(p.X, p.Y + _bend);
            }
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    // An open, unfilled figure, so only the stroke is drawn.
                    context.BeginFigure(_source.Position, false, false);
                    context.BezierTo(Leave(_source), Leave(_sink), _sink.Position, true, true);
                }
                geometry.Freeze();
                return geometry;
            }
        }
    }
}
