using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Private per-tick report: ship fired ordnance at another ship.</summary>
[ModComponent("torlavan4x.core.missile_attack_report")]
internal struct MissileAttackReport : IComponent
{
    /// <summary>
    /// The attacker and target are ship identities, and the ordnance design says what was fired.
    /// </summary>
    public EntityId AttackerShipEntityId;
    public EntityId TargetEntityId;
    public EntityId OrdnanceDesignEntityId;
    public double HitChance;
    /// <summary>
    /// Fired missiles either reach the warhead or are destroyed by point defence, so MissilesHit
    /// plus MissilesDestroyedByPd is at most MissilesFired.
    /// </summary>
    public int MissilesFired;

    /// <summary>Missiles that survived to warhead (engaged by point defence but not destroyed).</summary>
    public int MissilesHit;

    /// <summary>Missiles destroyed by point defence before impact.</summary>
    public int MissilesDestroyedByPd;
}
