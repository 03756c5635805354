/*
 * Holds the six coefficients of a 2D affine map and draws them as a triangle on a WPF canvas, with
 * optional helper shapes: a circle around O, scale rays, origin axes, vertex dots and "O"/"X"/"Y"
 * labels. O is (C,F), X is (A+C, D+F) and Y is (B+C, E+F), so X and Y are stored relative to O.
 * Grid values become pixels through the camera scale, the camera offset and the canvas centre,
 * with y flipped. Every coefficient, camera or canvas setter calls RecalculateVisuals, which does
 * nothing while AutoUpdate is false. Hit tests work in barycentric coordinates, and the
 * coefficients can be read and written as a six-number text string.
 */
namespace Metaphysis.Frontend.MainApplication.Helpers {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using Metaphysis.Core;
    using Metaphysis.Core.Data;
    using Shapes = System.Windows.Shapes;
    using Controls = System.Windows.Controls;

    /// <summary>
    /// The map sends grid (x,y) to (A·x + B·y + C, D·x + E·y + F). So (0,0) goes to O, (1,0) goes
    /// to X and (0,1) goes to Y, which is what the vertex properties below compute.
    /// </summary>
    public class CoefficientGroup : FrameworkElement {
        #region Fields
        /// <summary>
        /// One grid unit covers this many pixels at camera scale 1. Both coordinate conversions use
        /// it.
        /// </summary>
        private const double _baseScale = 100;
        /// <summary>
        /// Multiplied by a relative tolerance in ToleranceRadius. The hit tests pass 0.01, which
        /// gives 0.025 in barycentric units, not in pixels.
        /// </summary>
        private const double _hitTestTolerance = 2.5;

        /// <summary>
        /// _cX and _cY hold the camera offset and _cA and _cB hold the canvas centre. All four are
        /// added after scaling in StaticGridToUICoordinate.
        /// </summary>
        private double _cX, _cY, _cA, _cB;

        /// <summary>
        /// This multiplies _baseScale. At 2, one grid unit is 200 pixels.
        /// </summary>
        private double _cameraScale = 1;

        /// <summary>
        /// The linear part is A, B, D, E and the translation is C, F. With A=E=1 and the rest 0 the
        /// map is the identity: O=(0,0), X=(1,0), Y=(0,1).
        /// </summary>
        private double _A;
        private double _B;
        private double _C;
        private double _D;
        private double _E;
        private double _F;

        /// <summary>
        /// _fillBrush is a clone of _strokeBrush, so changing its opacity leaves the stroke
        /// unchanged.
        /// </summary>
        private Brush _strokeBrush;
        private Brush _fillBrush;

        /// <summary>
        /// IsMoving stores this flag and also uses it to set the fill opacity and the visibility of
        /// the scale lines.
        /// </summary>
        private bool _isMoving;

        private const double _vertexRadius = 3;


        /// <summary>
        /// Used only when RecalculateVisuals runs. The Opacity setter does not trigger a redraw on
        /// its own.
        /// </summary>
        private double _globalOpacity = 1;

        /// <summary>
        /// Index 0 is O, 1 is X and 2 is Y. The labels array uses the same order.
        /// </summary>
        private Shapes.Ellipse[] _vertexDots = new Shapes.Ellipse[3];

        private Controls.Label[] _vertexLabels = new Controls.Label[3];

        /// <summary>
        /// The path draws one closed figure O→X→Y, built from the two line segments below and
        /// closed back to O.
        /// </summary>
        private Shapes.Path _visual;
        private PathFigure _visualFigure;
        private PathGeometry _geometry;

        /// <summary>
        /// These two segment objects are reused. RecalculateVisuals only moves their end points.
        /// </summary>
        private LineSegment _segmentOtoX;
        private LineSegment _segmentXtoY;

        private Shapes.Line _scaleLineX;
        private Shapes.Line _scaleLineY;
        /// <summary>
        /// Fixed length for rays that should reach past any canvas edge, also used for the origin
        /// axes.
        /// </summary>
        private double ScaleLineTargetLength { get { return 32767; } }
        /// <summary>
        /// Takes the offset from O to a vertex in pixels, flips y, normalizes it and scales it to
        /// 32767. GetScaleLineTargetY negates y again, so together they give the pixel-space
        /// direction at full length. For an offset of (3,4) the result is (19660.2, 26213.6). The
        /// point is measured from (0,0), not from O.
        /// </summary>
        private double GetScaleLineTargetX(double x, double y) { var vector = new Vector(x, -y); vector.Normalize(); vector *= ScaleLineTargetLength; return vector.X; }
        private double GetScaleLineTargetY(double x, double y) { var vector = new Vector(x, -y); vector.Normalize(); vector *= ScaleLineTargetLength; return -vector.Y; }

        private Shapes.Ellipse _circumCircleShape;

        /// <summary>
        /// Moves back by the radius, so a dot of diameter 2·_vertexRadius whose corner is placed
        /// here is centred on the vertex.
        /// </summary>
        private double GetVertexDotX(double x) { return GridToUICoordinateX(x) - _vertexRadius; }
        private double GetVertexDotY(double y) { return GridToUICoordinateY(y) - _vertexRadius; }

