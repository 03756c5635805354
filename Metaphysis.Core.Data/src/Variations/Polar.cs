/*
 * Polar variation: adds vvar * a / m_pi to x and vvar * (r - 1) to y, turning angle into x and
 * radius into y; the point (1, 0) contributes nothing.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Polar : VariationBase {
        #region Constructor
        public Polar() { }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = Math.Sqrt(x * x + y * y);
            var a = Math.Atan2(y, x);
            sum_x += this.vvar * a / m_pi;
            sum_y += this.vvar * (r - 1.0);
        }
        #endregion
    }
}
