/*
 * Draws a layer's affine transforms as editable triangles on a canvas and turns mouse, toolbar and
 * context-menu input into changes of their six coefficients A to F. Setting Layer makes DrawLayer
 * rebuild CoefficientGroups, which holds each normal transform and then each post transform, and
 * fills the final and final-post groups, which are kept in their own properties.
 * InvokeGlobalRedraw then clears the canvas and adds back every group's visuals, the toolbar and
 * the coordinate readout. Hovering runs a hit test that picks a target group and a desired mode;
 * mouse-down makes that mode current and records baselines, and mouse-move applies it and raises
 * SelectedTriangleCoeffsChanged on a worker thread, whose handler writes the groups back to the
 * layer. Triangle indexes follow one scheme throughout: 0..n-1 for normal transforms, n..2n-1 for
 * their post transforms, -1 for the final transform and -2 for its post transform.
 */
#region Using Directives

using System;
using System.Threading;

using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Windows.Shapes;
using System.Windows.Input;

using Metaphysis.Core;
using Metaphysis.Core.Data;
using Metaphysis.Frontend.MainApplication.Helpers;
using Forms = System.Windows.Forms;

#endregion

namespace Metaphysis.Frontend.MainApplication.Controls
{
    /// <summary>
    /// A Canvas whose children are rebuilt on each redraw, so any element added from outside is
    /// lost on the next InvokeGlobalRedraw.
    /// </summary>
    public class TriangleEditor : Canvas
    {
        #region Dependency Properties

        /// <summary>
        /// Assigning a layer runs OnLayerChanged, which rebuilds every group from it; assigning
        /// null leaves the current triangles on screen.
        /// </summary>
        public static readonly DependencyProperty LayerProperty = DependencyProperty.Register ("Layer", typeof(MetaphysisLayer), typeof(TriangleEditor), new UIPropertyMetadata (null, OnLayerChanged));

        /// <summary>
        /// The default list lives in the metadata and so is one list for every editor.
        /// DrawTransform picks a brush by TransformIndex modulo the count, so with these seven
        /// brushes transform 8 gets index 8 % 7 = 1, Yellow.
        /// </summary>
        public static readonly DependencyProperty TriangleBrushesProperty = DependencyProperty.Register ("TriangleBrushes", typeof(ObservableCollection<Brush>), typeof(TriangleEditor), new UIPropertyMetadata (new ObservableCollection<Brush> { Brushes.Red, Brushes.Yellow, Brushes.Lime, Brushes.Cyan, Brushes.DodgerBlue, Brushes.Magenta, Brushes.Orange }, OnTriangleBrushesChanged));
        /// <summary>
        /// Its callback subscribes to the new list's CollectionChanged, so every Add, Remove or
        /// Clear on it triggers a full redraw; DrawLayer holds _lockRedraw to batch these.
        /// </summary>
        public static readonly DependencyProperty CoefficientGroupsProperty = DependencyProperty.Register ("CoefficientGroups", typeof(ObservableCollection<CoefficientGroup>), typeof(TriangleEditor), new UIPropertyMetadata (new ObservableCollection<CoefficientGroup>(), OnCoefficientGroupsChanged));
        /// <summary>
        /// Both final groups share one callback, which only redraws; DrawLayer replaces them on
        /// every rebuild.
        /// </summary>
        public static readonly DependencyProperty FinalCoefficientGroupProperty = DependencyProperty.Register ("FinalCoefficientGroup", typeof(CoefficientGroup), typeof(TriangleEditor), new UIPropertyMetadata (null, OnFinalCoefficientGroupChanged));
        public static readonly DependencyProperty FinalPostCoefficientGroupProperty = DependencyProperty.Register ("FinalPostCoefficientGroup", typeof(CoefficientGroup), typeof(TriangleEditor), new UIPropertyMetadata (null, OnFinalCoefficientGroupChanged));

        /// <summary>
        /// CameraScale Dependency Property
        /// </summary>
        public static readonly DependencyProperty CameraScaleProperty = DependencyProperty.Register ("CameraScale", typeof(double), typeof(TriangleEditor), new UIPropertyMetadata (1.0d, OnScalarPropertyChanged));

        /// <summary>
        /// CameraOffsetX Dependency Property
        /// </summary>
        public static readonly DependencyProperty CameraOffsetXProperty = DependencyProperty.Register ("CameraOffsetX", typeof(double), typeof(TriangleEditor), new UIPropertyMetadata (0.0d, OnScalarPropertyChanged));

        /// <summary>
        /// CameraOffsetY Dependency Property
        /// </summary>
        public static readonly DependencyProperty CameraOffsetYProperty = DependencyProperty.Register ("CameraOffsetY", typeof(double), typeof(TriangleEditor), new UIPropertyMetadata (0.0d, OnScalarPropertyChanged));

        /// <summary>
        /// Foreground Dependency Property
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register ("Foreground", typeof(Brush), typeof(TriangleEditor), new UIPropertyMetadata (Brushes.White, OnScalarPropertyChanged));

        /// <summary>
        /// FinalTriangleBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty FinalTriangleBrushProperty = DependencyProperty.Register ("FinalTriangleBrush", typeof(Brush), typeof(TriangleEditor), new UIPropertyMetadata (Brushes.White, OnScalarPropertyChanged));

        #endregion

        #region Static Constructor

