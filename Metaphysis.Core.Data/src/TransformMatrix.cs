/*
 * TransformMatrix holds the six coefficients A to F of a 2D affine transform: A, B, D and E form
 * the linear part and C and F the offset. It joins the flame tree of the layer that owns its
 * transform, so each property set fires change events and undo. Constructors skip those events and
 * fill the coefficients from text in one of two orders, from another matrix, or from offset,
 * rotation and scale. VariationBase is the base of variations. It offers a static registry seeded
 * with built-ins, per-name defaults and edit modes shared by all variations, per-instance variable
 * values with a weight vvar, and math helpers for Calculate overrides.
 */
using System;
using System.Collections.Generic;

namespace Metaphysis.Core.Data
{
    public class TransformMatrix : PropertyContainer
    {
        /// <summary>
        /// Root and parent both come from the owning transform's layer, so change events bubble to
        /// that layer and undo goes to its Flame.
        /// </summary>
        private void AssignParent(TransformObject parent)
        {
            _rootFlame = parent._parentLayer.Flame;
            _parent = parent._parentLayer;
        }

        public TransformMatrix(TransformObject parentTransform)
        {
            AssignParent(parentTransform);
            // Do nothing, the identity defaults are already set
        }

        public TransformMatrix(TransformObject parentTransform, string indata, bool apophysis)
        {
            AssignParent(parentTransform);
            // Null or empty text keeps the identity defaults from the field initializers.
            if (string.IsNullOrEmpty(indata)) return;
            string[] array = indata.Split(' ');
            if (array != null)
            {
                int n = 0;
                // Entries map by position: values past the sixth are ignored and missing ones keep
                // their defaults. An entry for which LocaleStringToDouble returns NaN keeps its
                // default but still uses up its position.
                for (n = 0; n < array.Length; n++)
                {
                    double scalar = Helpers.LocaleStringToDouble(array[n]);
                    if (!double.IsNaN(scalar))
                    {
                        if (apophysis)
                        {
                            // Alternate order with sign flips: "1 0 0 1 0.5 0.25" gives A = 1, D =
                            // -0, B = -0, E = 1, C = 0.5, F = -0.25. ToXMLAttributeData(true)
                            // applies the same negations, so values come back in their original
                            // order and sign.
                            switch (n)
                            {
                                case 0: _A = scalar; break;
                                case 1: _D = -scalar; break;
                                case 2: _B = -scalar; break;
                                case 3: _E = scalar; break;
                                case 4: _C = scalar; break;
                                case 5: _F = -scalar; break;
                            }
                        }
                        else
                        {
                            switch (n)
                            {
                                case 0: _A = scalar; break;
                                case 1: _B = scalar; break;
                                case 2: _C = scalar; break;
                                case 3: _D = scalar; break;
                                case 4: _E = scalar; break;
                                case 5: _F = scalar; break;
                            }
                        }
                    }
                }
            }
        }

        public TransformMatrix(TransformObject parentTransform, TransformMatrix source)
        {
            AssignParent(parentTransform);
            // Reads through the getters but stores into the fields directly, so copying raises no
            // change event.
            _A = source.A;
            _B = source.B;
            _C = source.C;
            _D = source.D;
            _E = source.E;
            _F = source.F;
        }

        public TransformMatrix(TransformObject parentTransform, double offsetX, double offsetY)
        {
            AssignParent(parentTransform);
            // Pure translation: the linear part is the identity and the offsets go into C and F.
            _A = 1.0; _B = 0.0; _C = offsetX;
            _D = 0.0; _E = 1.0; _F = offsetY;
        }

        public TransformMatrix(TransformObject parentTransform, double offsetX, double offsetY, double rotate)
        {
            AssignParent(parentTransform);
            // Rotation by rotate radians: rotate = π/2 gives A = 0, B = -1, D = 1 and E = 0, up to
            // rounding.
            _A = Math.Cos(rotate); _B = -Math.Sin(rotate); _C = offsetX;
            _D = Math.Sin(rotate); _E = Math.Cos(rotate); _F = offsetY;
        }

        public TransformMatrix(TransformObject parentTransform, double offsetX, double offsetY, double scale, double rotate)
        {
            AssignParent(parentTransform);
            // The same rotation with every linear coefficient multiplied by scale; the offsets are
            // not scaled.
            _A = Math.Cos(rotate) * scale; _B = -Math.Sin(rotate) * scale; _C = offsetX;
            _D = Math.Sin(rotate) * scale; _E = Math.Cos(rotate) * scale; _F = offsetY;
        }

