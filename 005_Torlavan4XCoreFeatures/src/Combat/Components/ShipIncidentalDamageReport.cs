/*
 * Records incidental damage to one ship in a tick: its category, the source entity, range, hit
 * count, damage and whether the ship was destroyed.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Private per-tick report: a ship took incidental / environmental damage.</summary>
[ModComponent("torlavan4x.core.ship_incidental_damage_report")]
internal struct ShipIncidentalDamageReport : IComponent
{
    public EntityId TargetShipEntityId;
    public CombatIncidentalDamageType DamageType;
    public EntityId SourceEntityId;
    public double RangeKm;
    public int Hits;
    public double Damage;
    public bool TargetDestroyed;
}
