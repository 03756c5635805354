/*
 * Static helpers for culture-independent number text, colour conversion and interpolation, and
 * guarded invocation. Numbers are written in the current culture and then have its decimal
 * separator replaced by a dot, and are read back by the reverse swap, so stored text uses dots
 * whatever the locale.
 */
using System;

namespace Metaphysis.Core {
    public static class Helpers {
        public static string ScalarToString(double scalar) {
            return scalar.ToString().Replace(DecimalSeparator, ".");
        }

        public static string IntegerToString(int integer) {
            return integer.ToString();
        }

        /// <summary>
        /// Each channel is scaled to 0..1, so R=255, G=0, B=51 gives "1 0 0.2".
        /// </summary>
        public static string ColorToString(System.Windows.Media.Color color) {
            var r = color.R / 255.0;
            var g = color.G / 255.0;
            var b = color.B / 255.0;
            return ScalarToString(r) + " " + ScalarToString(g) + " " + ScalarToString(b);
        }

        /// <summary>
        /// Converts a locale formatted string to a double precision floating point value formatted according to the current locale
        /// </summary>
        /// <param name="str">The string to convert</param>
        /// <returns>A double value formatted according to the current locale</returns>
        /// <remarks>Ensures that all strings adhere to the expectations of the standard double.TryParse function</remarks>
        public static double LocaleStringToDouble(string str) {
            // Turning dots into the local separator lets TryParse read stored text under a comma
            // culture, so "1.5" becomes "1,5" and parses as 1.5; unparsable text yields NaN rather
            // than throwing.
            str = str.Replace(".", DecimalSeparator);
            double value;
            if (double.TryParse(str, out value))
                return value;
            return double.NaN;
        }

        public static string LocaleDoubleToString(double value) {
            string str = value.ToString();
            return str.Replace(DecimalSeparator, ".");
        }

        public static string DecimalSeparator {
            get {
                return System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            }
        }

        /// <summary>
        /// Strips double quotes and carriage returns and turns line feeds into spaces, so "a\r\nb"
        /// becomes "a b".
        /// </summary>
        public static string CleanString(string invalue) {
            var result = invalue;
            result = result.Replace("\"", "");
            result = result.Replace("\r", "");
            result = result.Replace("\n", " ");
            return result;
        }

        #region Colors
        public static System.Windows.Media.Color LerpColor(System.Windows.Media.Color a, System.Windows.Media.Color b, double p) {
            // Each channel moves linearly from a to b and the cast truncates, so R from 10 to 13
            // at p=0.5 gives 11.5 and then 11.
            var r = (byte)(a.R + (p * (b.R - a.R)));
            var g = (byte)(a.G + (p * (b.G - a.G)));
            var _b = (byte)(a.B + (p * (b.B - a.B)));
            var ac = (byte)(a.A + (p * (b.A - a.A)));
            return System.Windows.Media.Color.FromArgb(ac, r, g, _b);
        }

        public static System.Windows.Media.Color RandomColor() {
            Random rnd = new Random((int)DateTime.Now.Ticks);
            // NextDouble is below 1, so each channel lands in 0..254; alpha is fixed at 255.
            var r = (byte)(rnd.NextDouble() * 255);
            var g = (byte)(rnd.NextDouble() * 255);
            var b = (byte)(rnd.NextDouble() * 255);
            return System.Windows.Media.Color.FromArgb(255, r, g, b);
        }
        #endregion

        public static bool TryExecute(Delegate action) {
            try {
                // Any exception from the call, including one wrapped by DynamicInvoke, is
                // swallowed and reported only as false.
                action.DynamicInvoke();
            } catch (Exception) {
                return false;
            }
            return true;
        }
    }
}
