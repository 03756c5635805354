/*
 * Sinusoidal variation: adds vvar * sin(x) and vvar * sin(y) to the sums, so each axis gains at
 * most the magnitude of vvar.
 */
using System;

namespace Metaphysis.Core.Data.Variations {
    public class Sinusoidal : VariationBase {
        #region Constructor
        public Sinusoidal() { }
        #endregion

        #region Members
        #endregion

        #region Functions
        public override void Prepare() {
        }
        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {
            sum_x += this.vvar * Math.Sin(x);
            sum_y += this.vvar * Math.Sin(y);
        }
        #endregion
    }
}
