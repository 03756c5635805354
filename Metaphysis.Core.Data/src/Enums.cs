/*
 * Enumerations for layer compose modes and variable edit constraints, plus a small name/value
 * pair.
 */
namespace Metaphysis.Core.Data {
    #region Enums relating to the Flame class
    public enum ComposeModes {
        Normal = 0,
        Screen = 1,
        Multiply = 2,
        SoftLight = 3,
        HardLight = 4,
        Overlay = 5,
        Add = 6,
        Subtract = 7,
        Hue = 8,
        Saturation = 9,
        Lightness = 10,
        Color = 11,
    }

    /// <summary>
    /// Holds a variable's name and value while ParseTransform is still reading a node's attributes.
    /// </summary>
    internal struct VarPair {
        public string Name;
        public double Value;
    }

    public enum VariableEditMode {
        Float = 0,
        FloatNonNegative = 1,
        Integer = 2,
        IntegerNonZero = 3,
    }
    #endregion
}
