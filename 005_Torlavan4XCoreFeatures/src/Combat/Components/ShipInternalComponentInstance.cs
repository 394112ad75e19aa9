using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Instance row for a ship internal component. One (ComponentDesignEntity x ComponentIndex) permutation per ship
/// (SPEC BR p.112, p.192, p.216, p.355-359).
/// </summary>
[ModComponent("torlavan4x.core.ship_internal_component_instance")]
public struct ShipInternalComponentInstance : IComponent
{
    /// <summary>The ship that owns this component instance (ShipEntityId, not entity).</summary>
    public EntityId ShipEntityId;

    /// <summary>
    /// The specific ship component instance this row represents. ComponentDesignEntityId is the shared class design type.
    /// </summary>
    public EntityId ClassComponentEntityId;
    /// <summary>
    /// Several instances can share one design, and the design together with ComponentIndex tells
    /// them apart on the same ship.
    /// </summary>
    public EntityId ComponentDesignEntityId;
    public int ComponentIndex;

    /// <summary>
    /// Current HTK for this location.
    /// </summary>
    public double CurrentHTK;
    /// <summary>
    /// When CurrentHTK reaches zero this location's component counts as destroyed, and MaxHTK is
    /// the value that repair restores toward.
    /// </summary>
    public double MaxHTK;
}
