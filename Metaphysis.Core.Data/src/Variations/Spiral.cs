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

            // The angle's cosine and sine are offset by the sine and cosine of r, scaled by vvar/r.
            sum_x += vvar * (Math.Cos(theta) + Math.Sin(r)) / r;
            sum_y += vvar * (Math.Sin(theta) - Math.Cos(r)) / r;
        }
    }
}
