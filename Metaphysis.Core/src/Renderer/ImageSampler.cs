using System;
using Metaphysis.Logging;
using Metaphysis.Core.Data.SamplerKernels;

namespace Metaphysis.Core.Renderer
{
    /// <summary>
    /// A class that samples big pixel buffers into the small ones - down sizing the image while describing the path of the texel
    /// </summary>
    internal sealed class ImageSampler
    {
        #region Constants
        /// <summary>
        /// Used in the constructor to set where the Gaussian filter cuts off relative to the filter
        /// size.
        /// </summary>
        internal const double _filterCutoff = 1.8;
        internal const double _maxFilterWidth = 25.0;
        #endregion

        #region Variables
        SamplerKernelBase _kernel = BuiltinSamplerKernels.Logarithmic;
        private Vector4[] _buckets;
        private Vector2 _bucketSize = new Vector2(0, 0);
        private Vector2 _imageSize = new Vector2(0, 0);
        private int _stride;
        private double _pointDensity = 5.0;
        private int _fOversample;
        private int _fFilterSize;
        private double[,] _fFilter;
        #endregion
        #region Constructors
        /// <summary>
        /// The buckets are read at oversample steps, so the bucket grid is expected to be about
        /// imageSize times oversample on each axis.
        /// </summary>
        public ImageSampler(Vector4[] buckets, Vector2 bucketSize, Vector2 imageSize, double pointDensity, int oversample, double filter, SamplerKernelBase kernel)
        {
            _bucketSize = bucketSize;
            _imageSize = imageSize;
            _buckets = buckets;
            _stride = ((int)imageSize.u) * 4;
            _pointDensity = pointDensity;
            _kernel = kernel;
            double fw = 0.0;
            _fOversample = oversample;
           
            // For example, oversample 2 with filter 0.5 gives fw_den 3.6, which makes the filter
            // size 4. Since 4+2 is even, it grows to 5.
            double fw_den = (3.6 * _fOversample * filter);
            _fFilterSize = ((int)fw_den) + 1;
            //Make sure the fltr_width+oversample-1 is odd
            //adding one more to fltr_width is a simple way to
            //make it a nice odd number, providing one line padding
            //around the fltr_width thickness.
            if ((_fFilterSize + _fOversample) % 2 > 0)
                _fFilterSize++;
            //the fw variable is being used to set the filter
            //so it doesn't matter whether points are squares
            //or circles. it just changes where the cutoff is.
            if (fw_den > 0)
                fw = (1.0 + _filterCutoff * _fFilterSize) / fw_den;
            else
                fw = 1.0;
            //the filter is calculated upfront instead of
            //when it is needed later, to save time while rendering.
            _fFilter = new double[_fFilterSize, _fFilterSize];
            int a, b;
            double ii, jj;
            
            for (a = 0; a < _fFilterSize; a++)
            {
                for (b = 0; b < _fFilterSize; b++)
                {
                    // (2*a+1)/_fFilterSize is integer division, so the offsets take only a few
                    // whole-number steps before being scaled by fw.
                    ii = ((2 * a + 1) / _fFilterSize - 1) * fw;
                    jj = ((2 * b + 1) / _fFilterSize - 1) * fw;
                    _fFilter[a, b] = Math.Exp(-2.0 * (ii * ii + jj * jj));
                }
            }
            // The filter is normalised so its weights sum to 1.
            double norm = 0.0;
            
            for (a = 0; a < _fFilterSize; a++)
            {
                for (b = 0; b < _fFilterSize; b++)
                {
                    norm += _fFilter[a, b];
                }
            }
            
            for (a = 0; a < _fFilterSize; a++)
            {
                for (b = 0; b < _fFilterSize; b++)
                {
                    _fFilter[a, b] /= norm;
                }
            }
        }
        #endregion


        #region Methods


