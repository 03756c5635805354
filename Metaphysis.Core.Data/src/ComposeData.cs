/*
 * Holds how a layer is blended, as a compose mode plus an opacity, and converts the mode to and
 * from the lower-case names used in flame XML. ComposeModeToString and StringToComposeMode map the
 * same twelve ComposeModes values both ways, and both fall back to Normal for anything they don't
 * recognise. ToXMLAttributeData writes the composemode and opacity attributes that the layer
 * parser in MetaphysisFlameLibrary reads back.
 */
using System;

namespace Metaphysis.Core.Data {
    public class ComposeData {
        #region Members
        public ComposeModes ComposeMode;
        public double Opacity;
        #endregion
        #region Constructor
        public ComposeData(ComposeModes mode, double opacity) {
            this.Opacity = opacity;
            this.ComposeMode = mode;
        }
        #endregion
        /// <summary>
        /// An enum value outside the named members, such as one cast from 12, falls through the
        /// switch and yields "normal".
        /// </summary>
        public static string ComposeModeToString(ComposeModes mode) {
            switch (mode) {
                case ComposeModes.Normal:
                    return "normal";
                case ComposeModes.Screen:
                    return "screen";
                case ComposeModes.Multiply:
                    return "multiply";
                case ComposeModes.SoftLight:
                    return "softlight";
                case ComposeModes.HardLight:
                    return "hardlight";
                case ComposeModes.Overlay:
                    return "overlay";
                case ComposeModes.Add:
                    return "add";
                case ComposeModes.Subtract:
                    return "subtract";
                case ComposeModes.Hue:
                    return "hue";
                case ComposeModes.Saturation:
                    return "saturation";
                case ComposeModes.Lightness:
                    return "lightness";
                case ComposeModes.Color:
                    return "color";
            }
            return "normal";
        }

        /// <summary>
        /// Matching ignores case because the input is lowered first, so "Screen" gives Screen;
        /// unknown text gives Normal, and a null string throws from ToLower.
        /// </summary>
        public static ComposeModes StringToComposeMode(string inv) {
            switch (inv.ToLower()) {
                case "normal":
                    return ComposeModes.Normal;
                case "screen":
                    return ComposeModes.Screen;
                case "multiply":
                    return ComposeModes.Multiply;
                case "softlight":
                    return ComposeModes.SoftLight;
                case "hardlight":
                    return ComposeModes.HardLight;
                case "overlay":
                    return ComposeModes.Overlay;
                case "add":
                    return ComposeModes.Add;
                case "subtract":
                    return ComposeModes.Subtract;
                case "hue":
                    return ComposeModes.Hue;
                case "saturation":
                    return ComposeModes.Saturation;
                case "lightness":
                    return ComposeModes.Lightness;
                case "color":
                    return ComposeModes.Color;
            }
            return ComposeModes.Normal;
        }

        /// <summary>
        /// Opacity is printed in the current culture with its decimal separator swapped for a dot,
        /// so 0.5 under a comma culture still reads "Opacity=0.5".
        /// </summary>
        public override string ToString() {
            return "ComposeMode=" + ComposeModeToString(this.ComposeMode) + ", " +
                "Opacity=" + this.Opacity.ToString().Replace(Helpers.DecimalSeparator, ".");
        }

        /// <summary>
        /// Produces text such as composemode="screen" opacity="0.5" with no leading space, so the
        /// caller must put one before it inside an element.
        /// </summary>
        public string ToXMLAttributeData() {
            return "composemode=\"" + ComposeModeToString(this.ComposeMode) + "\"" + " " +
                  "opacity=\"" + Helpers.ScalarToString(this.Opacity) + "\"";
        }
    }
}
