/*
 * Flattens a stack of same-sized BGRA-32 layer buffers into one frozen WPF bitmap, starting from a
 * solid pivot colour. The constructor turns each ComposeData into a blend function and an opacity
 * that line up by index with the layer buffers, and a null entry becomes normal blending at full
 * opacity. Compose then walks every pixel and folds the layers from the last list entry up to the
 * first, so index 0 ends on top. Each blend function receives the colour built so far and the
 * layer's colour as Vector4 values holding red, green, blue and alpha in w, x, y and z, each from
 * 0 to 1.
 */
using Metaphysis.Core.Data;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Resources;


namespace Metaphysis.Core.Renderer
{
        /// <summary>
        /// Holds one composition's inputs; Compose can be called again and rebuilds its output
        /// buffer each time.
        /// </summary>
        public sealed class LayerComposer
        {
            #region Variables
            /// <summary>
            /// List of rendered layers who are yet to be overlaid on each other
            /// </summary>
            private List<byte[]> _renderedLayers;
            /// <summary>
            /// One blend function per ComposeData, in the same order as _renderedLayers; Compose
            /// indexes it by layer, so it needs at least as many entries as there are layer
            /// buffers.
            /// </summary>
            private List<ComposeModeDelegate> _delegates;
            /// <summary>
            /// Per-layer blend strength: 0 leaves the colour below unchanged and 1 takes the
            /// blended result in full, as mixed by LerpVector4.
            /// </summary>
            private List<double> _opacities;
            /// <summary>
            /// Output pixels in blue, green, red, alpha byte order with a stride of width times 4;
            /// allocated zero-filled on each Compose call and read back as the running result
            /// between layers.
            /// </summary>
            private byte[] _target;
            #endregion
            #region Functions