        /// <summary>
        /// Converts a sampled image into opaque RGBA-32 pixel buffer that is armed with gamma correction, shading and vibrency
        /// </summary>
        /// <param name="pixels">Rendered pixel bytes</param>
        /// <param name="gammaTreshold">Gamma treshold power</param>
        /// <param name="brightness">Brightness</param>
        /// <param name="gamma">Gamma strength</param>
        /// <param name="vibrancy">Vibrancy aka saturation</param>
        /// <param name="pointScale">How point coordinates are converted into the image representation</param>
        /// <param name="zoom">Camera zoom</param>
        public void SampleToPixels(ref byte[] pixels, double gamma, double gammaTreshold, double zoom, double pointScale, double vibrancy, double brightness)
        {
            double a = pointScale * zoom;
            double alpha = 0.0;
            double funcVal = 0.0;
            double ls = 0.0;
            int iAlpha = 255;
            int ii = 0;
            int jj = 0;
            // With gamma 0 the value is left as 0, which makes every Pow(x, gamma) come out as 1.
            if (gamma != 0)
            {
                gamma = 1.0 / gamma;
            }
            
            // For example, vibrancy 1 gives ls = 256 and highColorRatio = 0, so only the
            // vibrancy-scaled term is used.
            ls = Math.Round(vibrancy * 256.0);
            double highColorRatio = 256.0 - ls;
            if (gammaTreshold != 0)
            {
                funcVal = Math.Pow(gammaTreshold, gamma - 1.0);
            }
            double k2 = _pointDensity * Math.Sqrt(zoom);
            // Zero density or zoom would make k2 zero, so a small floor is used for the kernel.
            if (k2 == 0)
            {
                k2 = 0.001;
            }

            _kernel.Prepare(brightness, _imageSize.u, _imageSize.v, a, _fOversample, k2);
            double[] checkNumPixels = new double[4];
            // Holds precomputed kernel values for hit counts 1..1024. Larger counts are computed
            // directly.
            double[] pixelCache = new double[1025];
            double calculatedPixel = 0.0;
            for (int i = 1; i < 1025; i++)
            {
                pixelCache[i] = _kernel.Calculate(i);
            }
            for (int j = 0; j < _imageSize.v; j++)// each row
            {
                ii = 0;
                for (int i = 0; i < _imageSize.u; i++)// each column
                {
                    checkNumPixels[0] = 0.0; checkNumPixels[1] = 0.0; checkNumPixels[2] = 0.0; checkNumPixels[3] = 0.0;
                    // ii and jj advance by the oversample, so each output pixel reads one bucket
                    // at the corner of its oversampled block.
                    Vector4 p = GetBucket(ii, jj);
                    
                    if (p.z < 1025)
                    {
                        calculatedPixel = pixelCache[(int)p.z] / 1024.0;
                    }
                    else
                    {
                        calculatedPixel = _kernel.Calculate((int)p.z) / 1024.0;
                    }

                    checkNumPixels[0] += calculatedPixel * p.w;
                    checkNumPixels[1] += calculatedPixel * p.x;
                    checkNumPixels[2] += calculatedPixel * p.y;
                    checkNumPixels[3] += calculatedPixel * p.z * 200.0;
                    ii += _fOversample;
                    if (checkNumPixels[3] > 0)
                    {
                        // Under the threshold, the value blends between a linear segment and the
                        // gamma curve so that small counts do not jump sharply.
                        if (checkNumPixels[3] < gammaTreshold)
                        {
                            double g = checkNumPixels[3] / gammaTreshold;
                            alpha = (1.0 - g) * checkNumPixels[3] * funcVal + g * Math.Pow(checkNumPixels[3], gamma);
                        }
                        else
                        {
                            alpha = Math.Pow(checkNumPixels[3], gamma);
                        }
                        calculatedPixel = ls * alpha / checkNumPixels[3];
                        iAlpha = (int)Math.Round(Truncate(alpha * 256.0));
                        // Pixels that come out fully transparent are skipped, leaving whatever is
                        // already in the buffer.
                        if (iAlpha == 0)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Pixels with no hits are fully transparent too, and are skipped alike.
                        continue;
                    }
                    try
                    {
                        if (highColorRatio > 0)
                        {
                            // Channels are written into the B,G,R slots in that order;
                            // checkNumPixels[2] is the y component.
                            pixels[j * (_stride) + 4 * i + 0] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[2] + highColorRatio * Math.Pow(checkNumPixels[2], gamma)));
                            pixels[j * (_stride) + 4 * i + 1] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[1] + highColorRatio * Math.Pow(checkNumPixels[1], gamma)));
                            pixels[j * (_stride) + 4 * i + 2] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[0] + highColorRatio * Math.Pow(checkNumPixels[0], gamma)));
                        }
                        else
                        {
                            pixels[j * (_stride) + 4 * i + 0] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[2]));
                            pixels[j * (_stride) + 4 * i + 1] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[1]));
                            pixels[j * (_stride) + 4 * i + 2] = (byte)Truncate(Math.Round(calculatedPixel * checkNumPixels[0]));
                        }
                        pixels[j * (_stride) + 4 * i + 3] = (byte)(iAlpha);
                    }
                    catch (Exception)
                    {
                    }
                }
                jj += _fOversample;
            }
        }

        /// <summary>
        /// Returns value from the specified pixel
        /// </summary>
        /// <param name="bx">Pixel x coordinate</param>
        /// <param name="by">Pixel y coordinate</param>
        private Vector4 GetBucket(int bx, int by)
        {
            int index = by * ((int)_bucketSize.u) + bx;
            // Indices outside the buffer give an all-zero bucket instead of throwing.
            if (index >= _buckets.Length || index < 0)
            {
                return new Vector4();
            }
            return _buckets[by * ((int)_bucketSize.u) + bx];
        }

        /// <summary>
        /// Closes any value into the [0,255] 
        /// </summary>
        /// <param name="inval">Source value</param>
        private double Truncate(double inval)
        {
            if (inval < 0)
            {
                inval = 0;
            }
            if (inval > 255)
            {
                inval = 255;
            }
            return inval;
        }

        #endregion
    }
}