        /// <summary>
        /// Runs once per type, before the first editor is built.
        /// </summary>
        static TriangleEditor ()
        {
            // The provider is added for the CoefficientGroup type as a whole, so it applies to
            // every CoefficientGroup described through TypeDescriptor in the process, not only to
            // this editor's groups.
            TypeDescriptor.AddProvider (new CoefficientDescriptionProvider (), typeof(CoefficientGroup));

            // Points the default style key at this type and makes the background black unless a
            // style or a local value overrides it.
            DefaultStyleKeyProperty.OverrideMetadata (typeof(TriangleEditor), new FrameworkPropertyMetadata (typeof(TriangleEditor)));
            Panel.BackgroundProperty.OverrideMetadata (typeof(TriangleEditor), new FrameworkPropertyMetadata (Brushes.Black));
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by GlobalAnnounceUpdateProperties before the layer is redrawn from its data.
        /// </summary>
        public event EventHandler RaisedGlobalChange;
        /// <summary>
        /// Raised on a left press that hits a triangle, after the selected index and the toolbar
        /// state have been updated.
        /// </summary>
        public event EventHandler SelectedTriangleChanged;
        /// <summary>
        /// Raised from a new worker thread after each drag step other than a camera pan, so
        /// handlers must not touch UI objects directly.
        /// </summary>
        public event EventHandler SelectedTriangleCoeffsChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// While false, InitializeDebugVisuals leaves _debugText null, and every Debug* method
        /// returns at once.
        /// </summary>
        private static bool _enableDebugging = false;

        /// <summary>
        /// The order matters: CoefficientGroups is set last, and its change callback redraws, which
        /// reads _toolbar and _coordinates, so InitializeUserCommandInterface has to run before it.
        /// </summary>
        public TriangleEditor ()
        {
            this.Loaded += new RoutedEventHandler (OnLoadComplete);
            this.SizeChanged += new SizeChangedEventHandler (OnSizeChanged);

            this.MouseMove += new MouseEventHandler (OnMouseMove);
            this.MouseDown += new MouseButtonEventHandler (OnMouseDown);
            this.MouseUp += new MouseButtonEventHandler (OnMouseUp);

            this.MouseWheel += new MouseWheelEventHandler (OnMouseWheel);

            // The grid drawer takes its camera through bindings, so pans and zooms reach it
            // without explicit calls; only its repaint is triggered by hand.
            _grid = new GridDrawer (this);

            _grid.SetBinding (GridDrawer.CameraOffsetXProperty, new Binding ("CameraOffsetX") { Source = this });
            _grid.SetBinding (GridDrawer.CameraOffsetYProperty, new Binding ("CameraOffsetY") { Source = this });
            _grid.SetBinding (GridDrawer.CameraScaleProperty, new Binding ("CameraScale") { Source = this });

            InitializeUserCommandInterface ();

            // Each editor gets its own list, since the property's default one is shared by all.
            CoefficientGroups = new ObservableCollection<CoefficientGroup> ();
        }

        #region Privates

        /// <summary>
        /// The edge or vertex found by the last hit test; a rotate hit sets the edge, a vertex hit
        /// sets the vertex, and every other outcome resets both to None.
        /// </summary>
        RotateEdge _rotateEdge = RotateEdge.None;
        Vertex _vertex = Vertex.None;
        /// <summary>
        /// (-1, -1) means no point recorded. OnMouseMove treats a previous location with both
        /// coordinates negative as the first sample of a drag and only stores it.
        /// </summary>
        Vector _initialMouseLocation = new Vector (-1, -1);
        Vector _previousMouseLocation = new Vector (-1, -1);

        /// <summary>
        /// Grid position of the press, with Y pointing up, as used by the scale baseline.
        /// </summary>
        Vector _initialLocalLocation = new Vector (0, 0);
        TextBlock _debugText;
        GridDrawer _grid;

        StackPanel _toolbar;
        ContextMenu _rightClickMenu;
        ContextMenu _rightClickMenuTriangle;
        MenuItem _undoMenu;
        MenuItem _redoMenu;

        TextBlock _coordinates;

        /// <summary>
        /// While true, InvokeGlobalRedraw returns immediately; DrawLayer sets it so the many
        /// collection events it causes do not each rebuild the canvas.
        /// </summary>
        bool _lockRedraw = false;
        /// <summary>
        /// OnMouseMove returns at once while this is true; SetCursorPosition raises it around
        /// moving the system cursor.
        /// </summary>
        bool _lockMouseMoveEvent = false;
        /// <summary>
        /// Current is the mode of the drag in progress; desired is what the last hover hit test
        /// would start; forced is the Rotate or Scale toolbar override, None for the pointer tool.
        /// </summary>
        MouseInputMode _currentInputMode = MouseInputMode.None;
        MouseInputMode _desiredInputMode = MouseInputMode.None;
        MouseInputMode _forcedInputMode = MouseInputMode.None;

        /// <summary>
        /// Rotation baselines from the press: _alpha and _beta are the angles of the (A, D) and (B,
        /// E) axes, _tau their difference, _lenX and _lenY their lengths, _alpha0 the angle from
        /// the triangle's origin to the pointer; _delta0 is the scale offset.
        /// </summary>
        double _alpha0;
        double _alpha;
        double _beta;
        double _tau;
        double _lenX;
        double _lenY;
        double _delta0;

        /// <summary>
        /// _groupToChange is the group a drag acts on and null when the pointer is over nothing
        /// editable; _lastClickedTriangle is the selection in the triangle index scheme.
        /// </summary>
        CoefficientGroup _groupToChange = null;
        int _lastClickedTriangle = 0;

        /// <summary>
        /// For shift-constrained moves, the first delta of a drag picks an axis; the modifiers are
        /// 1 for the free axis and 0 for the locked one, and the snap value holds the locked
        /// coordinate.
        /// </summary>
        bool _initialDragOperation = false;
        double _moveModifierX = 0;
        double _moveModifierY = 0;
        double _moveSnapValue = 0;
        /// <summary>
        /// Number of decimals C and F are rounded to while Left Alt is held during a move.
        /// </summary>
        int _gridAccurancy = 3;

        /// <summary>
        /// Tracks the toolbar's last animated state, so SetToolbarVisibility only animates on a
        /// change.
        /// </summary>
        bool _toolbarVisibility = true;

        /// <summary>
        /// _menuItemGroupContext is the group under the last right click, written back by the
        /// announce methods; _copiedCoefficients holds A, B, C, D, E, F in that order, or null
        /// before any copy.
        /// </summary>
        CoefficientGroup _menuItemGroupContext;
        double[] _copiedCoefficients;

        #endregion

        #endregion

        #region Properties

        public double CameraScale {
            get => (double) GetValue (CameraScaleProperty);
            set => SetValue (CameraScaleProperty, value);
        }

        public double CameraOffsetX {
            get => (double) GetValue (CameraOffsetXProperty);
            set => SetValue (CameraOffsetXProperty, value);
        }
        public double CameraOffsetY {
            get => (double) GetValue (CameraOffsetYProperty);
            set => SetValue (CameraOffsetYProperty, value);
        }

        [TypeConverter (typeof(CoefficientTypeConverter))]
        public CoefficientGroup FinalCoefficientGroup {
            get => (CoefficientGroup) GetValue (FinalCoefficientGroupProperty);
            set => SetValue (FinalCoefficientGroupProperty, value);
        }

        [TypeConverter (typeof(CoefficientTypeConverter))]
        public CoefficientGroup FinalPostCoefficientGroup {
            get => (CoefficientGroup) GetValue (FinalPostCoefficientGroupProperty);
            set => SetValue (FinalPostCoefficientGroupProperty, value);
        }

        public ObservableCollection<CoefficientGroup> CoefficientGroups {
            get => (ObservableCollection<CoefficientGroup>) GetValue (CoefficientGroupsProperty);
            set => SetValue (CoefficientGroupsProperty, value);
        }

        public MetaphysisLayer Layer {
            get => (MetaphysisLayer) GetValue (LayerProperty);
            set => SetValue (LayerProperty, value);
        }

        public ObservableCollection<Brush> TriangleBrushes {
            get => (ObservableCollection<Brush>) GetValue (TriangleBrushesProperty);
            set => SetValue (TriangleBrushesProperty, value);
        }

        public Brush Foreground {
            get => (Brush) GetValue (ForegroundProperty);
            set => SetValue (ForegroundProperty, value);
        }

        public Brush FinalTriangleBrush {
            get => (Brush) GetValue (FinalTriangleBrushProperty);
            set => SetValue (FinalTriangleBrushProperty, value);
        }

        /// <summary>
        /// The setter does not check the range; IsValidTriangleIndex, used when refreshing the
        /// toolbar, decides which values enable the selection-only buttons.
        /// </summary>
        public int SelectedTriangleIndex {
            get => _lastClickedTriangle;
            set { _lastClickedTriangle = value; SetToolbarButtonEnabledState (); }
        }

        public TransformObject SelectedTransform {
            get {
                // A post index maps to the TransformObject that owns the post matrix: with 3
                // transforms, index 4 gives TransformIndex 1, so Transforms[1] is returned.
                TransformLocation transform = TransformForTriangleIndex (SelectedTriangleIndex);
                if (transform.IsFinalTransform)
                    return Layer.FinalTransform;

                if (Layer == null)
                    return null;

                // If the list is not empty, return element at index, otherwise return a default transform (will need to be set though, or otherwise programmer error!)
                return (Layer.Transforms.Count > 0) ? Layer.Transforms[transform.TransformIndex] : new TransformObject (Layer);
            }
        }

        /// <summary>
        /// Uses the same colour rule as DrawTransform, so a post triangle shares its normal
        /// transform's brush; black is returned when no group has the selected index.
        /// </summary>
        public Brush SelectedTransformVisualBrush {
            get {
                Brush b = Brushes.Black;

                CoefficientGroup group = GroupForIndex (SelectedTriangleIndex);
                if (group == null)
                    return b;

                TransformLocation transform = group.Location;
                if (transform.IsFinalTransform)
                    b = FinalTriangleBrush;
                else if (TriangleBrushes != null && TriangleBrushes.Count > 0)
                    b = TriangleBrushes[transform.TransformIndex % TriangleBrushes.Count];

                return b;
            }
        }

        /// <summary>
        /// A plain flag: setting it from code neither redraws nor updates the ModePX button; the
        /// toolbar handler does both.
        /// </summary>
        public bool EnablePostTransformEdit { get; set; }

        #endregion

        #region Dependency Property Callbacks

        /// <summary>
        /// Rebuilds the groups, redraws, rewires the coefficient handler, and syncs the undo, redo
        /// and FX controls with the new layer's flame.
        /// </summary>
        private static void OnLayerChanged (DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TriangleEditor tEdit = sender as TriangleEditor;
            if (e.NewValue == null)
                return;

            // The selection starts again at the first triangle, which every layer's index range
            // holds.
            tEdit._lastClickedTriangle = 0;
            tEdit.DrawLayer (e.NewValue as MetaphysisLayer);
            OnScalarPropertyChanged (sender, e);
            tEdit.InvokeGlobalRedraw ();

            // The handler is removed before it is added, so it is attached once however often a
            // layer is assigned.
            tEdit.SelectedTriangleCoeffsChanged -= new EventHandler (tEdit.OnLayerNeedsUpdate);
            tEdit.SelectedTriangleCoeffsChanged += new EventHandler (tEdit.OnLayerNeedsUpdate);

            // Needs the layer to have a flame, and needs the menus made in the constructor.
            tEdit._undoMenu.IsEnabled = (e.NewValue as MetaphysisLayer).Flame.CanUndo;
            tEdit._redoMenu.IsEnabled = (e.NewValue as MetaphysisLayer).Flame.CanRedo;

            // Keeps the FX toggle showing whether the new layer's final transform is on.
            var finalButton = tEdit.FindToolbarButton (ToolbarItem.ModeFX);
            if (finalButton != null)
                (finalButton as ToggleButton).IsChecked = (e.NewValue as MetaphysisLayer).EnableFinalTransform;

            // A default target until the next hover hit test, which clears it or replaces it.
            if (tEdit.CoefficientGroups.Count > 0)
                tEdit._groupToChange = tEdit.CoefficientGroups[0];
        }

        private static void OnFinalCoefficientGroupChanged (DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            TriangleEditor tEdit = sender as TriangleEditor;
            tEdit.InvokeGlobalRedraw ();
        }

        /// <summary>
        /// Shared by the camera, colour and layer properties; a null layer causes no redraw.
        /// </summary>
        private static void OnScalarPropertyChanged (DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TriangleEditor tEdit = sender as TriangleEditor;
            if (e.Property == LayerProperty && e.NewValue == null)
                return;

            tEdit.InvokeGlobalRedraw ();
        }

        /// <summary>
        /// Each collection assigned here gets a handler, so editing a brush list in place also
        /// redraws.
        /// </summary>
        private static void OnTriangleBrushesChanged (DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TriangleEditor tEdit = sender as TriangleEditor;
            if (e.NewValue != null)
                (e.NewValue as ObservableCollection<Brush>).CollectionChanged += new NotifyCollectionChangedEventHandler (tEdit.OnCollectionUpdated);

            tEdit.InvokeGlobalRedraw ();
        }

        private static void OnCoefficientGroupsChanged (DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TriangleEditor tEdit = sender as TriangleEditor;
            if (e.NewValue != null)
                (e.NewValue as ObservableCollection<CoefficientGroup>).CollectionChanged += new NotifyCollectionChangedEventHandler (tEdit.OnCollectionUpdated);

            tEdit.InvokeGlobalRedraw ();
        }

        #endregion

        #region Other Event

        /// <summary>
        /// Rebuilds the whole canvas: list groups in list order, then the final and final-post
        /// groups, then the toolbar and readout, so later items are stacked above earlier ones.
        /// </summary>
        private void InvokeGlobalRedraw ()
        {
            if (_lockRedraw)
                return;

            // Pins the readout 8 pixels in from the top-right corner, using its measured width.
            _coordinates.SetValue (LeftProperty, ActualWidth - _coordinates.ActualWidth - 8);
            _coordinates.SetValue (TopProperty, 8.0d);

            int i = 0;
            // Clearing also removes the toolbar and readout, which is why they are added again
            // below.
            Children.Clear ();
            foreach (CoefficientGroup group in CoefficientGroups) {
                DrawTransform (group, i, false);
                i++;
            }

            if (FinalCoefficientGroup != null) {
                DrawTransform (FinalCoefficientGroup, -1, true);
            }

            if (FinalPostCoefficientGroup != null) {
                DrawTransform (FinalPostCoefficientGroup, -2, true);
            }

            Children.Add (_toolbar);
            Children.Add (_coordinates);

            ResetDebugVisuals ();
        }

        private void DrawListOfVisuals (List<Shape> visuals)
        {
            foreach (Shape s in visuals)
                Children.Add (s);
        }

        private void DrawListOfVisuals (List<Label> visuals)
        {
            foreach (Label s in visuals)
                Children.Add (s);
        }

        /// <summary>
        /// The list order is the triangle index scheme: with 3 transforms, the normal groups land
        /// at 0 to 2 and the post groups at 3 to 5.
        /// </summary>
        private void DrawLayer (MetaphysisLayer layer)
        {
            if (layer == null)
                return;

            // Clear and each Add raise CollectionChanged, and setting the final groups fires a
            // callback too; with the lock held they cause no redraw, and one redraw follows at the
            // end.
            _lockRedraw = true;
            CoefficientGroups.Clear ();
            int idx = 0;

            foreach (TransformObject trans in layer.Transforms) {
                CoefficientGroup group = new CoefficientGroup (trans.Transform) {
                    Location = new TransformLocation () {
                        IsFinalTransform = false,
                        IsPostTransform = false,
                        TransformIndex = idx
                    }
                };

                CoefficientGroups.Add (group);
                idx++;
            }

            idx = 0;
            foreach (TransformObject trans in layer.Transforms) {
                // A post group whose matrix is the identity gets opacity 0, so it is invisible and
                // the hit tests skip it, since they need at least 0.5; any other post group gets
                // 0.75.
                CoefficientGroup group = new CoefficientGroup (trans.PostTransform) {
                    Opacity = trans.PostTransform.IsIdentity ? 0 : 0.75,
                    Location = new TransformLocation () {
                        IsFinalTransform = false,
                        IsPostTransform = true,
                        TransformIndex = idx
                    }
                };

                CoefficientGroups.Add (group);
                idx++;
            }

            // The final triangle shows only while the layer enables it; its post group multiplies
            // by that opacity, so it gets 0.75 only when the final transform is on and its post
            // matrix is not the identity, and 0 otherwise.
            CoefficientGroup final = new CoefficientGroup (layer.FinalTransform.Transform) {
                Opacity = (layer.EnableFinalTransform ? (1) : (0)),
                Location = new TransformLocation () {
                    IsFinalTransform = true,
                    IsPostTransform = false,
                    TransformIndex = -1
                }
            };
            FinalCoefficientGroup = final;

            CoefficientGroup finalPost = new CoefficientGroup (layer.FinalTransform.PostTransform) {
                Opacity = (layer.FinalTransform.PostTransform.IsIdentity ? 0 : 0.75) * final.Opacity,
                Location = new TransformLocation () {
                    IsFinalTransform = true,
                    IsPostTransform = true,
                    TransformIndex = -2
                }
            };
            FinalPostCoefficientGroup = finalPost;

            _lockRedraw = false;
            InvokeGlobalRedraw ();
        }

        /// <summary>
        /// Turning AutoUpdate off keeps the group from rebuilding its visuals after each metric or
        /// camera change; one forced recalculation follows once all inputs are set.
        /// </summary>
        private void DrawTransform (CoefficientGroup group, int index, bool final)
        {
            Brush defaultBrush = Brushes.Black;
            if (final) {
                defaultBrush = FinalTriangleBrush;
            } else if (TriangleBrushes != null && TriangleBrushes.Count > 0) {
                // The brush comes from the group's own TransformIndex, so a post triangle gets the
                // same colour as its normal triangle.
                defaultBrush = TriangleBrushes[group.Location.TransformIndex % TriangleBrushes.Count];
            }

            group.AutoUpdate = false;
            group.Brush = defaultBrush;
            // The canvas centre is the grid origin that the camera offsets and scale are applied
            // around.
            group.UpdateCanvasMetrics (ActualWidth / 2, ActualHeight / 2);
            group.UpdateCamera (CameraOffsetX, CameraOffsetY, CameraScale);
            group.AutoUpdate = true;
            group.ForceRecalculateVisual ();

            // The filled path goes in before the handles, so rotate, scale, vertex and origin
            // handles are drawn on top of it.
            Children.Add (group.TrianglePathVisual);

            DrawListOfVisuals (group.RotateVisuals);
            DrawListOfVisuals (group.ScaleVisuals);
            DrawListOfVisuals (group.VertexVisuals);
            DrawListOfVisuals (group.VertexLabels);
            DrawListOfVisuals (group.OriginVisuals);
        }

        /// <summary>
        /// Each hit overwrites the target and the mode, so among overlapping triangles the one
        /// tested last wins: later list groups, and then the final and final-post groups.
        /// </summary>
        private void PerformGlobalHitTest (Point point)
        {
            // Only a triangle under the point gives a target and a mode, so a drag over empty
            // canvas moves nothing.
            _groupToChange = null;
            _desiredInputMode = MouseInputMode.None;

            // The toolbar strip is checked first, so a point over it never picks a triangle;
            // hovering it also fades the toolbar in.
            if (PerformHitTestOnToolbar (point)) {
                SetToolbarVisibility (true);
                return;
            }
            SetToolbarVisibility (false);

            // Starts at 1, so this count only numbers the debug lines.
            int idx = 1;

            DebugFlushOutput ();
            DebugWriteLine ("Center: (" + (ActualWidth / 2).ToString () + ", " + (ActualHeight / 2).ToString () + ")");
            DebugWriteLine ("Camera: (" + CameraOffsetX.ToString () + ", " + CameraOffsetY.ToString () + "); " + CameraScale.ToString ());
            DebugWriteLine ("");

            // Reset to the arrow; any hit below sets the cursor for its mode.
            Cursor = Cursors.Arrow;
            foreach (CoefficientGroup group in CoefficientGroups) {
                PerformHitTestOnTransform (group, point, idx, false);
                idx += 1;
            }
            // FinalCoefficientGroup and FinalPostCoefficientGroup exist once DrawLayer has drawn
            // a layer.
            if (FinalCoefficientGroup == null)
                return;
            PerformHitTestOnTransform (FinalCoefficientGroup, point, -1, true);
            PerformHitTestOnTransform (FinalPostCoefficientGroup, point, -2, true);
        }

        /// <summary>
        /// Clears this group's flags, then, if the point lies inside a visible triangle that may be
        /// edited, picks the mode by priority: vertex, then rotation edge, then scale edge, then
        /// plain move.
        /// </summary>
        private void PerformHitTestOnTransform (CoefficientGroup group, Point point, int index, bool final)
        {
            Point barycentric = group.BarycentricCoordinates (point);
            string text = ((final) ? ("Final transform") : ("Transform " + index));
            if (group.Location.IsPostTransform)
                text += " [Post]";
            text += ": " + (barycentric.X).ToString () + "; " + (barycentric.Y).ToString ();

            group.IsRotating = false;
            group.IsScaling = false;
            group.IsMoving = false;

            // Post triangles can only be edited in post mode; triangles below half opacity, such
            // as hidden post or final groups, are never picked.
            if (group.HitsTriangleArea (point) && group.Opacity >= 0.5) {
                bool editable = (group.Location.IsPostTransform && EnablePostTransformEdit);
                if (editable || !group.Location.IsPostTransform) {
                    RotateEdge rotateEdge;
                    bool hitRotate = group.HitsRotationEdge (point, out rotateEdge);
                    bool hitScale = group.HitsScaleEdge (point);

                    Vertex v;
                    bool hitVertex = group.HitsVertex (point, out v);

                    text += " - ";
                    group.ForceRecalculateVisual ();
                    if (hitVertex) {
                        // Flags of all groups are cleared before this group's flag is set, so only
                        // one triangle shows a hover state at a time.
                        FlushHitTestFlagsForAllTransforms ();
                        text += "vertex(" + v.ToString ().ToLower () + ")";
                        group.IsMovingVertex = true;
                        _desiredInputMode = MouseInputMode.MoveVertex;

                        _rotateEdge = RotateEdge.None;
                        _vertex = v;
                        _groupToChange = group;
                        Cursor = Application.Current.FindResource ("PanCursor") as Cursor;
                    } else if (hitRotate) {
                        FlushHitTestFlagsForAllTransforms ();
                        text += "rotate(" + rotateEdge.ToString ().ToLower () + ")";
                        group.IsRotating = true;
                        _desiredInputMode = MouseInputMode.RotateTriangle;

                        _rotateEdge = rotateEdge;
                        _vertex = Vertex.None;
                        _groupToChange = group;
                        Cursor = Application.Current.FindResource ("RotateCursor") as Cursor;
                    } else if (hitScale) {
                        FlushHitTestFlagsForAllTransforms ();
                        text += "scale()";
                        group.IsScaling = true;
                        _desiredInputMode = MouseInputMode.ScaleTriangle;

                        _rotateEdge = RotateEdge.None;
                        _vertex = Vertex.None;
                        _groupToChange = group;
                        Cursor = Application.Current.FindResource ("ScaleCursor") as Cursor;
                    } else {
                        FlushHitTestFlagsForAllTransforms ();
                        group.IsMoving = true;
                        text += "move()";
                        _desiredInputMode = MouseInputMode.MoveTriangle;

                        _rotateEdge = RotateEdge.None;
                        _vertex = Vertex.None;
                        _groupToChange = group;
                        Cursor = Application.Current.FindResource ("PanCursor") as Cursor;
                    }

                    // A forced tool overrides the chosen mode but keeps the target group, so with
                    // the Rotate tool a press anywhere on a triangle rotates it; over empty canvas
                    // the forced tool does nothing.
                    if (_forcedInputMode != MouseInputMode.None) {
                        switch (_forcedInputMode) {
                            case MouseInputMode.RotateTriangle:
                                _rotateEdge = RotateEdge.None;
                                _desiredInputMode = MouseInputMode.RotateTriangle;
                                Cursor = Application.Current.FindResource ("RotateCursor") as Cursor;
                                break;

                            case MouseInputMode.ScaleTriangle:
                                _desiredInputMode = MouseInputMode.ScaleTriangle;
                                Cursor = Application.Current.FindResource ("ScaleCursor") as Cursor;
                                break;
                        }
                    }
                }
            }

            DebugWriteLine (text);
            DebugWriteLine ("Rotate: (" + ((double)group.RotateVisuals[0].GetValue (Canvas.LeftProperty)).ToString () + ", " + ((double)group.RotateVisuals[0].GetValue (Canvas.TopProperty)).ToString () + "); " + ((double)group.RotateVisuals[0].Width).ToString ());
            DebugWriteLine (group.ToString (true));
            DebugWriteLine ("");
        }

        /// <summary>
        /// Treats the toolbar as a rectangle at the canvas origin whose size includes its margins;
        /// with a height of 26 and margins of 4, Y must lie in [0, 34).
        /// </summary>
        private bool PerformHitTestOnToolbar (Point p)
        {
            if (p.X < 0 || p.Y < 0)
                return false;
            if (p.X >= _toolbar.ActualWidth + _toolbar.Margin.Left + _toolbar.Margin.Right)
                return false;
            if (p.Y >= _toolbar.ActualHeight + _toolbar.Margin.Top + _toolbar.Margin.Bottom)
                return false;
            return true;
        }

		/// <summary>
		/// Clears the scaling, moving, rotating and vertex flags that drive each triangle's
		/// highlight.
		/// </summary>
		private void FlushHitTestFlagsForAllTransforms() {
			foreach (var group in CoefficientGroups) {
				group.IsScaling       = false;
				group.IsMoving        = false;
				group.IsRotating      = false;
				group.IsMovingVertex  = false;
			}
			// The final groups exist once a layer is drawn. It is called on load and on every mouse-up.
			if (FinalCoefficientGroup == null)
				return;
			FinalCoefficientGroup.IsScaling      = false;
			FinalCoefficientGroup.IsMoving       = false;
			FinalCoefficientGroup.IsRotating     = false;
			FinalCoefficientGroup.IsMovingVertex = false;
			FinalPostCoefficientGroup.IsScaling      = false;
			FinalPostCoefficientGroup.IsMoving       = false;
			FinalPostCoefficientGroup.IsRotating     = false;
			FinalPostCoefficientGroup.IsMovingVertex = false;

		}

		#endregion

		#region GUI

		/// <summary>
		/// Called once the control has loaded; does nothing unless debugging is enabled.
		/// </summary>
		private void InitializeDebugVisuals() {
			_debugText = null;
			if(!_enableDebugging)
				return;

			_debugText                   = new TextBlock();
			_debugText.SetValue(LeftProperty, (double)8);
			_debugText.SetValue(TopProperty, (double)8);
			_debugText.FontFamily        = new FontFamily("Courier New");
			_debugText.FontSize          = 14.0f;
			_debugText.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = this });
			_debugText.TextWrapping      = TextWrapping.Wrap;
			_debugText.IsHitTestVisible  = false;
			_debugText.SetValue(ZIndexProperty, (int)1000);
			_debugText.Padding           = new Thickness(8);
			_debugText.Text              = "";
			ResetDebugVisuals();

