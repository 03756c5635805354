/*
 * A WPF panel that edits one MetaphysisLayer, set through the Layer dependency property. It covers
 * blend mode and opacity, brightness, gamma, gamma threshold and vibrancy, the camera's centre,
 * scale, rotation and zoom, and the colour gradient. Most sliders write to the layer on mouse up
 * and then call Preview. Preview renders the layer's whole flame asynchronously into CameraPreview
 * at the lowest of six qualities while the controls are disabled, and the enhance button steps up
 * through the higher qualities. While dragging, camera sliders render a cloned flame at draft
 * quality and gradient sliders recolour only the gradient strip; on mouse up the new colour map is
 * stored and pushed onto a history list that can be rolled back. The flags _doNotPreview,
 * _lockGradient and _lockGradientHistory are raised while the code itself sets control values, so
 * the change events that follow don't render or edit the layer.
 */
namespace Metaphysis.Frontend.MainApplication.Controls
{
    using Metaphysis.Core;
    using Metaphysis.Core.Data;
    using Metaphysis.Core.Renderer;
    using Metaphysis.Frontend.MainApplication.Helpers;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;

    public class LayerPropertyControl : UserControl, IComponentConnector
    {
        /// <summary>
        /// A changed Layer value runs OnLayerChanged, which reloads every control from the new
        /// layer; setting the same object again doesn't call back, since dependency properties only
        /// report real changes.
        /// </summary>
        public static readonly DependencyProperty LayerProperty = DependencyProperty.Register("Layer", typeof(MetaphysisLayer), typeof(LayerPropertyControl), new UIPropertyMetadata(null, new PropertyChangedCallback(LayerPropertyControl.OnLayerChanged)));
        /// <summary>
        /// The layer the handlers edit. It is kept so OnLoadingComplete can rerun UpdateLayer, and
        /// while it is null the edit handlers do nothing.
        /// </summary>
        private MetaphysisLayer _currentLayer;
        /// <summary>
        /// Raised by UpdateLayer while it fills the controls; PreviewAt, LivePreview and
        /// OnCameraLivePreview return at once while it is set.
        /// </summary>
        private bool _doNotPreview;
        /// <summary>
        /// Set while code moves the gradient sliders (UpdateLayer, history roll-back), so
        /// OnGradientSliderPreview ignores those ValueChanged events.
        /// </summary>
        private bool _lockGradient;
        /// <summary>
        /// Set while OnGradientSliderCommit selects the new top history entry, so
        /// OnSelectedGradientHistoryItem doesn't treat that selection as a roll-back.
        /// </summary>
        private bool _lockGradientHistory;
        /// <summary>
        /// True when the layer is its flame's PivotLayer; SetControlsState then keeps Opacity and
        /// BlendMode disabled.
        /// </summary>
        private bool _pivotSelected;
        /// <summary>
        /// Index into _previewQualities of the last requested render; Preview resets it to 0 and
        /// OnEnhancePreviewClick advances it.
        /// </summary>
        private int _userPreviewQualityIndex;
        /// <summary>
        /// Qualities passed to AsyncLayerRenderingHelper, lowest first; LivePreview uses 0.01,
        /// below all of them.
        /// </summary>
        private static double[] _previewQualities = new double[] { 0.1, 5.0, 10.0, 25.0, 50.0, 100.0 };
        /// <summary>
        /// Element fields are assigned by Connect while InitializeComponent loads the XAML in the
        /// constructor.
        /// </summary>
        internal Border GradientPreview;
        internal ComboBox BlendMode;
        internal Image BlendModeIcon;
        internal Slider Opacity;
        internal Slider GradientShift;
        internal Slider GradientHue;
        internal Slider GradientSaturation;
        internal Slider GradientLightness;
        internal TabControl GradientLists;
        internal ListView GradientPresets;
        internal ListView GradientHistory;
        internal Slider Scale;
        internal Slider Rotate;
        internal Slider X0;
        internal Slider Y0;
        internal Border CameraPreviewBackground;
        internal Button EnhancePreview;
        internal Slider Zoom;
        internal Slider Brightness;
        internal Slider Gamma;
        internal Slider GammaTreshold;
        internal Slider Vibrancy;
        internal Image CameraPreview;
        internal ProgressBar PreviewProgress;
        private bool _contentLoaded;
        /// <summary>
        /// Slider value at mouse down; both the live and the committed change are the current value
        /// minus this.
        /// </summary>
        private double _initialGradientSliderValue;
        /// <summary>
        /// Copy of the layer's colours at mouse down. Each ValueChanged recomputes from it, so
        /// repeated events don't compound.
        /// </summary>
        private Color[] _initialGradient;
        /// <summary>
        /// Scratch array of recomputed colours, rebuilt on every gradient ValueChanged.
        /// </summary>
        private Color[] _livePreviewGradient;
        /// <summary>
        /// Colour map built from the snapshot or from the live preview; OnGradientSliderCommit
        /// stores it in the layer and in the history.
        /// </summary>
        private MetaphysisColorMap _newColorMap;
        /// <summary>
        /// Labels for the blend mode list, each paired with the ComposeModes value it writes ("Sum"
        /// writes Add, "Difference" writes Subtract). The instances are static, so UpdateLayer can
        /// reselect one by reference after clearing the list.
        /// </summary>
        private static ComposeModeVisual[] _composeModes = new ComposeModeVisual[] { new ComposeModeVisual("Normal", ComposeModes.Normal), new ComposeModeVisual("Multiply", ComposeModes.Multiply), 
            new ComposeModeVisual("Screen", ComposeModes.Screen), new ComposeModeVisual("Soft light", ComposeModes.SoftLight), new ComposeModeVisual("Hard light", ComposeModes.HardLight), new ComposeModeVisual("Sum", ComposeModes.Add), new ComposeModeVisual("Difference", ComposeModes.Subtract) };

