/*
 * Horseshoe variation: keeps the radius and doubles the angle before adding vvar times the result,
 * so (0, 1), at angle pi/2, contributes about (-1, 0) times vvar.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Horseshoe : VariationBase {
        #region Constructor
        public Horseshoe() {
        }
        #endregion
        #region Members
        #endregion
        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = Math.Sqrt(x * x + y * y);
            var a = Math.Atan2(y, x);

            sum_x += vvar * r * Math.Cos(2.0 * a);
            sum_y += vvar * r * Math.Sin(2.0 * a);
        }
        #endregion
    }
}
