using System;
using System.Windows;
using System.Windows.Media;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    /// <summary>
    /// Where a triangle's coefficients live in the layer: a transform by index, its post
    /// transform, or the final transform (index -1).
    /// </summary>
    public struct TransformLocation
    {
        public bool IsFinalTransform;
        public bool IsPostTransform;
        public int TransformIndex;
    }

    public enum MouseInputMode
    {
        None,
        MoveTriangle,
        RotateTriangle,
        ScaleTriangle,
        MoveVertex,
        PanCamera
    }

    public enum ToolbarItem
    {
        AddTransform,
        CloneTransform,
        RemoveTransform,
        Copy,
        Paste,
        HorzFlip,
        VertFlip,
        RotateLeft,
        RotateRight,
        Pointer,
        Rotate,
        Scale,
        ModePX,
        ModeFX
    }

    /// <summary>
    /// What a toolbar button of the triangle editor stands for; kept in the button's Tag.
    /// </summary>
    public class ToolbarItemInfo
    {
        public ToolbarItem ItemType;
        public bool EnabledOnSelectedTransformOnly;
        public bool IsCheckable;
        public string CheckableGroup;
    }

    public enum ContextMenuItem
    {
        Undo,
        Redo,
        ResetLayer,
        AddTriangle,
        WorldRotateLeft,
        WorldRotateRight,
        WorldFlipH,
        WorldFlipV,
        ResetTriangle,
        CloneTriangle,
        DeleteTriangle,
        RotateLeft,
        RotateRight,
        FlipH,
        FlipV
    }

    /// <summary>
    /// Draws the triangle editor's grid as the editor's background: a line at every whole unit and
    /// brighter axes through the origin, in the same camera offset and scale as the triangles.
    /// </summary>
    public class GridDrawer : FrameworkElement
    {
        public static readonly DependencyProperty CameraOffsetXProperty = DependencyProperty.Register("CameraOffsetX", typeof(double), typeof(GridDrawer), new UIPropertyMetadata(0.0d, OnCameraChanged));
        public static readonly DependencyProperty CameraOffsetYProperty = DependencyProperty.Register("CameraOffsetY", typeof(double), typeof(GridDrawer), new UIPropertyMetadata(0.0d, OnCameraChanged));
        public static readonly DependencyProperty CameraScaleProperty = DependencyProperty.Register("CameraScale", typeof(double), typeof(GridDrawer), new UIPropertyMetadata(1.0d, OnCameraChanged));

        private static readonly Pen _linePen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1);
        private static readonly Pen _axisPen = new Pen(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 1);

        private readonly TriangleEditor _editor;

        public GridDrawer(TriangleEditor editor)
        {
            _editor = editor;
        }

        public double CameraOffsetX { get { return (double)GetValue(CameraOffsetXProperty); } set { SetValue(CameraOffsetXProperty, value); } }
        public double CameraOffsetY { get { return (double)GetValue(CameraOffsetYProperty); } set { SetValue(CameraOffsetYProperty, value); } }
        public double CameraScale { get { return (double)GetValue(CameraScaleProperty); } set { SetValue(CameraScaleProperty, value); } }

        private static void OnCameraChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as GridDrawer).InvalidateVisuals();
        }

        public void InvalidateVisuals()
        {
            double width = _editor.ActualWidth;
            double height = _editor.ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            // Grid unit k sits where CoefficientGroup puts coordinate k: the canvas centre plus
            // the camera offset, one unit apart by the grid point scale.
            double step = CoefficientGroup.StaticGetGridPointScale(CameraScale);
            double originX = width / 2 + CameraOffsetX;
            double originY = height / 2 + CameraOffsetY;

            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext dc = drawing.Open())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                for (double x = originX - Math.Floor(originX / step) * step; x <= width; x += step)
                    dc.DrawLine(Math.Abs(x - originX) < 0.5 ? _axisPen : _linePen, new Point(x, 0), new Point(x, height));
                for (double y = originY - Math.Floor(originY / step) * step; y <= height; y += step)
                    dc.DrawLine(Math.Abs(y - originY) < 0.5 ? _axisPen : _linePen, new Point(0, y), new Point(width, y));
            }

            Rect area = new Rect(0, 0, width, height);
            _editor.Background = new DrawingBrush(drawing)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = area,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = area
            };
        }
    }
}
