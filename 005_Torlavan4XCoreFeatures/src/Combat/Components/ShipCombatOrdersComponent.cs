using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Combat orders for a single ship: "Fire Group"/sync-fire and the threshold are ship-level, not per-weapon.
/// One order per ship (not per weapon).
/// </summary>
[ModComponent("torlavan4x.core.ship_combat_orders")]
public struct ShipCombatOrdersComponent : IComponent
{
    /// <summary>The ship these orders apply to.</summary>
    public EntityId ShipEntityId;

    /// <summary>Fire Group/sync-fire toggle — all beam weapons on this ship fire together as one mass.</summary>
    public bool SyncFire;

    /// <summary>MSP-equivalent damage threshold for this ship.</summary>
    public double DecoyThresholdMSP;
}
