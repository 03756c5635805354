/*
 * Delegate types for flame property-change notifications and for per-point variation calculations
 * that accumulate into ref sums.
 */
namespace Metaphysis.Core.Data {
    public delegate void FlamePropertyChangedEventHandler(object sender, object root, FlamePropertyChangedEventArgs args);
    public delegate void CalculationCallback(double x, double y, ref double sum_x, ref double sum_y);
}
