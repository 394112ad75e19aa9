using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Galaxy;

/// <summary>
/// Which galaxy map layers a race has switched on: one bit per layer at its GalaxyLayerRegistry
/// index, up to 128 layers.
/// </summary>
[ModComponent("torlavan4x.core.galaxy_view_layer_state")]
public struct GalaxyViewLayerStateComponent : IComponent
{
    /// <summary>Layers 0 to 63.</summary>
    public ulong EnabledLow;
    /// <summary>Layers 64 to 127.</summary>
    public ulong EnabledHigh;

    /// <summary>
    /// Every registered layer at its default visibility.
    /// </summary>
    public static GalaxyViewLayerStateComponent Default()
    {
        var state = new GalaxyViewLayerStateComponent();
        foreach (var layer in GalaxyLayerRegistry.All())
            state.Set(layer.Index, layer.DefaultEnabled);
        return state;
    }

    /// <summary>
    /// Switches the layer index on or off; an index outside 0..127 changes nothing.
    /// </summary>
    public void Set(int index, bool enabled)
    {
        if (index is < 0 or >= 128)
            return;

        var bit = 1UL << (index & 63);
        if (index < 64)
            EnabledLow = enabled ? EnabledLow | bit : EnabledLow & ~bit;
        else
            EnabledHigh = enabled ? EnabledHigh | bit : EnabledHigh & ~bit;
    }
}