        /// <summary>
        /// UpdateLayer receives null when Layer is cleared.
        /// </summary>
        private static void OnLayerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => 
            (sender as LayerPropertyControl).UpdateLayer(e.NewValue as MetaphysisLayer);

        /// <summary>
        /// Copies the layer's values into every control and then previews. On null the field is
        /// cleared, but the controls keep showing the previous layer.
        /// </summary>
        private void UpdateLayer(MetaphysisLayer layer)
        {
            this._currentLayer = layer;
            if (layer == null)
            {
                return;
            }
            // Both flags stay up while the controls are filled, because each assignment below can
            // raise ValueChanged or SelectionChanged. Without them, camera sliders would render
            // live drafts and gradient sliders would rebuild the strip from a stale snapshot.
            this._doNotPreview = this._lockGradient = true;
            if (layer.ComposeData == null)
            {
                // Missing compose data is filled with Normal at opacity 1, so Opacity can be read
                // here and OnOpacitySliderCommit can write it without a null check.
                layer.ComposeData = new ComposeData(ComposeModes.Normal, 1.0);
            }
            // Clearing makes the selection null, so re-selecting the matching mode below counts as
            // a change and runs OnBlendModeChanged, which sets the icon; if no entry matches,
            // nothing is selected.
            this.BlendMode.Items.Clear();
            foreach (ComposeModeVisual visual in _composeModes)
            {
                this.BlendMode.Items.Add(visual);
            }
            foreach (ComposeModeVisual current in _composeModes)
            {
                if (layer.ComposeData.ComposeMode == current.ComposeMode)
                {
                    // This runs OnBlendModeChanged, which writes the same mode back to the layer;
                    // its Preview call stops at _doNotPreview.
                    this.BlendMode.SelectedItem = current;
                }
            }
            this.Opacity.Value = layer.ComposeData.Opacity;
            this.Brightness.Value = layer.Brightness;
            this.Gamma.Value = layer.Gamma;
            this.GammaTreshold.Value = layer.GammaTreshold;
            this.Vibrancy.Value = layer.Vibrancy;
            this.Scale.Value = layer.Scale;
            this.Rotate.Value = layer.Rotate;
            this.Zoom.Value = layer.Zoom;
            this.X0.Value = layer.Center.X;
            this.Y0.Value = layer.Center.Y;
            // Gradient sliders show offsets from the current colour map, so a newly loaded layer
            // starts them at 0.
            this.GradientPreview.Background = layer.ColorMap.GradientBrush;
            this.GradientShift.Value = 0.0;
            this.GradientHue.Value = 0.0;
            this.GradientSaturation.Value = 0.0;
            this.GradientLightness.Value = 0.0;
            this._pivotSelected = layer == layer.Flame.PivotLayer;
            if (this._pivotSelected)
            {
                // Set after the blend mode selection, whose handler would otherwise replace this
                // icon with the mode's own.
                this.BlendModeIcon.Source = (ImageSource) Application.Current.FindResource("LayerBlendModeNoEdit");
            }
            // History restarts with one entry holding the layer's current map; clearing leaves
            // SelectedIndex at -1, which OnSelectedGradientHistoryItem ignores.
            this.GradientHistory.Items.Clear();
            this.GradientHistory.Items.Add(new GradientHistoryVisual(this._currentLayer.ColorMap));
            // The flags come down before Preview, because PreviewAt returns early while
            // _doNotPreview is set.
            this._doNotPreview = this._lockGradient = false;
            this.Preview();
        }

