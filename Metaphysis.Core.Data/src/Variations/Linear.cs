/*
 * Linear variation with an adjustable 2x2 matrix plus offset. The constructor registers six
 * variables whose defaults (a = d = 1, the rest 0) give the identity, Prepare copies their current
 * values into fields, and Calculate adds vvar times the mapped point.
 */
namespace Metaphysis.Core.Data.Variations {
    public class Linear : VariationBase {
        #region Constructor
        public Linear() {
            VariationBase.RegisterVariable(this, "linear_a", 1.0, VariableEditMode.Float);
            VariationBase.RegisterVariable(this, "linear_b", 0.0, VariableEditMode.Float);
            VariationBase.RegisterVariable(this, "linear_c", 0.0, VariableEditMode.Float);
            VariationBase.RegisterVariable(this, "linear_d", 1.0, VariableEditMode.Float);
            VariationBase.RegisterVariable(this, "linear_e", 0.0, VariableEditMode.Float);
            VariationBase.RegisterVariable(this, "linear_f", 0.0, VariableEditMode.Float);
        }
        #endregion

        #region Members
        private double linear_a;
        private double linear_b;
        private double linear_c;
        private double linear_d;
        private double linear_e;
        private double linear_f;
        #endregion

        #region Functions
        /// <summary>
        /// Must run before Calculate; until then all six fields are 0 and every point maps to the
        /// origin.
        /// </summary>
        public override void Prepare() {
            linear_a = vread("linear_a");
            linear_b = vread("linear_b");
            linear_c = vread("linear_c");
            linear_d = vread("linear_d");
            linear_e = vread("linear_e");
            linear_f = vread("linear_f");
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            // With the defaults, (x, y) maps to itself; setting linear_e to 2 would shift every x
            // by 2.
            var xOut = linear_a * x + linear_b * y + linear_e;
            var yOut = linear_c * x + linear_d * y + linear_f;
            sum_x += vvar * xOut;
            sum_y += vvar * yOut;
        }
        #endregion
    }
}
