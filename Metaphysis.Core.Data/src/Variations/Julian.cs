/*
 * Julian variation. Prepare reads its eight variables into fields and derives the root count and
 * the radius exponent. Calculate maps the point through the affine coefficients a–f, takes one
 * randomly chosen power-th root in polar form, scales it by vvar and adds it to the running sums.
 * Prepare must run before Calculate.
 */
namespace Metaphysis.Core.Data.Variations
{
    public class Julian : VariationBase
    {
        /// <summary>
        /// Registers each variable with its default value; julian_power is edited as a non-zero
        /// integer.
        /// </summary>
        public Julian()                               
        {
            RegisterVariable(this, "julian_power", 2.0, VariableEditMode.IntegerNonZero);
            RegisterVariable(this, "julian_dist", 1.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_a", 1.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_b", 0.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_c", 0.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_d", 1.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_e", 0.0, VariableEditMode.Float);
            RegisterVariable(this, "julian_f", 0.0, VariableEditMode.Float);
        }

        double absN, cN;
        double julian_power, julian_dist, julian_a, julian_b, julian_c, julian_d, julian_e, julian_f;

        public override void Prepare()
        {
            julian_power = vread("julian_power");
            julian_dist = vread("julian_dist");
            julian_a = vread("julian_a");
            julian_b = vread("julian_b");
            julian_c = vread("julian_c");
            julian_d = vread("julian_d");
            julian_e = vread("julian_e");
            julian_f = vread("julian_f");

            absN = nz(abs(julian_power));
            // Radius exponent dist/(2·power), applied to r² so the result is r^(dist/power); with
            // defaults it is r^(1/2).
            cN = julian_dist / nz(julian_power) / 2.0;
        }

        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y)    // julian
        {
            double tpoint_x = julian_a * x + julian_b * y + julian_e;
            double tpoint_y = julian_c * x + julian_d * y + julian_f;

            double sina;
            double cosa;
            // The remainder of the truncated rand2() divided by absN adds a whole number of turns
            // before the angle is divided by power, which picks one of the roots. With power 2 the
            // angle becomes θ/2 or θ/2+π.
            double t2 = (atan2(tpoint_y, tpoint_x) + m_2pi * ((int)rand2() % (int)absN)) / nz(julian_power);

            // The distance is measured on the affine-mapped point, not on the incoming x and y.
            double t3 = vvar * pow(tpoint_x * tpoint_x + tpoint_y * tpoint_y, cN);

            sincos(t2, out sina, out cosa);

            sum_x += t3 * cosa;
            sum_y += t3 * sina;
        }
    }
}
