using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Private per-tick report written when an attack on a colonized body destroys population
/// (cause = weapon or missile-direct).
/// </summary>
[ModComponent("torlavan4x.core.population_attacked_report")]
internal struct PopulationAttackedReport : IComponent
{
    /// <summary>
    /// A direct weapon attack sets WeaponEntityId, while a missile attack sets
    /// OrdnanceDesignEntityId and IsMissile; readers should branch on IsMissile.
    /// </summary>
    public EntityId AttackerShipEntityId;
    public EntityId PopulationEntityId;
    public EntityId WeaponEntityId;
    public EntityId OrdnanceDesignEntityId;
    /// <summary>
    /// This flag decides whether ShotsOrMissiles counts beam shots or missiles that reached the
    /// target.
    /// </summary>
    public bool IsMissile;

    /// <summary>Range fired/launched at (km).</summary>
    public double RangeKm;

    /// <summary>Shots fired or missiles that reached the target.</summary>
    public int ShotsOrMissiles;

    /// <summary>Successful hits.</summary>
    public int Hits;

    /// <summary>Weapon damage per hit / warhead strength directed at population.</summary>
    public double DamagePerHit;
}