        /// <summary>
        /// One horizontal and one vertical line, each through O's pixel position and spanning
        /// ±32767.
        /// </summary>
        private Shapes.Line _originLineX;
        private Shapes.Line _originLineY;

        /// <summary>
        /// RecalculateVisuals writes these from the circumcircle methods each time it runs.
        /// </summary>
        private double _cachedCircumcircleDiameter;
        private Point _cachedCircumcircleCenter = new Point();
        #endregion

        #region Initialization
        public CoefficientGroup() {
            _A = 1;
            _B = 0;
            _C = 0;
            _D = 0;
            _E = 1;
            _F = 0;

            GenerateVisuals();
        }

        /// <summary>
        /// Starts from the identity and then parses the string. On failure parseError is true, and
        /// any columns read before the bad one have already overwritten their coefficients.
        /// </summary>
        public CoefficientGroup(string inputString, out bool parseError) {
            _A = 1;
            _B = 0;
            _C = 0;
            _D = 0;
            _E = 1;
            _F = 0;

            this.SetDataString(inputString, out parseError);
            GenerateVisuals();
        }

        /// <summary>
        /// Copies the six coefficients, so later edits here do not change the source matrix.
        /// </summary>
        public CoefficientGroup(TransformMatrix sourceReactorMatrix) {
            _A = sourceReactorMatrix.A;
            _B = sourceReactorMatrix.B;
            _C = sourceReactorMatrix.C;
            _D = sourceReactorMatrix.D;
            _E = sourceReactorMatrix.E;
            _F = sourceReactorMatrix.F;

            GenerateVisuals();
        }

        public CoefficientGroup(double a, double b, double c, double d, double e, double f) {
            _A = a;
            _B = b;
            _C = c;
            _D = d;
            _E = e;
            _F = f;

            GenerateVisuals();
        }

        private void InitDefaults() {
            this.Brush = Brushes.Black;
        }

        /// <summary>
        /// Creates every shape once. Later updates only move, resize and restyle these instances,
        /// so references handed out through the visual properties stay valid.
        /// </summary>
        private void GenerateVisuals() {
            var listPathSegments = new System.Collections.Generic.List<PathSegment>();
            var listPathFigures = new System.Collections.Generic.List<PathFigure>();
            // The figure, geometry and path are linked through these lists and segment objects.
            // RecalculateVisuals rebuilds the figure's segment list from the same two segments.
            _segmentOtoX = new LineSegment();
            _segmentXtoY = new LineSegment();

            _visualFigure = new PathFigure(
                PointOf(GridToUICoordinateX(Ox), GridToUICoordinateY(Oy)),
                listPathSegments,
                true);

            _geometry = new PathGeometry(listPathFigures);

            _visual = new System.Windows.Shapes.Path();

            listPathSegments.Add(_segmentOtoX);
            listPathSegments.Add(_segmentXtoY);
            _visual.Data = _geometry;

            _circumCircleShape = new Shapes.Ellipse();

            _scaleLineX = new Shapes.Line();
            _scaleLineY = new Shapes.Line();

            _vertexDots[0] = new Shapes.Ellipse();
            _vertexDots[1] = new Shapes.Ellipse();
            _vertexDots[2] = new Shapes.Ellipse();

            _vertexLabels[0] = new Controls.Label();
            _vertexLabels[1] = new Controls.Label();
            _vertexLabels[2] = new Controls.Label();

            // Width is set to the radius here, but RecalculateVisuals resizes each dot to twice
            // the radius through FrameworkHelpers.Size.
            for(int vertexIndex = 0; vertexIndex < 3; vertexIndex++) {
                _vertexDots[vertexIndex].Width = _vertexRadius;
                _vertexDots[vertexIndex].Height = _vertexDots[vertexIndex].Width;
                _vertexDots[vertexIndex].StrokeThickness = 0.5;
            }

            _originLineX = new Shapes.Line();
            _originLineY = new Shapes.Line();

            // AutoUpdate still has its default of false at this point, so this call returns at
            // once. Shapes are first placed by the next camera, canvas, coefficient or
            // ForceRecalculateVisual call.
            this.RecalculateVisuals();
            // From here on, every setter redraws immediately. Set this to false to batch several
            // changes, then call ForceRecalculateVisual.
            AutoUpdate = true;
        }

