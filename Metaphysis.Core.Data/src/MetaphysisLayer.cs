/*
 * Models a flame as an ordered stack of layers, each with its own transforms, final transform,
 * colour map and render settings, and writes both to XML in a layered form or in the single-flame
 * form chosen by useApophysisFormat. Dependency property changes (other than Thumbnail), layer
 * insertion and removal, and pastes clone the whole flame as a "before" picture and pass old and
 * new flames to the inherited OnPropertyChanged. Layers and their transforms point back to their
 * flame through Flame, _parent and _rootFlame, so a copied layer must be re-pointed with
 * UpdateParent before it is used elsewhere. The flame keeps undo snapshots in a list with a
 * pointer, and copies itself to and from the clipboard as plain or compressed XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Metaphysis.Core.Data.SamplerKernels;
using Metaphysis.Logging;

namespace Metaphysis.Core.Data
{
    /// <summary>
    /// A layer belongs to one flame. Its dependency properties hold the view and tone settings,
    /// while transforms, final transform and colour map are plain fields whose setters are wrapped
    /// by the inherited BeforeChangeProperty and AfterChangeProperty.
    /// </summary>
    public class MetaphysisLayer: PropertyContainer
    {
        #region DependencyProperties
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(MetaphysisLayer), new UIPropertyMetadata("", OnDependencyPropertyChanged));
        public static readonly DependencyProperty ComposeDataProperty = DependencyProperty.Register("ComposeData", typeof(ComposeData), typeof(MetaphysisLayer), new UIPropertyMetadata(null, OnDependencyPropertyChanged));
        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register("Center", typeof(Point), typeof(MetaphysisLayer), new UIPropertyMetadata(new Point(0, 0), OnDependencyPropertyChanged));
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Color), typeof(MetaphysisLayer), new UIPropertyMetadata(Colors.Black, OnDependencyPropertyChanged));
        public static readonly DependencyProperty RotateProperty = DependencyProperty.Register("Rotate", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(0.0, OnDependencyPropertyChanged));
        /// <summary>
        /// Scale is relative to the flame width. The useApophysisFormat export writes Scale *
        /// Size.X / 100, so the default 25 on the default 100-wide flame is written as 25.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(25.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(1.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty GammaTresholdProperty = DependencyProperty.Register("GammaTreshold", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(0.04, OnDependencyPropertyChanged));
        public static readonly DependencyProperty VibrancyProperty = DependencyProperty.Register("Vibrancy", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(1.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register("Brightness", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(4.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register("Gamma", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(4.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(MetaphysisLayer), new UIPropertyMetadata(0.0, OnDependencyPropertyChanged));
        /// <summary>
        /// The default is a single shared kernel object, and the copy constructor copies the
        /// reference, so several layers can hold the same kernel instance.
        /// </summary>
        public static readonly DependencyProperty SamplerKernelProperty = DependencyProperty.Register("SamplerKernel", typeof(SamplerKernelBase), typeof(MetaphysisLayer), new UIPropertyMetadata(BuiltinSamplerKernels.Logarithmic, OnDependencyPropertyChanged));
        public static readonly DependencyProperty ThumbnailProperty = DependencyProperty.Register("Thumbnail", typeof(BitmapSource), typeof(MetaphysisLayer), new UIPropertyMetadata(null, OnDependencyPropertyChanged));
        public static readonly DependencyProperty EnableFinalTransformProperty = DependencyProperty.Register("EnableFinalTransform", typeof(bool), typeof(MetaphysisLayer), new UIPropertyMetadata(false, OnDependencyPropertyChanged));

        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public ComposeData ComposeData { get { return (ComposeData)GetValue(ComposeDataProperty); } set { SetValue(ComposeDataProperty, value); } }
        public Point Center { get { return (Point)GetValue(CenterProperty); } set { SetValue(CenterProperty, value); } }
        public Color Background { get { return (Color)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public double Rotate { get { return (double)GetValue(RotateProperty); } set { SetValue(RotateProperty, value); } }
        public double Scale { get { return (double)GetValue(ScaleProperty); } set { SetValue(ScaleProperty, value); } }
        public double Filter { get { return (double)GetValue(FilterProperty); } set { SetValue(FilterProperty, value); } }
        public double GammaTreshold { get { return (double)GetValue(GammaTresholdProperty); } set { SetValue(GammaTresholdProperty, value); } }
        public double Vibrancy { get { return (double)GetValue(VibrancyProperty); } set { SetValue(VibrancyProperty, value); } }
        public double Brightness { get { return (double)GetValue(BrightnessProperty); } set { SetValue(BrightnessProperty, value); } }
        public double Gamma { get { return (double)GetValue(GammaProperty); } set { SetValue(GammaProperty, value); } }
        public double Zoom { get { return (double)GetValue(ZoomProperty); } set { SetValue(ZoomProperty, value); } }
        public SamplerKernelBase SamplerKernel { get { return (SamplerKernelBase)GetValue(SamplerKernelProperty); } set { SetValue(SamplerKernelProperty, value); } }
        public BitmapSource Thumbnail { get { return (BitmapSource)GetValue(ThumbnailProperty); } set { SetValue(ThumbnailProperty, value); } }
        public bool EnableFinalTransform { get { return (bool)GetValue(EnableFinalTransformProperty); } set { SetValue(EnableFinalTransformProperty, value); } }

        /// <summary>
        /// Only the constructors and UpdateParent change this. Change reports and index lookups go
        /// through it.
        /// </summary>
        public MetaphysisFlame Flame { get; private set; }
        /// <summary>
        /// Each transform's WeightModifiers list is kept at one entry per transform by
        /// AddTransform, PadWeightModifiers and RemoveTransform.
        /// </summary>
        private ObservableCollection<TransformObject> _transforms = new ObservableCollection<TransformObject>();
        private TransformObject _finalTransform;
        private MetaphysisColorMap _colorMap = new MetaphysisColorMap();

        /// <summary>
        /// Replacing a whole field goes through BeforeChangeProperty and AfterChangeProperty. The
        /// setters do not adjust weight modifiers or re-point the new transforms to this layer.
        /// </summary>
        public ObservableCollection<TransformObject> Transforms { get { return _transforms; } set { BeforeChangeProperty(); _transforms = value; AfterChangeProperty(); } }
        public TransformObject FinalTransform { get { return _finalTransform; } set { BeforeChangeProperty(); _finalTransform = value; AfterChangeProperty(); } }
        public MetaphysisColorMap ColorMap { get { return _colorMap; } set { BeforeChangeProperty(); _colorMap = value; AfterChangeProperty(); } }

        /// <summary>
        /// WPF runs this after the new value is stored, so a clone of the flame holds the new
        /// value. The old value is then written back into this layer's copy to produce the "before"
        /// flame.
        /// </summary>
        static void OnDependencyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Thumbnail updates are not reported as edits.
            if (e.Property == ThumbnailProperty) return;

            MetaphysisLayer layer = (sender as MetaphysisLayer);
            if (layer.EventsLocked) return;

            MetaphysisFlame oldFlame = layer.Flame.Clone();
            layer._lockEvents = false;

            // Clone copies layers in the same order, so this layer's index in Flame also addresses
            // its copy in oldFlame. If the layer is not in the list (-1), the clone keeps the new
            // value and both flames passed on match.
            int i = layer.Flame.FindLayerIndex(layer);
            if (i >= 0)
            {
                // Locking the cloned layer keeps the write-back of the old value from being
                // reported through this same callback.
                oldFlame.Layers[i]._lockEvents = true;
                oldFlame.Layers[i].SetValue(e.Property, e.OldValue);
                oldFlame.Layers[i]._lockEvents = false;
            }
            layer.OnPropertyChanged(oldFlame, layer.Flame);
        }
        #endregion

        /// <summary>
        /// The new layer has no transforms and is not added to parentFlame.Layers. The caller
        /// inserts it.
        /// </summary>
        public MetaphysisLayer(MetaphysisFlame parentFlame)
        {
            Flame = parentFlame;

            _parent = parentFlame;
            _rootFlame = parentFlame;
            _finalTransform = new TransformObject(this);
        }

        /// <summary>
        /// Copy constructor: transforms, the final transform and the colour map are cloned element
        /// by element, so edits to the copy do not reach the source. The cloned transforms belong
        /// to the copy; the copy keeps the source's flame until UpdateParent is called.
        /// </summary>
        public MetaphysisLayer(MetaphysisLayer sourceLayer)
        {
            Flame = sourceLayer.Flame;

            _parent = sourceLayer.Flame;
            _rootFlame = sourceLayer.Flame;
            _finalTransform = new TransformObject(this);

            // Set while the copy assigns its properties and cleared at the end.
            _lockEvents = true;
            _transforms = new ObservableCollection<TransformObject>();
            foreach (TransformObject t in sourceLayer._transforms)
                _transforms.Add(t.Clone());
            _finalTransform = sourceLayer._finalTransform.Clone();
            // Re-points the cloned transforms and final transform to this layer. The flame is
            // still the source's.
            UpdateParent(sourceLayer.Flame);

            _colorMap = new MetaphysisColorMap();
            // Cleared so that the copy holds only the source's colours, in the same order.
            _colorMap.Clear();
            foreach (Color c in sourceLayer._colorMap)
                _colorMap.Add(Color.FromArgb(c.A, c.R, c.G, c.B));

            Name = sourceLayer.Name;
            // A source with no compose data gets Normal mode at opacity 1, so every copy ends up
            // with compose data.
            ComposeData = sourceLayer.ComposeData == null ? new ComposeData(ComposeModes.Normal, 1) : new ComposeData(sourceLayer.ComposeData.ComposeMode, sourceLayer.ComposeData.Opacity);

            Center = new Point(sourceLayer.Center.X, sourceLayer.Center.Y);
            Background = Color.FromArgb(sourceLayer.Background.A, sourceLayer.Background.R, sourceLayer.Background.G, sourceLayer.Background.B);
            Rotate = sourceLayer.Rotate;
            Scale = sourceLayer.Scale;
            Filter = sourceLayer.Filter;
            GammaTreshold = sourceLayer.GammaTreshold;
            Gamma = sourceLayer.Gamma;
            Vibrancy = sourceLayer.Vibrancy;
            Brightness = sourceLayer.Brightness;
            Zoom = sourceLayer.Zoom;
            EnableFinalTransform = sourceLayer.EnableFinalTransform;
            // Shared by reference, not cloned.
            SamplerKernel = sourceLayer.SamplerKernel;

            _lockEvents = false;
        }

        /// <summary>
        /// The true form writes a flame element that mixes the owning flame's name, author, size,
        /// oversample and quality with this layer's settings. The false form writes a layer element
        /// with only layer settings and compose data. Both then append transforms, final transform
        /// and colour map.
        /// </summary>
        public string ToXML(bool useApophysisFormat)
        {
            string result = "";
            if (useApophysisFormat)
            {
                result = "<flame";
                result += " name=\"" + Helpers.CleanString(Flame.Name) + "\"";
                result += " author=\"" + Helpers.CleanString(Flame.Author) + "\"";
                result += " description=\"" + Helpers.CleanString(Flame.Description) + "\"";
                result += " size=\"" + Helpers.ScalarToString(Flame.Size.X) + " " + Helpers.ScalarToString(Flame.Size.Y) + "\"";
                result += " center=\"" + Helpers.ScalarToString(Center.X) +  " " + Helpers.ScalarToString(Center.Y) + "\"";
                // Converts the width-relative scale to an absolute one. For example, Scale 25 on
                // an 800-wide flame gives 25 * 800 / 100 = 200.
                result += " scale=\"" + Helpers.ScalarToString((Scale * Flame.Size.X) / 100) + "\"";
                result += " rotate=\"" + Helpers.ScalarToString(Rotate) + "\"";
                result += " filter=\"" + Helpers.ScalarToString(Filter) + "\"";
                result += " gamma_threshold=\"" + Helpers.ScalarToString(GammaTreshold) + "\"";
                result += " vibrancy=\"" + Helpers.ScalarToString(Vibrancy) + "\"";
                result += " background=\"" + Helpers.ColorToString(Background) + "\"";
                result += " brightness=\"" + Helpers.ScalarToString(Brightness) + "\"";
                result += " gamma=\"" + Helpers.ScalarToString(Gamma) + "\"";
                result += " zoom=\"" + Helpers.ScalarToString(Zoom) + "\"";
                result += " oversample=\"" + Helpers.IntegerToString(Flame.Oversample) + "\"";
                result += " quality=\"" + Helpers.ScalarToString(Flame.Quality) + "\"";
                result += ">\n";
            }
            else
            {
                result = "<layer";
                result += " name=\"" + Helpers.CleanString(Name) + "\"";
                result += " center=\"" + Helpers.ScalarToString(Center.X) + " " + Helpers.ScalarToString(Center.Y) + "\"";
                result += " scale=\"" + Helpers.ScalarToString(Scale) + "\"";
                result += " rotate=\"" + Helpers.ScalarToString(Rotate) + "\"";
                result += " filter=\"" + Helpers.ScalarToString(Filter) + "\"";
                result += " gamma_threshold=\"" + Helpers.ScalarToString(GammaTreshold) + "\"";
                result += " vibrancy=\"" + Helpers.ScalarToString(Vibrancy) + "\"";
                result += " background=\"" + Helpers.ColorToString(Background) + "\"";
                result += " brightness=\"" + Helpers.ScalarToString(Brightness) + "\"";
                result += " gamma=\"" + Helpers.ScalarToString(Gamma) + "\"";
                result += " zoom=\"" + Helpers.ScalarToString(Zoom) + "\"";
                // The compose attribute is omitted when there is no compose data.
                if (ComposeData != null)
                    result += " " + ComposeData.ToXMLAttributeData();
                result += ">\n";
            }
            foreach (TransformObject x in Transforms)
                result += x.ToXML(useApophysisFormat);
            // The final transform is written even when EnableFinalTransform is false.
            // EnableFinalTransform itself is not written in either form.
            result += FinalTransform.ToXML(true, useApophysisFormat);
            result += ColorMap.ToXML();
            if (useApophysisFormat)
                result += "</flame>\n";
            else
                result += "</layer>\n";
            return result;
        }

        #region Layer Manipulation

        /// <summary>
        /// Builds a layer but does not insert it. The name counts the flame's current layers, so a
        /// flame with 2 layers gives "Layer 3". The layer gets one linear transform and a random
        /// colour map.
        /// </summary>
        public static MetaphysisLayer BlankLayer(MetaphysisFlame flame)
        {
            MetaphysisLayer layer = new MetaphysisLayer(flame);
            layer.Name = "Layer " + (flame.Layers.Count+1);
            layer.AddTransform();
            layer.ColorMap = MetaphysisColorMap.Random;

            return layer;
        }

        /// <summary>
        /// Adds a transform built with the "linear" variation name.
        /// </summary>
        public void AddTransform()
        {
            AddTransform(new TransformObject(this, "linear"));
        }

        /// <summary>
        /// Weight modifiers form a square grid: transform i holds one factor per transform. Each
        /// existing transform gains a factor for the newcomer, and an empty newcomer gets Count+1
        /// factors of 1. With 2 transforms, each grows to 3 entries, and the new transform gets 3.
        /// </summary>
        public void AddTransform(TransformObject transform)
        {
            // create weight modifier list
            if (transform.WeightModifiers.Count == 0)
                for (int i = 0; i <= _transforms.Count; i++)
                    transform.WeightModifiers.Add(1);

            // add modifier to existing transforms
            for (int i = 0; i < _transforms.Count; i++)
                _transforms[i].WeightModifiers.Add(1);

            // insert new transform
            _transforms.Add(transform);

            // Evens out a newcomer that came with its own, differently sized modifier list.
            PadWeightModifiers();
        }

        /// <summary>
        /// Trims or pads every transform's modifier list to exactly one entry per transform, with
        /// new entries set to 1. Parsers call it once all transforms are read.
        /// </summary>
        internal void PadWeightModifiers()
        {
            // ensure all transforms have the same number of modifiers
            int newModifierCount = _transforms.Count;
            // Existing lists that are longer than the transform count are cut down, so extra
            // modifiers on a transform being added are dropped.
            foreach (TransformObject t in _transforms)
            {
                // Worked example with 3 transforms: a list of 5 loses indices 4 and 3, and a list
                // of 1 gains two 1s.
                WeightModifierCollection modifiers = t.WeightModifiers;
                int modifierCount = modifiers.Count;

                // Removes from the end, so indices below the target count keep their values.
                for (int i = modifierCount - 1; i >= newModifierCount; i--)
                    modifiers.RemoveAt(i);
                // Adds nothing when the list is already long enough, because the difference is
                // then zero or negative.
                for (int i = 0; i < (newModifierCount - modifierCount); i++)
                    modifiers.Add(1);
            }
        }

        /// <summary>
        /// Removes the transform and the matching column of factors from every remaining transform.
        /// An index out of range makes the RemoveAt on _transforms throw before any modifier list
        /// is touched.
        /// </summary>
        public void RemoveTransform(int transformIndex)
        {
            _transforms.RemoveAt(transformIndex);
            foreach (TransformObject t in _transforms)
                t.WeightModifiers.RemoveAt(transformIndex);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Moves a copied layer, with its transforms, to another flame so its change reports and
        /// index lookups go to that flame.
        /// </summary>
        internal void UpdateParent(MetaphysisFlame flame)
        {
            Flame = flame;
            _parent = flame;
            _rootFlame = flame;
            // The transforms carry their own parent link, so they must be moved along with the
            // layer.
            foreach (TransformObject t in _transforms)
                t.UpdateParent(this);
            _finalTransform.UpdateParent(this);
        }

        #endregion
    }
    /// <summary>
    /// The flame owns the layer stack, file-level settings and the undo history. The last layer is
    /// the pivot used for the single-flame export.
    /// </summary>
    public sealed class MetaphysisFlame : PropertyContainer
    {
        #region Flame Dependency Properties
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(MetaphysisFlame), new UIPropertyMetadata("Untitled Flame", OnDependencyPropertyChanged));
        public static readonly DependencyProperty AuthorProperty = DependencyProperty.Register("Author", typeof(string), typeof(MetaphysisFlame), new UIPropertyMetadata("", OnDependencyPropertyChanged));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(MetaphysisFlame), new UIPropertyMetadata("", OnDependencyPropertyChanged));
        public static readonly DependencyProperty ThumbnailProperty = DependencyProperty.Register("Thumbnail", typeof(BitmapSource), typeof(MetaphysisFlame), new UIPropertyMetadata(null, OnDependencyPropertyChanged));
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Point), typeof(MetaphysisFlame), new UIPropertyMetadata(new Point(100, 100), OnDependencyPropertyChanged));
        public static readonly DependencyProperty QualityProperty = DependencyProperty.Register("Quality", typeof(double), typeof(MetaphysisFlame), new UIPropertyMetadata(5.0, OnDependencyPropertyChanged));
        public static readonly DependencyProperty OversampleProperty = DependencyProperty.Register("Oversample", typeof(int), typeof(MetaphysisFlame), new UIPropertyMetadata(1, OnDependencyPropertyChanged));

        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public string Author { get { return (string)GetValue(AuthorProperty); } set { SetValue(AuthorProperty, value); } }
        public string Description { get { return (string)GetValue(DescriptionProperty); } set { SetValue(DescriptionProperty, value); } }
        public BitmapSource Thumbnail { get { return (BitmapSource)GetValue(ThumbnailProperty); } set { SetValue(ThumbnailProperty, value); } }
        public Point Size { get { return (Point)GetValue(SizeProperty); } set { SetValue(SizeProperty, value); } }
        public double Quality { get { return (double)GetValue(QualityProperty); } set { SetValue(QualityProperty, value); } }
        public int Oversample { get { return (int)GetValue(OversampleProperty); } set { SetValue(OversampleProperty, value); } }
        
        /// <summary>
        /// Works like the layer callback: WPF has already stored the new value, so the clone gets
        /// e.OldValue restored under a lock, giving a "before" flame for OnPropertyChanged.
        /// </summary>
        static void OnDependencyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == ThumbnailProperty) return;

            MetaphysisFlame flame = (sender as MetaphysisFlame);
            if (flame.EventsLocked) return;

            MetaphysisFlame oldFlame = flame.Clone();
            oldFlame._lockEvents = true;
            oldFlame.SetValue(e.Property, e.OldValue);
            oldFlame._lockEvents = false;
            flame.OnPropertyChanged(oldFlame, flame);
        }
        #endregion

        private ObservableCollection<MetaphysisLayer> _layers = new ObservableCollection<MetaphysisLayer>();

        /// <summary>
        /// Order matters: ToXML writes layers from last to first, and the last one is the pivot.
        /// </summary>
        public ObservableCollection<MetaphysisLayer> Layers { get { return _layers; } }
        public string DesiredTarget { get; internal set; }
        /// <summary>
        /// Throws when there are no layers.
        /// </summary>
        public MetaphysisLayer PivotLayer { get { return _layers[_layers.Count - 1]; } }
        public Color PivotBackground { get { return PivotLayer.Background; } }

        /// <summary>
        /// Snapshots of the whole flame. _undoCachePointer indexes the snapshot matching the
        /// current state.
        /// </summary>
        private List<MetaphysisFlame> _undoCache = new List<MetaphysisFlame>();
        private int _undoCachePointer = 0;
        
        /// <summary>
        /// A flame is its own root and has no parent.
        /// </summary>
        public MetaphysisFlame()
        {
            _parent = null;
            _rootFlame = this;
        }
        public MetaphysisFlame(MetaphysisFlame source)
        {
            _parent = null;
            _rootFlame = this;
            _lockEvents = true;
            CopyFrom(source);
            _lockEvents = false;
        }
        /// <summary>
        /// Parses into a temporary flame, then deep-copies it, so layers end up re-parented to this
        /// instance.
        /// </summary>
        public MetaphysisFlame(string xmlData, bool isApophysisFormat)
        {
            MetaphysisFlame source = Parse(xmlData, isApophysisFormat);

            _parent = null;
            _rootFlame = this;
            _lockEvents = true;
            CopyFrom(source);
            _lockEvents = false;
        }

        /// <summary>
        /// Replaces every setting and layer with deep copies from the given flame. The flame
        /// thumbnail is cloned only when present, so a null source thumbnail leaves the current one
        /// in place.
        /// </summary>
        internal void CopyFrom(MetaphysisFlame flame)
        {
            _lockEvents = true;
            Name = flame.Name;
            Author = flame.Author;
            Description = flame.Description;
            if (flame.Thumbnail != null)
                Thumbnail = flame.Thumbnail.Clone();
            Size = flame.Size;
            Quality = flame.Quality;
            Oversample = flame.Oversample;
            DesiredTarget = flame.DesiredTarget;

            Layers.Clear();
            foreach (MetaphysisLayer layer in flame.Layers)
            {
                // The copy constructor leaves the layer pointing at the source flame, so it is
                // re-parented before being added. The layer thumbnail is shared, not cloned.
                MetaphysisLayer newLayer = new MetaphysisLayer(layer);
                newLayer.UpdateParent(this);
                newLayer.Thumbnail = layer.Thumbnail;
                newLayer.Name = layer.Name;
                Layers.Add(newLayer);
            }
            _lockEvents = false;
        }

        // this code trusts that the user will not have multiple copies of the same layer pointer in storage
        internal int FindLayerIndex(MetaphysisLayer layer)
        {
            // Compares references with ==, so an equal-looking copy of a layer is not found.
            // Returns -1 when the layer is absent.
            for (int i = 0; i < _layers.Count; i++)
                if (layer == _layers[i])
                    return i;
            return -1;
        }

        public string ToXML(bool useApophysisFormat)
        {
            // That form holds one flame, so only the pivot layer is written and the other layers
            // are dropped.
            if (useApophysisFormat) return PivotLayer.ToXML(true);

            int i;
            string result = "<flame";
            result += " name=\"" + Helpers.CleanString(Name) + "\"";
            result += " author=\"" + Helpers.CleanString(Author) + "\"";
            result += " description=\"" + Helpers.CleanString(Description) + "\"";
            result += " size=\"" + Helpers.ScalarToString(Size.X) + " " + Helpers.ScalarToString(Size.Y) + "\"";
            result += " oversample=\"" + Helpers.IntegerToString(Oversample) + "\"";
            result += " quality=\"" + Helpers.ScalarToString(Quality) + "\"";
            result += ">\n";
            // Writes from the last layer down, so the pivot comes first.
            for (i = _layers.Count - 1; i >= 0; i--)
                result += "   " + _layers[i].ToXML(false).Replace("\n", "\n   ").TrimEnd(' ');
            result += "</flame>\n";
            return result;
        }
        public static MetaphysisFlame Parse(string xml, bool useApophysisFormat)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // The first child node of the document goes to the matching library parser.
            if (useApophysisFormat) return ApophysisFlameLibrary.ParseFlame(doc.ChildNodes[0]);
            return MetaphysisFlameLibrary.ParseFlame(doc.ChildNodes[0]);
        }

        #region Layer Manipulation
        /// <summary>
        /// Each read builds a new flame with one bare layer: no transforms, and the colour map from
        /// the layer constructor.
        /// </summary>
        public static  MetaphysisFlame BlankFlame
        {
            get
            {
                MetaphysisFlame result = new MetaphysisFlame();
                result.Name = "Untitled Flame";
                result.Layers.Add(new MetaphysisLayer(result));
                return result;
            }
        }

        /// <summary>
        /// The new blank layer goes to index 0, the far end from the pivot.
        /// </summary>
        public void AddLayer()
        {
            AddLayer(MetaphysisLayer.BlankLayer(this), 0);
        }
        public void AddLayer(int atIndex)
        {
            AddLayer(MetaphysisLayer.BlankLayer(this), atIndex);
        }
        public void AddLayer(MetaphysisLayer layer)
        {
            AddLayer(layer, 0);
        }
        /// <summary>
        /// The snapshot is taken before the insert, so oldFlame lacks the layer. An out-of-range
        /// index throws from Insert.
        /// </summary>
        public void AddLayer(MetaphysisLayer layer, int atIndex)
        {
            MetaphysisFlame oldFlame = Clone();
            _layers.Insert(atIndex, layer);
            OnPropertyChanged(oldFlame, this);
        }
        /// <summary>
        /// An out-of-range index returns newIndex -1 and changes nothing.
        /// </summary>
        public void CloneLayer(int index, out int newIndex)
        {
            if (index < 0 || index >= _layers.Count) { newIndex = -1; return; }
            CloneLayer(_layers[index], out newIndex);
        }
        /// <summary>
        /// The copy is inserted at the source's index, which pushes the source up by one. A layer
        /// not in this flame puts the copy at 0.
        /// </summary>
        public void CloneLayer(MetaphysisLayer layer, out int newIndex)
        {
            MetaphysisLayer newLayer = new MetaphysisLayer(layer);
            newLayer.Name = "Copy of " + layer.Name;
            int originIndex = Layers.IndexOf(layer);

            int index = originIndex;
            if (originIndex < 0 || originIndex >= Layers.Count) index = 0;
            Layers.Insert(index, newLayer);
            newIndex = index;
        }

        /// <summary>
        /// Out-of-range indices are ignored without a report.
        /// </summary>
        public void RemoveLayer(int index)
        {
            if (index >= 0 && index < _layers.Count)
            {
                MetaphysisFlame oldFlame = Clone();
                _layers.RemoveAt(index);
                OnPropertyChanged(oldFlame, this);
            }
        }
        /// <summary>
        /// Reports a change even when the layer was not in the list.
        /// </summary>
        public void RemoveLayer(MetaphysisLayer layer)
        {
            MetaphysisFlame oldFlame = Clone();
            _layers.Remove(layer);
            OnPropertyChanged(oldFlame, this);
        }
        #endregion

        #region Clone, Copy & Paste
        /// <summary>
        /// Deep copy for snapshots. Each copied layer is re-parented to the new flame, so edits to
        /// the snapshot stay separate.
        /// </summary>
        public MetaphysisFlame Clone()
        {
            MetaphysisFlame mFlame = new MetaphysisFlame();
            mFlame._lockEvents = true;
            mFlame.Name = Name;
            mFlame.Author = Author;
            mFlame.Description = Description;
            if (Thumbnail != null)
                mFlame.Thumbnail = Thumbnail.Clone();
            mFlame.Size = Size;
            mFlame.Quality = Quality;
            mFlame.Oversample = Oversample;
            mFlame.DesiredTarget = DesiredTarget;

            mFlame.Layers.Clear();
            foreach (MetaphysisLayer layer in Layers)
            {
                MetaphysisLayer copyOfLayer = new MetaphysisLayer(layer);
                copyOfLayer.UpdateParent(mFlame);
                mFlame.Layers.Add(copyOfLayer);
            }
            mFlame._lockEvents = false;
            return mFlame;
        }
        public void CopyToClipboard()
        {
            string clipboardText;
            // Several layers are placed as compressed text. A single layer is placed as XML with
            // CRLF line endings.
            if (_layers.Count > 1)
                clipboardText = Compression.Compress(ToXML(false));
            else
                clipboardText = ToXML(false).Replace("\n", "\r\n");

            System.Windows.Clipboard.SetText(clipboardText, TextDataFormat.Text);
        }
        /// <summary>
        /// On success, takes a snapshot, replaces this flame's content with the parsed one and
        /// reports the change. On failure, the flame is untouched.
        /// </summary>
        public bool PasteFromClipboard()
        {
            MetaphysisFlame flame;
            bool result = PasteFromClipboard(out flame);
            if (result)
            {
                MetaphysisFlame oldFlame = this.Clone();
                CopyFrom(flame);
                OnPropertyChanged(oldFlame, this);
            }
            return result;
        }
        /// <summary>
        /// A text that passes the checks below can still throw from Parse if its layout does not
        /// suit the chosen parser.
        /// </summary>
        public bool PasteFromClipboard(out MetaphysisFlame flame)
        {
            bool isApophysisFormat = false;
            string xml = "";
            if (PasteFromClipboard(out xml, out isApophysisFormat))
            {
                flame = Parse(xml, isApophysisFormat);
                return true;
            }
            flame = null;
            return false;
        }
        /// <summary>
        /// Accepts compressed or plain XML whose root is named flame and has a child node. The
        /// format is judged from the root's first child: "layer" means the layered form, and
        /// anything else means the single-flame form. Every failure returns false with empty xml.
        /// </summary>
        public bool PasteFromClipboard(out string xml, out bool isApophysisFormat)
        {
            ActionDelegate parsingAction;
            string xmlText;
            string clipboardText;
            System.Xml.XmlDocument doc;

            if (System.Windows.Clipboard.ContainsText(TextDataFormat.Text))
            {
                doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                xmlText = "";
                clipboardText = "";
                if (!Helpers.TryExecute(() =>
                {
                    clipboardText = (string)System.Windows.Clipboard.GetData(System.Windows.DataFormats.Text);
                })) { isApophysisFormat = false; xml = ""; return false; }
                // Plain text fails to decompress and leaves xmlText empty, so it is parsed as XML
                // by the fallback below.
                Helpers.TryExecute(() => { xmlText = Compression.Decompress(clipboardText); });

                // The lambda reads xmlText when it runs, so the same delegate loads the
                // decompressed text first and the raw clipboard text on the retry.
                parsingAction = () => { doc.LoadXml(xmlText); };
                if (!Helpers.TryExecute(parsingAction))
                {
                    // Decompression failed or gave text that will not load as XML, so the raw
                    // clipboard text is parsed instead.
                    xmlText = clipboardText;
                    if (!Helpers.TryExecute(parsingAction)) { isApophysisFormat = false; xml = ""; return false; }
                }
                // Each failed check clears both outputs and returns false.
                if (doc.ChildNodes != null)
                    if (doc.ChildNodes[0].Name.ToLower() == "flame")
                        if (doc.ChildNodes[0].ChildNodes != null)
                        {
                            // For example, <flame><layer .../></flame> gives false, while
                            // <flame><xform .../></flame> gives true.
                            isApophysisFormat = (doc.ChildNodes[0].ChildNodes[0].Name.ToLower() != "layer");
                            xml = xmlText;
                            return true;
                        }
                        else { isApophysisFormat = false; xml = ""; return false; }
                    else { isApophysisFormat = false; xml = ""; return false; }
                else { isApophysisFormat = false; xml = ""; return false; }
            }
            else { isApophysisFormat = false; xml = ""; return false; }
        }
        #endregion

        #region Undo/Redo Methods
        /// <summary>
        /// Pointer 0 is the oldest snapshot, so there is nothing earlier to restore.
        /// </summary>
        public bool CanUndo { get { return (_undoCachePointer > 0 && _undoCachePointer < _undoCache.Count); } }
        /// <summary>
        /// True while snapshots exist beyond the pointer, such as after an Undo.
        /// </summary>
        public bool CanRedo { get { return (_undoCachePointer >= 0 && _undoCachePointer < _undoCache.Count - 1); } }
        /// <summary>
        /// Moves the pointer back one, then loads that snapshot into this flame.
        /// </summary>
        public void Undo()
        {
            if (!CanUndo) return;
            CopyFrom(_undoCache[--_undoCachePointer]);
        }
        public void Redo()
        {
            if (!CanRedo) return;
            CopyFrom(_undoCache[++_undoCachePointer]);
        }
        /// <summary>
        /// Records the current state after a change, and before the first change the state it
        /// started from. Snapshots ahead of the pointer are dropped first, so redo is lost once a
        /// new edit is made.
        /// </summary>
        internal void UpdateUndo(MetaphysisFlame oldVersion)
        {
            if (IsInitializing) return;
            // On the first recorded change, the state before it becomes the first snapshot, so
            // that change can be undone.
            if (_undoCache.Count == 0 && oldVersion != null)
                _undoCache.Add(oldVersion);

            // remove any future events
            if (_undoCachePointer < _undoCache.Count - 1)
                for (int i = _undoCache.Count - 1; i > _undoCachePointer; i--)
                    _undoCache.RemoveAt(i);
            // Worked example: with [A,B,C] and the pointer at 1 after an Undo, C is dropped and
            // the pointer stays at 1. A new state D that differs from B then gives [A,B,D] with
            // the pointer at 2.
            _undoCachePointer = _undoCache.Count - 1;

            // ignore if nothing changed
            if (_undoCache.Count > 0)
                if (_undoCache[_undoCachePointer].ToXML(false) == ToXML(false))
                    return;
            
            // Stores a copy, not this instance, so later edits do not alter the snapshot.
            _undoCache.Add(Clone());
            _undoCachePointer = _undoCache.Count - 1;
        }
        #endregion

        /// <summary>
        /// While true, UpdateUndo records nothing.
        /// </summary>
        public bool IsInitializing { get; set; }
    }
}