			RedrawDebugVisuals();
		}
		/// <summary>
		/// Stretches the debug text over the whole canvas after a resize.
		/// </summary>
		private void RedrawDebugVisuals() {
			if(_debugText != null) {
				_debugText.Width  = ActualWidth;
				_debugText.Height = ActualHeight;
			}
		}
		/// <summary>
		/// Puts the debug text back after InvokeGlobalRedraw has cleared the children.
		/// </summary>
		private void ResetDebugVisuals() {
			if(_debugText != null)
				Children.Add(_debugText);
		}

		private void DebugFlushOutput() {
			if(_debugText == null)
				return;

			_debugText.Text = "";
		}
		private void DebugWrite(string text) {
			if(_debugText == null)
				return;

			_debugText.Text += text;
		}
		private void DebugWriteLine(string text) {
			if(_debugText == null)
				return;

			DebugWrite(text + "\r\n");
		}

		/// <summary>
		/// The canvas centre in pixels, which is grid (0, 0) before the camera offset is applied.
		/// </summary>
		private Vector GridOrigin {
			get {
				return new Vector(ActualWidth / 2, ActualHeight / 2);
			}
		}
		/// <summary>
		/// The target group's (C, F) origin in grid units; requires _groupToChange to be set.
		/// </summary>
		private Vector TransformOrigin {
			get {
				return new Vector(_groupToChange.Ox, _groupToChange.Oy);
			}
		}
		/// <summary>
		/// The same origin in canvas pixels; Y is negated because grid Y points up and canvas Y
		/// points down.
		/// </summary>
		private Vector TransformUIOrigin {
			get {
				return new Vector(
						CoefficientGroup.StaticGridToUICoordinate(TransformOrigin.X, CameraScale, CameraOffsetX, GridOrigin.X),
						CoefficientGroup.StaticGridToUICoordinate(-TransformOrigin.Y, CameraScale, CameraOffsetY, GridOrigin.Y)
				);
			}
		}
		private Vector NormalizeAndTransformVector(Vector v, Vector origin) {
			return NormalizeAndTransformVector(v.X, v.Y, origin);
		}
		/// <summary>
		/// Turns a canvas point into grid units, takes the origin away and scales the result to
		/// unit length, giving only a direction.
		/// </summary>
		private Vector NormalizeAndTransformVector(double x, double y, Vector origin) {
			Vector v = new Vector(
					CoefficientGroup.StaticUIToGridCoordinate(x, CameraScale, CameraOffsetX, GridOrigin.X),
					CoefficientGroup.StaticUIToGridCoordinate(y, CameraScale, CameraOffsetY, -GridOrigin.Y)
			);
			v -= origin;
			v.Normalize();
			return v;
		}
		/// <summary>
		/// Turns Atan2's (-π, π] range into [0, 2π): for the direction (0, -1), Atan2 gives -π/2
		/// and the result is 3π/2.
		/// </summary>
		private double GetRelativeAngleTo(Vector v, Vector origin) {
			var q = NormalizeAndTransformVector(v, origin);
			var a = Math.Atan2(q.Y, q.X);

			if(q.Y >= 0)
				return a;
			else
				return 2 * Math.PI + a;
		}
		private double GetRelativeAngleTo(double x, double y, Vector origin) {
			return GetRelativeAngleTo(new Vector(x, y), origin);
		}
		/// <summary>
		/// Expects a unit vector, as callers normalize first. The angle starts at (1, 0), then
		/// passes (0, -1) at π/2, (-1, 0) at π and (0, 1) at 3π/2, and comes back to (1, 0) at 2π,
		/// so the range is [0, 2π].
		/// </summary>
		private double NormalizedAngleOf(Vector a) {
			if(a.Y < 0)
				return Math.Acos(a * new Vector(1, 0));
			else
				return Math.PI + Math.Acos(a * new Vector(-1, 0));
		}

