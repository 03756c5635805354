/*
 * Holds a palette of WPF colors and, once it has at least 256 entries, renders it into a frozen
 * horizontal ImageBrush. Every collection change clears and rebuilds the brush through the
 * CollectionChanged handler, and GradientBrush builds it on demand if it is still missing. The
 * string constructor reads six-hex-digit RGB chunks and pads or trims the result to exactly 256
 * colors, and ToXML writes the same hex form back. Random builds 256 colors from random segment
 * endpoints. ColorMapGenerator subclasses produce a cached 256-entry map from a per-index
 * Calculate callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Metaphysis.Core.Data
{
    public class MetaphysisColorMap : ObservableCollection<System.Windows.Media.Color>
    {
        /// <summary>
        /// Cached brush; it is null while the palette holds fewer than 256 colors.
        /// </summary>
        private ImageBrush _gradientBrush = null;

        private void CreateGradientBrush()
        {
            // Below 256 entries no brush is made, so GradientBrush returns null for short
            // palettes.
            if (this.Count < 256) return;
            short brushLength = 4;
            // Only every fourth color becomes a pixel: with 256 entries the bitmap is 64 pixels
            // wide and one high, and Stretch.Fill later spreads it over the target.
            WriteableBitmap bmp = new WriteableBitmap(this.Count / brushLength, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            byte[] buffer = new byte[this.Count * 4];
            int i = 0;
            // n walks the BGRA bytes of the pixels (0 to 252 for 256 colors) while i steps through
            // the palette four entries at a time, so pixel k takes color 4k; alpha is always
            // opaque.
            for (int n = 0; n < this.Count * 4 / brushLength; n += 4)
            {
                buffer[n + 0] = this[i].B;
                buffer[n + 1] = this[i].G;
                buffer[n + 2] = this[i].R;
                buffer[n + 3] = 255;
                i += brushLength;
            }
            // The stride is the row length in bytes, which is width times four, written here as
            // Count * 4 / brushLength.
            bmp.WritePixels(new System.Windows.Int32Rect(0, 0, this.Count / brushLength, 1), buffer, this.Count * 4 / brushLength, 0);
            // Freezing the bitmap and then the brush makes both read-only, so WPF can share them
            // across threads.
            bmp.Freeze();
            _gradientBrush = new ImageBrush();
            _gradientBrush.Stretch = Stretch.Fill;
            _gradientBrush.ImageSource = bmp;
            _gradientBrush.Freeze();
        }

        /// <summary>
        /// Runs on every add, remove or replace, so each Add while loading a palette of 256 or more
        /// entries builds the brush again.
        /// </summary>
        private void OnContentChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _gradientBrush = null;
            CreateGradientBrush();
        }

        ~MetaphysisColorMap()
        {
            _gradientBrush = null;
        }

        public MetaphysisColorMap()
        {
            // Because of this subscription, every later Add or RemoveAt, including those in the
            // string constructor, triggers a brush rebuild.
            CollectionChanged += new NotifyCollectionChangedEventHandler(OnContentChanged);
        }

        /// <summary>
        /// Subscribes to CollectionChanged like the empty constructor, so later edits rebuild the
        /// brush.
        /// </summary>
        public MetaphysisColorMap(string indata) : this()
        {
            // Null, empty or odd-length input returns before the padding below, which leaves an
            // empty palette.
            if (string.IsNullOrEmpty(indata)) return;
            // Odd length is rejected; a last chunk shorter than six digits is left out.
            if (indata.Length % 2 > 0) return;
            // Each step reads one RRGGBB chunk; for example "FF8000" gives red 255, green 128 and
            // blue 0.
            for (int i = 0; i + 6 <= indata.Length; i += 6)
            {
                string colorCode = indata.Substring(i, 6);
                string red = colorCode.Substring(0, 2);
                string green = colorCode.Substring(2, 2);
                string blue = colorCode.Substring(4, 2);
                byte r = 0;
                byte g = 0;
                byte b = 0;
                // A chunk that fails to parse still adds a color: components parsed before the
                // failure keep their values and the rest stay 0, so "FFzz00" yields (255, 0, 0).
                try
                {
                    r = Convert.ToByte(red, 16);
                    g = Convert.ToByte(green, 16);
                    b = Convert.ToByte(blue, 16);
                }
                catch (Exception)
                {
                }
                Color c = Color.FromRgb(r, g, b);
                this.Add(c);
            }
            // Forces exactly 256 entries: a single chunk is followed by 255 black colors, and
            // anything past index 255 is removed from the end.
            if (this.Count < 256)
                for (int i = this.Count; i < 256; i++)
                    this.Add(System.Windows.Media.Colors.Black);
            else if (this.Count > 256)
                for (int i = this.Count - 1; i >= 256; i--)
                    this.RemoveAt(i);
        }

        public ImageBrush GradientBrush
        {
            get
            {
                if (_gradientBrush == null) CreateGradientBrush();
                return _gradientBrush;
            }
        }

        /// <summary>
        /// Each read builds a new map from 16 segments of 16 colors. Segment s blends from its
        /// start color toward a fresh random color with f = 0, 1/16 … 15/16, and the next segment
        /// starts at that end color.
        /// </summary>
        public static MetaphysisColorMap Random
        {
            get
            {
                MetaphysisColorMap colorMap = new MetaphysisColorMap();
                double f = 0;
                Color c1 = Helpers.RandomColor();
                Color c2;
                for (int i = 0; i < 256; i += 16)
                {
                    c2 = Helpers.RandomColor();
                    for (int j = 0; j < 16; j++)
                    {
                        f = (double)j / 16;
                        colorMap.Add(Helpers.LerpColor(c1, c2, f));
                    }
                    c1 = c2;
                }
                return colorMap;
            }
        }

        /// <summary>
        /// Writes one palette element with the color count. Each color becomes six lowercase hex
        /// digits, each component zero-padded (R = 10 gives "0a"), with nine colors per line.
        /// </summary>
        public string ToXML()
        {
            string result = "   <palette count=\"" + this.Count + "\" format=\"RGB\">\n      ";
            int n = 0;
            string r, g, b;
            foreach (System.Windows.Media.Color item in this)
            {
                r = Convert.ToString(item.R, 16);
                g = Convert.ToString(item.G, 16);
                b = Convert.ToString(item.B, 16);
                if (r.Length == 1) r = "0" + r;
                if (g.Length == 1) g = "0" + g;
                if (b.Length == 1) b = "0" + b;
                result += r + g + b;
                // n counts the colors on the current line; at the ninth it appends a line break
                // and sets n to -1, so the increment below brings it back to 0.
                if (n == 8)
                {
                    result += "\n      ";
                    n = -1;
                }
                n++;
            }
            result += "\n   </palette>\n";
            return result;
        }

        public override string ToString()
        {
            return this.GetType().Name + " [" + this.Count + " colors]";
        }
    }





    /// <summary>
    /// Base for generators that turn a per-index Calculate into a 256-color map; instances can be
    /// kept in a shared static list through Register and Unregister.
    /// </summary>
    public abstract class ColorMapGenerator
    {
        private static ObservableCollection<ColorMapGenerator> _registeredGenerators = new ObservableCollection<ColorMapGenerator>();
        private MetaphysisColorMap _cmap = null;

        public static void RegisterColorMapGenerator(ColorMapGenerator instance)
        {
            _registeredGenerators.Add(instance);
        }

        public static void UnregisterColorMapGenerator(ColorMapGenerator instance)
        {
            _registeredGenerators.Remove(instance);
        }

        /// <summary>
        /// Builds the map on the first call and returns that same instance afterwards, so Calculate
        /// runs only once per generator and any edits a caller makes to the map are seen by every
        /// later caller.
        /// </summary>
        public MetaphysisColorMap GenerateColorMap()
        {
            if (_cmap == null)
            {
                _cmap = new MetaphysisColorMap();
                int x, xMax = 255;
                double r, g, b;
                for (x = 0; x <= 255; x++)
                {
                    Calculate(x, xMax, out r, out g, out b);
                    if (r < 0) r = 0;
                    if (g < 0) g = 0;
                    if (b < 0) b = 0;
                    if (r > 1) r = 1;
                    if (g > 1) g = 1;
                    if (b > 1) b = 1;
                    // Components are clamped to [0, 1] and scaled with truncation: 0.5 becomes
                    // (byte)127.5 = 127 and 1 becomes 255; alpha is opaque.
                    Color c = Color.FromArgb(255, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
                    _cmap.Add(c);
                }
            }
            return _cmap;
        }

        /// <summary>
        /// The default gives black for every index; overrides fill R, G and B, and values outside
        /// [0, 1] are clamped by the caller.
        /// </summary>
        protected virtual void Calculate(int x, int xMax, out double R, out double G, out double B)
        {
            R = 0.0;
            G = 0.0;
            B = 0.0;
        }
    }
}
