namespace Metaphysis.Core.Renderer
{
    /// <summary>
    /// Structure that stores two double-type values
    /// </summary>
    public struct Vector2
    {
        /// <summary>
        /// u is the width or x, v is the height or y.
        /// </summary>
        public double u;
        public double v;
        public Vector2(double U, double V)
        {
            this.u = U;
            this.v = V;
        }
    }
}