            /// <summary>
            /// Checks whether the input objects are null or empty
            /// </summary>
            /// <param name="objects">Objects to examine</param>
            private static bool CheckObjects(params object[] objects)
            {
                // A null params array is not rejected; only null items, or lists and arrays with
                // no elements, make the check fail.
                if (objects == null)
                {
                    return true;
                }
                foreach (object o in objects)
                {
                    if (o == null)
                    {
                        return false;
                    }
                    if (o is List<byte[]>)
                    {
                        if ((o as List<byte[]>).Count == 0)
                        {
                            return false;
                        }
                    }
                    // Any array, including the output buffer, fails here when it is empty, which
                    // happens when width or height is zero.
                    if (o is Array)
                    {
                        if ((o as Array).Length == 0)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            #endregion

            #region Constructors
            /// <summary>
            /// Output size in pixels, u being width and v height; fractional parts are dropped when
            /// converted to int.
            /// </summary>
            private Vector2 _size = new Vector2();
            /// <summary>
            /// Colour under the bottom layer; its alpha is carried through too, so a transparent
            /// pivot leaves uncovered pixels transparent.
            /// </summary>
            private Color _pivotColor = Colors.Black;

            public LayerComposer(Vector2 size, List<byte[]> bitmaps, List<ComposeData> composeDatas, Color pivotColor)
            {
                _renderedLayers = bitmaps;
                _delegates = new List<ComposeModeDelegate>();
                _opacities = new List<double>();
                _size = size;
                _pivotColor = pivotColor;
                // Null entries default to normal blending at opacity 1, keeping both lists
                // index-aligned with the layer buffers.
                foreach (ComposeData composeData in composeDatas)
                {
                    if (composeData == null)
                    {
                        _delegates.Add(GetCompositionDelegateFromEnum(ComposeModes.Normal));
                        _opacities.Add(1);
                    }
                    else
                    {
                        _delegates.Add(GetCompositionDelegateFromEnum(composeData.ComposeMode));
                        _opacities.Add(composeData.Opacity);
                    }
                }
            }
            #endregion

            #region Components

            #region Main
            public WriteableBitmap Compose()
            {
                // 96 DPI and Bgra32, matching the byte order in which the layer buffers and
                // _target are read and written.
                WriteableBitmap writeableBitmap = new WriteableBitmap((int)_size.u, (int)_size.v, 96, 96, PixelFormats.Bgra32, null);
                _target = new byte[(int)_size.u * (int)_size.v * 4];
                Vector4 pivotColor = new Vector4(_pivotColor.R / 255.0, _pivotColor.G / 255.0, _pivotColor.B / 255.0, _pivotColor.A / 255.0);
                // If any input is null or empty, the loops are skipped and the zero-filled buffer,
                // fully transparent black, is written out as is.
                if (CheckObjects(_renderedLayers, _target, _delegates, _opacities))
                {
                    for (int y = 0; y < _size.v; y++)
                    {
                        for (int x = 0; x < _size.u; x++)
                        {
                            // Layers are painted from the last list entry to the first, so index 0
                            // is painted last and ends on top.
                            for (int k = _renderedLayers.Count - 1; k >= 0; k--)
                            {
                                int j = y * (int)(_size.u * 4) + (x * 4); //index of the target pixel
                                // The first layer painted starts from the pivot colour; each later
                                // one reads back the bytes just written, so the running colour is
                                // rounded down to 8 bits per channel between layers.
                                Vector4 fromColor = k < _renderedLayers.Count - 1 ? new Vector4(_target[j + 2] / 255.0, _target[j + 1] / 255.0, _target[j] / 255.0, _target[j + 3] / 255.0) : pivotColor;
                                Vector4 toColor = new Vector4(_renderedLayers[k][j + 2] / 255.0, _renderedLayers[k][j + 1] / 255.0, _renderedLayers[k][j] / 255.0, _renderedLayers[k][j + 3] / 255.0);
                                // The bottom layer always blends with ComposeNormal whatever its
                                // own mode, and each result is then mixed with the colour below by
                                // the layer's opacity. Example: an opaque black pivot under a red
                                // pixel at alpha 0.5 and opacity 1 gives red 0.5 and alpha 1.
                                Vector4 resultColor = LerpVector4(fromColor, k < _renderedLayers.Count - 1 ? _delegates[k](fromColor, toColor) : ComposeNormal(fromColor, toColor), _opacities[k]);
                                // Each channel is clamped to 0..1 before scaling, since Add,
                                // Screen and other modes can leave that range; the cast truncates,
                                // so red 0.5 is stored as 127.
                                _target[j] = (byte)(Math.Max(0, Math.Min(resultColor.y, 1)) * 255);
                                _target[j + 1] = (byte)(Math.Max(0, Math.Min(resultColor.x, 1)) * 255);
                                _target[j + 2] = (byte)(Math.Max(0, Math.Min(resultColor.w, 1)) * 255);
                                _target[j + 3] = (byte)(Math.Max(0, Math.Min(resultColor.z, 1)) * 255);
                            }

                        }
                    }
                }
                writeableBitmap.WritePixels(new Int32Rect(0, 0, (int)_size.u, (int)_size.v), _target, ((int)_size.u) * 4, 0);
                // Frozen so the bitmap can no longer change and can be read from threads other
                // than the one that built it.
                writeableBitmap.Freeze();
                return writeableBitmap;
            }
            #endregion
            #region Utilities
            private static double Truncate01(double v)
            {
                return Math.Max(0, Math.Min(v, 1));
            }
            /// <summary>
            /// Linear mix per channel: p=0 gives a, p=1 gives b, and p=0.25 between 0.2 and 0.6
            /// gives 0.3. Values of p outside 0..1 extrapolate, and Compose clamps the result
            /// afterwards.
            /// </summary>
            private static Vector4 LerpVector4(Vector4 a, Vector4 b, double p)
            {
                return new Vector4(a.w + p * (b.w - a.w), a.x + p * (b.x - a.x), a.y + p * (b.y - a.y), a.z + p * (b.z - a.z));
            }
            #endregion
            #endregion

            #region Composition functions
            /// <summary>
            /// Maps a mode to its blend function; enum values with no case fall back to
            /// ComposeNormal.
            /// </summary>
            internal static ComposeModeDelegate GetCompositionDelegateFromEnum(ComposeModes cm)
        {
            switch (cm)
            {
                case ComposeModes.Normal: return new ComposeModeDelegate(ComposeNormal);
                case ComposeModes.Screen: return new ComposeModeDelegate(ComposeScreen);
                case ComposeModes.Multiply: return new ComposeModeDelegate(ComposeMultiply);
                case ComposeModes.SoftLight: return new ComposeModeDelegate(ComposeSoftLight);
                case ComposeModes.HardLight: return new ComposeModeDelegate(ComposeHardLight);
                case ComposeModes.Overlay: return new ComposeModeDelegate(ComposeOverlay);
                case ComposeModes.Add: return new ComposeModeDelegate(ComposeAdd);
                case ComposeModes.Subtract: return new ComposeModeDelegate(ComposeSubtract);
                case ComposeModes.Hue: return new ComposeModeDelegate(ComposeHue);
                case ComposeModes.Saturation: return new ComposeModeDelegate(ComposeSaturation);
                case ComposeModes.Lightness: return new ComposeModeDelegate(ComposeLightness);
                case ComposeModes.Color: return new ComposeModeDelegate(ComposeColor);
                default: return new ComposeModeDelegate(ComposeNormal);
            }
        }

            /// <summary>
            /// Source-over: b's colour weighted by b alpha plus a's weighted by 1 - b alpha.
            /// The result alpha is b.a + (1 - b.a)*a.a.
            /// </summary>
            internal static Vector4 ComposeNormal(Vector4 a, Vector4 b)
            {
                return new Vector4(
                        b.z * b.w + (1 - b.z) * a.w,
                        b.z * b.x + (1 - b.z) * a.x,
                        b.z * b.y + (1 - b.z) * a.y,
                        b.z * (1) + (1 - b.z) * a.z
                    );
            }
            /// <summary>
            /// Applies the screen formula to every channel, alpha included, without weighting
            /// colours by alpha: 0.5 with 0.5 gives 0.75.
            /// </summary>
            internal static Vector4 ComposeScreen(Vector4 a, Vector4 b)
            {
                return new Vector4(
                        a.w + b.w - a.w * b.w,
                        a.x + b.x - a.x * b.x,
                        a.y + b.y - a.y * b.y,
                        a.z + b.z - a.z * b.z
                    );
            }

            /// <summary>
            /// Product of the two colours plus each colour's share not covered by the other's
            /// alpha, with alpha as the union of both. With both opaque it is plain a times b, so
            /// 0.5 and 0.5 give 0.25; with b at alpha 0 and colour 0 it returns a.
            /// </summary>
            internal static Vector4 ComposeMultiply(Vector4 a, Vector4 b)
            {
                return new Vector4(
                        (a.w * b.w + a.w * (1 - b.z) + b.w * (1 - a.z)),
                        (a.x * b.x + a.x * (1 - b.z) + b.x * (1 - a.z)),
                        (a.y * b.y + a.y * (1 - b.z) + b.y * (1 - a.z)),
                        (a.z + b.z - a.z * b.z)
                    );
            }

            /// <summary>
            /// Each colour channel takes one of three branches: a dark backdrop (twice a's channel
            /// below a's alpha), else a dark layer (8 times b's channel at most b's alpha), else
            /// the square-root branch. cr, cg and cb are b's channels divided by its alpha, or 1
            /// when alpha is 0. Example with both opaque: a 0.25 and b 0.5 take the first branch,
            /// 0.5 × (1 + 0.5 × 0.5) = 0.625.
            /// </summary>
            internal static Vector4 ComposeSoftLight(Vector4 a, Vector4 b) //alpha = (SrcA + DstA - SrcA*DstA)
            {
                double cr = b.z <= 0 ? 1 : b.w / b.z, cg = b.z <= 0 ? 1 : b.x / b.z, cb = b.z <= 0 ? 1 : b.y / b.z;
                return new Vector4(
                    2 * a.w < a.z ?
                    b.w * (a.z - (1 - cr) * (2 * a.w - a.z))+
                    a.w * (1 - b.z) + b.w * (1 - a.z):

                    8 * b.w <= b.z ?
                    b.w * (a.z - (1 - cr) * (2 * a.w - a.z) * (3 - 8 * b.w / b.z)) +
                    a.w * (1 - b.z) + b.w * (1 - a.z) :

                    b.w * a.z + (Math.Sqrt(cr) * b.z - b.w) * (2 * a.w - a.z) +
                    a.w * (1 - b.z) + b.w * (1 - a.z),

                    2 * a.x < a.z ?
                    b.x * (a.z - (1 - cg) * (2 * a.x - a.z)) +
                    a.x * (1 - b.z) + b.x * (1 - a.z) :

                    8 * b.x <= b.z ?
                    b.x * (a.z - (1 - cg) * (2 * a.x - a.z) * (3 - 8 * b.x / b.z)) +
                    a.x * (1 - b.z) + b.x * (1 - a.z) :

                    b.x * a.z + (Math.Sqrt(cg) * b.z - b.x) * (2 * a.x - a.z) +
                    a.x * (1 - b.z) + b.x * (1 - a.z),

                    2 * a.y < a.z ?
                    b.y * (a.z - (1 - cb) * (2 * a.y - a.z)) +
                    a.y * (1 - b.z) + b.y * (1 - a.z) :

                    8 * b.y <= b.z ?
                    b.y * (a.z - (1 - cb) * (2 * a.y - a.z) * (3 - 8 * b.y / b.z)) +
                    a.y * (1 - b.z) + b.y * (1 - a.z) :

                    b.y * a.z + (Math.Sqrt(cb) * b.z - b.y) * (2 * a.y - a.z) +
                    a.y * (1 - b.z) + b.y * (1 - a.z),
                    
                    a.z + b.z - a.z * b.z
                    );
            }



            /// <summary>
            /// The branch is chosen by the layer's channel: below half its alpha it multiplies
            /// (2ab), otherwise it screens. With both opaque and a 0.5, b 0.25 gives 0.25 and b
            /// 0.75 gives 1 - 2 × 0.25 × 0.5 = 0.75.
            /// </summary>
            internal static Vector4 ComposeHardLight(Vector4 a, Vector4 b)
            {
                return new Vector4(
                    (2 * b.w < b.z ?
                    2 * a.w * b.w +
                    a.w * (1 - b.z) + b.w * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.w) * (a.z - a.w) +
                    a.w * (1 - b.z) + b.w * (1 - a.z))
                    ,

                    (2 * b.x < b.z ?
                    2 * a.x * b.x +
                    a.x * (1 - b.z) + b.x * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.x) * (a.z - a.x) +
                    a.x * (1 - b.z) + b.x * (1 - a.z))
                    ,

                    (2 * b.y < b.z ?
                    2 * a.y * b.y +
                    a.y * (1 - b.z) + b.y * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.y) * (a.z - a.y) +
                    a.y * (1 - b.z) + b.y * (1 - a.z))
                    ,
                    
                    a.z + b.z - a.z * b.z
                    );
            }

