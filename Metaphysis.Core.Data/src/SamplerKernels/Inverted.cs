/*
 * Sampler kernel whose output is computed from the input's distance below PrefilterWhite with a
 * base-10 logarithm; Prepare caches k1 and k2, which Calculate reuses for every value.
 */
using System;

namespace Metaphysis.Core.Data.SamplerKernels {
    public class Inverted : SamplerKernelBase {
        private double k1;
        private double area;
        private double k2;

        public override string Name {
            get {
                return "Inverted";
            }
        }

        public override void Prepare(double brightness, double u, double v, double ppu, double oversample, double density) {
            k1 = BrightnessAdjustment * brightness * 268 * PrefilterWhite / 256.0;
            area = u * v / (ppu * ppu);
            k2 = oversample * oversample / (area * 200.0 * density);
        }

        public override double Calculate(double inputValue) {
            // An input at the white level is treated as one below it.
            if (inputValue == PrefilterWhite) {
                // Without this, the denominator 200 * (PrefilterWhite - inputValue) would be zero.
                inputValue = PrefilterWhite - 1;
            }
            return k1 * Math.Log10(1.0 + 200.0 * (PrefilterWhite - inputValue) * k2) / (200.0 * (PrefilterWhite - inputValue));
        }
    }
}