        /// <summary>
        /// Converts the three vertices to pixels once, then places, sizes, strokes, fills, fades,
        /// dashes and labels every shape from those values.
        /// </summary>
        private void RecalculateVisuals() {
            if(AutoUpdate == false) {
                return;
            }
            var uX = GridToUICoordinateX(Xx);
            var uY = GridToUICoordinateY(Xy);
            var uxX = GridToUICoordinateX(Yx);
            var uxY = GridToUICoordinateY(Yy);
            var uV = GridToUICoordinateX(Ox);
            var uW = GridToUICoordinateY(Oy);
            double vertexDotSize = _vertexRadius * 2;
            // Twice the longer of |OX| and |OY| in pixels. The circle is placed around O below, so
            // its radius is the longer edge from O, and it reaches the farther of X and Y.
            double diameter = 2 * Math.Max(Math.Sqrt((uX - uV) * (uX - uV) + (uY - uW) * (uY - uW)),
                                           Math.Sqrt((uxX - uV) * (uxX - uV) + (uxY - uW) * (uxY - uW)));
            _cachedCircumcircleDiameter = CircumcircleDiameter();
            _cachedCircumcircleCenter = CircumcircleCenter();
            // Only the segment end points and the figure's start point change. The segments are
            // re-added so the figure stays O→X→Y.
            _segmentOtoX.Point = PointOf(uX, uY);
            _segmentXtoY.Point = PointOf(uxX, uxY);

            _visualFigure.Segments.Clear();
            _visualFigure.Segments.Add(_segmentOtoX);
            _visualFigure.Segments.Add(_segmentXtoY);
            _visualFigure.StartPoint = PointOf(uV, uW);

            _geometry.Figures.Clear();
            _geometry.Figures.Add(_visualFigure);
            _visual.Data = _geometry;


            // VECTOR CALCULATIONS BEGIN
            double veclen = 15.0;
            // The offset from O to X in pixels, turned y-up and cut to 15 pixels. Adding it to the
            // X dot, with y subtracted to return to pixel y-down, puts the X label 15 pixels
            // beyond X, away from O.
            Vector vecX = new Vector(uX - uV, -(uY - uW));
            vecX.Normalize();
            vecX *= veclen;

            Vector vecXx = new Vector(uxX - uV, -(uxY - uW));
            vecXx.Normalize();
            vecXx *= veclen;

            // The O label direction uses the absolute grid differences between X and Y, with signs
            // taken from their pixel differences. It is negated to 15 pixels on the other side.
            Vector vecO = new Vector( Math.Abs(Xy - Yy) * Math.Sign(uX - uxX),
                                      Math.Abs(Xx - Yx) * Math.Sign(uY - uxY) );

            vecO.Normalize();
            vecO *= -veclen;

            // MOVE OPERATIONS
            FrameworkHelpers.Move(_scaleLineX, uX, uY, GetScaleLineTargetX(uX - uV, uY - uW), GetScaleLineTargetY(uX - uV, uY - uW));
            FrameworkHelpers.Move(_scaleLineY, uxX, uxY, GetScaleLineTargetX(uxX - uV, uxY - uW), GetScaleLineTargetY(uxX - uV, uxY - uW));
            FrameworkHelpers.Move(_originLineX, -ScaleLineTargetLength, uW, ScaleLineTargetLength, uW);
            FrameworkHelpers.Move(_originLineY, uV, -ScaleLineTargetLength, uV, ScaleLineTargetLength);
            // The top-left corner sits half a diameter from O's pixel position on each axis, so
            // the circle is centred on O.
            FrameworkHelpers.Move(_circumCircleShape, GridToUICoordinateX(_C) - diameter / 2, GridToUICoordinateY(_F) - diameter / 2);
            FrameworkHelpers.Move(_vertexDots[0], GetVertexDotX(Ox), GetVertexDotY(Oy));
            FrameworkHelpers.Move(_vertexDots[1], GetVertexDotX(Xx), GetVertexDotY(Xy));
            FrameworkHelpers.Move(_vertexDots[2], GetVertexDotX(Yx), GetVertexDotY(Yy));


            // SIZE OPERATIONS
            FrameworkHelpers.Size(_circumCircleShape, diameter, diameter);
            // Each dot is 6 pixels across, matching the radius offset used in GetVertexDotX and
            // GetVertexDotY.
            FrameworkHelpers.Size(_vertexDots[0], vertexDotSize, vertexDotSize);
            FrameworkHelpers.Size(_vertexDots[1], vertexDotSize, vertexDotSize);
            FrameworkHelpers.Size(_vertexDots[2], vertexDotSize, vertexDotSize);

            // STROKE OPERATIONS
            FrameworkHelpers.Stroke(_visual, 1, _strokeBrush);
            FrameworkHelpers.Stroke(_scaleLineX, 0.5, _strokeBrush);
            FrameworkHelpers.Stroke(_scaleLineY, 0.5, _strokeBrush);
            FrameworkHelpers.Stroke(_circumCircleShape, 0.5, _strokeBrush);
            FrameworkHelpers.Stroke(_vertexDots[0], 1, _strokeBrush);
            FrameworkHelpers.Stroke(_vertexDots[1], 1, _strokeBrush);
            FrameworkHelpers.Stroke(_vertexDots[2], 1, _strokeBrush);
            FrameworkHelpers.Stroke(_originLineX, 1, _strokeBrush);
            FrameworkHelpers.Stroke(_originLineY, 1, _strokeBrush);

            // FILL OPERATIONS
            FrameworkHelpers.Fill(_visual, _fillBrush);
            FrameworkHelpers.Fill(_vertexDots[0], _fillBrush);
            FrameworkHelpers.Fill(_vertexDots[1], _fillBrush);
            FrameworkHelpers.Fill(_vertexDots[2], _fillBrush);

            // BLEND-IT OPERATIONS
            FrameworkHelpers.Blend(_visual, _globalOpacity, true);
            FrameworkHelpers.Blend(_circumCircleShape, _globalOpacity, IsRotating);
            FrameworkHelpers.Blend(_scaleLineX, _globalOpacity, IsScaling);
            FrameworkHelpers.Blend(_scaleLineY, _globalOpacity, IsScaling);
            FrameworkHelpers.Blend(_vertexDots[0], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_vertexDots[1], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_vertexDots[2], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_vertexLabels[0], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_vertexLabels[1], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_vertexLabels[2], _globalOpacity, IsMovingVertex);
            FrameworkHelpers.Blend(_originLineX, _globalOpacity * 0.25, IsMoving);
            FrameworkHelpers.Blend(_originLineY, _globalOpacity * 0.25, IsMoving);

            // DASH OPERATIONS
            FrameworkHelpers.Dash(_circumCircleShape, 8);
            FrameworkHelpers.Dash(_scaleLineX, 8);
            FrameworkHelpers.Dash(_scaleLineY, 8);

            // Labels are placed from each dot's top-left position plus the 15-pixel offset, with y
            // subtracted because the offset vectors are y-up.
            FrameworkHelpers.Char(_vertexLabels[0], 'O', GetVertexDotX(Ox) + vecO.X, GetVertexDotY(Oy) - vecO.Y, _strokeBrush);
            FrameworkHelpers.Char(_vertexLabels[1], 'X', GetVertexDotX(Xx) + vecX.X, GetVertexDotY(Xy) - vecX.Y, _strokeBrush);
            FrameworkHelpers.Char(_vertexLabels[2], 'Y', GetVertexDotX(Yx) + vecXx.X, GetVertexDotY(Yy) - vecXx.Y, _strokeBrush);
        }
        #endregion