            /// <summary>
            /// Same two formulas as ComposeHardLight, but the branch is chosen by the colour below
            /// instead of the layer; with both opaque, a 0.25 and b 0.5 take the multiply branch, 2
            /// × 0.25 × 0.5 = 0.25.
            /// </summary>
            internal static Vector4 ComposeOverlay(Vector4 a, Vector4 b)
            {
                return new Vector4(
                    (2 * a.w < a.z ?
                    2 * a.w * b.w +
                    a.w * (1 - b.z) + b.w * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.w) * (a.z - a.w) +
                    a.w * (1 - b.z) + b.w * (1 - a.z))
                    ,

                    (2 * a.x < a.z ?
                    2 * a.x * b.x +
                    a.x * (1 - b.z) + b.x * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.x) * (a.z - a.x) +
                    a.x * (1 - b.z) + b.x * (1 - a.z))
                    ,

                    (2 * a.y < a.z ?
                    2 * a.y * b.y +
                    a.y * (1 - b.z) + b.y * (1 - a.z) :

                    a.z * b.z - 2 * (b.z - b.y) * (a.z - a.y) +
                    a.y * (1 - b.z) + b.y * (1 - a.z))
                    ,
                    
                    a.z + b.z - a.z * b.z
                    );
            }

            /// <summary>
            /// Plain sum of every channel including alpha; it may exceed 1 and is only clamped in
            /// Compose, so 0.75 plus 0.5 ends as 1 at full opacity.
            /// </summary>
            internal static Vector4 ComposeAdd(Vector4 a, Vector4 b)
            {
                return new Vector4(
                    a.w + b.w,
                    a.x + b.x,
                    a.y + b.y,
                    a.z+ b.z
                    );
            }

            /// <summary>
            /// Absolute difference of the alpha-weighted colours plus the uncovered shares; with
            /// both opaque it is |b - a|, so 0.25 and 0.75 give 0.5.
            /// </summary>
            internal static Vector4 ComposeSubtract(Vector4 a, Vector4 b)
            {
                return new Vector4(
                    Math.Abs(b.w * a.z - a.w * b.z) + a.w * (1 - b.z) + b.w * (1 - a.z),
                    Math.Abs(b.x * a.z - a.x * b.z) + a.x * (1 - b.z) + b.x * (1 - a.z),
                    Math.Abs(b.y * a.z - a.y * b.z) + a.y * (1 - b.z) + b.y * (1 - a.z),
                    a.z + b.z - a.z * b.z
                    );
            }

            internal static Vector4 ComposeHue(Vector4 a, Vector4 b)
            {
                return ComposeNormal(a, b); //This functionality is not included yet
            }
            internal static Vector4 ComposeSaturation(Vector4 a, Vector4 b)
            {
                return ComposeNormal(a, b); //This functionality is not included yet
            }
            internal static Vector4 ComposeLightness(Vector4 a, Vector4 b)
            {
                return ComposeNormal(a, b); //This functionality is not included yet
            }
            internal static Vector4 ComposeColor(Vector4 a, Vector4 b)
            {
                return ComposeNormal(a, b); //This functionality is not included yet
            }
            #endregion
        }
}
