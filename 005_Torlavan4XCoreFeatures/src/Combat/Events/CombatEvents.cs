using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

/// <summary>Emitted when a missile salvo attack resolves.</summary>
public readonly record struct CombatMissileAttackEvent(
    EntityId AttackerId,
    EntityId TargetId,
    string MissileType,
    double HitChance,
    int MissilesFired,
    int MissilesHit,
    int MissilesDestroyedByPd,
    bool TargetDestroyed,
    double Timestamp);

/// <summary>Emitted when a ship is destroyed.</summary>
public readonly record struct CombatShipDestroyedEvent(
    EntityId ShipId,
    string ShipName,
    string Cause,
    double Timestamp);

/// <summary>Emitted when a magazine explosion occurs.</summary>
public readonly record struct CombatMagazineExplosionEvent(
    EntityId ShipId,
    string ShipName,
    double ExplosionStrength,
    int ChainDepth,
    double Timestamp);

/// <summary>Emitted when a PD weapon engages a salvo.</summary>
public readonly record struct CombatPDEngagementEvent(
    EntityId DefenderId,
    EntityId SalvoId,
    string WeaponName,
    int MissilesDestroyed,
    double Timestamp);

/// <summary>Emitted when ground combat starts or ends on a body.</summary>
public readonly record struct GroundCombatStatusChangedEvent(
    EntityId BodyId,
    string BodyName,
    bool IsActive,
    double Timestamp);
