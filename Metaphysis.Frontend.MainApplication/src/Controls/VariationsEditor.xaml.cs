/*
 * A WPF editor for one transform of a layer: UpdateLayer fills the transform picker and colour
 * displays from a layer, and picking a transform sets SelectedTransform, whose change callback
 * calls UpdateTransform. UpdateTransform loads both coefficient matrices and builds one draggable
 * value box per possible variation and per possible variable. Edits in those boxes, in the sliders
 * or in the matrices are written straight back into the selected transform, and the layer
 * thumbnail is refreshed. UpdateLayer must run before a transform is selected, because the
 * transform path reads _currentValidLayer without checking it.
 */
namespace Metaphysis.Frontend.MainApplication.Controls {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Input;
    using Metaphysis.Frontend.MainApplication.Helpers;
    using Metaphysis.Core;
    using Metaphysis.Core.Data;
    using System;
    using System.ComponentModel;
    /// <summary>
    /// Interaction logic for VariationsEditor.xaml
    /// </summary>
    public partial class VariationsEditor : UserControl {
        public static readonly DependencyProperty SelectedTransformProperty;
        public static readonly DependencyProperty CurrentVisualBrushProperty;

        /// <summary>
        /// One brush object is kept and only its Color is changed, so each colour update reuses the
        /// same instance as the swatch background.
        /// </summary>
        private SolidColorBrush _colorBrush = new SolidColorBrush {
            Color = Colors.Transparent,
            Opacity = 1.0
        };

        public event CoefficientsChangedEventHandler CoefficientsChanged;
        public event EventHandler SelectedTransformChanged;

        /// <summary>
        /// Fires when CurrentVisualBrush changes and rebuilds from the stored layer; nothing
        /// happens if no layer has been set yet.
        /// </summary>
        private static void OnPropertyUpdate(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            VariationsEditor self = sender as VariationsEditor;
            self.UpdateLayer();
        }

        private static void OnSelectedTransform(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            VariationsEditor lol = sender as VariationsEditor;
            // Detaches the previous transform's handler, so that only the current transform
            // (attached in UpdateTransform) updates the view.
            if (e.OldValue != null)
                (e.OldValue as TransformObject).PropertyChanged -= lol.OnTransformPropertyChanged;
            if (e.NewValue != null)
                lol.UpdateTransform(e.NewValue as TransformObject);
            // Raised on every change, including a change to null, after the new transform is
            // loaded.
            lol.OnSelectedTransformExport(lol, new EventArgs());
        }

        static VariationsEditor() {
            SelectedTransformProperty = DependencyProperty.Register("SelectedTransform",
                                                                    typeof(TransformObject),
                                                                    typeof(VariationsEditor),
                                                                    new UIPropertyMetadata(null,
                                                                                           OnSelectedTransform));
            CurrentVisualBrushProperty = DependencyProperty.Register("CurrentVisualBrush",
                                                                     typeof(Brush),
                                                                     typeof(VariationsEditor),
                                                                     new UIPropertyMetadata(Brushes.Transparent,
                                                                                            OnPropertyUpdate));
        }

        public VariationsEditor() {
            InitializeComponent();
        }

        public TransformObject SelectedTransform {
            get {
                return (TransformObject)GetValue(SelectedTransformProperty);
            }
            set {
                SetValue(SelectedTransformProperty, value);
            }
        }

        public Brush CurrentVisualBrush {
            get {
                return (Brush)GetValue(CurrentVisualBrushProperty);
            }
            set {
                SetValue(CurrentVisualBrushProperty, value);
            }
        }

        internal void UpdateLayer() {
            UpdateLayer(_currentValidLayer);
        }