		#endregion

		#region Action Methods

		/// <summary>
		/// Converts an index into the list of visuals into a data container. This data container can be used to index the Layer.Transforms
		/// element, or either of the FinalCoefficientGroup or FinalPostCoefficientGroup CoefficientGroups.
		/// </summary>
		/// <returns>A <see cref="TransformLocation"/></returns>
		/// <param name='triangleIndex'>Index.</param>
		private TransformLocation TransformForTriangleIndex (int triangleIndex)
        {
            return TransformForTriangleIndex (triangleIndex, Layer);
        }
        /// <summary>
        /// Negative indexes are final: -1 is the final transform and anything lower is its post
        /// transform, both with TransformIndex -1. Without a layer the result is normal transform
        /// 0. An index at or past n becomes a post transform: with 3 transforms, index 5 is the
        /// post of transform 2.
        /// </summary>
        private TransformLocation TransformForTriangleIndex (int triangleIndex, MetaphysisLayer concerningLayer)
        {
            if (triangleIndex < 0)
                // Final transform
                return new TransformLocation () {
                    IsFinalTransform = true,
                    IsPostTransform = (triangleIndex < -1),
                    TransformIndex = -1
                };

            if (concerningLayer == null)
                return new TransformLocation () {
                    IsFinalTransform = false,
                    IsPostTransform = false,
                    TransformIndex = 0
                };

            if (triangleIndex >= 0 && triangleIndex < concerningLayer.Transforms.Count)
                // Normal transform
                return new TransformLocation () {
                    IsFinalTransform = false,
                    IsPostTransform = false,
                    TransformIndex = triangleIndex
                };
            else
                // Post transform
                return new TransformLocation () {
                    IsFinalTransform = false,
                    IsPostTransform = true,
                    TransformIndex = (triangleIndex - concerningLayer.Transforms.Count)
                };
        }

        private int TriangleIndexForTransform (TransformLocation source)
        {
            return TriangleIndexForTransform (source, Layer);
        }
        private int TriangleIndexForTransform (TransformLocation source, MetaphysisLayer concerningLayer)
        {
            return TriangleIndexForTransform (source.TransformIndex, source.IsPostTransform, source.IsFinalTransform, concerningLayer);
        }
        private int TriangleIndexForTransform (int transformIndex, bool isPost, bool isFinal)
        {
            return TriangleIndexForTransform (transformIndex, isPost, isFinal, Layer);
        }
        /// <summary>
        /// The inverse of the mapping above: with 3 transforms, post transform 1 gives 4; for final
        /// locations the transform index is ignored.
        /// </summary>
        private int TriangleIndexForTransform (int transformIndex, bool isPost, bool isFinal, MetaphysisLayer concerningLayer)
        {
            if (isPost && isFinal)
                return -2;
            if (!isPost && isFinal)
                return -1;
            if (isPost)
                return transformIndex + concerningLayer.Transforms.Count;
            return transformIndex;
        }

        /// <summary>
        /// Returns null for any index outside -2 .. Count-1, including int.MinValue.
        /// </summary>
        private CoefficientGroup GroupForIndex (int index)
        {
            if (index == -1)
                return FinalCoefficientGroup;
            if (index == -2)
                return FinalPostCoefficientGroup;
            if (index >= 0 && index < CoefficientGroups.Count)
                return CoefficientGroups[index];
            return null;
        }

        /// <summary>
        /// Scans -2, -1 and then the list in order; each editable hit replaces the earlier one, so
        /// list groups win over the final groups and post groups over normal ones.
        /// </summary>
        private CoefficientGroup GroupForPoint (Point point)
        {
            CoefficientGroup group = null;

            for (int groupIndex = -2; groupIndex < CoefficientGroups.Count; groupIndex++) {
                bool editable = false;
                CoefficientGroup iterGroup = GroupForIndex (groupIndex);
                if (iterGroup != null && iterGroup.HitsTriangleArea (point) && iterGroup.Opacity >= 0.5) {
                    if (iterGroup.Location.IsPostTransform)
                        editable = EnablePostTransformEdit;
                    else if (!iterGroup.Location.IsPostTransform)
                        editable = true;

                    if (editable)
                        group = iterGroup;
                }
            }

            return group;
        }
        /// <summary>
        /// int.MinValue, set when a press hits a group that is neither listed nor final, fails here
        /// and disables the selection-only buttons.
        /// </summary>
        private bool IsValidTriangleIndex (int index)
        {
            return (index >= -2 && index < CoefficientGroups.Count);
        }

