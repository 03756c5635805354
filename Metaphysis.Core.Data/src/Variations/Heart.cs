/*
 * Adds the heart shape to the running sums: with r the distance from the origin and a its angle, x
 * gains vvar·r·sin(a·r) and y gains −vvar·r·cos(a·r).
 */
using System;

namespace Metaphysis.Core.Data.Variations
{
    public class Heart : VariationBase
    {
        public Heart() { }

        public override void Prepare()
        {
        }

        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y)
        {
            double r = Math.Sqrt(x * x + y * y);
            double a = Math.Atan2(y, x);
            sum_x += vvar*r*Math.Sin(a*r);
            sum_y += vvar*-1*r*Math.Cos(a*r);
        }
    }
}