        /// <summary>
        /// Each edit starts over at the lowest quality; resetting _canFurtherEnhance lets
        /// SetControlsState re-enable the enhance button when the render completes.
        /// </summary>
        private void Preview()
        {
            this._userPreviewQualityIndex = 0;
            this._canFurtherEnhance = true;
            this.PreviewAt(_previewQualities[0]);
        }

        /// <summary>
        /// Renders the layer's whole flame at the given quality and at the preview panel's size,
        /// truncated to whole pixels. OnBegin disables the controls and shows progress; OnComplete
        /// shows the bitmap on the flame's pivot background and re-enables them.
        /// </summary>
        private void PreviewAt(double quality)
        {
            // Before layout the panel's ActualWidth and ActualHeight are 0 (or NaN), so a layer
            // set before the control loads renders nothing here until OnLoadingComplete calls
            // again.
            if ((this.CameraPreviewBackground.ActualWidth <= 0.0) || double.IsNaN(this.CameraPreviewBackground.ActualWidth))
            {
                return;
            }
            if ((this.CameraPreviewBackground.ActualHeight <= 0.0) || double.IsNaN(this.CameraPreviewBackground.ActualHeight))
            {
                return;
            }
            if ((this._currentLayer == null) || this._doNotPreview)
            {
                return;
            }
            MetaphysisFlame flame = this._currentLayer.Flame;
            AsyncLayerRenderingHelper renderer = new AsyncLayerRenderingHelper(flame, (int) this.CameraPreviewBackground.ActualWidth, (int) this.CameraPreviewBackground.ActualHeight, quality, base.Dispatcher);
            renderer.OnBegin += delegate (object sender, EventArgs e) {
                this.SetControlsState(false);
                this.PreviewProgress.Value = 0.0;
                this.PreviewProgress.Visibility = Visibility.Visible;
            };
            // Progress values are queued on the UI dispatcher with BeginInvoke before the progress
            // bar is touched.
            renderer.OnProgress += new OnProgressCallback((sender, progress) => base.Dispatcher.BeginInvoke(new ActionDelegate(delegate {
                this.PreviewProgress.Value = progress;
            })));
            renderer.OnComplete += delegate (object sender, EventArgs e) {
                this.CameraPreviewBackground.Background = new SolidColorBrush(flame.PivotBackground);
                this.CameraPreview.Source = renderer.OutputBitmap;
                this.PreviewProgress.Value = 0.0;
                this.PreviewProgress.Visibility = Visibility.Hidden;
                this.SetControlsState(true);
            };
            renderer.Start();
            // The thumbnail update is called right after Start returns, not from OnComplete.
            Global.UpdateThumbnailOfLayer(this._currentLayer);
        }

        /// <summary>
        /// Draft render of the flame it is given (OnCameraLivePreview passes a clone) at quality
        /// 0.01. There is no progress bar and no disabling of controls, so dragging goes on while
        /// it runs.
        /// </summary>
        private void LivePreview(MetaphysisFlame flame)
        {
            if ((this.CameraPreviewBackground.ActualWidth <= 0.0) || double.IsNaN(this.CameraPreviewBackground.ActualWidth))
            {
                return;
            }
            if ((this.CameraPreviewBackground.ActualHeight <= 0.0) || double.IsNaN(this.CameraPreviewBackground.ActualHeight))
            {
                return;
            }
            // _currentLayer is only checked here; the flame argument is what gets rendered.
            if ((this._currentLayer == null) || this._doNotPreview)
            {
                return;
            }
            AsyncLayerRenderingHelper renderer = new AsyncLayerRenderingHelper(flame, (int) this.CameraPreviewBackground.ActualWidth, (int) this.CameraPreviewBackground.ActualHeight, 0.01, base.Dispatcher);
            renderer.OnComplete += delegate (object sender, EventArgs e) {
                this.CameraPreviewBackground.Background = new SolidColorBrush(flame.PivotBackground);
                this.CameraPreview.Source = renderer.OutputBitmap;
            };
            renderer.Start();
        }

