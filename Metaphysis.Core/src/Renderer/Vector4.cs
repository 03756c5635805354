/*
 * Four doubles; LayerComposer stores red, green, blue and alpha in w, x, y and z, each from 0 to
 * 1.
 */
namespace Metaphysis.Core.Renderer
{
    /// <summary>
    /// Structure that stores four double-type values
    /// </summary>
    public struct Vector4
    {
        public double w;
        public double x;
        public double y;
        public double z;
        public Vector4(double W, double X, double Y, double Z)
        {
            this.w = W;
            this.x = X;
            this.y = Y;
            this.z = Z;
        }
    }
}