        #region Private methods
        private string GetDataString() {
            return GetDataString(false);
        }

        /// <summary>
        /// Writes the columns in the order A D B E C F, separated by single spaces, with the
        /// locale's decimal separator changed to ".". With apophysis true, D, B and F are negated.
        /// For the identity with D=0.5, the result is "1 0.5 0 1 0 0", or "1 -0.5 0 1 0 0" with the
        /// flag.
        /// </summary>
        private string GetDataString(bool apophysis) {
            double multiplier = apophysis ? -1 : 1;
            return this._A.ToString().Replace(Helpers.DecimalSeparator, ".") + " "
                + (multiplier * this._D).ToString().Replace(Helpers.DecimalSeparator, ".") + " "
                + (multiplier * this._B).ToString().Replace(Helpers.DecimalSeparator, ".") + " "
                + this._E.ToString().Replace(Helpers.DecimalSeparator, ".") + " "
                + this._C.ToString().Replace(Helpers.DecimalSeparator, ".") + " "
                + (multiplier * this._F).ToString().Replace(Helpers.DecimalSeparator, ".");
        }

        private void SetDataString(string data, out bool parseError) {
            this.SetDataString(data, false, out parseError);
        }

        /// <summary>
        /// Reads the same column order that GetDataString writes, so the two round-trip. Null or
        /// empty input fails without changing anything.
        /// </summary>
        private void SetDataString(string data, bool apophysis, out bool parseError) {
            if(string.IsNullOrEmpty(data)) {
                parseError = true;
                return;
            }
            // Splitting on single spaces means a doubled or trailing space adds an empty column.
            // The count then differs from 6, or the empty column fails to parse, and the result is
            // an error.
            string[] dataCols = data.Split(new char[] { ' ' });

            if(dataCols != null) {
                if(dataCols.Length != 6) {
                    parseError = true;
                    return;
                }
                // Coefficients are assigned column by column, so a NaN in, say, column 3 returns
                // an error after A, D and B have already changed.
                for(int dataPos = 0; dataPos < dataCols.Length; dataPos++) {
                    double currentValue = Core.Helpers.LocaleStringToDouble(dataCols[dataPos]);
                    if(double.IsNaN(currentValue) == false) {
                        double multiplier = apophysis ? -1 : 1;
                        switch(dataPos) {
                        case 0: this._A = currentValue; break;
                        case 1: this._D = multiplier * currentValue; break;
                        case 2: this._B = multiplier * currentValue; break;
                        case 3: this._E = currentValue; break;
                        case 4: this._C = currentValue; break;
                        case 5: this._F = multiplier * currentValue; break;
                        default: parseError = true; return;
                        }
                    }
                    else {
                        parseError = true;
                        return;
                    }
                }

                parseError = false;
                return;
            }

            parseError = true;
        }

        /// <summary>
        /// A strict comparison. A value exactly at target ± tolerance does not count as in range.
        /// </summary>
        private bool InRange(double value, double target, double tolerance) { return Math.Abs(value - target) < tolerance; }
        /// <summary>
        /// With the only relative tolerance used, 0.01, this returns 0.025. Because the unit is
        /// barycentric, the hit band widens in pixels as the triangle grows.
        /// </summary>
        private double ToleranceRadius(double relativeTolerance) { return relativeTolerance * _hitTestTolerance; }

