/*
 * Base for sampler kernels that map an input value to a response through Calculate, with a shared
 * static registry of kernel instances. GeneratePreviewPath samples Calculate at 128 points from 0
 * up to PrefilterWhite and turns them into a closed 128 by 128 path, with y flipped so larger
 * responses sit higher. BuiltinSamplerKernels hands out new instances of the three built-in
 * kernels.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Collections.ObjectModel;

namespace Metaphysis.Core.Data.SamplerKernels
{
    public abstract class SamplerKernelBase : ISamplerKernel
    {
        /// <summary>
        /// Upper end of the input range the preview samples; the other two constants are not read
        /// in this class.
        /// </summary>
        public const double PrefilterWhite = 1024;
        public const double BrightnessAdjustment = 2.3;
        public const double WhitenessLevel = 200;

        private static ObservableCollection<SamplerKernelBase> _regSamplers = new ObservableCollection<SamplerKernelBase>();

        public static void RegisterSamplerKernel(SamplerKernelBase instance)
        {
            _regSamplers.Add(instance);
        }

        public static void UnregisterSamplerKernel(SamplerKernelBase instance)
        {
            _regSamplers.Remove(instance);
        }

        /// <summary>
        /// The base returns null, so ToString also returns null unless a subclass overrides Name.
        /// </summary>
        public virtual string Name
        {
            get { return null; }
        }

        public PathGeometry GeneratePreviewPath()
        {
            double y, x, v;
            int i;
            if (!_initialized)
            {
                _points = new Point[128];
                List<PathSegment> figureSegments = new List<PathSegment>();
                for (i = 0; i < 128; i++)
                {
                    // Example: i = 64 gives x = 512, and a response of 0.25 maps to y = 96; v = 1
                    // lands on the top edge and v = 0 on the bottom.
                    x = PrefilterWhite * i / 128;
                    v = Calculate(x);
                    y = (1.0 - v) * 128;
                    _points[i] = new Point(i, y);
                    LineSegment ls = new LineSegment(_points[i], true);
                    figureSegments.Add(ls);
                }
                // Final segment to the bottom-right corner; with the figure starting at (0, 128),
                // the closed path encloses the area under the curve.
                LineSegment ls0 = new LineSegment(new Point(128, 128), true);
                figureSegments.Add(ls0);
                PathGeometry geom = new PathGeometry();
                PathFigure figure = new PathFigure(new Point(0, 128), figureSegments, true);
                geom.Figures.Add(figure);
                _geometry = geom;
            }
            else
            {
                for (i = 0; i < 128; i++)
                {
                    x = PrefilterWhite * i / 128;
                    v = Calculate(x);
                    y = (1.0 - v) * 128;
                    _points[i] = new Point(i, y);
                }
            }
            return _geometry;
        }

        public virtual void Prepare(double brightness, double u, double v, double ppu, double oversample, double density)
        {
        }

        public virtual double Calculate(double inputValue)
        {
            return 0.0;
        }

        public override string ToString()
        {
            return Name;
        }

        protected Point[] _points;
        protected PathGeometry _geometry;
        protected bool _initialized;
    }

    public static class BuiltinSamplerKernels
    {
        /// <summary>
        /// Each read creates a new kernel, so two reads never return the same object.
        /// </summary>
        public static SamplerKernelBase Logarithmic { get { return new SamplerKernels.Logarithmic(); } }
        public static SamplerKernelBase Gaussian { get { return new SamplerKernels.Gaussian(); } }
        public static SamplerKernelBase Inverted { get { return new SamplerKernels.Inverted(); } }
    }
}
