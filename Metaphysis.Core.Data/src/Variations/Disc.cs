/*
 * Disc variation: from the point's radius r and angle a it adds vvar * a / m_pi times sin(m_pi *
 * r) and cos(m_pi * r) to the running sums. The origin gives a = 0 and adds nothing.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Disc : VariationBase {
        #region Constructor
        public Disc() { }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            var r = Math.Sqrt(x * x + y * y);
            var a = Math.Atan2(y, x);
            sum_x += this.vvar * a * Math.Sin(m_pi * r) / m_pi;
            sum_y += this.vvar * a * Math.Cos(m_pi * r) / m_pi;
        }
        #endregion
    }
}