        /// <summary>
        /// Enables or disables the editing controls together around a PreviewAt render. For a pivot
        /// layer Opacity and BlendMode stay disabled even when state is true, and EnhancePreview is
        /// enabled only when state and _canFurtherEnhance are both true.
        /// </summary>
        private void SetControlsState(bool state)
        {
            this.Opacity.IsEnabled = !this._pivotSelected ? state : false;
            this.BlendMode.IsEnabled = !this._pivotSelected ? state : false;
            this.X0.IsEnabled = state;
            this.Y0.IsEnabled = state;
            this.Rotate.IsEnabled = state;
            this.Scale.IsEnabled = state;
            this.Gamma.IsEnabled = state;
            this.Brightness.IsEnabled = state;
            this.GammaTreshold.IsEnabled = state;
            this.Vibrancy.IsEnabled = state;
            this.GradientHue.IsEnabled = state;
            this.GradientSaturation.IsEnabled = state;
            this.GradientLightness.IsEnabled = state;
            this.GradientShift.IsEnabled = state;
            this.GradientHistory.IsEnabled = state;
            this.EnhancePreview.IsEnabled = state && this._canFurtherEnhance;
        }

        /// <summary>
        /// InitializeComponent loads the XAML and, through Connect, fills the element fields and
        /// attaches the handlers.
        /// </summary>
        public LayerPropertyControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads and writes go through the dependency property, so setting Layer in code or by
        /// binding runs OnLayerChanged when the value changes.
        /// </summary>
        public MetaphysisLayer Layer
        {
            get => 
                (MetaphysisLayer) base.GetValue(LayerProperty);
            set => 
                base.SetValue(LayerProperty, value);
        }

        /// <summary>
        /// True while OnEnhancePreviewClick can still step to a higher quality; Preview sets it
        /// back to true.
        /// </summary>
        private bool _canFurtherEnhance =  true;

