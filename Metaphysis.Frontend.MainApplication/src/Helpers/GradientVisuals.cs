using System.Windows;
using System.Windows.Media;
using Metaphysis.Core.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    /// <summary>
    /// A blend mode as the layer properties list it: its name and icon.
    /// </summary>
    public class ComposeModeVisual
    {
        public ComposeModeVisual(string title, ComposeModes composeMode)
        {
            Title = title;
            ComposeMode = composeMode;
        }

        public string Title { get; private set; }
        public ComposeModes ComposeMode { get; private set; }
        public ImageSource Icon { get { return Application.Current.FindResource("LayerBlendMode") as ImageSource; } }

        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// A named built-in gradient.
    /// </summary>
    public class GradientPresetVisual
    {
        public GradientPresetVisual(string title, MetaphysisColorMap colorMap)
        {
            Title = title;
            ColorMap = colorMap;
        }

        public string Title { get; private set; }
        public MetaphysisColorMap ColorMap { get; private set; }
        public Brush GradientBrush { get { return ColorMap.GradientBrush; } }

        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// One step of a layer's gradient history: the colour map after the step, what was changed,
    /// and the slider values that led to it.
    /// </summary>
    public class GradientHistoryVisual
    {
        public GradientHistoryVisual(MetaphysisColorMap colorMap) : this(colorMap, new string[] { "Original" })
        {
        }

        public GradientHistoryVisual(MetaphysisColorMap colorMap, string[] changes)
        {
            ColorMap = colorMap;
            Description = string.Join(", ", changes);
        }

        public MetaphysisColorMap ColorMap { get; private set; }
        public string Description { get; private set; }
        public Brush GradientBrush { get { return ColorMap.GradientBrush; } }
        public double Hue { get; set; }
        public double Saturation { get; set; }
        public double Luminance { get; set; }
        public double Shift { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }

    internal enum UGRGradientProperties
    {
        Unknown,
        Title,
        Smooth,
        Index,
        Color,
        Rotation
    }

    /// <summary>
    /// A gradient as UGRParser collects it: up to 1024 colours by index and the rotation offset.
    /// </summary>
    internal class UGRRecord
    {
        public Color[] Colors;
        public double Offset;
        public bool Smooth;
        public string Title;
    }

    internal class UGRValuePair
    {
        public UGRGradientProperties Property;
        public string Value;
    }
}
