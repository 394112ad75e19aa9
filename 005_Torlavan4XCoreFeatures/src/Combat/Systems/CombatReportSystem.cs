/*
 * Turns the report entities that combat systems leave in the world into published events, then
 * destroys each report once per Update. Update resolves one timestamp and runs nine passes in a
 * fixed order: beam attacks, missile launches, missile attacks, point defense, magazine
 * explosions, ship destructions, population attacks, incidental ship damage and intercepted
 * salvos. Every pass first copies its report components into a list, so no entity is destroyed
 * while ForEach is still walking. Five passes publish a typed combat event next to a
 * GameEventOccurred log entry. The beam, missile and population passes also publish a
 * defender-side entry, which is gated by a shared detected-contacts set for beams and for beam
 * fire on populations. Static resolvers map ids to names, races, systems, coordinates and speeds,
 * and fall back to defaults when an entity or component is missing.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.EventLog.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

[RunOrder(-10)]
internal sealed class CombatReportSystem : ISystem
{
    /// <summary>
    /// The bus that receives every typed combat event and every log entry this system produces.
    /// </summary>
    private readonly IEventBus _events;

    public CombatReportSystem(IEventBus events)
    {
        _events = events;
    }

    /// <summary>
    /// The timestamp is resolved once, so every event from one frame carries the same time. The
    /// call order below sets the order of log entries within a frame. For example, a beam attack
    /// entry is published before the ship-destroyed entry for the same kill.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        var timestamp = ResolveTimestamp(world, time);
        PublishBeamReports(world, timestamp);
        PublishMissileLaunchReports(world, timestamp);
        PublishMissileReports(world, timestamp);
        PublishPointDefenseReports(world, timestamp);
        PublishMagazineReports(world, timestamp);
        PublishShipDestroyedReports(world, timestamp);
        PublishPopulationReports(world, timestamp);
        PublishShipIncidentalDamageReports(world, timestamp);
        PublishSalvoInterceptedReports(world, timestamp);
    }

    private void PublishBeamReports(IWorld world, double timestamp)
    {
        // Reports are collected first, and each is destroyed inside the loop below, after the
        // ForEach walk has finished.
        var reports = new List<(EntityId Id, BeamAttackReport Report)>();
        world.ForEach<BeamAttackReport>((EntityId id, ref BeamAttackReport report) => reports.Add((id, report)));
        // Returns early so the contact set is not built when there is nothing to report.
        if (reports.Count == 0)
            return;

        // Detection-gated aggregation: only contacts the defender's factionId
        // currently has in its SensorContact list get the named attacker.
        var detectedContacts = BuildDetectedContacts(world);

        foreach (var (reportEntityId, report) in reports)
        {
            // Each name falls back to fixed text when the entity, or every name it carries, cannot
            // be resolved, so the message is never built from a missing name.
            var attackerName = ResolveEntityName(world, report.AttackerShipEntityId, "Unknown attacker");
            var targetName = ResolveEntityName(world, report.TargetEntityId, "Unknown target");
            var weaponName = ResolveWeaponName(world, report.WeaponEntityId, "Beam Weapon");
            // The target counts as destroyed if the report says so or if its ShipInstance is
            // already flagged Destroyed.
            bool targetDestroyed = report.TargetDestroyed || IsDestroyedShip(world, report.TargetEntityId);
            // The typed event carries the raw numbers. The log entry below carries the same data
            // as formatted text.
            _events.Publish(new CombatBeamAttackEvent(
                report.AttackerShipEntityId,
                report.TargetEntityId,
                weaponName,
                report.RangeKm,
                report.HitChance,
                report.Shots,
                report.Hits,
                report.DamagePerHit,
                report.ShieldHits,
                report.ArmourHits,
                report.PenetratingHits,
                targetDestroyed,
                timestamp));

            // Speed is read after the attack has been applied, which is why the message calls it
            // the new target speed. It is 0 when the target has no fleet.
            var newTargetSpeed = ResolveShipSpeed(world, report.TargetEntityId);
            var message = BuildBeamAttackMessage(attackerName, targetName, weaponName, report, targetDestroyed, newTargetSpeed);
            // This entry goes to the attacker's race. The event type id differs between attacks
            // with at least one hit and attacks with none. SystemId tries the attacker first, then
            // the target. X and Y locate the target, while AttackerX and AttackerY locate the
            // firing ship.
            _events.Publish(new GameEventOccurred
            {
                EventTypeId = report.Hits > 0 ? 6 : 7,
                Message = message,
                Category = EventCategory.CombatResults,
                RaceId = ResolveShipRaceId(world, report.AttackerShipEntityId),
                SystemId = ResolveSystemId(world, report.AttackerShipEntityId, report.TargetEntityId),
                X = ResolveEntityX(world, report.TargetEntityId),
                Y = ResolveEntityY(world, report.TargetEntityId),
                AttackerX = ResolveEntityX(world, report.AttackerShipEntityId),
                AttackerY = ResolveEntityY(world, report.AttackerShipEntityId),
                RangeKm = report.RangeKm,
                WeaponType = BeamWeaponTypeResolver.Resolve(report.WeaponEntityId, world),
                Timestamp = timestamp,
                EventDescription = "Beam Attack"
            });
            // The defender entry is published after the attacker entry and reuses the contact set
            // built once for the whole batch.
            PublishDefenderBeamPerspective(world, report, targetName, attackerName, detectedContacts, timestamp);
            // The report is destroyed so the next Update does not publish it again.
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Joins fixed segments with four-space gaps. The suffix sits right after the damage figure and
    /// is chosen in this order: destroyed wording, then "No hits", then the hit breakdown. Example:
    /// RangeKm 123456.7, HitChance 0.456, Shots 4, DamagePerHit 2.5, with 1 shield hit and 1 armour
    /// hit, gives "Range 123,457 km    Chance to Hit 46%    Shots 4    Damage per Hit 2.5    Shield
    /// Hits 1    Armour Hits 1    New Target Speed …".
    /// </summary>
    private static string BuildBeamAttackMessage(string attackerName, string targetName, string weaponName,
        in BeamAttackReport report, bool targetDestroyed, double newTargetSpeedKmPerSec)
    {
        var suffix = targetDestroyed
            ? $"    The target was destroyed by {report.Hits} hits"
            : report.Hits == 0
                ? "    No hits"
                : BuildDamageSuffix(report.ShieldHits, report.ArmourHits, report.PenetratingHits);

        return $"{attackerName} attacked {targetName} with {weaponName}.    " +
               $"Range {FormatGrouped(report.RangeKm)} km    " +
               $"Chance to Hit {FormatGrouped(report.HitChance * 100.0)}%    " +
               $"Shots {report.Shots}    " +
               $"Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{suffix}    " +
               $"New Target Speed {FormatGrouped(newTargetSpeedKmPerSec)} km/s";
    }

    /// <summary>
    /// Adds only the counts that are above zero, in the order shield, armour, penetrating. All
    /// zeros give an empty string. For example, 0, 3, 1 gives "    Armour Hits 3    Penetrating
    /// Hits 1".
    /// </summary>
    private static string BuildDamageSuffix(int shieldHits, int armourHits, int penetratingHits)
    {
        var suffix = String.Empty;
        if (shieldHits > 0) suffix += $"    Shield Hits {shieldHits}";
        if (armourHits > 0) suffix += $"    Armour Hits {armourHits}";
        if (penetratingHits > 0) suffix += $"    Penetrating Hits {penetratingHits}";
        return suffix;
    }

    /// <summary>
    /// Build a (factionId, targetShipEntityId) lookup of detected contacts so the
    /// defender's combat log can name the attacker only when the firing ship is
    /// currently in the defender's contact list. Stale contacts are filtered out
    /// using <see cref="DetectionSupport.IsContactCurrent"/>.
    /// </summary>
    private static HashSet<(long FactionId, long TargetId)> BuildDetectedContacts(IWorld world)
    {
        // The reference time is read once, so every contact in the set is judged against the same
        // moment: the last detection increment, as DetectedEntitiesIndex judges them. At 3600x and
        // faster the game clock runs a whole frame's tail step past it, which made every contact stale.
        var currentSimTime = DetectionSupport.GetDetectionReferenceTime(world);
        // The set is keyed on raw long ids, so callers must look it up with the .Id of each
        // EntityId. Several contacts for the same faction and target collapse into one entry.
        var set = new HashSet<(long, long)>();
        world.ForEach<SensorContact>((EntityId _, ref SensorContact contact) =>
        {
            // Contacts with TargetEntityId 0 are skipped and never enter the set.
            if (contact.TargetEntityId == 0L) return;
            if (!DetectionSupport.IsContactCurrent(contact.LastUpdateTime, currentSimTime)) return;
            set.Add((contact.DetectingFactionId, contact.TargetEntityId));
        });
        return set;
    }

    /// <summary>
    /// Builds the defender's view. The destroyed wording here depends only on
    /// report.TargetDestroyed. When the attacker is not detected, the message drops the attacker's
    /// name, the range and the shot count, and keeps only the damage per hit and the hit suffix.
    /// </summary>
    private static string BuildDefenderBeamMessage(string targetName, string attackerName, string attackerRaceName,
        in BeamAttackReport report, bool attackerDetected)
    {
        var hitSuffix = report.TargetDestroyed
            ? $"    The target was destroyed by {report.Hits} hits"
            : report.Hits == 0
                ? "    No hits"
                : BuildDamageSuffix(report.ShieldHits, report.ArmourHits, report.PenetratingHits);

        if (attackerDetected)
        {
            // RacePrefix returns nothing for an empty race name, so the attacker name then appears
            // without brackets.
            return $"{targetName} attacked by {RacePrefix(attackerRaceName)}{attackerName} using energy weapons.    " +
                   $"Range {FormatGrouped(report.RangeKm)} km    " +
                   $"Shots {report.Shots}    " +
                   $"Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
        }

        return $"{targetName} attacked by unknown energy weapons.   " +
               $"Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
    }

    /// <summary>
    /// Publishes nothing when the target has no ShipInstance, because its race is then Invalid, or
    /// when both ships share a race. The entry goes to the target's race and is placed at the
    /// target, with the system resolved from the target alone.
    /// </summary>
    private void PublishDefenderBeamPerspective(IWorld world, in BeamAttackReport report,
        string targetName, string attackerName, HashSet<(long, long)> detectedContacts, double timestamp)
    {
        var targetRace = ResolveShipRaceId(world, report.TargetEntityId);
        if (targetRace == EntityId.Invalid)
            return;

        var attackerRace = ResolveShipRaceId(world, report.AttackerShipEntityId);
        if (attackerRace == targetRace)
            return;

        // The key pairs the defender race with the attacker ship. For example, with target race id
        // 12 and attacker ship id 40, the attacker is named only if the set holds (12, 40) from a
        // current contact whose DetectingFactionId is 12.
        bool attackerDetected = detectedContacts.Contains((targetRace.Id, report.AttackerShipEntityId.Id));
        // An empty fallback makes RacePrefix drop the bracketed race tag when the attacker's race
        // cannot be named.
        var attackerRaceName = ResolveEntityName(world, attackerRace, "");

        _events.Publish(new GameEventOccurred
        {
            EventTypeId = report.Hits > 0 ? 6 : 7,
            Message = BuildDefenderBeamMessage(targetName, attackerName, attackerRaceName, report, attackerDetected),
            Category = EventCategory.CombatResults,
            RaceId = targetRace,
            SystemId = ResolveSystemId(world, report.TargetEntityId, EntityId.Invalid),
            X = ResolveEntityX(world, report.TargetEntityId),
            Y = ResolveEntityY(world, report.TargetEntityId),
            Timestamp = timestamp,
            EventDescription = attackerDetected
                ? "Beam Attack (Defender)"
                : "Beam Attack (Unknown Attacker)"
        });
    }

    /// <summary>
    /// Unlike the beam version, this method takes no contact set and always describes the attack,
    /// but it still skips targets that are not ships and attacks within one race.
    /// </summary>
    private void PublishDefenderMissilePerspective(IWorld world, in MissileAttackReport report,
        string targetName, double timestamp)
    {
        var targetRace = ResolveShipRaceId(world, report.TargetEntityId);
        if (targetRace == EntityId.Invalid)
            return;

        // Spec: missile attacks are always visible to the defender.
        var attackerRace = ResolveShipRaceId(world, report.AttackerShipEntityId);
        if (attackerRace == targetRace)
            return;
        // Only zero hits add a suffix. Hits and PD kills are already shown as counts.
        var hitSuffix = report.MissilesHit == 0 ? "    No hits" : String.Empty;
        _events.Publish(new GameEventOccurred
        {
            EventTypeId = 231,
            Message = $"{targetName} attacked by missiles.   " +
                      $"Missiles Hit {report.MissilesHit}   " +
                      $"Missiles Destroyed {report.MissilesDestroyedByPd}{hitSuffix}",
            Category = EventCategory.CombatResults,
            RaceId = targetRace,
            SystemId = ResolveSystemId(world, report.TargetEntityId, EntityId.Invalid),
            X = ResolveEntityX(world, report.TargetEntityId),
            Y = ResolveEntityY(world, report.TargetEntityId),
            Timestamp = timestamp,
            EventDescription = "Missile Attack (Defender)"
        });
    }

    /// <summary>
    /// Rounds to a whole number with comma grouping in the invariant culture, so 1234567.8 gives
    /// "1,234,568" whatever the player's locale is.
    /// </summary>
    private static string FormatGrouped(double value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// dp 3 builds "#,0.###", which keeps up to three decimals and drops trailing zeros: 2.5 gives
    /// "2.5", 3.0 gives "3", and 1234.56789 gives "1,234.568". A dp of zero or less behaves like
    /// FormatGrouped.
    /// </summary>
    private static string FormatDecimal(double value, int dp)
    {
        var fmt = "#,0" + (dp > 0 ? "." + new string('#', dp) : String.Empty);
        return value.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This pass needs no contact set, so it has no early return. The entry goes to the launching
    /// ship's race and is placed at the launching ship, not at the target.
    /// </summary>
    private void PublishMissileLaunchReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, MissileLaunchReport Report)>();
        world.ForEach<MissileLaunchReport>((EntityId id, ref MissileLaunchReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var launchShipName = ResolveEntityName(world, report.LaunchShipEntityId, "Unknown ship");
            var ordnanceName = ResolveOrdnanceName(world, report.OrdnanceDesignEntityId, "Missile");
            var launcherName = ResolveWeaponName(world, report.LauncherWeaponEntityId, "Missile Launcher");
            var targetName = ResolveEntityName(world, report.TargetEntityId, "Unknown target");
            // EstimatedHitChancePercent is printed as it is, without multiplying by 100, unlike
            // the HitChance fields of the attack reports.
            var message =
                $"{launchShipName} has launched {report.MissileCount}x {ordnanceName} from {launcherName} targeted on {targetName}.   " +
                $"Range {FormatGrouped(report.RangeKm)} km   Estimated Chance to Hit {FormatGrouped(report.EstimatedHitChancePercent)}%";

            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 8,
                Message = message,
                Category = EventCategory.CombatResults,
                RaceId = ResolveShipRaceId(world, report.LaunchShipEntityId),
                SystemId = ResolveSystemId(world, report.LaunchShipEntityId, report.TargetEntityId),
                X = ResolveEntityX(world, report.LaunchShipEntityId),
                Y = ResolveEntityY(world, report.LaunchShipEntityId),
                Timestamp = timestamp,
                EventDescription = "Missile Launch"
            });
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Missile attack reports publish a typed event, an attacker log entry placed at the target,
    /// and then a defender entry that does not depend on detection.
    /// </summary>
    private void PublishMissileReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, MissileAttackReport Report)>();
        world.ForEach<MissileAttackReport>((EntityId id, ref MissileAttackReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var attackerName = ResolveEntityName(world, report.AttackerShipEntityId, "Unknown attacker");
            var targetName = ResolveEntityName(world, report.TargetEntityId, "Unknown target");
            var ordnanceName = ResolveOrdnanceName(world, report.OrdnanceDesignEntityId, "Missile");
            // Unlike the beam pass, destruction here comes only from the target ship's Destroyed
            // flag.
            bool targetDestroyed = IsDestroyedShip(world, report.TargetEntityId);
            _events.Publish(new CombatMissileAttackEvent(
                report.AttackerShipEntityId,
                report.TargetEntityId,
                ordnanceName,
                report.HitChance,
                report.MissilesFired,
                report.MissilesHit,
                report.MissilesDestroyedByPd,
                targetDestroyed,
                timestamp));

            // HitChance is a fraction, so 0.375 prints as "38%" after scaling by 100 and rounding.
            var message = $"{report.MissilesFired}x {ordnanceName} from {attackerName} attacked {targetName}.    " +
                          $"Chance to Hit {FormatGrouped(report.HitChance * 100.0)}%   " +
                          $"Missiles Hit {report.MissilesHit}   " +
                          $"Missiles Destroyed {report.MissilesDestroyedByPd}";

            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 231,
                Message = message,
                Category = EventCategory.CombatResults,
                RaceId = ResolveShipRaceId(world, report.AttackerShipEntityId),
                SystemId = ResolveSystemId(world, report.AttackerShipEntityId, report.TargetEntityId),
                X = ResolveEntityX(world, report.TargetEntityId),
                Y = ResolveEntityY(world, report.TargetEntityId),
                Timestamp = timestamp,
                EventDescription = "Missile Attack"
            });

            // Spec: missile attacks are always visible to the defender.
            PublishDefenderMissilePerspective(world, report, targetName, timestamp);
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Point defense entries use the Combat category rather than CombatResults. They go to the
    /// defending ship's race, with the system and position taken from that ship alone.
    /// </summary>
    private void PublishPointDefenseReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, PointDefenseEngagementReport Report)>();
        world.ForEach<PointDefenseEngagementReport>((EntityId id, ref PointDefenseEngagementReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var defenderName = ResolveEntityName(world, report.DefenderShipEntityId, "Point defense");
            var weaponName = ResolveWeaponName(world, report.WeaponEntityId, "PD Weapon");
            _events.Publish(new CombatPDEngagementEvent(
                report.DefenderShipEntityId,
                report.SalvoEntityId,
                weaponName,
                report.MissilesDestroyed,
                timestamp));
            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 233,
                Message = $"{defenderName} destroyed {report.MissilesDestroyed} missile(s) with {weaponName}.",
                Category = EventCategory.Combat,
                RaceId = ResolveShipRaceId(world, report.DefenderShipEntityId),
                SystemId = ResolveSystemId(world, report.DefenderShipEntityId, EntityId.Invalid),
                X = ResolveEntityX(world, report.DefenderShipEntityId),
                Y = ResolveEntityY(world, report.DefenderShipEntityId),
                Timestamp = timestamp,
                EventDescription = "Point Defense Engagement"
            });
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Magazine explosions publish a typed event with strength and chain depth, plus a log entry
    /// for the owning race placed at the ship.
    /// </summary>
    private void PublishMagazineReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, MagazineExplosionReport Report)>();
        world.ForEach<MagazineExplosionReport>((EntityId id, ref MagazineExplosionReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var shipName = ResolveEntityName(world, report.ShipEntityId, "Unknown ship");
            _events.Publish(new CombatMagazineExplosionEvent(
                report.ShipEntityId,
                shipName,
                report.ExplosionStrength,
                report.ChainDepth,
                timestamp));
            // The "0.#" format in this interpolation uses the current culture, unlike
            // FormatDecimal. For example, 12.34 prints as "12.3".
            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 232,
                Message = $"Magazine explosion aboard {shipName} ({report.ExplosionStrength:0.#} damage).",
                Category = EventCategory.CombatResults,
                RaceId = ResolveShipRaceId(world, report.ShipEntityId),
                SystemId = ResolveSystemId(world, report.ShipEntityId, EntityId.Invalid),
                X = ResolveEntityX(world, report.ShipEntityId),
                Y = ResolveEntityY(world, report.ShipEntityId),
                Timestamp = timestamp,
                EventDescription = "Magazine Explosion"
            });
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Ship destruction reports publish a typed event with the cause as lowercase text, plus one
    /// log entry routed to a single race.
    /// </summary>
    private void PublishShipDestroyedReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, ShipDestroyedReport Report)>();
        world.ForEach<ShipDestroyedReport>((EntityId id, ref ShipDestroyedReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var shipName = ResolveEntityName(world, report.ShipEntityId, "Unknown ship");
            var targetRaceId = ResolveShipRaceId(world, report.ShipEntityId);
            var targetRaceName = ResolveEntityName(world, targetRaceId, "");

            // Attacker attribution: route the notification to the firing ship's
            // race when one resolves; otherwise fall back to the destroyed-ship race.
            var attackerEntityId = report.AttackerShipEntityId;
            // The attacker's race is looked up only when the report names an attacker, so reports
            // without one skip the lookup.
            var attackerRaceId = attackerEntityId != EntityId.Invalid
                ? ResolveShipRaceId(world, attackerEntityId)
                : EntityId.Invalid;
            // Example: an attacker ship of race 5 routes the entry to race 5. A missing attacker,
            // or one without a ShipInstance, routes it to the destroyed ship's race, and RaceId
            // stays Invalid if neither race resolves.
            var notificationRaceId = attackerRaceId != EntityId.Invalid ? attackerRaceId : targetRaceId;

            // Cause-driven wording: energy kills add an attacker-named line.
            string message;
            if (report.Cause == CombatDestructionCause.Catastrophic)
            {
                // Catastrophic kills use their own wording. The cause string is
                // still emitted on the structured event below.
                message = $"{shipName} has suffered a catastrophic failure and exploded!";
            }
            else
            {
                message = $"{RacePrefix(targetRaceName)}{shipName} has been destroyed";
                // Only energy kills with a named attacker get the extra clause. The attacker name
                // falls back to "unknown attacker" if that entity no longer resolves.
                if (report.Cause == CombatDestructionCause.Energy && attackerEntityId != EntityId.Invalid)
                {
                    var attackerName = ResolveEntityName(world, attackerEntityId, "unknown attacker");
                    var attackerRaceName = ResolveEntityName(world, attackerRaceId, "");
                    message += $" by energy weapon fire from {RacePrefix(attackerRaceName)}{attackerName}";
                }
            }

            _events.Publish(new CombatShipDestroyedEvent(
                report.ShipEntityId,
                shipName,
                report.Cause.ToString().ToLowerInvariant(),
                timestamp));
            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 5,
                Message = message,
                Category = EventCategory.CombatResults,
                RaceId = notificationRaceId,
                SystemId = ResolveSystemId(world, report.ShipEntityId, EntityId.Invalid),
                X = ResolveEntityX(world, report.ShipEntityId),
                Y = ResolveEntityY(world, report.ShipEntityId),
                Timestamp = timestamp,
                EventDescription = "Ship Destroyed"
            });
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Each population report can yield two log entries, one for the attacker's race and one for
    /// the colony owner, and never a typed combat event.
    /// </summary>
    private void PublishPopulationReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, PopulationAttackedReport Report)>();
        world.ForEach<PopulationAttackedReport>((EntityId id, ref PopulationAttackedReport report) => reports.Add((id, report)));
        if (reports.Count == 0)
            return;

        // Pre-compute the defender's detection set once for the whole batch — the same
        // population could be hit multiple times in one frame and we don't want to walk
        // every contact list per report.
        var detectedContacts = BuildDetectedContacts(world);

        foreach (var (reportEntityId, report) in reports)
        {
            var attackerName = ResolveEntityName(world, report.AttackerShipEntityId, "Unknown ship");
            var populationName = ResolveEntityName(world, report.PopulationEntityId, "Unknown population");
            // Invalid when the attacking entity is missing or is not a ship. That case suppresses
            // the attacker entry below but not the defender entry.
            var attackerRaceId = ResolveShipRaceId(world, report.AttackerShipEntityId);
            var attackerRaceName = ResolveEntityName(world, attackerRaceId, "");
            // The shared suffix appears only for zero hits and is used in both the attacker and
            // the defender messages.
            var hitSuffix = report.Hits == 0 ? "    No hits" : String.Empty;

            // Attacker perspective (always populated when we can resolve their race).
            if (attackerRaceId != EntityId.Invalid)
            {
                var message = report.IsMissile
                    ? $"{report.ShotsOrMissiles}x {ResolveOrdnanceName(world, report.OrdnanceDesignEntityId, "Missile")} from {attackerName} attacked {populationName}.    Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}"
                    : $"{attackerName} attacked {populationName} with {ResolveWeaponName(world, report.WeaponEntityId, "Energy Weapon")}.    Shots {report.ShotsOrMissiles}    Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
                _events.Publish(new GameEventOccurred
                {
                    EventTypeId = 235,
                    Message = message,
                    Category = EventCategory.CombatResults,
                    RaceId = attackerRaceId,
                    SystemId = ResolveSystemId(world, report.AttackerShipEntityId, report.PopulationEntityId),
                    X = ResolveEntityX(world, report.PopulationEntityId),
                    Y = ResolveEntityY(world, report.PopulationEntityId),
                    Timestamp = timestamp,
                    EventDescription = report.IsMissile ? "Population Bombarded (Missile)" : "Population Bombarded (Beam)"
                });
            }

            // Defender perspective — when the attacker is unresolvable we still
            // emit an entry so the defender always sees a "planet attacked" event.
            var defenderRaceId = ResolvePopulationRaceId(world, report.PopulationEntityId);
            // Requires a colony owner that differs from the attacker's race. An unresolved
            // attacker race is Invalid, so a colony with an owner still gets its entry in that
            // case.
            if (defenderRaceId != EntityId.Invalid && defenderRaceId != attackerRaceId)
            {
                // Detection is checked for missile reports too. For an undetected missile attack,
                // the message names nothing but EventDescription still reads "Unknown Attacker".
                bool attackerDetected = detectedContacts.Contains((defenderRaceId.Id, report.AttackerShipEntityId.Id));
                string defenderMessage;
                if (report.IsMissile)
                {
                    // Spec: missile attacks are always visible to the defender.
                    defenderMessage = $"{populationName} attacked by missiles.   Hits {report.Hits}    Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
                }
                else if (attackerDetected)
                {
                    // Spec: beam attacks name the attacker only when the firing ship
                    // is in the defender's sensor list.
                    defenderMessage = $"{populationName} attacked by {RacePrefix(attackerRaceName)}{attackerName} using energy weapons.    " +
                                      $"Range {FormatGrouped(report.RangeKm)} km    Hits {report.Hits}    Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
                }
                else
                {
                    defenderMessage = $"{populationName} attacked by unknown ship using energy weapons.   Hits {report.Hits}    Damage per Hit {FormatDecimal(report.DamagePerHit, 3)}{hitSuffix}";
                }

                _events.Publish(new GameEventOccurred
                {
                    EventTypeId = 235,
                    Message = defenderMessage,
                    Category = EventCategory.CombatResults,
                    RaceId = defenderRaceId,
                    SystemId = ResolveSystemId(world, report.PopulationEntityId, EntityId.Invalid),
                    X = ResolveEntityX(world, report.PopulationEntityId),
                    Y = ResolveEntityY(world, report.PopulationEntityId),
                    Timestamp = timestamp,
                    EventDescription = attackerDetected
                        ? "Population Attacked (Defender)"
                        : "Population Attacked (Unknown Attacker)"
                });
            }

            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Each incidental damage report becomes one log entry for the damaged ship's race. The report
    /// type's enum name is used as the event description.
    /// </summary>
    private void PublishShipIncidentalDamageReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, ShipIncidentalDamageReport Report)>();
        world.ForEach<ShipIncidentalDamageReport>((EntityId id, ref ShipIncidentalDamageReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            var targetName = ResolveEntityName(world, report.TargetShipEntityId, "Unknown ship");
            // The source is named only when the report has one. Its fallback reads "a planet" for
            // surface-to-orbit fire and "unknown ship" for everything else.
            var sourceName = report.SourceEntityId != EntityId.Invalid
                ? ResolveEntityName(world, report.SourceEntityId, report.DamageType == CombatIncidentalDamageType.SurfaceToOrbit ? "a planet" : "unknown ship")
                : String.Empty;
            var message = BuildShipIncidentalMessage(targetName, sourceName, report);
            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 236,
                Message = message,
                Category = EventCategory.CombatResults,
                RaceId = ResolveShipRaceId(world, report.TargetShipEntityId),
                SystemId = ResolveSystemId(world, report.TargetShipEntityId, EntityId.Invalid),
                X = ResolveEntityX(world, report.TargetShipEntityId),
                Y = ResolveEntityY(world, report.TargetShipEntityId),
                Timestamp = timestamp,
                EventDescription = report.DamageType.ToString()
            });
            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Boarding collateral and acid never get a hit suffix. Other types show destroyed wording, "No
    /// hits" for zero hits, or nothing. The surface-to-orbit text prints report.Hits as its shot
    /// count, and any type without its own arm gets the generic wording.
    /// </summary>
    private static string BuildShipIncidentalMessage(string targetName, string sourceName, in ShipIncidentalDamageReport report)
    {
        var hitSuffix = report.DamageType == CombatIncidentalDamageType.BoardingCollateral || report.DamageType == CombatIncidentalDamageType.Acid
            ? String.Empty
            : report.TargetDestroyed
                ? "    The target was destroyed"
                : report.Hits == 0
                    ? "    No hits"
                    : String.Empty;

        return report.DamageType switch
        {
            CombatIncidentalDamageType.SurfaceToOrbit => $"{targetName} attacked by surface-based energy weapons based on {sourceName}.    Range {FormatGrouped(report.RangeKm)} km    Shots {report.Hits}    Damage per Hit {FormatDecimal(report.Damage, 3)}{hitSuffix}",
            CombatIncidentalDamageType.AntiAircraftFire => $"{targetName} was attacked by AA fire.   Damage per Hit {FormatDecimal(report.Damage, 3)}{hitSuffix}",
            CombatIncidentalDamageType.Ram => $"{targetName} rammed by {sourceName}    Damage caused {FormatDecimal(report.Damage, 3)}{hitSuffix}",
            CombatIncidentalDamageType.BoardingCollateral => $"{targetName} suffered collateral damage as a result of boarding combat.   Total Damage {FormatDecimal(report.Damage, 3)}",
            CombatIncidentalDamageType.Acid => $"{targetName} suffered internal damage as a result of previous acid-based attacks.   Total Damage {FormatDecimal(report.Damage, 3)}",
            _ => $"{targetName} suffered damage.   Damage {FormatDecimal(report.Damage, 3)}"
        };
    }

    /// <summary>
    /// Only entities with a ColonyComponent have an owner here. Anything else returns Invalid,
    /// which suppresses the defender entry for populations.
    /// </summary>
    private static EntityId ResolvePopulationRaceId(IWorld world, EntityId populationEntityId)
    {
        var entity = world.GetEntity(populationEntityId);
        if (entity == null || !entity.Has<ColonyComponent>())
            return EntityId.Invalid;
        return entity.Get<ColonyComponent>().OwnerRaceId;
    }

    /// <summary>
    /// Intercepted salvos produce one MissileSalvo log entry each. The race, system and position
    /// come directly from the report's raw fields rather than from the resolvers.
    /// </summary>
    private void PublishSalvoInterceptedReports(IWorld world, double timestamp)
    {
        var reports = new List<(EntityId Id, SalvoInterceptedReport Report)>();
        world.ForEach<SalvoInterceptedReport>((EntityId id, ref SalvoInterceptedReport report) => reports.Add((id, report)));

        foreach (var (reportEntityId, report) in reports)
        {
            // Decoys are spawned with LaunchRaceEntityId == 0 and carry
            // no legitimate ship-missile history to attribute. Throw away the
            // report so the combat log doesn't claim "[unknown] missile
            // salvo from <ship> was destroyed".
            if (report.LaunchRaceEntityId == 0)
            {
                world.DestroyEntity(reportEntityId);
                continue;
            }

            var ordnanceName = ResolveOrdnanceName(world, report.OrdnanceDesignEntityId, "Missile");
            var launchShipName = ResolveEntityName(world, report.LaunchShipEntityId, "A ship");
            var targetName = ResolveEntityName(world, report.TargetEntityId, "its target");
            // Wraps the raw race id in an EntityId with 0 as its second argument, the same way the
            // other resolvers build ids.
            var raceId = new EntityId(report.LaunchRaceEntityId, 0);

            _events.Publish(new GameEventOccurred
            {
                EventTypeId = 120,
                Message = $"{ordnanceName} salvo from {launchShipName} was destroyed by point defense before reaching {targetName}.",
                Category = EventCategory.MissileSalvo,
                RaceId = raceId,
                SystemId = new EntityId(report.SystemEntityId, 0),
                X = report.PositionX,
                Y = report.PositionY,
                Timestamp = timestamp,
                EventDescription = "Missile Salvo Intercepted"
            });

            world.DestroyEntity(reportEntityId);
        }
    }

    /// <summary>
    /// Example: "Kel" gives "[Kel] " and an empty name gives "", so messages read correctly with or
    /// without a race tag.
    /// </summary>
    private static string RacePrefix(string raceName) =>
        String.IsNullOrEmpty(raceName) ? "" : "[" + raceName + "] ";

    /// <summary>
    /// Takes the largest of the frame's TotalTime and every GameTimeComponent's TotalTime. With 100
    /// from the frame and a component at 130, the result is 130. With no component, the frame time
    /// is used.
    /// </summary>
    private static double ResolveTimestamp(IWorld world, GameTime time)
    {
        var timestamp = time.TotalTime;
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent gameTime) =>
        {
            timestamp = Math.Max(timestamp, gameTime.TotalTime);
        });
        return timestamp;
    }

    /// <summary>
    /// Checks ShipInstance, FleetComponent and MetadataComponent in that order and returns the
    /// first name that is not blank. For example, a ship with a blank ShipName but metadata "Alpha"
    /// resolves to "Alpha". A missing entity returns the fallback.
    /// </summary>
    private static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
    {
        var entity = world.GetEntity(entityId);
        if (entity == null)
            return fallback;

        if (entity.Has<ShipInstance>())
        {
            var shipName = entity.Get<ShipInstance>().ShipName.ToString();
            if (!String.IsNullOrWhiteSpace(shipName))
                return shipName;
        }

        if (entity.Has<FleetComponent>())
        {
            var fleetName = entity.Get<FleetComponent>().Name.ToString();
            if (!String.IsNullOrWhiteSpace(fleetName))
                return fleetName;
        }

        if (entity.Has<MetadataComponent>())
        {
            var metadataName = entity.Get<MetadataComponent>().Name.ToString();
            if (!String.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        return fallback;
    }

    /// <summary>
    /// Follows the weapon instance to its component design and returns the design's name. A missing
    /// entity, a missing component or a blank name at either step returns the fallback.
    /// </summary>
    private static string ResolveWeaponName(IWorld world, EntityId weaponEntityId, string fallback)
    {
        var weaponEntity = world.GetEntity(weaponEntityId);
        if (weaponEntity == null || !weaponEntity.Has<ShipWeaponInstance>())
            return fallback;

        var designEntity = world.GetEntity(weaponEntity.Get<ShipWeaponInstance>().ComponentDesignEntityId);
        if (designEntity == null || !designEntity.Has<ComponentDesign>())
            return fallback;

        var componentName = designEntity.Get<ComponentDesign>().ComponentName.ToString();
        return String.IsNullOrWhiteSpace(componentName) ? fallback : componentName;
    }

    /// <summary>
    /// Returns the design name only when the entity carries an OrdnanceDesign whose name is not
    /// blank.
    /// </summary>
    private static string ResolveOrdnanceName(IWorld world, EntityId ordnanceDesignEntityId, string fallback)
    {
        var designEntity = world.GetEntity(ordnanceDesignEntityId);
        if (designEntity == null || !designEntity.Has<OrdnanceDesign>())
            return fallback;

        var ordnanceName = designEntity.Get<OrdnanceDesign>().DesignName.ToString();
        return String.IsNullOrWhiteSpace(ordnanceName) ? fallback : ordnanceName;
    }

    /// <summary>
    /// Race comes only from ShipInstance, so fleets, colonies and missing entities all yield
    /// Invalid.
    /// </summary>
    private static EntityId ResolveShipRaceId(IWorld world, EntityId shipEntityId)
    {
        var shipEntity = world.GetEntity(shipEntityId);
        if (shipEntity == null || !shipEntity.Has<ShipInstance>())
            return EntityId.Invalid;

        return new EntityId(shipEntity.Get<ShipInstance>().RaceEntityId, 0);
    }

    /// <summary>
    /// Tries the primary entity, then the secondary, and the first one that resolves wins. An
    /// entity with its own FleetComponent uses that fleet's system, and a ship uses the fleet
    /// behind its ShipFleetRef. Example: a missing attacker and a target ship in a fleet in system
    /// 9 give system 9. Otherwise the result is Invalid.
    /// </summary>
    private static EntityId ResolveSystemId(IWorld world, EntityId primaryEntityId, EntityId secondaryEntityId)
    {
        foreach (var entityId in secondaryEntityId == EntityId.Invalid
                     ? new[] { primaryEntityId }
                     : new[] { primaryEntityId, secondaryEntityId })
        {
            var entity = world.GetEntity(entityId);
            if (entity == null)
                continue;

            if (entity.Has<FleetComponent>())
                return new EntityId(entity.Get<FleetComponent>().SystemEntityId, 0);

            if (entity.Has<ShipFleetRef>())
            {
                var fleetEntity = world.GetEntity(new EntityId(entity.Get<ShipFleetRef>().FleetEntityId, 0));
                if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                    return new EntityId(fleetEntity.Get<FleetComponent>().SystemEntityId, 0);
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Uses the same fleet-or-ship-fleet chain as ResolveSystemId. It returns 0.0 when nothing
    /// resolves, so an unknown position cannot be told apart from a real coordinate of 0.
    /// </summary>
    private static double ResolveEntityX(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity == null)
            return 0.0;

        if (entity.Has<FleetComponent>())
            return entity.Get<FleetComponent>().X;

        if (entity.Has<ShipFleetRef>())
        {
            var fleetEntity = world.GetEntity(new EntityId(entity.Get<ShipFleetRef>().FleetEntityId, 0));
            if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                return fleetEntity.Get<FleetComponent>().X;
        }

        return 0.0;
    }

    /// <summary>
    /// Mirrors ResolveEntityX for the Y coordinate, with the same 0.0 result when the entity or its
    /// fleet cannot be found.
    /// </summary>
    private static double ResolveEntityY(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity == null)
            return 0.0;

        if (entity.Has<FleetComponent>())
            return entity.Get<FleetComponent>().Y;

        if (entity.Has<ShipFleetRef>())
        {
            var fleetEntity = world.GetEntity(new EntityId(entity.Get<ShipFleetRef>().FleetEntityId, 0));
            if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                return fleetEntity.Get<FleetComponent>().Y;
        }

        return 0.0;
    }

    /// <summary>
    /// Reads the fleet speed through the same chain and clamps negative values to 0.0, so the beam
    /// message never shows a negative speed.
    /// </summary>
    private static double ResolveShipSpeed(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity == null)
            return 0.0;

        if (entity.Has<FleetComponent>())
            return Math.Max(0.0, entity.Get<FleetComponent>().Speed);

        if (entity.Has<ShipFleetRef>())
        {
            var fleetEntity = world.GetEntity(new EntityId(entity.Get<ShipFleetRef>().FleetEntityId, 0));
            if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                return Math.Max(0.0, fleetEntity.Get<FleetComponent>().Speed);
        }

        return 0.0;
    }

    /// <summary>
    /// Returns false for missing entities and for anything without a ShipInstance, so only ships
    /// can ever be reported as destroyed by this check.
    /// </summary>
    private static bool IsDestroyedShip(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        return entity != null && entity.Has<ShipInstance>() && entity.Get<ShipInstance>().Destroyed;
    }
}
