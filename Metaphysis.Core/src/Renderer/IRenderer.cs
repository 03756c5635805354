/*
 * Declares the rendering contract: a MetaphysisLayer is drawn at a given pixel size and point
 * density, either synchronously or as a background render that can be suspended, stopped or
 * aborted while its progress, iteration rates and remaining time are queried. The last full result
 * is exposed as a bitmap, as raw pixel bytes or as a saved file.
 */
namespace Metaphysis.Core.Renderer
{
    using System;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Metaphysis.Core.Data;

    /// <summary>
    /// Combines two four-component values into one.
    /// </summary>
    public delegate Vector4 ComposeModeDelegate(Vector4 a, Vector4 b);
    public delegate void OnProgressCallback(object sender, double progress);

    public interface IRenderer
    {
        bool RenderSynchronious(MetaphysisLayer flame, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher);
        bool StartAsynchroniousRender(MetaphysisLayer flame, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher);
        bool StartAsynchroniousRender(MetaphysisLayer flame, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher, int numThreads);
        bool IsAsynchroniousRenderSuspended { get; set; }
        bool IsAsynchroniousRenderingInProgress { get; }
        double AsynchroniousRenderingProgress { get; }
        uint CurrentIterationsPerSecond { get; }
        uint AverageIterationsPerSecond { get; }
        TimeSpan TimeRemaining { get; }
        int NumThreadsAssigned { get; }
        double ActualDensity { get; }

        double WorkingDensity();
        void Abort();
        void StopAsynchroniousRender();
        BitmapSource LastFullRenderOutput { get; }
        byte[] LastFullRenderOutputPixels { get; }
        void SaveLastFullRenderOutputToFile(string targetFile);
    }
}
