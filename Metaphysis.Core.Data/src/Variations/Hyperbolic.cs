/*
 * Hyperbolic variation that adds vvar * sin(a) / r to x and vvar * cos(a) * r to y, so (2, 0)
 * contributes (0, 2) times vvar.
 */
namespace Metaphysis.Core.Data.Variations {
    public class Hyperbolic : VariationBase {
        #region Constructor
        public Hyperbolic() {
        }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = sqrt(x * x + y * y);
            var a = atan2(y, x);

            // Skipping the origin avoids dividing by r = 0.
            if (r == 0) {
                return;
            }

            sum_x += vvar * sin(a) / r;
            sum_y += vvar * cos(a) * r;
        }
        #endregion
    }
}
