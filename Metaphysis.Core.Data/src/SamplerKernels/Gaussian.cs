/*
 * Sampler kernel that evaluates a scaled Gaussian bell curve; Prepare fixes sigma and mean from
 * the render parameters and must run before Calculate, which relies on them.
 */
using System;

namespace Metaphysis.Core.Data.SamplerKernels {
    public class Gaussian : SamplerKernelBase {

        private double sigma; // Standard deviation of the bell curve
        private double mean; // Average value of the bell curve
        private double area;
        private double sqrt2pi;

        private double sqr(double x) => x * x;

        public override string Name {
            get {
                return "Gaussian";
            }
        }

        public override void Prepare(double brightness, double u, double v, double ppu, double oversample, double density) {
            area = oversample * u * v / sqr(ppu);
            // Brightness 6 gives sigma 1, and a higher brightness narrows the curve.
            sigma = 6.0 / brightness;
            mean = Math.Abs(oversample * oversample / (area * 200.0 * density));
            sqrt2pi = Math.Sqrt(2.0 * Math.PI);
        }

        public override double Calculate(double inputValue) {
            // The input is mapped linearly onto px, so 0 gives -4, 512 gives 0 and 1024 gives 4.
            double px = (inputValue * (1.0 / 128.0) - 4);
            double height = 1.0 / (sigma * sqrt2pi);
            double value = height * Math.Exp(-0.5 * sqr((px - mean) / (sigma)));
            return value * (23.0 / 5.0);
        }
    }
}
