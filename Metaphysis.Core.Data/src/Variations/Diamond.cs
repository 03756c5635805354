namespace Metaphysis.Core.Data.Variations
{
    /// <summary>
    /// Diamond  variation from the Fractal Flame Algorithm (see <see cref="VariationBase"/>)
    /// </summary>
    public class Diamond : VariationBase
    {
        /// <summary>
        /// Creates an instance of class.
        /// </summary>
        public Diamond()
        {
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public override void Prepare()
        {
        }

        /// <summary>
        /// Applies the variation onto points, overrides behaviour.
        /// </summary>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        /// <param name="sum_x">The summarized X value.</param>
        /// <param name="sum_y">The summarized Y value.</param>
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y)
        {
            // r is the distance from the origin and a the polar angle.
            double r = sqrt((x * x) + (y * y));
            double a = atan2(y, x);
            // The origin adds nothing; the variation returns early instead of adding terms.
            if (r == 0.0) return;
            // Example: x=1, y=0 gives r=1, a=0, so sum_x is unchanged and sum_y grows by vvar*sin
            // 1, about 0.84*vvar.
            sum_x += vvar * (sin(a) * cos(r));
            sum_y += vvar * (cos(a) * sin(r));
        }
    }
}
