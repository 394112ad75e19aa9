/*
 * Immutable value record that carries one beam weapon attack's outcome from an attacker against a
 * target.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

/// <summary>
/// As a readonly struct, it is copied whole on each assignment.
/// </summary>
public readonly record struct CombatBeamAttackEvent(
    EntityId AttackerId,
    EntityId TargetId,
    string WeaponName,
    double RangeKm,
    double HitChance,
    int Shots,
    int Hits,
    double DamagePerHit,
    int ShieldHits,
    int ArmorHits,
    int PenetratingHits,
    bool TargetDestroyed,
    double Timestamp
);
