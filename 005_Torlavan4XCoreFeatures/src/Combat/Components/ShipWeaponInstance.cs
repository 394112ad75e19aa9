using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Weapon instance — one per weapon installation of a ship. One (ComponentDesignEntity x WeaponIndex) permutation per
/// ship, not one aggregated entity per weapon class (SPEC BR p.112-116).
/// </summary>
[ModComponent("torlavan4x.core.ship_weapon_instance")]
public struct ShipWeaponInstance : IComponent
{
    /// <summary>The ship that owns this weapon installation (ShipEntityId, not entity).</summary>
    public EntityId ShipEntityId;

    /// <summary>
    /// The specific ship component instance this row represents.
    /// </summary>
    public EntityId ClassComponentEntityId;
    /// <summary>
    /// The design together with WeaponIndex identifies the mount, so two identical weapons still
    /// get separate rows.
    /// </summary>
    public EntityId ComponentDesignEntityId;

    /// <summary>Which mount on the ship this is — one per weapon installation.</summary>
    public int WeaponIndex;
}
