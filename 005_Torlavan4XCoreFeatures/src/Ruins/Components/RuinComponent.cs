using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

/// <summary>
/// Identifies a ruin instance that can be surveyed, salvaged, or occupied.
/// Owned by the body entity (planet/moon/asteroid).
/// </summary>
[ModComponent("torlavan4x.core.ruin")]
public struct RuinComponent : IComponent
{
    /// <summary>
    /// Plain int id. The kind of cache a ruin holds is a separate RuinDiscoveryType, one per ruin.
    /// </summary>
    public int RuinTypeId;
    public EntityId RuinRaceEntityId;

    /// <summary>Abandoned factory count — decremented by salvage operations.</summary>
    public int AbandonedFactories;
}