        /// <summary>
        /// Shows the chosen mode's icon, writes the mode into the layer's compose data, then
        /// previews. A null selection, as after Items.Clear in UpdateLayer, is ignored.
        /// </summary>
        private void OnBlendModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.BlendMode.SelectedItem == null)
            {
                return;
            }
            ComposeModeVisual selectedItem = (ComposeModeVisual) this.BlendMode.SelectedItem;
            this.BlendModeIcon.Source = selectedItem.Icon;
            if (this._currentLayer != null)
            {
                // The write sits between setting DoNotFireChangeEvents to true and back to false,
                // as in the opacity, adjust and camera commit handlers.
                this._currentLayer.DoNotFireChangeEvents = true;
                if (this._currentLayer.ComposeData == null)
                {
                    // New compose data takes its opacity from the slider, since there is no old
                    // value to keep.
                    this._currentLayer.ComposeData = new ComposeData(selectedItem.ComposeMode, this.Opacity.Value);
                }
                else
                {
                    this._currentLayer.ComposeData.ComposeMode = selectedItem.ComposeMode;
                }
                this._currentLayer.DoNotFireChangeEvents = false;
                this.Preview();
            }
        }

        /// <summary>
        /// By the time Loaded fires the preview panel has been laid out, so rerunning UpdateLayer
        /// renders a preview that was skipped when Layer was set at size 0. The presets list is
        /// refilled from UGRParser.ParseUGRFromRes on every Loaded event.
        /// </summary>
        private void OnLoadingComplete(object sender, RoutedEventArgs e)
        {
            this.UpdateLayer(this._currentLayer);
            this.GradientPresets.ItemsSource = UGRParser.ParseUGRFromRes();
        }

        /// <summary>
        /// Mouse down on a gradient slider snapshots the slider's value and the layer's colours.
        /// _newColorMap starts as an exact copy, so a click without movement commits unchanged
        /// colours.
        /// </summary>
        private void OnGradientSliderStartDrag(object sender, MouseButtonEventArgs e)
        {
            if (this._currentLayer == null)
            {
                return;
            }
            this._initialGradientSliderValue = (sender as Slider).Value;
            this._newColorMap = new MetaphysisColorMap();
            // Clear runs before the copy so the new map holds only the snapshot colours, whatever
            // the constructor put in it.
            this._newColorMap.Clear();
            this._initialGradient = new Color[this._currentLayer.ColorMap.Count];
            this._currentLayer.ColorMap.CopyTo(this._initialGradient, 0);
            foreach (Color color in this._initialGradient)
            {
                this._newColorMap.Add(color);
            }
        }

        /// <summary>
        /// Mouse up stores the live colour map in the layer, pushes it to the top of the history
        /// with a label and all four slider values, and previews.
        /// </summary>
        private void OnGradientSliderCommit(object sender, MouseButtonEventArgs e)
        {
            if (this._currentLayer != null)
            {
                // Example: with Tag "Hue", a move from 0.5 to 0.625 gives a change of 0.125 and
                // the label "Hue: +0.125". A negative change gets no added "+" and relies on the
                // number's own sign as written by LocaleDoubleToString.
                double change = (sender as Slider).Value - this._initialGradientSliderValue;
                string prefix = (sender as Slider).Tag as string;
                string label = $"{prefix}: {(change >= 0.0 ? "+" : "")}{Metaphysis.Core.Helpers.LocaleDoubleToString(Math.Round(change, 3))}";
                GradientHistoryVisual visual = new GradientHistoryVisual(this._newColorMap, new string[] { label });
                // Storing the absolute slider positions lets a roll-back put the sliders back
                // where they were.
                visual.Hue = this.GradientHue.Value;
                visual.Saturation = this.GradientSaturation.Value;
                visual.Luminance = this.GradientLightness.Value;
                visual.Shift = this.GradientShift.Value;
                this.GradientHistory.Items.Insert(0, visual);
                this._currentLayer.ColorMap = this._newColorMap;
                // Selecting index 0 raises SelectionChanged; the flag makes
                // OnSelectedGradientHistoryItem skip it, so it doesn't reapply the map, trim the
                // list or move the sliders.
                this._lockGradientHistory = true;
                this.GradientHistory.SelectedIndex = 0;
                // Clearing the preset selection makes a later click on the same preset register as
                // a change; OnSelectedGradientPresetItem ignores index -1.
                this.GradientPresets.SelectedIndex = -1;
                this.GradientLists.SelectedIndex = 1;
                this._lockGradientHistory = false;
                this.Preview();
            }
        }

        /// <summary>
        /// Recolours only the GradientPreview strip while a gradient slider moves; the layer keeps
        /// its colour map until OnGradientSliderCommit.
        /// </summary>
        private void OnGradientSliderPreview(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Without a snapshot from mouse down (a key moved the slider first) there is nothing to
            // preview from.
            if ((this._currentLayer != null) && !this._lockGradient && (this._initialGradient != null))
            {
                // A fresh array on each event, so every recolouring starts from the snapshot and
                // not from the previous preview.
                this._livePreviewGradient = new Color[this._initialGradient.Length];
                // The difference since mouse down drives hue, saturation, lightness and shift, since
                // the snapshot already holds the earlier edits.
                double change = (sender as Slider).Value - this._initialGradientSliderValue;
                if (sender == this.GradientShift)
                {
                    // Shift rotates the colours by a fraction of the gradient length. With 256
                    // colours and a change of 0.25 the offset is 64, so colour 200 is taken from
                    // 264 % 256 = 8. With a change of -0.25, colour 10 comes from -54 + 256 = 202.
                    int offset = (int) (this._initialGradient.Length * change);
                    for (int i = 0; i < this._initialGradient.Length; i++)
                    {
                        int index = i + offset;
                        if (index < 0)
                        {
                            index = this._initialGradient.Length + index;
                        }
                        index %= this._initialGradient.Length;
                        this._livePreviewGradient[i] = this._initialGradient[index];
                    }
                }
                else if (sender == this.GradientHue)
                {
                    for (int j = 0; j < this._initialGradient.Length; j++)
                    {
                        // Color is a struct, so this local is a copy and the ref call leaves
                        // _initialGradient unchanged for the next event.
                        Color color = this._initialGradient[j];
                        HLSColor.AddHue(ref color, change);
                        this._livePreviewGradient[j] = color;
                    }
                }
                else if (sender == this.GradientSaturation)
                {
                    for (int k = 0; k < this._initialGradient.Length; k++)
                    {
                        Color color = this._initialGradient[k];
                        HLSColor.AddSat(ref color, change);
                        this._livePreviewGradient[k] = color;
                    }
                }
                else if (sender == this.GradientLightness)
                {
                    for (int m = 0; m < this._initialGradient.Length; m++)
                    {
                        Color color = this._initialGradient[m];
                        HLSColor.AddLum(ref color, change);
                        this._livePreviewGradient[m] = color;
                    }
                }
                // The strip shows this map's GradientBrush, and this same map is what the commit
                // stores.
                this._newColorMap = new MetaphysisColorMap();
                this._newColorMap.Clear();
                foreach (Color color in this._livePreviewGradient)
                {
                    this._newColorMap.Add(color);
                }
                this.GradientPreview.Background = this._newColorMap.GradientBrush;
            }
        }

        /// <summary>
        /// Relies on UpdateLayer having created ComposeData for the layer before any commit.
        /// </summary>
        private void OnOpacitySliderCommit(object sender, MouseButtonEventArgs e)
        {
            if (this._currentLayer != null)
            {
                this._currentLayer.DoNotFireChangeEvents = true;
                this._currentLayer.ComposeData.Opacity = this.Opacity.Value;
                this._currentLayer.DoNotFireChangeEvents = false;
                this.Preview();
            }
        }

        /// <summary>
        /// One handler serves all four adjust sliders: it writes all four values whichever slider
        /// moved. These sliders have no live preview.
        /// </summary>
        private void OnAdjustCommit(object sender, MouseButtonEventArgs e)
        {
            if (this._currentLayer != null)
            {
                this._currentLayer.DoNotFireChangeEvents = true;
                this._currentLayer.Brightness = this.Brightness.Value;
                this._currentLayer.Gamma = this.Gamma.Value;
                this._currentLayer.GammaTreshold = this.GammaTreshold.Value;
                this._currentLayer.Vibrancy = this.Vibrancy.Value;
                this._currentLayer.DoNotFireChangeEvents = false;
                this.Preview();
            }
        }

        /// <summary>
        /// Each click renders again at the next quality: starting from 0.1, clicks give 5, 10, 25,
        /// 50 and 100. A sixth click finds index 6 out of range, clears _canFurtherEnhance and
        /// renders nothing.
        /// </summary>
        private void OnEnhancePreviewClick(object sender, RoutedEventArgs e)
        {
            int nextIndex = this._userPreviewQualityIndex + 1;
            this._canFurtherEnhance = nextIndex < _previewQualities.Length;
            if (this._canFurtherEnhance)
            {
                this.PreviewAt(_previewQualities[nextIndex]);
                this._userPreviewQualityIndex = nextIndex;
            }
        }

        /// <summary>
        /// Writes only the property of the released slider; X0 and Y0 both rebuild Center from the
        /// two slider values.
        /// </summary>
        private void OnCameraCommit(object sender, MouseButtonEventArgs e)
        {
            if (this._currentLayer != null)
            {
                this._currentLayer.DoNotFireChangeEvents = true;
                if ((sender == this.X0) || (sender == this.Y0))
                {
                    this._currentLayer.Center = new Point(this.X0.Value, this.Y0.Value);
                }
                else if (sender == this.Scale)
                {
                    this._currentLayer.Scale = this.Scale.Value;
                }
                else if (sender == this.Rotate)
                {
                    this._currentLayer.Rotate = this.Rotate.Value;
                }
                else if (sender == this.Zoom)
                {
                    this._currentLayer.Zoom = this.Zoom.Value;
                }
                this._currentLayer.DoNotFireChangeEvents = false;
                this.Preview();
            }
        }

        /// <summary>
        /// Rolling back puts the chosen entry's colour map on the layer and removes every newer
        /// entry above it. Picking index 2 of 5 removes indices 1 and 0, leaving 3 entries with the
        /// chosen one on top.
        /// </summary>
        private void OnSelectedGradientHistoryItem(object sender, SelectionChangedEventArgs e)
        {
            if ((this.GradientHistory.SelectedIndex >= 0) && (this.GradientHistory.SelectedIndex < this.GradientHistory.Items.Count))
            {
                if (this._currentLayer != null)
                {
                    if (!this._lockGradientHistory)
                    {
                        GradientHistoryVisual selectedItem = this.GradientHistory.SelectedItem as GradientHistoryVisual;
                        int selectedIndex = this.GradientHistory.SelectedIndex;
                        this._currentLayer.ColorMap = selectedItem.ColorMap;
                        // Removal runs from selectedIndex - 1 down to 0, so each removal leaves
                        // the indices still to be removed in place.
                        for (int i = selectedIndex - 1; i >= 0; i--)
                        {
                            this.GradientHistory.Items.RemoveAt(i);
                        }
                        // _lockGradient stops the slider moves below from rebuilding the strip
                        // from an old snapshot.
                        this._lockGradient = true;
                        this.GradientHue.Value = selectedItem.Hue;
                        this.GradientSaturation.Value = selectedItem.Saturation;
                        this.GradientLightness.Value = selectedItem.Luminance;
                        this.GradientShift.Value = selectedItem.Shift;
                        this.GradientPreview.Background = selectedItem.GradientBrush;
                        this._lockGradient = false;
                        this.Preview();
                    }
                }
            }
        }

        /// <summary>
        /// Choosing a preset replaces the layer's colour map and restarts the history with that map
        /// as its only entry.
        /// </summary>
        private void OnSelectedGradientPresetItem(object sender, SelectionChangedEventArgs e)
        {
            if ((this.GradientPresets.SelectedIndex >= 0) && (this.GradientPresets.SelectedIndex < this.GradientPresets.Items.Count))
            {
                if (this._currentLayer != null)
                {
                    GradientPresetVisual presetVisual = this.GradientPresets.SelectedItem as GradientPresetVisual;
                    this._currentLayer.ColorMap = presetVisual.ColorMap;
                    this.GradientPreview.Background = presetVisual.GradientBrush;
                    this.GradientHistory.Items.Clear();
                    this.GradientHistory.Items.Add(new GradientHistoryVisual(this._currentLayer.ColorMap));
                    this.Preview();
                }
            }
        }

        /// <summary>
        /// While a camera slider moves, a copy of the flame with the slider's value is previewed.
        /// The layer itself changes on mouse up.
        /// </summary>
        private void OnCameraLivePreview(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if ((this._currentLayer == null) || this._doNotPreview)
            {
                return;
            }
            // The layer is found by its position so the same layer can be picked out of the clone;
            // it is skipped if it isn't in its own flame's Layers.
            int index = this._currentLayer.Flame.Layers.IndexOf(this._currentLayer);
            if (index < 0)
            {
                return;
            }
            MetaphysisFlame flame = this._currentLayer.Flame.Clone();
            MetaphysisLayer layer = flame.Layers[index];
            if ((sender == this.X0) || (sender == this.Y0))
            {
                layer.Center = new Point(this.X0.Value, this.Y0.Value);
            }
            else if (sender == this.Scale)
            {
                layer.Scale = this.Scale.Value;
            }
            else if (sender == this.Rotate)
            {
                layer.Rotate = this.Rotate.Value;
            }
            else if (sender == this.Zoom)
            {
                layer.Zoom = this.Zoom.Value;
            }
            this.LivePreview(flame);
        }

        /// <summary>
        /// _contentLoaded makes the XAML load once even if this is called again; LoadComponent then
        /// calls Connect for each connected element.
        /// </summary>
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Application.LoadComponent(this, new Uri("/Metaphysis;component/controls/editor/layerpropertycontrol.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Each connection id stands for one XAML element: its case stores the element in its field
        /// and attaches that element's handlers.
        /// </summary>
        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                // Loaded on the control itself runs OnLoadingComplete.
                case 1:
                    ((LayerPropertyControl) target).Loaded += new RoutedEventHandler(this.OnLoadingComplete);
                    break;

                case 2:
                    this.BlendMode = (ComboBox) target;
                    this.BlendMode.SelectionChanged += new SelectionChangedEventHandler(this.OnBlendModeChanged);
                    break;

                case 3:
                    this.BlendModeIcon = (Image) target;
                    break;

                case 4:
                    this.Opacity = (Slider) target;
                    this.Opacity.PreviewMouseUp += new MouseButtonEventHandler(this.OnOpacitySliderCommit);
                    break;

                case 5:
                    this.GradientPreview = (Border) target;
                    break;

                case 6:
                    this.GradientShift = (Slider) target;
                    // Gradient sliders get three handlers: mouse down snapshots, ValueChanged
                    // recolours the strip, and mouse up commits. The preview (tunnelling) mouse
                    // events reach these handlers before the slider's thumb handles the click.
                    this.GradientShift.PreviewMouseDown += new MouseButtonEventHandler(this.OnGradientSliderStartDrag);
                    this.GradientShift.PreviewMouseUp += new MouseButtonEventHandler(this.OnGradientSliderCommit);
                    this.GradientShift.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnGradientSliderPreview);
                    break;

                case 7:
                    this.GradientHue = (Slider) target;
                    this.GradientHue.PreviewMouseDown += new MouseButtonEventHandler(this.OnGradientSliderStartDrag);
                    this.GradientHue.PreviewMouseUp += new MouseButtonEventHandler(this.OnGradientSliderCommit);
                    this.GradientHue.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnGradientSliderPreview);
                    break;

                case 8:
                    this.GradientSaturation = (Slider) target;
                    this.GradientSaturation.PreviewMouseDown += new MouseButtonEventHandler(this.OnGradientSliderStartDrag);
                    this.GradientSaturation.PreviewMouseUp += new MouseButtonEventHandler(this.OnGradientSliderCommit);
                    this.GradientSaturation.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnGradientSliderPreview);
                    break;

                case 9:
                    this.GradientLightness = (Slider) target;
                    this.GradientLightness.PreviewMouseDown += new MouseButtonEventHandler(this.OnGradientSliderStartDrag);
                    this.GradientLightness.PreviewMouseUp += new MouseButtonEventHandler(this.OnGradientSliderCommit);
                    this.GradientLightness.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnGradientSliderPreview);
                    break;

                case 10:
                    this.GradientLists = (TabControl) target;
                    break;

                case 11:
                    this.GradientPresets = (ListView) target;
                    this.GradientPresets.SelectionChanged += new SelectionChangedEventHandler(this.OnSelectedGradientPresetItem);
                    break;

                case 12:
                    this.GradientHistory = (ListView) target;
                    this.GradientHistory.SelectionChanged += new SelectionChangedEventHandler(this.OnSelectedGradientHistoryItem);
                    break;

                case 13:
                    this.Scale = (Slider) target;
                    // Camera sliders commit on mouse up and render a live draft on every value
                    // change.
                    this.Scale.PreviewMouseUp += new MouseButtonEventHandler(this.OnCameraCommit);
                    this.Scale.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnCameraLivePreview);
                    break;

                case 14:
                    this.Rotate = (Slider) target;
                    this.Rotate.PreviewMouseUp += new MouseButtonEventHandler(this.OnCameraCommit);
                    this.Rotate.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnCameraLivePreview);
                    break;

                case 15:
                    this.X0 = (Slider) target;
                    this.X0.PreviewMouseUp += new MouseButtonEventHandler(this.OnCameraCommit);
                    this.X0.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnCameraLivePreview);
                    break;

                case 16:
                    this.Y0 = (Slider) target;
                    this.Y0.PreviewMouseUp += new MouseButtonEventHandler(this.OnCameraCommit);
                    this.Y0.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnCameraLivePreview);
                    break;

                case 17:
                    this.CameraPreviewBackground = (Border) target;
                    break;

                case 18:
                    this.CameraPreview = (Image) target;
                    break;

                case 19:
                    this.EnhancePreview = (Button) target;
                    this.EnhancePreview.Click += new RoutedEventHandler(this.OnEnhancePreviewClick);
                    break;

                case 20:
                    this.PreviewProgress = (ProgressBar) target;
                    break;

                case 21:
                    this.Zoom = (Slider) target;
                    this.Zoom.PreviewMouseUp += new MouseButtonEventHandler(this.OnCameraCommit);
                    this.Zoom.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.OnCameraLivePreview);
                    break;

                case 22:
                    this.Brightness = (Slider) target;
                    // Adjust sliders, like Opacity, only commit on mouse up.
                    this.Brightness.PreviewMouseUp += new MouseButtonEventHandler(this.OnAdjustCommit);
                    break;

                case 23:
                    this.Gamma = (Slider) target;
                    this.Gamma.PreviewMouseUp += new MouseButtonEventHandler(this.OnAdjustCommit);
                    break;

                case 24:
                    this.GammaTreshold = (Slider) target;
                    this.GammaTreshold.PreviewMouseUp += new MouseButtonEventHandler(this.OnAdjustCommit);
                    break;

                case 25:
                    this.Vibrancy = (Slider) target;
                    this.Vibrancy.PreviewMouseUp += new MouseButtonEventHandler(this.OnAdjustCommit);
                    break;

                default:
                    // Any other id just sets _contentLoaded.
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