        public double A
        {
            get { return _A; }
            set
            {
                // Each coefficient setter wraps the field write in BeforeChangeProperty and
                // AfterChangeProperty, so one assignment costs a clone of the root flame and fires
                // one change.
                BeforeChangeProperty();
                _A = value;
                AfterChangeProperty();
            }
        }

        public double B
        {
            get { return _B; }
            set
            {
                BeforeChangeProperty();
                _B = value;
                AfterChangeProperty();
            }
        }

        public double C
        {
            get { return _C; }
            set
            {
                BeforeChangeProperty();
                _C = value;
                AfterChangeProperty();
            }
        }

        public double D
        {
            get { return _D; }
            set
            {
                BeforeChangeProperty();
                _D = value;
                AfterChangeProperty();
            }
        }

        public double E
        {
            get { return _E; }
            set
            {
                BeforeChangeProperty();
                _E = value;
                AfterChangeProperty();
            }
        }

        public double F
        {
            get { return _F; }
            set
            {
                BeforeChangeProperty();
                _F = value;
                AfterChangeProperty();
            }
        }

        public double Xx
        {
            // Xx and Xy together are (A + C, D + F), the first column moved by the offset, and Yx
            // and Yy are (B + C, E + F). Setting one solves for the linear coefficient and keeps
            // the offset: with C = 0.5, setting Xx = 2 stores A = 1.5.
            get { return A + C; }
            set { A = value - C; }
        }

        public double Yx
        {
            get { return B + C; }
            set { B = value - C; }
        }

        public double Xy
        {
            get { return D + F; }
            set { D = value - F; }
        }

        public double Yy
        {
            get { return E + F; }
            set { E = value - F; }
        }

        /// <summary>
        /// Ox and Oy are the same values as C and F. Changing them leaves A to E alone, so Xx, Yx,
        /// Xy and Yy shift by the same amount.
        /// </summary>
        public double Ox
        {
            get { return C; }
            set { C = value; }
        }

        public double Oy
        {
            get { return F; }
            set { F = value; }
        }

        /// <summary>
        /// Sets all six fields between one Before/After pair, so it fires a single change instead
        /// of six.
        /// </summary>
        public void Inject(double a, double b, double c, double d, double e, double f)
        {
            this.BeforeChangeProperty();
            _A = a;
            _B = b;
            _C = c;
            _D = d;
            _E = e;
            _F = f;
            this.AfterChangeProperty();
        }

        public override string ToString()
        {
            return "a=" + Helpers.ScalarToString(this.A) + ", b=" + Helpers.ScalarToString(this.B) + ", c=" + Helpers.ScalarToString(this.C) + ", d=" + Helpers.ScalarToString(this.D) + ", e=" + Helpers.ScalarToString(this.E) + ", f=" + Helpers.ScalarToString(this.F);
        }

        /// <summary>
        /// Orders and negates the values like the parsing constructor with the same flag, separated
        /// by single spaces.
        /// </summary>
        public string ToXMLAttributeData(bool useApophysisFormat)
        {
            if (useApophysisFormat)
                return Helpers.ScalarToString(_A) + " " + Helpers.ScalarToString(-_D) + " " + Helpers.ScalarToString(-_B) + " " + Helpers.ScalarToString(_E) + " " + Helpers.ScalarToString(_C) + " " + Helpers.ScalarToString(-_F);
            else
                return Helpers.ScalarToString(_A) + " " + Helpers.ScalarToString(_B) + " " + Helpers.ScalarToString(_C) + " " + Helpers.ScalarToString(_D) + " " + Helpers.ScalarToString(_E) + " " + Helpers.ScalarToString(_F);
        }

        public bool IsIdentity
        {
            get
            {
                // Exact comparison, so values off by rounding are not identity; a rotation by 2π
                // leaves a tiny nonzero B. Because -0.0 equals 0.0, negated zeros from the
                // alternate parse still count.
                return (_A == 1.0 && _B == 0.0 && _C == 0.0 && _D == 0.0 && _E == 1.0 && _F == 0.0);
            }
        }

        /// <summary>
        /// These defaults make a new matrix the identity.
        /// </summary>
        private double _A = 1.0;
        private double _B = 0.0;
        private double _C = 0.0;
        private double _D = 0.0;
        private double _E = 1.0;
        private double _F = 0.0;
    }




