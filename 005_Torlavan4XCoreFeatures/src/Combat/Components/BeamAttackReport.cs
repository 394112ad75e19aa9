using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Private per-tick report component (NOT in the save), written when a beam volley is resolved
/// (BR p.115-120). One report per attacker-ship → target volley.
/// </summary>
[ModComponent("torlavan4x.core.beam_attack_report")]
internal struct BeamAttackReport : IComponent
{
    /// <summary>The firing ship that owns the weapon (ShipEntityId, not entity).</summary>
    public EntityId AttackerShipEntityId;

    /// <summary>The target ship hit (ShipEntityId, not entity).</summary>
    public EntityId TargetEntityId;

    /// <summary>The individual weapon installation that fired (the weapon instance entity).</summary>
    public EntityId WeaponEntityId;

    /// <summary>Range the volley was resolved at (km).</summary>
    public double RangeKm;

    /// <summary>
    /// This is the chance used to resolve this volley, in the same units the resolver wrote.
    /// </summary>
    public double HitChance;

    /// <summary>
    /// Number of weapon shots fired.
    /// </summary>
    public int Shots;

    /// <summary>Total number of successful hits.</summary>
    public int Hits;

    /// <summary>Damage dealt per hit.</summary>
    public double DamagePerHit;

    /// <summary>Decomposition of Hits into shield / armour / penetrating (BR p.115-120).</summary>
    public int ShieldHits;
    /// <summary>
    /// ShieldHits, ArmourHits and PenetratingHits together break down Hits, so their sum is
    /// expected to equal Hits.
    /// </summary>
    public int ArmourHits;
    public int PenetratingHits;

    /// <summary>True if the target ship hull reached zero HTK this tick.</summary>
    public bool TargetDestroyed;

    /// <summary>Target ship speed AFTER damage (km/s).</summary>
    public double NewTargetSpeedKmPerSec;
}