        private Point PointOf(double x, double y) { return new Point(x, y); }

        /// <returns>
        /// True when ALL visuals have a visible state.
        /// </returns>
        private bool EvaluateVisualVisibilities(List<Shapes.Shape> visuals) {
            // Starts true and ANDs in each shape, so an empty list reports true.
            bool isVisible = true;
            foreach(var visual in visuals) { isVisible &= visual.Visibility == Visibility.Visible; }
            return isVisible;
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so hidden shapes keep their layout space.
        /// </summary>
        private void UpdateVisualVisibilities(bool visible, List<Shapes.Shape> visuals) {
            foreach(var visual in visuals) { visual.Visibility = visible ? Visibility.Visible : Visibility.Hidden; }
        }

        private void UpdateVisualVisibilities(bool visible, List<Controls.Label> visuals) {
            foreach(var visual in visuals) { visual.Visibility = visible ? Visibility.Visible : Visibility.Hidden; }
        }

        private void UpdateVisualVisibilities(bool visible, params Shapes.Shape[] visuals) {
            List<Shapes.Shape> v = new List<Shapes.Shape>(visuals);
            UpdateVisualVisibilities(visible, v);
        }

        /// <summary>
        /// Converts a pixel delta to a grid delta by dividing by scale·100, with zero offset and
        /// origin because this is a difference, and flips y. At scale 2, a delta of (50,-20)
        /// becomes (0.25, 0.1).
        /// </summary>
        private void TranslateVertex(Vertex vertex, Vector delta) {
            Vector gridDelta = new Vector(
                        StaticUIToGridCoordinate(delta.X, this._cameraScale, 0, 0),
                        -StaticUIToGridCoordinate(delta.Y, this._cameraScale, 0, 0));

            switch(vertex) {
                // Moving O changes only C and F. X and Y are stored relative to O, so the whole
                // triangle moves with it. Moving X or Y goes through their setters, which redraw
                // once per axis.
                case Vertex.O: _C += gridDelta.X; _F += gridDelta.Y; break;
                case Vertex.X: Xx += gridDelta.X; Xy += gridDelta.Y; break;
                case Vertex.Y: Yx += gridDelta.X; Yy += gridDelta.Y; break;
                default: return;
            }
        }
        #endregion

        #region Internal methods
        internal bool AutoUpdate { get; set; }

        internal void ForceRecalculateVisual() { this.RecalculateVisuals(); }

        /// <summary>
        /// Each overload keeps the camera values it is not given.
        /// </summary>
        internal void UpdateCamera(double scaleFactor) { UpdateCamera(_cX, _cY, scaleFactor); }

        internal void UpdateCamera(double offsetX, double offsetY) { UpdateCamera(offsetX, offsetY, _cameraScale); }

        /// <summary>
        /// Stores the new scale and offset and redraws at once, unless AutoUpdate is false.
        /// </summary>
        internal void UpdateCamera(double offsetX, double offsetY, double scaleFactor) {
            this._cameraScale = scaleFactor;
            _cX = offsetX;
            _cY = offsetY;
            this.RecalculateVisuals();
        }

        /// <summary>
        /// The canvas centre is the pixel position of grid (0,0) when the camera offset is zero.
        /// </summary>
        internal void UpdateCanvasMetrics(double centerX, double centerY) {
            _cA = centerX;
            _cB = centerY;
            this.RecalculateVisuals();
        }

        /// <summary>
        /// Solves p = O + u·(Y−O) + v·(X−O) in pixel space with dot products and returns (u, v).
        /// The point is inside the triangle when u ≥ 0, v ≥ 0 and u+v ≤ 1. X itself gives (0,1), Y
        /// gives (1,0) and O gives (0,0).
        /// </summary>
        internal Point BarycentricCoordinates(Point point) {
            Vector v1 = new Vector(GridToUICoordinateX(Ox), GridToUICoordinateY(Oy));
            Vector v2 = new Vector(GridToUICoordinateX(Xx), GridToUICoordinateY(Xy));
            Vector v3 = new Vector(GridToUICoordinateX(Yx), GridToUICoordinateY(Yy));
            Vector p = new Vector(point.X, point.Y);

            // v0 points along O→Y and v1p along O→X, so u weights Y and v weights X.
            Vector v0 = v3 - v1;
            Vector v1p = v2 - v1;
            Vector v2p = p - v1;

            double dot00 = Vector.Multiply(v0, v0);
            double dot01 = Vector.Multiply(v0, v1p);
            double dot02 = Vector.Multiply(v0, v2p);
            double dot11 = Vector.Multiply(v1p, v1p);
            double dot12 = Vector.Multiply(v1p, v2p);

            // The denominator is zero when O, X and Y are collinear. Double division then yields
            // infinity or NaN instead of throwing.
            double invDenominator = 1 / (dot00 * dot11 - dot01 * dot01);
            double u = (dot11 * dot02 - dot01 * dot12) * invDenominator;
            double v = (dot00 * dot12 - dot01 * dot02) * invDenominator;

            return new Point(u, v);
        }

        /// <summary>
        /// Takes the pixel side lengths a=|OX|, b=|OY| and c=|XY| and returns 2abc /
        /// √((a+b+c)(−a+b+c)(a−b+c)(a+b−c)), which equals 2·abc/(4·area).
        /// </summary>
        internal double CircumcircleDiameter() {
            double xX = GridToUICoordinateX(Xx);
            double xY = GridToUICoordinateY(Xy);
            double yX = GridToUICoordinateX(Yx);
            double yY = GridToUICoordinateY(Yy);
            double oX = GridToUICoordinateX(Ox);
            double oY = GridToUICoordinateY(Oy);

            double a = Math.Sqrt((xX - oX) * (xX - oX) + (xY - oY) * (xY - oY));
            double b = Math.Sqrt((yX - oX) * (yX - oX) + (yY - oY) * (yY - oY));
            double c = Math.Sqrt((xX - yX) * (xX - yX) + (xY - yY) * (xY - yY));

            // For sides 3, 4, 5 the root is √576 = 24, and 2·60/24 = 5, the hypotenuse. Collinear
            // vertices give a zero root.
            return 2 * a * b * c / Math.Sqrt((a + b + c) * (-a + b + c) * (a - b + c) * (a + b - c));
        }

        /// <summary>
        /// Circumcentre in pixel coordinates from the standard determinant formula. d is zero for
        /// collinear vertices.
        /// </summary>
        internal Point CircumcircleCenter() {
            double xX = GridToUICoordinateX(Xx);
            double xY = GridToUICoordinateY(Xy);
            double yX = GridToUICoordinateX(Yx);
            double yY = GridToUICoordinateY(Yy);
            double oX = GridToUICoordinateX(Ox);
            double oY = GridToUICoordinateY(Oy);

            double d = 2 * (oX * (xY - yY) + xX * (yY - oY) + yX * (oY - xY));

            return new Point((((oX * oX) + (oY * oY)) * (xY - yY) + ((xX * xX) + (xY * xY)) * (yY - oY) + ((yX * yX) + (yY * yY)) * (oY - xY)) / d,
                        (((oX * oX) + (oY * oY)) * (yX - xX) + ((xX * xX) + (xY * xY)) * (oX - yX) + ((yX * yX) + (yY * yY)) * (xX - oX)) / d);
        }

        /// <summary>
        /// Pixel x is scale·100·x + camera offset + canvas centre. At scale 1, offset 0 and centre
        /// (400,300), grid (1,1) becomes pixel (500,200).
        /// </summary>
        internal double GridToUICoordinateX(double x) { return StaticGridToUICoordinate(x, this._cameraScale, _cX, _cA); }

        /// <summary>
        /// Negates y before scaling, so grid y grows upward while pixel y grows downward.
        /// </summary>
        internal double GridToUICoordinateY(double y) { return StaticGridToUICoordinate(-y, this._cameraScale, _cY, _cB); }

        internal double UIToGridCoordinateX(double x) { return StaticUIToGridCoordinate(x, this._cameraScale, _cX, _cA); }

        internal double UIToGridCoordinateY(double y) { return -StaticUIToGridCoordinate(y, this._cameraScale, _cY, _cB); }

        /// <summary>
        /// The inverse of StaticUIToGridCoordinate for the same scale, offset and origin.
        /// </summary>
        internal static double StaticGridToUICoordinate(double coord, double scale, double offset, double origin) { return scale * _baseScale * coord + offset + origin; }

        /// <summary>
        /// Returns NaN or infinity if scale is 0.
        /// </summary>
        internal static double StaticUIToGridCoordinate(double coord, double scale, double offset, double origin) { return (coord - offset - origin) / (scale * _baseScale); }

        /// <summary>
        /// Pixels per grid unit at the given camera scale.
        /// </summary>
        internal static double StaticGetGridPointScale(double cameraScale) { return _baseScale * cameraScale; }
        #endregion

        #region Public properties
        public double A {
            get { return this._A; }
            set {
                this._A = value;
                this.RecalculateVisuals();
            }
        }

        public double B {
            get { return this._B; }
            set {
                this._B = value;
                this.RecalculateVisuals();
            }
        }

        public double C {
            get { return this._C; }
            set {
                this._C = value;
                this.RecalculateVisuals();
            }
        }

        public double D {
            get { return this._D; }
            set {
                this._D = value;
                this.RecalculateVisuals();
            }
        }

        public double E {
            get { return this._E; }
            set {
                this._E = value;
                this.RecalculateVisuals();
            }
        }

        public double F {
            get { return this._F; }
            set {
                this._F = value;
                this.RecalculateVisuals();
            }
        }

        /// <summary>
        /// X and Y setters keep O fixed and rewrite only the relative coefficient. Setting Xx to 3
        /// while C is 1 stores A = 2.
        /// </summary>
        public double Xx {
            // A := X(x) - O(x)
            get { return _A + _C; }
            set {
                _A = value - _C;
                this.RecalculateVisuals();
            }
        }

        public double Yx {
            // B := Y(x) - O(x)
            get { return _B + _C; }
            set {
                _B = value - _C;
                this.RecalculateVisuals();
            }
        }

        public double Xy {
            // D := X(y) - O(y)
            get { return _D + _F; }
            set {
                _D = value - _F;
                this.RecalculateVisuals();
            }
        }

        public double Yy {
            // E := Y(y) - O(y)
            get { return _E + _F; }
            set {
                _E = value - _F;
                this.RecalculateVisuals();
            }
        }

        public double Ox {
            // C = O(x)
            get { return _C; }
            set {
                _C = value;
                this.RecalculateVisuals();
            }
        }

        public double Oy {
            get { return _F; }
            set {
                _F = value;
                this.RecalculateVisuals();
            }
        }

        /// <summary>
        /// Setting Brush also makes the fill a clone of the brush, opaque to 0.25 while moving and
        /// transparent otherwise. A null value fails at the Clone call.
        /// </summary>
        public Brush Brush {
            get { return this._strokeBrush; }
            set {
                this._strokeBrush = value;
                // Cloning lets the fill's opacity change without fading the stroke.
                this._fillBrush = this._strokeBrush.Clone();
                this._fillBrush.Opacity = IsMoving ? 0.25 : 0;
                this.RecalculateVisuals();
            }
        }

        public Shapes.Path TrianglePathVisual { get { return this._visual; } }

        /// <summary>
        /// Each of these properties builds a new list on every read. Adding to or removing from the
        /// returned list does not change the shapes held here.
        /// </summary>
        public List<Shapes.Shape> RotateVisuals { get { return new List<Shapes.Shape> { _circumCircleShape }; } }
        public List<Shapes.Shape> ScaleVisuals { get { return new List<Shapes.Shape> { _scaleLineX, _scaleLineY }; } }
        public List<Shapes.Shape> VertexVisuals { get { return new List<Shapes.Shape>(_vertexDots); } }
        public List<Shapes.Shape> OriginVisuals { get { return new List<Shapes.Shape> { _originLineX, _originLineY }; } }

        public List<Controls.Label> VertexLabels { get { return new List<Controls.Label>(_vertexLabels); } }

        /// <summary>
        /// Reads true only when every shape in the group is Visible. The setter changes visibility
        /// directly and does not redraw.
        /// </summary>
        public bool IsRotating {
            get { return EvaluateVisualVisibilities(this.RotateVisuals); }
            set { UpdateVisualVisibilities(value, this.RotateVisuals); }
        }

        public bool IsScaling {
            get { return EvaluateVisualVisibilities(this.ScaleVisuals); }
            set { UpdateVisualVisibilities(value, this.ScaleVisuals); }
        }

        /// <summary>
        /// Unlike the visibility-based flags, this one is stored in a field. It also shows or hides
        /// the scale lines, which IsScaling controls as well.
        /// </summary>
        public bool IsMoving {
            get { return this._isMoving; }
            set {
                this._isMoving = value;
                if(_fillBrush != null)
                    this._fillBrush.Opacity = value ? 0.25 : 0;

                // The scale lines exist once any constructor has finished, because every
                // constructor calls GenerateVisuals.
                this._scaleLineX.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                this._scaleLineY.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool IsMovingVertex {
            get { return EvaluateVisualVisibilities(this.VertexVisuals); }
            set {
                UpdateVisualVisibilities(value, this.VertexVisuals);
                UpdateVisualVisibilities(value, this.VertexLabels);
            }
        }

        /// <summary>
        /// The new opacity is applied at the next RecalculateVisuals.
        /// </summary>
        public double Opacity { get { return this._globalOpacity; } set { this._globalOpacity = value; } }

        public MainApplication.Controls.TransformLocation Location { get; set; }

        /// <summary>
        /// Throws ArgumentException on malformed input. Coefficients parsed before the bad column
        /// stay changed, and the redraw is skipped.
        /// </summary>
        public string DataString {
            get { return this.GetDataString(); }
            set {
                bool parseError;
                this.SetDataString(value, out parseError);
                if(parseError == true)
                    throw new ArgumentException("The input string is invalid");
                this.RecalculateVisuals();
            }
        }

        /// <summary>
        /// The same as DataString, except that D, B and F are negated on both read and write.
        /// </summary>
        public string ApophysisDataString {
            get { return this.GetDataString(true); }
            set {
                bool parseError;
                this.SetDataString(value, true, out parseError);
                if(parseError == true)
                    throw new ArgumentException("The input string is invalid");
                this.RecalculateVisuals();
            }
        }

        /// <summary>
        /// Copies the six coefficients into a new matrix built for the given parent transform.
        /// </summary>
        public TransformMatrix CreateReactorMatrix(TransformObject parentTransform) { return new TransformMatrix(parentTransform) { A = this._A, B = this._B, C = this._C, D = this._D, E = this._E, F = this._F }; }

        public static double BaseScale { get { return _baseScale; } }
        #endregion

        #region Public methods
        /// <summary>
        /// Accepts points slightly outside the triangle, up to 0.025 in barycentric units beyond
        /// each edge.
        /// </summary>
        public bool HitsTriangleArea(Point point) {
            double t = ToleranceRadius(0.01);
            Point b = BarycentricCoordinates(point);
            return (b.X > -t && b.Y > -t && (b.X + b.Y < 1 + t));
        }

        /// <summary>
        /// A barycentric u near 0 means the point lies on the line through O and X, which gives
        /// EdgeX. A v near 0 means the line through O and Y, which gives EdgeY. Near O both hold,
        /// and EdgeX wins because it is checked first. The lines are not limited to the segment
        /// ends.
        /// </summary>
        public bool HitsRotationEdge(Point point, out RotateEdge edge) {
            double t = ToleranceRadius(0.01);
            Point b = BarycentricCoordinates(point);
            if(InRange(b.X, 0, t)) { edge = RotateEdge.EdgeX; return true; } else if(InRange(b.Y, 0, t)) { edge = RotateEdge.EdgeY; return true; } else { edge = RotateEdge.None; return false; }
        }

        /// <summary>
        /// A u+v near 1 means the point is on the line through X and Y, including beyond its ends.
        /// </summary>
        public bool HitsScaleEdge(Point point) {
            double t = ToleranceRadius(0.01);
            Point b = BarycentricCoordinates(point);
            return InRange(b.X + b.Y, 1, t);
        }

        /// <summary>
        /// Checked in the order Y (u≈1), X (v≈1), then O (both ≈0). Only the distance along the
        /// barycentric axes is measured, so the other coordinate is not tested for the X and Y
        /// cases.
        /// </summary>
        public bool HitsVertex(Point point, out Vertex vertex) {
            double t = ToleranceRadius(0.01);
            Point b = BarycentricCoordinates(point);
            if(InRange(b.X, 1, t)) { vertex = Vertex.Y; return true; } else if(InRange(b.Y, 1, t)) { vertex = Vertex.X; return true; } else if(InRange(b.X, 0, t) && InRange(b.Y, 0, t)) { vertex = Vertex.O; return true; } else { vertex = Vertex.None; return false; }
        }

        public void UserMove(Vector delta) {
            this.TranslateVertex(Vertex.O, delta);
        }

        /// <summary>
        /// Places X at its current distance from O at angle −angleX, and Y at its distance at angle
        /// −angleY. The angles are absolute, in radians, not increments. With X at (1,0) relative
        /// to O and angleX = π/2, X becomes (0,−1) relative to O.
        /// </summary>
        public void UserRotate(double angleX, double angleY, RotateEdge edge) {
            // The locals shadow the properties, so both lengths are computed from the values
            // captured before the first setter runs.
            double Ox = this.Ox;
            double Oy = this.Oy;
            double Xx = this.Xx - Ox;
            double Xy = this.Xy - Oy;
            double Yx = this.Yx - Ox;
            double Yy = this.Yy - Oy;

            // apply trigonometric stuffs.
            this.Xx = Math.Cos(-angleX) * Math.Sqrt(Xx * Xx + Xy * Xy) + Ox;
            this.Xy = Math.Sin(-angleX) * Math.Sqrt(Xx * Xx + Xy * Xy) + Oy;
            this.Yx = Math.Cos(-angleY) * Math.Sqrt(Yx * Yx + Yy * Yy) + Ox;
            this.Yy = Math.Sin(-angleY) * Math.Sqrt(Yx * Yx + Yy * Yy) + Oy;
        }

        public void UserScale(Vector delta) {
        }

        public void UserMoveVertex(Vector delta, Vertex vertex) {
            TranslateVertex(vertex, delta);
        }

        public override string ToString() { return ToString(false); }

        /// <summary>
        /// With uiCoords true, prints the pixel positions of X, Y and O. Otherwise prints their
        /// grid positions. Both use "." as the decimal separator.
        /// </summary>
        public string ToString(bool uiCoords) {
            double uX = GridToUICoordinateX(Xx);
            double uY = GridToUICoordinateY(Xy);
            double uxX = GridToUICoordinateX(Yx);
            double uxY = GridToUICoordinateY(Yy);
            double uV = GridToUICoordinateX(Ox);
            double uW = GridToUICoordinateY(Oy);

            if(uiCoords)
                return "X: (" + uX.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + uY.ToString().Replace(Helpers.DecimalSeparator, ".") + ") " +
                          "Y: (" + uxX.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + uxY.ToString().Replace(Helpers.DecimalSeparator, ".") + ") " +
                          "O: (" + uV.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + uW.ToString().Replace(Helpers.DecimalSeparator, ".") + ")";
            return "X: (" + Xx.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + Xy.ToString().Replace(Helpers.DecimalSeparator, ".") + ") " +
                      "Y: (" + Yx.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + Yy.ToString().Replace(Helpers.DecimalSeparator, ".") + ") " +
                      "O: (" + Ox.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + Oy.ToString().Replace(Helpers.DecimalSeparator, ".") + ")";
        }
        #endregion
    }
}
