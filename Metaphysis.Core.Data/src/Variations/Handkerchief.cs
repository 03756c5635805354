/*
 * Handkerchief variation: adds vvar * r * sin(a + r) to x and vvar * r * cos(a - r) to y, so (1,
 * 0) contributes about (0.841, 0.540) times vvar.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Handkerchief : VariationBase {
        #region Constructor
        public Handkerchief() { }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = Math.Sqrt(x * x + y * y);
            var a = Math.Atan2(y, x);

            sum_x += this.vvar * r * Math.Sin(a + r);
            sum_y += this.vvar * r * Math.Cos(a - r);
        }
        #endregion
    }
}
