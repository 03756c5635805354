/*
 * Swirl variation: keeps the radius and turns the angle by r squared before adding vvar times the
 * result, so points farther out turn more; (1, 0) is turned by one radian.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Swirl : VariationBase {
        #region Constructor
        public Swirl() { }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = Math.Sqrt(x * x + y * y);
            var a = Math.Atan2(y, x);

            sum_x += vvar * r * Math.Cos(a + r * r);
            sum_y += vvar * r * Math.Sin(a + r * r);
        }
        #endregion
    }
}
