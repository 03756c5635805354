/*
 * Selects the base class Header writes and the registry ModuleManager uses; Invalid is the unset
 * default.
 */
namespace Metaphysis.Core.Data.Customization
{
    public enum ModuleType
    {
        Invalid           = -1,
        AddIn             = 0,
        Variation         = 1,
        SamplerKernel     = 2,
        ProceduralPalette = 3
    }
}
