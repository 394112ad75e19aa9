/*
 * Records one ship's destruction in the current tick: the lost ship, the attacking ship and the
 * cause category.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Private per-tick report for a destroyed ship.</summary>
[ModComponent("torlavan4x.core.ship_destroyed_report")]
internal struct ShipDestroyedReport : IComponent
{
    public EntityId ShipEntityId;
    public CombatDestructionCause Cause;
    public EntityId AttackerShipEntityId;
}
