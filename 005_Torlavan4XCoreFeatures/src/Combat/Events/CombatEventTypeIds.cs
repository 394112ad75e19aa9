/*
 * Defines the integer ids that tag combat entries in the event log.
 */
namespace Torlavan4X.Core.Features.Combat.Events;

/// <summary>Event type ids used for combat events in the event log.</summary>
internal static class CombatEventTypeIds
{
    /// <summary>
    /// Values are not in order (MissileLaunch = 8 comes after 233), so check every listed value for
    /// a clash before adding a new one.
    /// </summary>
    internal const int ShipDestroyed = 5;
    internal const int BeamHit = 6;
    internal const int BeamMiss = 7;
    internal const int MissileAttack = 231;
    internal const int MagazineExplosion = 232;
    internal const int PointDefense = 233;
    internal const int MissileLaunch = 8;
    internal const int FleetCombatStarted = 110;
    internal const int MissileSalvoIntercepted = 120;
    internal const int MissileSalvoLostTarget = 234;
    internal const int PopulationAttacked = 235;
    internal const int ShipDamaged = 236;
}