        /// <summary>
        /// Builds both context menus and the toolbar once; every item's Tag names its action, which
        /// the click handlers switch on.
        /// </summary>
        private void InitializeUserCommandInterface ()
        {
            // Right click context menu
            _rightClickMenu = new ContextMenu ();
            _undoMenu = new MenuItem () { Tag = ContextMenuItem.Undo, Header = "Undo", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconUnDo") as ImageSource) };
            _rightClickMenu.Items.Add (_undoMenu);
            _redoMenu = new MenuItem () { Tag = ContextMenuItem.Redo, Header = "Redo", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconReDo") as ImageSource) };
            _rightClickMenu.Items.Add (_redoMenu);
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.ResetLayer, Header = "Reset layer content", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconNewFlame") as ImageSource) });
            // Separators are disabled MenuItems, so the loops below, which cast every entry to
            // MenuItem, also go over them.
            _rightClickMenu.Items.Add (CreateContextMenuSeparator ());
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.AddTriangle, Header = "Add new transform", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconAddTransform") as ImageSource) });
            _rightClickMenu.Items.Add (CreateContextMenuSeparator ());
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.WorldRotateLeft, Header = "Rotate world counter-clockwise", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconRotateLeft") as ImageSource) });
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.WorldRotateRight, Header = "Rotate world clockwise", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconRotateRight") as ImageSource) });
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.WorldFlipH, Header = "Flip world horizontal", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconHorzFlip") as ImageSource) });
            _rightClickMenu.Items.Add (new MenuItem () { Tag = ContextMenuItem.WorldFlipV, Header = "Flip world vertical", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconVertFlip") as ImageSource) });

            _rightClickMenuTriangle = new ContextMenu ();
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.ResetTriangle, Header = "Reset triangle", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconReset") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (CreateContextMenuSeparator ());
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.AddTriangle, Header = "Add new transform", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconAddTransform") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.CloneTriangle, Header = "Duplicate transform", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconCloneTransform") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.DeleteTriangle, Header = "Delete transform", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconRemoveTransform") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (CreateContextMenuSeparator ());
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.RotateLeft, Header = "Rotate counter-clockwise", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconRotateLeft") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.RotateRight, Header = "Rotate clockwise", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconRotateRight") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.FlipH, Header = "Flip horizontal", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconHorzFlip") as ImageSource) });
            _rightClickMenuTriangle.Items.Add (new MenuItem () { Tag = ContextMenuItem.FlipV, Header = "Flip vertical", Icon = CreateIconImageOfImageSource (Application.Current.FindResource ("ToolbarIconVertFlip") as ImageSource) });

            // Toolbar
            StackPanel panel = new StackPanel () {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Height = 26,
                Opacity = 0.5,
                Orientation = Orientation.Horizontal,
                Margin = new Thickness (4)
            };
            // A high Z index keeps the toolbar above the triangle visuals whatever order the
            // children are added in.
            panel.SetValue (Canvas.ZIndexProperty, 1000);

            panel.Children.Add (CreateToolbarButton (ToolbarItem.AddTransform, false, false, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.CloneTransform, false, true, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.RemoveTransform, false, true, null));
            panel.Children.Add (CreateToolbarSeparator ());
            panel.Children.Add (CreateToolbarButton (ToolbarItem.Copy, false, true, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.Paste, false, true, null));
            panel.Children.Add (CreateToolbarSeparator ());
            panel.Children.Add (CreateToolbarButton (ToolbarItem.HorzFlip, false, true, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.VertFlip, false, true, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.RotateLeft, false, true, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.RotateRight, false, true, null));
            panel.Children.Add (CreateToolbarSeparator ());
            // Pointer, Rotate and Scale share the InputMode group, so checking one unchecks the
            // others; Pointer starts checked.
            panel.Children.Add (CreateToolbarButton (ToolbarItem.Pointer, true, true, false, "InputMode"));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.Rotate, true, false, "InputMode"));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.Scale, true, false, "InputMode"));
            panel.Children.Add (CreateToolbarSeparator ());
            // Reads EnablePostTransformEdit while the constructor is still running, before any
            // caller can set it, so the button starts unchecked.
            panel.Children.Add (CreateToolbarButton (ToolbarItem.ModePX, true, EnablePostTransformEdit, false, null));
            panel.Children.Add (CreateToolbarButton (ToolbarItem.ModeFX, true, false, null));

            _toolbar = panel;

            // Context menu item clicks
            foreach (MenuItem item in _rightClickMenu.Items)
                item.Click += new RoutedEventHandler (OnMenuItemClick);
            foreach (MenuItem item in _rightClickMenuTriangle.Items)
                item.Click += new RoutedEventHandler (OnMenuItemClick);

            // Other initialization
            _coordinates = new TextBlock ();
            _coordinates.TextAlignment = TextAlignment.Right;
            _coordinates.FontFamily = new FontFamily ("Courier New");
            _coordinates.FontSize = 12;
            // Copies the brush once; later changes to FinalTriangleBrush do not recolour the
            // readout.
            _coordinates.Foreground = FinalTriangleBrush;
            _coordinates.Height = 48;
            _coordinates.Width = 72;
            _coordinates.Opacity = 0.4;
        }

        private Image CreateIconImageOfImageSource (ImageSource src)
        {
            return new Image () {
                Width = 16,
                Height = 16,
                Source = src
            };
        }

        /// <summary>
        /// A disabled, 6-pixel MenuItem is used as a separator so every menu entry stays a
        /// MenuItem.
        /// </summary>
        private MenuItem CreateContextMenuSeparator ()
        {
            return new MenuItem () {
                Height = 6,
                IsEnabled = false
            };
        }

        private UIElement CreateToolbarSeparator ()
        {
            return new Grid () {
                Width = 8
            };
        }

        private ButtonBase CreateToolbarButton (ToolbarItem item, bool checkable, bool enabledOnSelectedTransformOnly, string checkableGroup)
        {
            return CreateToolbarButton (item, checkable, false, enabledOnSelectedTransformOnly, checkableGroup);
        }

        /// <summary>
        /// The icon resource key is "ToolbarIcon" followed by the item name, so ToolbarItem.Copy
        /// loads "ToolbarIconCopy"; the Tag carries the item type and group for the click handler.
        /// </summary>
        private ButtonBase CreateToolbarButton (ToolbarItem item, bool checkable, bool isChecked, bool enabledOnSelectedTransformOnly, string checkableGroup)
        {
            string itemAsStr = item.ToString ();
            ButtonBase button;
            if (checkable) {
                button = new ToggleButton ();
                (button as ToggleButton).IsChecked = isChecked;
            } else {
                button = new Button ();
            }
            button.Style = Application.Current.FindResource (checkable ? "CheckableToolbarIcon" : "ToolbarIcon") as Style;
            button.Content = new Image () { Source = Application.Current.FindResource ("ToolbarIcon" + itemAsStr) as ImageSource };
            button.Tag = new ToolbarItemInfo () {
                ItemType = item,
                EnabledOnSelectedTransformOnly = enabledOnSelectedTransformOnly,
                IsCheckable = checkable,
                CheckableGroup = checkableGroup
            };
            button.Click += new RoutedEventHandler (OnToolbarButtonClick);
            return button;
        }

        /// <summary>
        /// Buttons flagged as needing a selection are enabled only while _lastClickedTriangle is
        /// valid; all others stay enabled.
        /// </summary>
        private void SetToolbarButtonEnabledState ()
        {
            foreach (UIElement element in _toolbar.Children) {
                ButtonBase button = element as ButtonBase;
                if (button != null) {
                    ToolbarItemInfo info = (ToolbarItemInfo)button.Tag;
                    if (info.EnabledOnSelectedTransformOnly)
                        button.IsEnabled = IsValidTriangleIndex (_lastClickedTriangle);
                    else
                        button.IsEnabled = true;
                }
            }
        }

        private void SetToolbarVisibility (bool visible)
        {
            if (_toolbarVisibility == visible)
                return;

            // Fades from 0.5 to 1.0 when shown and back again when hidden, over half a second.
            _toolbar.BeginAnimation (UIElement.OpacityProperty, new DoubleAnimation (visible ? 0.5 : 1.0, visible ? 1.0 : 0.5, TimeSpan.FromMilliseconds (500)));

            _toolbarVisibility = visible;
        }

        /// <summary>
        /// Makes the toggles of one group act like radio buttons; toggles with a null group, ModePX
        /// and ModeFX, are left to their own handlers.
        /// </summary>
        private void ToolbarButtonInCheckableGroupClickCallback (ToolbarItem clicked, string group)
        {
            if(group == null)
                return;

            foreach (UIElement element in _toolbar.Children) {
                ButtonBase button = element as ButtonBase;
                if (button != null) {
                    ToolbarItemInfo info = (ToolbarItemInfo)button.Tag;
                    if (info.IsCheckable && info.CheckableGroup == group) {
                        ToggleButton toggle = button as ToggleButton;
                        toggle.IsChecked = (info.ItemType == clicked);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search over the toolbar; returns null if no button has that item type.
        /// </summary>
        private ButtonBase FindToolbarButton (ToolbarItem item)
        {
            foreach (UIElement element in _toolbar.Children) {
                ButtonBase button = element as ButtonBase;
                if (button != null) {
                    ToolbarItemInfo info = (ToolbarItemInfo)button.Tag;
                    if (info.ItemType == item)
                        return button;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the canvas point to screen pixels, truncated to whole numbers, and moves the
        /// system cursor through Windows Forms.
        /// </summary>
        private void SetCursorPosition (Point pointRelativeToUI)
        {
            _lockMouseMoveEvent = true;

            Point point = this.PointToScreen (pointRelativeToUI);
            System.Drawing.Point before = new System.Drawing.Point ((int)point.X, (int)point.Y);

            Forms.Cursor.Position = before;

            _lockMouseMoveEvent = false;
        }

        /// <summary>
        /// Writes back only the right-clicked group, then redraws and hit tests; unlike the global
        /// announce, it does not rebuild the groups from the layer.
        /// </summary>
        private void LocalAnnounceUpdateProperties ()
        {
            if (_menuItemGroupContext != null)
                WritePropertiesOfSingleTransformToLayer (_menuItemGroupContext);
            ForceVisualsToRedraw ();
        }
        /// <summary>
        /// Writes the right-clicked group back, tells listeners, then rebuilds every group from
        /// Layer, so group edits not yet written to the layer are replaced by the layer's values.
        /// </summary>
        private void GlobalAnnounceUpdateProperties ()
        {
            if (_menuItemGroupContext != null)
                WritePropertiesOfSingleTransformToLayer (_menuItemGroupContext);
            if (RaisedGlobalChange != null)
                RaisedGlobalChange (this, new System.EventArgs ());
            DrawLayer (Layer);
            ForceVisualsToRedraw ();
        }

        /// <summary>
        /// The location picks the target: the final transform or Transforms[TransformIndex], and
        /// within it the post matrix or the normal one.
        /// </summary>
        private void WritePropertiesOfSingleTransformToLayer (CoefficientGroup group)
        {
            TransformObject transform;
            if (group.Location.IsFinalTransform)
                transform = Layer.FinalTransform;
            else
                transform = Layer.Transforms[group.Location.TransformIndex];

            if (group.Location.IsPostTransform)
                transform.PostTransform.Inject (group.A, group.B, group.C, group.D, group.E, group.F);
            else
                transform.Transform.Inject (group.A, group.B, group.C, group.D, group.E, group.F);
        }

        /// <summary>
        /// Writes both matrices of one transform: with 5 transforms, transform 2 takes its groups
        /// from list indexes 2 and 7.
        /// </summary>
        private void WritePropertiesOfTransformIndexToLayer (int transformIndex, MetaphysisLayer layer, bool final)
        {
            CoefficientGroup normal;
            CoefficientGroup post;
            if (final) {
                normal = FinalCoefficientGroup;
                post = FinalPostCoefficientGroup;
            } else {
                normal = CoefficientGroups[TriangleIndexForTransform (transformIndex, false, false, layer)];
                post = CoefficientGroups[TriangleIndexForTransform (transformIndex, true, false, layer)];
            }

            WritePropertiesOfSingleTransformToLayer (normal);
            WritePropertiesOfSingleTransformToLayer (post);
        }

        #region Menu Commands

        /// <summary>
        /// Toolbar actions apply to the selected triangle, while context-menu actions apply to the
        /// right-clicked one.
        /// </summary>
        private void OnToolbarButtonClick (object sender, RoutedEventArgs e)
        {
            ToolbarItemInfo info = (ToolbarItemInfo)(sender as ButtonBase).Tag;
            CoefficientGroup contextGroup = GroupForIndex (_lastClickedTriangle);

            // Updates the radio group first, so the new tool shows checked before its mode takes
            // effect.
            if (info.IsCheckable)
                ToolbarButtonInCheckableGroupClickCallback (info.ItemType, info.CheckableGroup);

            switch (info.ItemType) {
                case ToolbarItem.AddTransform:
                    AddTransformAction (contextGroup);
                    break;

                case ToolbarItem.CloneTransform:
                    CloneTransformAction (contextGroup);
                    break;

                case ToolbarItem.RemoveTransform:
                    RemoveTransformAction (contextGroup);
                    break;

                case ToolbarItem.Copy:
                    CopyTransformAction (contextGroup);
                    break;

                case ToolbarItem.Paste:
                    PasteTransformAction (contextGroup);
                    break;

                case ToolbarItem.HorzFlip:
                    HFlipTransformAction (contextGroup);
                    break;

                case ToolbarItem.VertFlip:
                    VFlipTransformAction (contextGroup);
                    break;

                case ToolbarItem.RotateLeft:
                    LRotateTransformAction (contextGroup);
                    break;

                case ToolbarItem.RotateRight:
                    RRotateTransformAction (contextGroup);
                    break;

                case ToolbarItem.Pointer:
                    _forcedInputMode = MouseInputMode.None;
                    break;

                case ToolbarItem.Rotate:
                    _forcedInputMode = MouseInputMode.RotateTriangle;
                    break;

                case ToolbarItem.Scale:
                    _forcedInputMode = MouseInputMode.ScaleTriangle;
                    break;

                case ToolbarItem.ModePX:
                    // Post triangles become hit-testable and editable only while this mode is on.
                    EnablePostTransformEdit = !EnablePostTransformEdit;
                    (sender as ToggleButton).IsChecked = EnablePostTransformEdit;

                    LocalAnnounceUpdateProperties ();
                    break;

                case ToolbarItem.ModeFX:
                    // The final opacity is set in DrawLayer, so the global announce, which
                    // rebuilds from the layer, is needed to show or hide the final triangle.
                    Layer.EnableFinalTransform = !Layer.EnableFinalTransform;
                    (sender as ToggleButton).IsChecked = Layer.EnableFinalTransform;

                    GlobalAnnounceUpdateProperties ();
                    break;
            }
        }

        private void OnMenuItemClick (object sender, RoutedEventArgs e)
        {
            // The group was found by GroupForPoint on the right press; it is null when the click
            // was over empty canvas.
            CoefficientGroup contextGroup = _menuItemGroupContext;

            switch (((ContextMenuItem)(sender as MenuItem).Tag)) {
                case ContextMenuItem.ResetLayer:
                    ResetEditorAction ();
                    break;

                case ContextMenuItem.ResetTriangle:
                    ResetTransformAction (contextGroup);
                    break;

                case ContextMenuItem.AddTriangle:
                    AddTransformAction (contextGroup);
                    break;

                case ContextMenuItem.CloneTriangle:
                    CloneTransformAction (contextGroup);
                    break;

                case ContextMenuItem.DeleteTriangle:
                    RemoveTransformAction (contextGroup);
                    break;

                case ContextMenuItem.RotateRight:
                    RRotateTransformAction (contextGroup);
                    break;

                case ContextMenuItem.RotateLeft:
                    LRotateTransformAction (contextGroup);
                    break;

                case ContextMenuItem.WorldRotateRight:
                    RRotateEditorAction ();
                    break;

                case ContextMenuItem.WorldRotateLeft:
                    LRotateEditorAction ();
                    break;

                case ContextMenuItem.FlipH:
                    HFlipTransformAction (contextGroup);
                    break;

                case ContextMenuItem.FlipV:
                    VFlipTransformAction (contextGroup);
                    break;

                case ContextMenuItem.WorldFlipH:
                    HFlipEditorAction ();
                    break;

                case ContextMenuItem.WorldFlipV:
                    VFlipEditorAction ();
                    break;

                case ContextMenuItem.Undo:
                    UndoEditorAction ();
                    break;

                case ContextMenuItem.Redo:
                    RedoEditorAction ();
                    break;
            }

            // Clears the highlight OnMouseUp set on the right-clicked group and drops the context,
            // so later announces write nothing extra.
            if (_menuItemGroupContext != null)
                _menuItemGroupContext.IsMoving = false;
            _menuItemGroupContext = null;
        }
        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Runs on the worker thread that raised SelectedTriangleCoeffsChanged. Layer is a
        /// dependency property and can only be read on the UI thread, hence the synchronous Invoke.
        /// </summary>
        private void OnLayerNeedsUpdate (object sender, System.EventArgs e)
        {
            var editor = sender as TriangleEditor;
            MetaphysisLayer layer = null;

            // Get the layer first
            Dispatcher.Invoke ((ActionDelegate)(() =>
            {
                layer = editor.Layer;
            }));
            if (layer == null)
                return;

            // Write the layer without causing constant updates
            layer.DoNotFireChangeEvents = true;
            // The writes run on the UI thread, which owns the groups; they cover each transform's
            // normal and post matrices and then the two final matrices.
            Dispatcher.BeginInvoke ((ActionDelegate)(() =>
            {
                for (int i = 0; i < layer.Transforms.Count; i++)
                    WritePropertiesOfTransformIndexToLayer (i, layer, false);
                WritePropertiesOfTransformIndexToLayer (-1, layer, true);
            }));
            layer.DoNotFireChangeEvents = false;

            // Update preview
            Global.UpdateThumbnailOfLayer (layer);
        }

        private void OnMouseWheel (object sender, MouseWheelEventArgs e)
        {
            // One standard wheel notch gives a Delta of ±120, so the factor is 1.2, and a smaller
            // delta gives the matching part of that step. Scrolling up
            // multiplies the scale by 1.2 and scrolling down divides it by 1.2. The zoom is
            // clamped to [0.2, 10].
            double delta = Math.Pow (1.2, Math.Abs (e.Delta) / 120.0);
            // With a scale of 9, one notch up gives 10.8, which the clamp below lowers to 10.
            double scale = CameraScale;

            if (e.Delta < 0)
                scale /= delta;
            else // delta 0 is impossible, as it doesn't register a mouse wheel event
                scale *= delta;

            if (scale < 0.2)
                scale = 0.2;

            if (scale > 10)
                scale = 10;

            // Setting the scale already redraws through its callback; the grid also follows
            // through its binding.
            CameraScale = scale;
            InvokeGlobalRedraw ();
            _grid.InvalidateVisuals ();
        }

        /// <summary>
        /// Left press starts the mode the last hover chose, middle press pans, and any other press
        /// picks a context menu and starts no drag.
        /// </summary>
        private void OnMouseDown (object sender, MouseButtonEventArgs e)
        {
            if (_menuItemGroupContext != null) {
                _menuItemGroupContext.IsMoving = false;
                _menuItemGroupContext = null;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
                _currentInputMode = _desiredInputMode;
            else if (e.MiddleButton == MouseButtonState.Pressed)
                _currentInputMode = MouseInputMode.PanCamera;
            else {
                // On a right click, the menu is chosen by the group found under the point.
                _menuItemGroupContext = GroupForPoint (e.GetPosition (this));
                if (_menuItemGroupContext != null)
                    ContextMenu = _rightClickMenuTriangle;
                else
                    ContextMenu = _rightClickMenu;
                _currentInputMode = MouseInputMode.None;
            }

            Point pos = e.GetPosition (this);
            _initialMouseLocation = new Vector (pos.X, pos.Y);
            _initialDragOperation = true;
            // Pixels relative to the canvas centre, divided by the zoom and base scale, with Y
            // flipped to point up.
            _initialLocalLocation = (_initialMouseLocation - GridOrigin) / (CameraScale * CoefficientGroup.BaseScale);
            _initialLocalLocation.Y = -_initialLocalLocation.Y;

            if (_groupToChange != null) {
                // The (A, D) and (B, E) columns are the triangle's two axes; their lengths are
                // kept so rotating changes only their direction.
                Vector vx = new Vector (_groupToChange.A, _groupToChange.D);
                Vector vy = new Vector (_groupToChange.B, _groupToChange.E);
                Vector vc = _initialMouseLocation - TransformUIOrigin;
                vc.Normalize ();

                _lenX = vx.Length;
                vx.Normalize ();
                _lenY = vy.Length;
                vy.Normalize ();

                _alpha = NormalizedAngleOf (vx);
                _beta = NormalizedAngleOf (vy);
                // The angle between the axes, which rotation keeps so the triangle's shear does
                // not change.
                _tau = _alpha - _beta;

                _alpha0 = NormalizedAngleOf (vc);

                // Rotating by -theta0 makes the edge from (A, D) to (B, E) horizontal, and the Y
                // after that rotation measures distance across that edge. B0old is that value for
                // (A, D); B0new is the value for the pressed point relative to (C, F), and their
                // difference lets a scale drag begin at factor 1.
                double theta0 = Math.Atan2 (_groupToChange.E - _groupToChange.D, _groupToChange.B - _groupToChange.A);
                double B0old = Math.Sin (-theta0) * _groupToChange.A + Math.Cos (-theta0) * _groupToChange.D;
                double B0new = Math.Sin (-theta0) * (_initialLocalLocation.X - _groupToChange.C) + Math.Cos (-theta0) * (_initialLocalLocation.Y - _groupToChange.F);
                _delta0 = B0old - B0new;

                // Selection follows left presses only: list groups use their list index, the final
                // groups -1 and -2, and any other group int.MinValue, which counts as no
                // selection.
                if (e.LeftButton == MouseButtonState.Pressed) {
                    if (!CoefficientGroups.Contains (_groupToChange)) {
                        if (_groupToChange == FinalCoefficientGroup)
                            _lastClickedTriangle = -1;
                        else if (_groupToChange == FinalPostCoefficientGroup)
                            _lastClickedTriangle = -2;
                        else
                            _lastClickedTriangle = int.MinValue;
                    } else {
                        _lastClickedTriangle = CoefficientGroups.IndexOf (_groupToChange);
                    }
                    SetToolbarButtonEnabledState ();
                    if (SelectedTriangleChanged != null)
                        SelectedTriangleChanged (this, new EventArgs ());
                }
            }
        }

        /// <summary>
        /// Ends any drag, then hit tests at the release point, so the cursor and target match where
        /// the pointer now is.
        /// </summary>
        private void OnMouseUp (object sender, MouseButtonEventArgs e)
        {
            _currentInputMode = MouseInputMode.None;
            _rotateEdge = RotateEdge.None;
            _vertex = Vertex.None;
            _previousMouseLocation = new Vector (-1, -1);
            _initialMouseLocation = new Vector (-1, -1);
            _initialDragOperation = false;
            _moveModifierX = 0;
            _moveModifierY = 0;
            _groupToChange = null;
            FlushHitTestFlagsForAllTransforms ();
            PerformGlobalHitTest (e.GetPosition (this));

            // Keeps the right-clicked triangle highlighted while its context menu is open.
            if (_menuItemGroupContext != null)
                _menuItemGroupContext.IsMoving = true;
        }

        private void OnMouseMove (object sender, MouseEventArgs e)
        {
            if (_lockMouseMoveEvent)
                return;

            Point pos = e.GetPosition (this);
            Vector v = new Vector (pos.X, pos.Y);
            Vector vCursorReading = (v - GridOrigin) / (CameraScale * CoefficientGroup.BaseScale);
            vCursorReading.Y = -vCursorReading.Y;

            // Rounds to 3 decimals and swaps the culture's decimal separator for a point, so
            // 1,23456 shows as 1.235.
            string x = ("X: " + Math.Round (vCursorReading.X, 3).ToString ().Replace (Metaphysis.Core.Helpers.DecimalSeparator, "."));
            string y = ("Y: " + Math.Round (vCursorReading.Y, 3).ToString ().Replace (Metaphysis.Core.Helpers.DecimalSeparator, "."));
            _coordinates.Text = x + "\r\n" + y;

            // A held middle button turns any move into a pan, even if the press started no mode.
            if (e.MiddleButton == MouseButtonState.Pressed)
                _currentInputMode = MouseInputMode.PanCamera;

            // With no active drag, a move only updates the hover target, mode and cursor.
            if (_currentInputMode == MouseInputMode.None) {
                PerformGlobalHitTest (pos);
                return;
            }
            if ((_currentInputMode != MouseInputMode.PanCamera) && _groupToChange == null)
                return;

            if (_previousMouseLocation.X < 0 && _previousMouseLocation.Y < 0) {
                _previousMouseLocation = v;
                return;
            }

            Vector delta = (v - _previousMouseLocation);
            Vector deltaTransformed = new Vector (delta.X, delta.Y);

            // On the first real delta of a drag, the larger component picks the axis: a delta of
            // (5, 2) frees X and stores F, the Y coordinate, to hold it fixed.
            if (_initialDragOperation && _currentInputMode != MouseInputMode.PanCamera) {
                if (Math.Abs (delta.X) > Math.Abs (delta.Y)) {
                    _moveModifierY = 0;
                    _moveModifierX = 1;
                    _moveSnapValue = _groupToChange.F;
                } else {
                    _moveModifierX = 0;
                    _moveModifierY = 1;
                    _moveSnapValue = _groupToChange.C;
                }
                _initialDragOperation = false;
            }

            switch (_currentInputMode) {
                case MouseInputMode.MoveTriangle:
                    // While Left Shift is held, the delta along the locked axis is zeroed and the
                    // locked coordinate is restored to its value from the start of the drag.
                    if (Keyboard.IsKeyDown (Key.LeftShift)) {
                        delta.X *= _moveModifierX;
                        delta.Y *= _moveModifierY;
                        if (_moveModifierX == 0)
                            _groupToChange.C = _moveSnapValue;
                        else
                            _groupToChange.F = _moveSnapValue;
                    }
                    _groupToChange.UserMove (delta);
                    // While Left Alt is held, the origin is rounded to _gridAccurancy decimals:
                    // 0.12345 becomes 0.123.
                    if (Keyboard.IsKeyDown (Key.LeftAlt)) {
                        _groupToChange.C = Math.Round (_groupToChange.C, _gridAccurancy);
                        _groupToChange.F = Math.Round (_groupToChange.F, _gridAccurancy);
                    }
                    _groupToChange.IsMoving = true;
                    break;

                case MouseInputMode.RotateTriangle:
                    Vector vc = v - TransformUIOrigin;
                    vc.Normalize ();

                    // Only the pointer's angle around the origin varies during the drag; the axes
                    // are rebuilt from it with the stored lengths, and (B, E) stays _tau away from
                    // (A, D).
                    double alpha = -_alpha + NormalizedAngleOf (vc) - _alpha0;

                    _groupToChange.A = Math.Cos (alpha) * _lenX;
                    _groupToChange.D = Math.Sin (alpha) * _lenX;

                    _groupToChange.B = Math.Cos (alpha + _tau) * _lenY;
                    _groupToChange.E = Math.Sin (alpha + _tau) * _lenY;

                    _groupToChange.IsRotating = true;
                    break;

                case MouseInputMode.ScaleTriangle:
                    // The scale is the ratio of the pointer's distance across the edge to that of
                    // (A, D); e.g. 1.5 against 1.0 multiplies A, B, D and E by 1.5. The origin (C,
                    // F) is not changed.
                    double theta = Math.Atan2 (_groupToChange.E - _groupToChange.D, _groupToChange.B - _groupToChange.A);
                    double B0old = Math.Sin (-theta) * _groupToChange.A + Math.Cos (-theta) * _groupToChange.D;
                    // Because the coefficients are multiplied on each event, B0old grows with
                    // them, and a pointer that does not move gives a factor of 1 on the next
                    // event.
                    double B0new = Math.Sin (-theta) * (vCursorReading.X - _groupToChange.C) + Math.Cos (-theta) * (vCursorReading.Y - _groupToChange.F) + _delta0;
                    double scale = B0new / B0old;
                    _groupToChange.A *= scale;
                    _groupToChange.B *= scale;
                    _groupToChange.D *= scale;
                    _groupToChange.E *= scale;
                    _groupToChange.IsScaling = true;
                    break;

                // Pixel deltas go straight into the offsets; each change redraws through the
                // property callback.
                case MouseInputMode.PanCamera:
                    CameraOffsetX += deltaTransformed.X;
                    CameraOffsetY += deltaTransformed.Y;
                    break;

                case MouseInputMode.MoveVertex:
                    _groupToChange.UserMoveVertex (delta, _vertex);
                    _groupToChange.IsMovingVertex = true;
                    break;
            }

            _previousMouseLocation = v;

            InvokeGlobalRedraw ();
            _grid.InvalidateVisuals ();

            // A new thread is started for each move, and the mode is read when that thread runs;
            // listeners are called on that thread.
            Thread update = new Thread (new ThreadStart (() =>
            {
                if (_currentInputMode != MouseInputMode.PanCamera)
                    if (SelectedTriangleCoeffsChanged != null)
                        SelectedTriangleCoeffsChanged (this, new EventArgs ());
            }));
            update.Start ();
        }

        private void OnCollectionUpdated (object sender, NotifyCollectionChangedEventArgs e)
        {
            InvokeGlobalRedraw ();
        }

        /// <summary>
        /// A resize moves the canvas centre, so every triangle, the debug text and the grid are
        /// laid out again.
        /// </summary>
        private void OnSizeChanged (object sender, SizeChangedEventArgs e)
        {
            InvokeGlobalRedraw ();
            RedrawDebugVisuals ();
            _grid.InvalidateVisuals ();
        }
        /// <summary>
        /// Draws whatever layer was set before loading, then creates the debug text and clears any
        /// hover flags left on the groups.
        /// </summary>
        private void OnLoadComplete (object sender, RoutedEventArgs e)
        {
            if (Layer != null)
                DrawLayer (Layer);
            else
                InvokeGlobalRedraw ();
            InitializeDebugVisuals ();
            _grid.InvalidateVisuals ();
            FlushHitTestFlagsForAllTransforms ();
        }

        #endregion

        #region Actions

        /// <summary>
        /// Appends a default transform to the layer and rebuilds every group from it.
        /// </summary>
        internal void AddTransformAction (CoefficientGroup g)
        {
            Layer.AddTransform (new TransformObject (Layer));
            GlobalAnnounceUpdateProperties ();
        }

        /// <summary>
        /// Clones the TransformObject that owns the group, so cloning a post triangle copies its
        /// owning transform and cloning a final triangle adds a copy of the final transform to the
        /// list.
        /// </summary>
        internal void CloneTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            TransformObject baseTransform;
            if (g.Location.IsFinalTransform) {
                baseTransform = Layer.FinalTransform;

            } else {
                baseTransform = Layer.Transforms[g.Location.TransformIndex];
            }
            Layer.AddTransform (baseTransform.Clone ());
            GlobalAnnounceUpdateProperties ();
        }

        /// <summary>
        /// A post triangle has its post matrix replaced with a new one; a normal triangle's
        /// transform is taken out of the layer; the final normal triangle is not removed. The
        /// groups are then rebuilt from the layer.
        /// </summary>
        internal void RemoveTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            TransformObject baseTransform;
            if (g.Location.IsFinalTransform) {
                baseTransform = Layer.FinalTransform;
            } else {
                baseTransform = Layer.Transforms[g.Location.TransformIndex];
            }

            if (g.Location.IsPostTransform) {
                baseTransform.PostTransform = new TransformMatrix (baseTransform);
                g.Opacity = EnablePostTransformEdit ? 0 : 0.75;
            } else if (!g.Location.IsFinalTransform) {
                // The final transform is not in the transform list, so it is not removed.
                Layer.RemoveTransform (g.Location.TransformIndex);
            }

            _menuItemGroupContext = null;

            GlobalAnnounceUpdateProperties ();
        }

        /// <summary>
        /// Sets the identity matrix with a zero offset; the write-back goes through
        /// _menuItemGroupContext, the group the context menu was opened on.
        /// </summary>
        internal void ResetTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            g.A = 1;
            g.B = 0;
            g.C = 0;
            g.D = 0;
            g.E = 1;
            g.F = 0;

            LocalAnnounceUpdateProperties ();
        }

        /// <summary>
        /// Keeps the triangle's six coefficients for a later paste onto any triangle.
        /// </summary>
        internal void CopyTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            // Only the numbers are stored, so later edits to the source triangle do not change
            // what is pasted.
            _copiedCoefficients = new double[] { g.A, g.B, g.C, g.D, g.E, g.F };
        }
        internal void PasteTransformAction (CoefficientGroup g)
        {
            if (g == null || _copiedCoefficients == null)
                return;

            g.A = _copiedCoefficients[0];
            g.B = _copiedCoefficients[1];
            g.C = _copiedCoefficients[2];
            g.D = _copiedCoefficients[3];
            g.E = _copiedCoefficients[4];
            g.F = _copiedCoefficients[5];

            // The group is written directly as well, since a toolbar paste has no right-clicked
            // context group.
            LocalAnnounceUpdateProperties ();
            WritePropertiesOfSingleTransformToLayer (g);
        }

        internal void HFlipTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            // Negating A and B flips the X components of both axes, mirroring the triangle left to
            // right about its own origin; C is not changed.
            g.A = -g.A;
            g.B = -g.B;

            LocalAnnounceUpdateProperties ();
            WritePropertiesOfSingleTransformToLayer (g);
        }

        internal void VFlipTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            // Negating D and E flips the Y components of both axes, mirroring the triangle top to
            // bottom about its own origin.
            g.D = -g.D;
            g.E = -g.E;

            LocalAnnounceUpdateProperties ();
            WritePropertiesOfSingleTransformToLayer (g);
        }

        internal void LRotateTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            double a, d;
            double b, e;
            a = g.A;
            d = g.D;
            b = g.B;
            e = g.E;

            // Turns both axes a quarter turn counter-clockwise: (a, d) becomes about (-d, a), e.g.
            // (1, 0) becomes (about 0, 1), as the cosine of π/2 is only near zero.
            g.A = Math.Cos (Math.PI / 2) * a - Math.Sin (Math.PI / 2) * d;
            g.D = Math.Sin (Math.PI / 2) * a + Math.Cos (Math.PI / 2) * d;

            g.B = Math.Cos (Math.PI / 2) * b - Math.Sin (Math.PI / 2) * e;
            g.E = Math.Sin (Math.PI / 2) * b + Math.Cos (Math.PI / 2) * e;

            LocalAnnounceUpdateProperties ();
            WritePropertiesOfSingleTransformToLayer (g);
        }

        internal void RRotateTransformAction (CoefficientGroup g)
        {
            if (g == null)
                return;

            double a, d;
            double b, e;
            a = g.A;
            d = g.D;
            b = g.B;
            e = g.E;

            // Turns both axes a quarter turn clockwise: (a, d) becomes about (d, -a).
            g.A = Math.Cos (-Math.PI / 2) * a - Math.Sin (-Math.PI / 2) * d;
            g.D = Math.Sin (-Math.PI / 2) * a + Math.Cos (-Math.PI / 2) * d;

            g.B = Math.Cos (-Math.PI / 2) * b - Math.Sin (-Math.PI / 2) * e;
            g.E = Math.Sin (-Math.PI / 2) * b + Math.Cos (-Math.PI / 2) * e;

            LocalAnnounceUpdateProperties ();
            WritePropertiesOfSingleTransformToLayer (g);
        }

        internal void UndoEditorAction ()
        {
            // Undo replaces the flame's layers, which clears Layer, so the flame is kept first and
            // then handed to the editor again.
            MetaphysisFlame flame = Layer.Flame;
            flame.Undo ();
            Global.RootWindow.Editor.ForceFlameUpdateAnnounceOnSubcontrols (flame);
            // The undo and redo items are refreshed from the flame after the step.
            _undoMenu.IsEnabled = flame.CanUndo;
            _redoMenu.IsEnabled = flame.CanRedo;
            LocalAnnounceUpdateProperties ();
        }

        internal void RedoEditorAction ()
        {
            // Redo replaces the flame's layers, which clears Layer, so the flame is kept first and
            // then handed to the editor again.
            MetaphysisFlame flame = Layer.Flame;
            flame.Redo ();
            Global.RootWindow.Editor.ForceFlameUpdateAnnounceOnSubcontrols (flame);
            _undoMenu.IsEnabled = flame.CanUndo;
            _redoMenu.IsEnabled = flame.CanRedo;
            LocalAnnounceUpdateProperties ();
        }

        /// <summary>
        /// The world actions move every triangle of the layer about the grid origin, so the
        /// offset (C, F) turns or mirrors together with the axes.
        /// </summary>
        internal void LRotateEditorAction ()
        {
            // The map (0, -1; 1, 0) sends (x, y) to (-y, x): an origin at (1, 0) moves to about
            // (0, 1).
            MapWorld (Math.Cos (Math.PI / 2), -Math.Sin (Math.PI / 2), Math.Sin (Math.PI / 2), Math.Cos (Math.PI / 2));
        }

        internal void RRotateEditorAction ()
        {
            MapWorld (Math.Cos (-Math.PI / 2), -Math.Sin (-Math.PI / 2), Math.Sin (-Math.PI / 2), Math.Cos (-Math.PI / 2));
        }

        internal void HFlipEditorAction ()
        {
            // Negates X across the layer: an origin at C = 0.5 moves to -0.5.
            MapWorld (-1, 0, 0, 1);
        }

        internal void VFlipEditorAction ()
        {
            MapWorld (1, 0, 0, -1);
        }

        /// <summary>
        /// Applies the 2x2 map (m11 m12; m21 m22) about the grid origin to every triangle of the
        /// layer, post transforms aside: the (A, D) and (B, E) columns and the origin (C, F) alike.
        /// </summary>
        private void MapWorld (double m11, double m12, double m21, double m22)
        {
            // Only the list holds these groups, so the final transform is not moved; the old
            // values are copied first so every new coefficient is made from values the map has not
            // yet changed.
            foreach (CoefficientGroup g in CoefficientGroups) {
                if (g.Location.IsPostTransform)
                    continue;

                double a = g.A, b = g.B, c = g.C;
                double d = g.D, e = g.E, f = g.F;

                g.A = m11 * a + m12 * d;
                g.D = m21 * a + m22 * d;
                g.B = m11 * b + m12 * e;
                g.E = m21 * b + m22 * e;
                g.C = m11 * c + m12 * f;
                g.F = m21 * c + m22 * f;
                WritePropertiesOfSingleTransformToLayer (g);
            }

            LocalAnnounceUpdateProperties ();
        }

        internal void ResetEditorAction ()
        {
            // Surround this completely so change events aren't fired
            Layer.DoNotFireChangeEvents = true;
            // Change events stay off until the layer holds one default transform again.
            Layer.Transforms.Clear ();
            Layer.AddTransform (new TransformObject (Layer));
            Layer.DoNotFireChangeEvents = false;
            GlobalAnnounceUpdateProperties ();
        }

        #endregion

        #region Other important public methods

        /// <summary>
        /// Public entry point for a full refresh. The hit test at (0, 0) lies inside the toolbar
        /// strip, so it clears the drag target and mode and fades the toolbar in.
        /// </summary>
        public void ForceVisualsToRedraw ()
        {
            InvokeGlobalRedraw ();
            RedrawDebugVisuals ();
            _grid.InvalidateVisuals ();
            PerformGlobalHitTest (new Point (0, 0));
        }

        /// <summary>
        /// Copies the matrix into the selected triangle's normal or post group according to post:
        /// with 3 transforms, selection 1 and post true update list index 4; a final selection
        /// updates -1 or -2.
        /// </summary>
        public void RedrawSelectedTransform (TransformMatrix matrix, bool post)
        {
            CoefficientGroup group = GroupForIndex (SelectedTriangleIndex);
            TransformLocation ld = group.Location;
            ld.IsPostTransform = post;
            int groupIndex = TriangleIndexForTransform (ld);
            CoefficientGroup t = GroupForIndex (groupIndex);
            t.A = matrix.A;
            t.B = matrix.B;
            t.C = matrix.C;
            t.D = matrix.D;
            t.E = matrix.E;
            t.F = matrix.F;
            LocalAnnounceUpdateProperties ();
        }

        #endregion
    }
}
