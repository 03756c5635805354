/*
 * Holds one transform of a layer: its weight, colour, symmetry and opacity, its variations with
 * their variables, a pre-matrix and a post-matrix, and its weight modifiers. Each settable
 * property wraps the store in BeforeChangeProperty and AfterChangeProperty from the base class.
 * Variable values live inside the variations, so a read takes the first variation that has the
 * variable and a write goes to all of them. The object is built from a layer, moved by
 * UpdateParent, copied by Clone, read from XML through Parse and written back by ToXML.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace Metaphysis.Core.Data
{
    public class TransformObject: PropertyContainer
    {
        /// <summary>
        /// Read-only to outside code: only holders of the internal key can set it, and
        /// UpdateBindings is the only setter in this class.
        /// </summary>
        internal static DependencyPropertyKey VisibleNamePropertyKey =
            DependencyProperty.RegisterReadOnly("VisibleName", typeof(string), typeof(TransformObject), new PropertyMetadata("empty transform"));
        public static DependencyProperty VisibleNameProperty = VisibleNamePropertyKey.DependencyProperty;

        internal MetaphysisLayer _parentLayer;

        public void UpdateBindings()
        {
            // Stores a snapshot of ToString(3), so VisibleName stays stale after a change until
            // this is called again.
            SetValue(VisibleNamePropertyKey, ToString(3));
        }

        /// <summary>
        /// ToXML treats 0.5 as the default and leaves the weight attribute out when it has this
        /// value.
        /// </summary>
        private double _weight = 0.5;
        public double Weight
        {
            get { return _weight; }
            set { BeforeChangeProperty(); _weight = value; AfterChangeProperty(); }
        }

        private double _symmetry = 0;
        public double Symmetry
        {
            get { return _symmetry; }
            set { BeforeChangeProperty(); _symmetry = value; AfterChangeProperty(); }
        }

        private double _color = 0.0;
        public double Color
        {
            get { return _color; }
            set { BeforeChangeProperty(); _color = value; AfterChangeProperty(); }
        }

        private ObservableCollection<VariationBase> _variations = new ObservableCollection<VariationBase>();
        public ObservableCollection<VariationBase> Variations
        {
            get { return _variations; }
            set { BeforeChangeProperty(); _variations = value; AfterChangeProperty(); }
        }

        /// <summary>
        /// The name match ignores case and the first hit wins. An absent variation returns 0.0, the
        /// same as one that is present with value 0.
        /// </summary>
        public double VariationValueByName(string name)
        {
            foreach (VariationBase var in Variations)
            {
                if (VariationBase.NameOf(var).ToLower() == name.ToLower())
                    return var.Value;
            }
            return 0.0;
        }

        /// <summary>
        /// Uses the same case-insensitive match as VariationValueByName and returns the position,
        /// or -1 when no variation matches.
        /// </summary>
        public int VariationIndexByName(string name)
        {
            for (int i = 0; i < Variations.Count; i++)
            {
                if (VariationBase.NameOf(Variations[i]).ToLower() == name.ToLower())
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Variables belong to variations, so the first variation in list order that has the name
        /// supplies the value. If none has it, the registered default is returned.
        /// </summary>
        public double VariableValueByName(string name)
        {
            foreach (VariationBase var in Variations)
            {
                if (var.HasVariable(name))
                    return var.vread(name);
            }
            return VariableDefaultByName(name);
        }

        public double VariableDefaultByName(string name)
        {
            return VariationBase.GetDefaultVariableValue(name);
        }

        public VariableEditMode VariableEditModeByName(string name)
        {
            return VariationBase.GetVariableEditMode(name);
        }

        /// <summary>
        /// Writes to every variation that has the variable and does nothing if none has it. The
        /// transform keeps no copy of the value, so a variation added later does not receive it.
        /// </summary>
        public void SetVariable(string name, double value)
        {
            foreach (VariationBase var in Variations)
            {
                if (var.HasVariable(name))
                    var.vwrite(name, value);
            }
        }

        private TransformMatrix _transform;
        public TransformMatrix Transform
        {
            get { return _transform; }
            set { BeforeChangeProperty(); _transform = value; AfterChangeProperty(); }
        }

        private TransformMatrix _postTransform;
        public TransformMatrix PostTransform
        {
            get { return _postTransform; }
            set { BeforeChangeProperty(); _postTransform = value; AfterChangeProperty(); }
        }

        private WeightModifierCollection _weightModifiers = new WeightModifierCollection();
        public WeightModifierCollection WeightModifiers
        {
            get { return _weightModifiers; }
            set { BeforeChangeProperty(); _weightModifiers = value; AfterChangeProperty(); }
        }

        public static ObservableCollection<VariationBase> PossibleVariations
        {
            get
            {
                return VariationBase.EnumVariations();
            }
        }

        public static List<string> PossibleVariables
        {
            get
            {
                return VariationBase.EnumVariables();
            }
        }

        internal int[] ChaosTable = null;

        private double _opacity = 1.0;
        public double Opacity
        {
            get { return _opacity; }
            set { BeforeChangeProperty(); _opacity = value; AfterChangeProperty(); }
        }

        /// <summary>
        /// Takes the layer's flame as root and the layer as parent, so a null layer fails at
        /// parentLayer.Flame. Both matrices start as new TransformMatrix objects built with this
        /// transform, and the variation list starts empty.
        /// </summary>
        public TransformObject(MetaphysisLayer parentLayer) 
        {
            _rootFlame = parentLayer.Flame;
            _parent = parentLayer;
            _parentLayer = parentLayer;
            _transform = new TransformMatrix(this);
            _postTransform = new TransformMatrix(this);
            foreach (string variable in PossibleVariables)
            {
                SetVariable(variable, VariableDefaultByName(variable));
            }
        }
        
        /// <summary>
        /// Same set-up as the other constructor, then adds one variation built from the given name
        /// with Value 1.0.
        /// </summary>
        public TransformObject(MetaphysisLayer parentLayer, string defaultVariation)
        {
            _rootFlame = parentLayer.Flame;
            _parent = parentLayer;
            _parentLayer = parentLayer;
            _transform = new TransformMatrix(this);
            _postTransform = new TransformMatrix(this);
            foreach (string variable in PossibleVariables)
            {
                SetVariable(variable, VariableDefaultByName(variable));
            }
            VariationBase var = VariationBase.InstanceFromName(defaultVariation);
            var.Value = 1.0;
            Variations.Add(var);
        }

        /// <summary>
        /// Makes a copy under the same parent. Scalars are copied, both matrices are rebuilt for
        /// the copy from this transform's matrices, weight modifiers are added one entry at a time,
        /// and variations are rebuilt by name. _lockEvents stays true on both objects for the whole
        /// copy and is cleared on both at the end. _parent is cast with "as", so a parent that is
        /// not a MetaphysisLayer reaches the constructor as null.
        /// </summary>
        public TransformObject Clone()
        {
            _lockEvents = true;
            TransformObject copy = new TransformObject(_parent as MetaphysisLayer);
            copy._lockEvents = true;
            copy.Weight = Weight;
            copy.Symmetry = Symmetry;
            copy.Color = Color;
            copy.Transform = new TransformMatrix(copy, Transform);
            copy.PostTransform = new TransformMatrix(copy, PostTransform);
            for (int i = 0; i < WeightModifiers.Count; i++)
            {
                copy.WeightModifiers.Add(WeightModifiers[i]);
            }
            for (int i = 0; i < Variations.Count; i++)
            {
                // Variations are rebuilt from their name with their Value; their variables are
                // copied below, once every variation that owns them is there.
                VariationBase var = VariationBase.InstanceFromName(VariationBase.NameOf(Variations[i]));
                var.Value = Variations[i].Value;
                copy.Variations.Add(var);
            }
            // Each value is read from this transform and written into the copy, where it lands in
            // every copied variation that has it.
            foreach (string variable in PossibleVariables)
                copy.SetVariable(variable, VariableValueByName(variable));
            copy.Opacity = Opacity;
            this._lockEvents = false;
            copy._lockEvents = false;
            return copy;
        }

        /// <summary>
        /// Moves this transform and its matrices to a layer, and to that layer's flame.
        /// </summary>
        internal void UpdateParent(MetaphysisLayer parentLayer)
        {
            // Both matrices are rebuilt from the current ones with this transform passed in, the
            // same way Clone builds them for its copy.
            _rootFlame = parentLayer.Flame;
            _parent = parentLayer;
            _parentLayer = parentLayer;
            _transform = new TransformMatrix(this, _transform);
            _postTransform = new TransformMatrix(this, _postTransform);
        }

        /// <summary>
        /// Joins the ToString of each variation with a non-zero Value, separated by spaces.
        /// Zero-valued variations are skipped, and if none is left the text is "empty transform";
        /// for example, linear at 1 with swirl at 0 shows only the linear entry.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            int numberOfVariations = 0;
            for (int i = 0; i < Variations.Count; i++)
            {
                if (Variations[i].Value != 0)
                {
                    s += Variations[i].ToString() + " ";
                    numberOfVariations++;
                }
            }
            if (Variations.Count == 0 || numberOfVariations == 0)
                s = "empty transform";
            return s.Trim();
        }

        /// <summary>
        /// Same as ToString() but passes accuracy on to each variation's ToString.
        /// </summary>
        public string ToString(int accuracy)
        {
            string s = "";
            int numberOfVariations = 0;
            for (int i = 0; i < Variations.Count; i++)
            {
                if (Variations[i].Value != 0)
                {
                    s += Variations[i].ToString(accuracy) + " ";
                    numberOfVariations++;
                }
            }
            if (Variations.Count == 0 || numberOfVariations == 0)
                s = "empty transform";
            return s.Trim();
        }

        public static TransformObject Parse(string data, MetaphysisLayer parentLayer)
        {
            return Parse(data, parentLayer, false);
        }
        /// <summary>
        /// LoadXml throws on malformed text. The document's first child node is passed to the
        /// Metaphysis parser, or to the Apophysis parser when the flag is set, and that parser
        /// builds the transform under parentLayer.
        /// </summary>
        public static TransformObject Parse(string data, MetaphysisLayer parentLayer, bool useApophysisFormat)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);
            if (!useApophysisFormat)
                return MetaphysisFlameLibrary.ParseTransform(doc.ChildNodes[0], parentLayer);
            else
                return ApophysisFlameLibrary.ParseTransform(doc.ChildNodes[0], parentLayer);
        }


        /// <summary>
        /// True only when there is exactly one variation, named linear in any letter case, with
        /// Value exactly 1.0. Linear at 0.5, or linear together with any other variation, gives
        /// false.
        /// </summary>
        public bool HasDefaultVariation
        {
            get
            {
                return (Variations.Count == 1 && VariationBase.NameOf(Variations[0]).ToLower() == "linear" && Variations[0].Value == 1.0);
            }
        }

        public string VisibleName
        {
            get { return (string)GetValue(VisibleNameProperty); }
        }

        public string ToXML(bool useApophysisFormat)
        {
            return ToXML(false, useApophysisFormat);
        }
        /// <summary>
        /// Emits one self-closing xform or finalxform line, indented three spaces and ending in
        /// "\n". Attributes left at their defaults are omitted: weight when it is 0.5 or the
        /// transform is final, colour and symmetry when 0, variations whose Value is 0, variables
        /// equal to their default, post when the matrix is identity, and chaos on final transforms.
        /// The coefs attribute is always written.
        /// </summary>
        public string ToXML(bool isFinal, bool useApophysisFormat)
        {
            string s = "   <xform";
            if (isFinal == true)
                s = "   <finalxform";
            if (Weight != 0.5 && isFinal == false)
                s += " weight=\"" + Helpers.ScalarToString(Weight) + "\"";
            if (Color != 0)
                s += " color=\"" + Helpers.ScalarToString(Color) + "\"";
            if (Symmetry != 0)
                s += " symmetry=\"" + Helpers.ScalarToString(Symmetry) + "\"";

            foreach (VariationBase var in Variations)
            {
                if (var.Value != 0)
                    s += " " + VariationBase.NameOf(var).ToLower() + "=\"" + Helpers.ScalarToString(var.Value) + "\"";
            }

            foreach (string variable in PossibleVariables)
            {
                double value = VariableValueByName(variable);
                double defaultValue = VariableDefaultByName(variable);

                if (value != defaultValue)
                    s += " " + variable.ToLower() + "=\"" + Helpers.ScalarToString(value) + "\"";
            }

            s += " coefs=\"" + Transform.ToXMLAttributeData(useApophysisFormat) + "\"";
            if (!PostTransform.IsIdentity)
                s += " post=\"" + PostTransform.ToXMLAttributeData(useApophysisFormat) + "\"";
            if (!isFinal)
                s += " chaos=\"" + WeightModifiers.ToXMLAttributeData() + "\"";

            // Apophysis output uses e raised to log2(Opacity): 1 stays 1, 0.5 gives e^-1 ≈ 0.368,
            // and 0 gives 0, which also adds plotmode="off". The native format writes Opacity
            // unchanged.
            double opacityValue = Math.Exp(Math.Log(Opacity) / Math.Log(2));
            if (useApophysisFormat)
                s += " opacity=\"" + Helpers.ScalarToString(opacityValue) + "\"" + (opacityValue == 0 ? " plotmode=\"off\"" : "");
            else
                s += " opacity=\"" + Helpers.ScalarToString(Opacity) + "\"";
            s += " />\n";
            return s;
        }
    }
}
