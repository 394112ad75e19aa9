using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Instance row for a magazine holding ordnance. One (ComponentDesignEntity x MagazineIndex) permutation per ship
/// (SPEC BR p.192, p.220, p.350-352).
/// </summary>
[ModComponent("torlavan4x.core.ship_magazine_instance")]
public struct ShipMagazineInstance : IComponent
{
    /// <summary>The ship that owns this magazine instance (ShipEntityId, not entity).</summary>
    public EntityId ShipEntityId;

    /// <summary>
    /// The specific ship component instance this row represents — see
    /// ShipInternalComponentInstance.ClassComponentEntityId.
    /// </summary>
    public EntityId ClassComponentEntityId;
    /// <summary>
    /// The design together with MagazineIndex tells apart several magazines of the same design on
    /// one ship.
    /// </summary>
    public EntityId ComponentDesignEntityId;
    public int MagazineIndex;
    /// <summary>
    /// Capacity is the storage of this one magazine; the ship's total is the sum over all its
    /// instances.
    /// </summary>
    public double Capacity;
}
