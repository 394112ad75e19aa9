using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// What a star system shows on the galaxy map overlays: one flag per galaxy layer (the bit at the
/// layer's GalaxyLayerRegistry index, up to 128 layers) and its counts of explored and unexplored
/// jump points.
/// </summary>
[ModComponent("torlavan4x.core.galaxy_layer_attributes")]
public struct GalaxyLayerAttributesComponent : IComponent
{
    /// <summary>Layers 0 to 63.</summary>
    public ulong FlagsLow;
    /// <summary>Layers 64 to 127.</summary>
    public ulong FlagsHigh;
    public int ExploredJpCount;
    public int UnexploredJpCount;

    /// <summary>
    /// Sets or clears the flag of the layer index; an index outside 0..127 (such as the -1 of an
    /// unknown layer) changes nothing.
    /// </summary>
    public void SetFlag(int index, bool value)
    {
        if (index is < 0 or >= 128)
            return;

        var bit = 1UL << (index & 63);
        if (index < 64)
            FlagsLow = value ? FlagsLow | bit : FlagsLow & ~bit;
        else
            FlagsHigh = value ? FlagsHigh | bit : FlagsHigh & ~bit;
    }
}
