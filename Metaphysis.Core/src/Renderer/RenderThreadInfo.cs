/*
 * Holds per-thread render settings: a synchronous flag and the thread's index.
 */
namespace Metaphysis.Core.Renderer
{
    using System.Windows.Threading;
    using Metaphysis.Core.Data;

    internal struct RenderThreadInfo
    {
        public bool IsSync;
        public int ThreadNum;
    }
}
