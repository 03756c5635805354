using System;

namespace Metaphysis.Core.Data.Variations
{
    public class Spiral : VariationBase
    {
        public Spiral()
        {
        }

        public override void Prepare()
        {
        }

        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y)  // spiral
        {
            double r = Math.Sqrt(x * x + y * y);
            double theta = Math.Atan2(y, x);

            // Origin adds nothing, since the formula divides by r.
            if (r == 0)
                return;

            // Multiplying by vvar/r scales the rotated unit vector.
            sum_x += vvar * (Math.Cos(theta) + Math.Sin(theta)) / r;
            sum_y += vvar * (Math.Sin(theta) - Math.Cos(theta)) / r;
        }
    }
}