    /// <summary>
    /// Base of all variations; subclasses override Calculate to add their contribution, weighted by
    /// vvar, to sum_x and sum_y.
    /// </summary>
    public abstract class VariationBase
    {
        public const double m_pi = 3.141592653589793;
        public const double m_2pi = 6.283185307179586;
        public const double m_pi2 = 1.5707963267948966;
        public const double m_pi4 = 0.7853981633974483;
        public const double m_3pi2 = 4.71238898038469;

        /// <summary>
        /// Static and keyed by lower-cased name, so a variable's default and edit mode are shared
        /// by all variations; the first registration of a name fixes them.
        /// </summary>
        protected static Dictionary<string, double> _defaults = new Dictionary<string, double>();
        protected static Dictionary<string, VariableEditMode> _editModes = new Dictionary<string, VariableEditMode>();
        /// <summary>
        /// Per-instance current values, also keyed by lower-cased name.
        /// </summary>
        private Dictionary<string, double> _variables = new Dictionary<string, double>();
        private Dictionary<string, double> _globals = new Dictionary<string, double>();
        private double _vvar;
        private static System.Collections.ObjectModel.ObservableCollection<VariationBase> _regVariations = new System.Collections.ObjectModel.ObservableCollection<VariationBase>();
        private static Random _random = new Random();

        /// <summary>
        /// Runs once before VariationBase is first used and seeds the registry with 14 built-in
        /// instances in this order.
        /// </summary>
        static VariationBase()
        {
            RegisterVariation(new Data.Variations.Linear());
            RegisterVariation(new Data.Variations.Sinusoidal());
            RegisterVariation(new Data.Variations.Spherical());
            RegisterVariation(new Data.Variations.Swirl());
            RegisterVariation(new Data.Variations.Horseshoe());
            RegisterVariation(new Data.Variations.Polar());
            RegisterVariation(new Data.Variations.Handkerchief());
            RegisterVariation(new Data.Variations.Heart());
            RegisterVariation(new Data.Variations.Disc());
            RegisterVariation(new Data.Variations.Spiral());
            RegisterVariation(new Data.Variations.Hyperbolic());
            RegisterVariation(new Data.Variations.Diamond());
            RegisterVariation(new Data.Variations.Ex());
            RegisterVariation(new Data.Variations.Julian());
        }

        public static void RegisterVariation(VariationBase variation)
        {
            _regVariations.Add(variation);
        }

        public static void UnregisterVariation(VariationBase variation)
        {
            _regVariations.Remove(variation);
        }

        /// <summary>
        /// Returns the live registry, so callers see later registrations and can change it
        /// directly.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<VariationBase> EnumVariations()
        {
            return _regVariations;
        }

        /// <summary>
        /// Returns a new list of all registered variable names, so changing the list does not
        /// affect the registry.
        /// </summary>
        public static List<string> EnumVariables()
        {
            List<string> names = new List<string>();
            foreach(string variable in _defaults.Keys) names.Add(variable);
            return names;
        }

        /// <summary>
        /// Never returns null and creates a fresh instance on each call. It first tries a type of
        /// that name in the built-in variations namespace, ignoring case. Next it looks in
        /// TransformObject.PossibleVariations for a matching type name and creates the same-named
        /// type under Metaphysis.Customization in that type's assembly. Otherwise it falls back to
        /// a new Linear.
        /// </summary>
        public static VariationBase InstanceFromName(string name)
        {
            VariationBase var = null;
            // Reflection errors are swallowed. CreateInstance returns null when no type matches,
            // and as gives null for a type that is not a VariationBase.
            try { var = System.Reflection.Assembly.GetAssembly(typeof(VariationBase)).CreateInstance("Metaphysis.Core.Data.Variations." + name, true) as VariationBase; }
            catch (Exception) { }
            if (var == null)
            {
                Type t = null;
                foreach (VariationBase vb in TransformObject.PossibleVariations)
                    if (NameOf(vb).ToLower() == name.ToLower())
                    {
                        t = vb.GetType();
                        var = t.Module.Assembly.CreateInstance("Metaphysis.Customization." + t.Name) as VariationBase;
                        // Stops at the first name match even if that creation returned null, which
                        // then falls through to Linear.
                        break;
                    }
                if (var == null) var = new Data.Variations.Linear();
            }
            return var;
        }