        internal void UpdateLayer(MetaphysisLayer layer) {

            if (layer == null) return;
            _currentValidLayer = layer;
            cmXforms.ItemsSource = layer.Transforms;
            // The picker's selection is two-way tied to SelectedTransform, so choosing an item
            // runs OnSelectedTransform and loads that transform.
            cmXforms.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding("SelectedTransform") { Source = this });
            cvXFormColor.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("CurrentVisualBrush") { Source = this });
            shGradient.Background = layer.ColorMap.GradientBrush;
        }

        internal void UpdateTransform(TransformObject transform) {
            if (transform == null) return;
            ciDefault.AssignedTransformMatrix = transform.Transform;
            ciPost.AssignedTransformMatrix = transform.PostTransform;
            // Runs the change handler once by hand to fill the colour and symmetry sliders before
            // listening for real changes.
            OnTransformPropertyChanged(transform, _currentValidLayer.Flame, new FlamePropertyChangedEventArgs());
            transform.PropertyChanged += OnTransformPropertyChanged;

            // Both lists are rebuilt from scratch on each selection, and the new boxes take their
            // values from this transform.
            lvVariations.Items.Clear();
            lvVariables.Items.Clear();

            DraggableValueTextbox valueBox;

            foreach (VariationBase v in TransformObject.PossibleVariations) {
                valueBox = new DraggableValueTextbox();
                valueBox.Caption = VariationBase.NameOf(v).ToLower();
                // Opacity follows the box's own Value through BinarySwitchConverter; variables
                // also pass their default as the converter parameter, variations pass none.
                valueBox.SetBinding(UserControl.OpacityProperty, new System.Windows.Data.Binding("Value") { Source = valueBox, Converter = new BinarySwitchConverter() });
                valueBox.Tag = VariationBase.NameOf(v);
                valueBox.ValueChanged += OnVariationChanged;
                valueBox.NumericAccurancy = 3;
                valueBox.Value = transform.VariationValueByName(VariationBase.NameOf(v));
                valueBox.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                lvVariations.Items.Add(valueBox);
            }

            foreach (String s in TransformObject.PossibleVariables) {
                valueBox = new DraggableValueTextbox();
                // Each underscore becomes two, so a name like A_B shows as a__b.
                valueBox.Caption = s.ToLower().Replace("_", "__");
                valueBox.SetBinding(UserControl.OpacityProperty, new System.Windows.Data.Binding("Value") { Source = valueBox, Converter = new BinarySwitchConverter(), ConverterParameter = transform.VariableDefaultByName(s) });
                valueBox.Tag = s;
                valueBox.ValueChanged += OnVariableChanged;
                valueBox.NumericAccurancy = 3;
                valueBox.Value = transform.VariableValueByName(s);
                valueBox.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                valueBox.DefaultValue = transform.VariableDefaultByName(s);
                lvVariables.Items.Add(valueBox);
            }

            UpdateListingSize();
        }

        /// <summary>
        /// Stretches each variation box to the list's current width; it runs after each rebuild and
        /// on every size change of the list.
        /// </summary>
        internal void UpdateListingSize() {
            foreach (var v in lvVariations.Items) {
                DraggableValueTextbox tmp_control = v as DraggableValueTextbox;
                tmp_control.Width = lvVariations.ActualWidth;
            }
        }

        internal void UpdateCoefficients() {
            // The reload is queued on the UI dispatcher and runs later, reading SelectedTransform
            // at that moment rather than when this method was called.
            this.Dispatcher.BeginInvoke(
                (ActionDelegate)(() => {
                    ciDefault.ForceReload(SelectedTransform.Transform);
                    ciPost.ForceReload(SelectedTransform.PostTransform);
                }));
        }

        private void OnTransformPropertyChanged(object sender, object root, FlamePropertyChangedEventArgs args) {
            valColor.Value = (sender as TransformObject).Color;
            valSymmetry.Value = (sender as TransformObject).Symmetry;
            // An empty colour map is replaced with a random one before it is indexed, since Count
            // - 1 would be -1.
            if (_currentValidLayer.ColorMap.Count == 0) _currentValidLayer.ColorMap = MetaphysisColorMap.Random;
            // Maps colour 0..1 onto a map index by truncation: with 256 entries and colour 0.5,
            // (255 * 0.5) = 127.5 gives entry 127.
            _colorBrush.Color = _currentValidLayer.ColorMap[(int)((_currentValidLayer.ColorMap.Count - 1) * valColor.Value)];
            shSelectedColor.Background = _colorBrush;
            Global.UpdateThumbnailOfLayer(_currentValidLayer);
        }

        /// <summary>
        /// The last non-null layer passed to UpdateLayer; null until the first call.
        /// </summary>
        internal MetaphysisLayer _currentValidLayer;

        private void OnCompletedLoading(object sender, RoutedEventArgs e) {
        }

        private void OnSlidingControlMouseDown(object sender, MouseButtonEventArgs e) {
            if (_currentValidLayer == null || SelectedTransform == null) return;
            // Mouse down mutes the transform's change events for the drag; the mouse-up handler
            // writes the final value and turns events back on.
            SelectedTransform.DoNotFireChangeEvents = true;
        }
        private void OnSlidingControlMouseUp(object sender, MouseButtonEventArgs e) {
            if (_currentValidLayer == null || SelectedTransform == null) return;
            // The slider's Tag picks the property; a Tag other than "color" or "symmetry" writes
            // nothing but still re-enables events.
            switch ((sender as LabeledSlider).Tag as string) {
                case "color":
                    SelectedTransform.Color = (sender as LabeledSlider).Value;
                    break;
                case "symmetry":
                    SelectedTransform.Symmetry = (sender as LabeledSlider).Value;
                    break;
            }
            SelectedTransform.DoNotFireChangeEvents = false;
        }

        private void OnTransformMatrixChanged(object sender, CoefficientsChangedEventArgs e) {
            CoefficientInput sendingInput = sender as CoefficientInput;
            // The sending input is matched by its control name, compared case-insensitively;
            // e.PostTransform tells listeners which of the two matrices changed.
            if (sendingInput.Name.ToLower() == "cidefault") {
                SelectedTransform.Transform = sendingInput.AssignedTransformMatrix;
                e.PostTransform = false;
            } else if (sendingInput.Name.ToLower() == "cipost") {
                SelectedTransform.PostTransform = sendingInput.AssignedTransformMatrix;
                e.PostTransform = true;
            }

            // Listeners are notified even when the name matched neither input.
            if (CoefficientsChanged != null)
                CoefficientsChanged(this, e);
        }
        private void OnColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_currentValidLayer == null) return;
            // Same index mapping as in OnTransformPropertyChanged, but it only previews the colour
            // and does not write it to the transform.
            _colorBrush.Color = _currentValidLayer.ColorMap[(int)((_currentValidLayer.ColorMap.Count - 1) * e.NewValue)];
            shSelectedColor.Background = _colorBrush;
        }

        private void OnVariationChanged(object sender, double oldValue, double newValue) {
            DraggableValueTextbox tmp_dc = sender as DraggableValueTextbox;
            string tag = tmp_dc.Tag as string;
            // A negative index means the transform lacks this variation, so a new instance is
            // created from the tag and appended; otherwise the existing entry's value is
            // overwritten.
            int id = SelectedTransform.VariationIndexByName(tag);
            if (id < 0) {
                VariationBase tmp_var = VariationBase.InstanceFromName(tag);
                tmp_var.Value = newValue;
                SelectedTransform.Variations.Add(tmp_var);
            } else {
                SelectedTransform.Variations[id].Value = newValue;
            }
            // Called after either branch so the transform's bindings see the added or changed
            // variation.
            SelectedTransform.UpdateBindings();
            Global.UpdateThumbnailOfLayer(_currentValidLayer);
        }

        private void OnVariableChanged(object sender, double oldValue, double newValue) {
            DraggableValueTextbox tmp_dc = sender as DraggableValueTextbox;
            string tag = tmp_dc.Tag as string;
            // The tag holds the unmodified variable name, not the displayed caption with doubled
            // underscores.
            SelectedTransform.SetVariable(tag, newValue);
            Global.UpdateThumbnailOfLayer(_currentValidLayer);

        }

        private void OnListSizeChanged(object sender, SizeChangedEventArgs e) {
            UpdateListingSize();
        }

        private void OnSelectedTransformExport(object sender, EventArgs e) {
            if (SelectedTransformChanged != null) SelectedTransformChanged(sender, e);
        }
    }
}
