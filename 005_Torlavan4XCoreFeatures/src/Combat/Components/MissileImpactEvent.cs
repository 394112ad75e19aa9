/*
 * Records one missile salvo at detonation as a transient component: the salvo, the launching ship,
 * the target, the ordnance design, missile and decoy counts, and the speed, hit, range and warhead
 * values used to resolve it.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Transient component documenting a salvo's impact at detonation.</summary>
[ModComponent("torlavan4x.core.missile_impact_event")]
public struct MissileImpactEvent : IComponent
{
    public EntityId SalvoEntityId;
    public EntityId LaunchShipEntityId;
    public EntityId TargetEntityId;

    // The ordnance design being resolved.
    public EntityId OrdnanceDesignEntityId;
    public int MissileCount;
    public int DecoyCount;
    public double MissileSpeed;
    public double HitModifier;
    public double DetonationRangeKm;
    public double WarheadStrength;
    public double LaserWarheadStrength;
    public bool IsLaserWarhead;
}
