/*
 * Contract for sampler kernels: a display name, a preview path, a Prepare step fed with render
 * parameters, and a per-value Calculate.
 */
using System.Windows.Media;

namespace Metaphysis.Core.Data.SamplerKernels {
    public interface ISamplerKernel {
        string Name { get; }
        PathGeometry GeneratePreviewPath();
        void Prepare(double brightness, double u, double v, double ppu, double oversample, double density);
        double Calculate(double inputValue);
    }
}
