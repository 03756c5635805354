/*
 * Adds the scaled inversion of the point through the unit circle, vvar * (x, y) / (x² + y²), to
 * the running sums.
 */
namespace Metaphysis.Core.Data.Variations
{
    public class Spherical : VariationBase
    {
        public Spherical()
        {
        }

        public override void Prepare()
        {
            // nothing needs to be done here
        }

        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y)
        {
            double r2 = x * x + y * y;
            // The origin leaves both sums unchanged and avoids division by zero.
            if (r2 == 0) return;

            sum_x = sum_x + vvar * x / r2;
            sum_y = sum_y + vvar * y / r2;
        }
    }
}
