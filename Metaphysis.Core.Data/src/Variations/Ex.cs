namespace Metaphysis.Core.Data.Variations {
    public class Ex : VariationBase {
        #region Constructor
        public Ex() {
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

            // The point at the origin adds nothing, so both sums stay unchanged.
            if (r == 0) {
                return;
            }
            // The cubes of sin(a+r) and cos(a-r) are added for x and subtracted for y.
            var tmp_sx = sin(a + r); // Used (a+r) here because they only share (sin)
            var tmp_cy = cos(a - r); // Used (a-r) here because they only share (cos) 
            var p0 = tmp_sx * tmp_sx * tmp_sx;
            var p1 = tmp_cy * tmp_cy * tmp_cy;
            sum_x += vvar * (r * (p0 + p1));
            sum_y += vvar * (r * (p0 - p1));
        }
        #endregion
    }
}
