/*
 * Log-density sampler kernel. Prepare folds brightness, image area, oversampling and density into
 * the factors k1 and k2. Calculate then maps a cell value x to k1·log10(1 + 200·x·k2)/(200·x).
 */
using System;

namespace Metaphysis.Core.Data.SamplerKernels
{
    public class Logarithmic : SamplerKernelBase
    {
        public override string Name
        {
            get { return "Logarithmic"; }
        }

        double k1, area, k2;

        public override void Prepare(double brightness, double u, double v, double ppu, double oversample, double density)
        {
            k1 = BrightnessAdjustment * brightness * 268.0 * PrefilterWhite / 256.0;
            area = u * v / (ppu * ppu);
            k2 = (oversample * oversample) / (area * 200.0 * density);
        }

        public override double Calculate(double inputValue)
        {
            // Zero is treated as 1 so the division below never divides by zero. Prepare must run
            // first: until it does, k1 and k2 are 0 and every result is 0.
            if (inputValue == 0)
                inputValue = 1.0;
            return k1 * Math.Log10(1 + 200.0 * inputValue * k2) / (200.0 * inputValue);
        }
    }
}