        public static bool IsRegisteredVariation(string name)
        {
            // Compares without regard to case against each registered type name, so "swirl"
            // matches Swirl.
            foreach(VariationBase var in _regVariations)
                if (NameOf(var).ToLower() == name.ToLower())
                    return true;
            return false;
        }

        public static bool IsRegisteredVariable(string name)
        {
            return _defaults.ContainsKey(name.ToLower());
        }

        /// <summary>
        /// Records the default and edit mode only the first time a name is seen, but always writes
        /// defaultValue into this instance's variables. A later registration with a different
        /// default still sets its own instance's value.
        /// </summary>
        protected static void RegisterVariable(VariationBase instance, string name, double defaultValue, VariableEditMode editMode)
        {
            if (!_defaults.ContainsKey(name.ToLower())) _defaults.Add(name.ToLower(), defaultValue);
            if (!_editModes.ContainsKey(name.ToLower())) _editModes.Add(name.ToLower(), editMode);
            instance.vwrite(name, defaultValue);
        }

        public static double GetDefaultVariableValue(string name)
        {
            if (_defaults.ContainsKey(name.ToLower())) return _defaults[name.ToLower()];
            return 0.0;
        }

        /// <summary>
        /// Unknown names fall back to Float. Known names are checked in the defaults table and read
        /// from the edit-mode table; RegisterVariable fills both in the same call.
        /// </summary>
        public static VariableEditMode GetVariableEditMode(string name)
        {
            if (_defaults.ContainsKey(name.ToLower())) return _editModes[name.ToLower()];
            return VariableEditMode.Float;
        }

        public virtual void Prepare() { }
        /// <summary>
        /// Overrides add their result to sum_x and sum_y rather than overwrite them, so
        /// contributions accumulate.
        /// </summary>
        public virtual void Calculate(double x, double y, ref double sum_x, ref double sum_y) { }

        public double Value
        {
            get { return _vvar; }
            set { _vvar = value; }
        }

        public static string NameOf(VariationBase variation)
        {
            return variation.GetType().Name;
        }

        public bool HasVariable(string name)
        {
            return _variables.ContainsKey(name.ToLower());
        }

        public override string ToString()
        {
            // Replaces the culture's decimal separator with a period so the text is the same under
            // any culture, as in "Linear=0.5".
            return NameOf(this) + "=" + this.Value.ToString().Replace(Helpers.DecimalSeparator, ".");
        }

        public string ToString(int accuracy)
        {
            // Rounds before formatting: a Swirl with Value 0.12345 and accuracy 2 prints
            // "Swirl=0.12".
            return NameOf(this) + "=" + Math.Round(this.Value, accuracy).ToString().Replace(Helpers.DecimalSeparator, ".");
        }

        public static double sin(double a) { return Math.Sin(a); }
        public static double cos(double a) { return Math.Cos(a); }
        public static void sincos(double a, out double fsin, out double fcos) { fsin = Math.Sin(a); fcos = Math.Cos(a); }
        /// <summary>
        /// All instances share one Random; rand gives a value in [0, 1), and rand2 gives a
        /// non-negative integer below int.MaxValue as a double.
        /// </summary>
        public static double rand() { return _random.NextDouble(); }
        public static double rand2() { return _random.Next(); }
        public static double abs(double v) { return Math.Abs(v); }
        /// <summary>
        /// Replaces exactly zero with 1, for use as a divisor.
        /// </summary>
        public static double nz(double v) { return v == 0 ? 1 : v; }
        public static double atan2(double y, double x) { return Math.Atan2(y, x); }
        public static double pow(double b, double e) { return Math.Pow(b, e); }
        public static double exp(double v) { return Math.Exp(v); }
        public static double sqr(double v) { return v * v; }
        public static double sqrt(double v) { return Math.Sqrt(v); }

        /// <summary>
        /// Unknown names read as 0.0; both read and write lower-case the name, so case does not
        /// matter.
        /// </summary>
        public double vread(string name)
        {
            if (_variables.ContainsKey(name.ToLower())) return _variables[name.ToLower()];
            return 0.0;
        }

        public void vwrite(string name, double value)
        {
            if (_variables.ContainsKey(name.ToLower()))
                _variables[name.ToLower()] = value;
            else
                _variables.Add(name.ToLower(), value);
        }

        /// <summary>
        /// Read-only alias of Value for use inside Calculate overrides.
        /// </summary>
        public double vvar { get { return _vvar; } }
    }
}
