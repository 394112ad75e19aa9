/*
 * Builds read-only combat views from the entity world: per-ship fire-control and weapon rows,
 * sensor contact lists, and engagement entries that pair each fire control with its assigned
 * weapons, its target and a range check. The collect methods scan components with world.ForEach
 * and filter them by ship or race. BuildEngagementList joins weapons to fire controls by the
 * assigned fire-control id, and the grouping, gap, concentration, summary and filter methods
 * reshape those entries for display. The class holds no state, so every call reads the world as it
 * is at that moment. Missing entities or components turn into zero ids, empty strings or
 * placeholder labels instead of exceptions.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.Combat.ReadModels;

internal static class CombatEngagementReadModel
{
    /// <summary>
    /// Scans every ShipFireControlInstance in the world and keeps those whose owning ship matches
    /// shipId, so an unknown ship simply yields an empty list.
    /// </summary>
    internal static List<FireControlInfo> CollectFireControls(IWorld world, EntityId shipId)
    {
        var rows = new List<FireControlInfo>();
        world.ForEach((EntityId entityId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId)
            {
                return;
            }

            rows.Add(new FireControlInfo(
                entityId,
                fc.ComponentDesignEntityId,
                ResolveComponentDesignName(world, fc.ComponentDesignEntityId),
                fc.FCIndex,
                fc.FireControlType,
                fc.TargetEntityId,
                fc.OpenFire,
                fc.PointDefenceMode,
                fc.PointDefencePriority,
                fc.PDFireConcentration,
                fc.MinimumAMMRange));
        });

        // Orders rows by design name, ignoring case, then by FC index. For example, "beam fc"
        // index 2 and "Beam FC" index 1 compare equal by name, so index 1 comes first.
        rows.Sort((a, b) =>
        {
            int nameCompare = string.Compare(a.DesignName, b.DesignName, StringComparison.OrdinalIgnoreCase);
            return nameCompare != 0 ? nameCompare : a.Index.CompareTo(b.Index);
        });
        return rows;
    }

    /// <summary>
    /// Uses the same ship filter as CollectFireControls but skips the design-name lookups,
    /// returning 0 for a ship with no fire controls.
    /// </summary>
    internal static int CountFireControls(IWorld world, EntityId shipId)
    {
        int count = 0;
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId)
            {
                count++;
            }
        });
        return count;
    }

    internal static List<WeaponInfo> CollectWeapons(IWorld world, EntityId shipId)
    {
        var rows = new List<WeaponInfo>();
        world.ForEach((EntityId entityId, ref ShipWeaponInstance weapon) =>
        {
            if (weapon.ShipEntityId != shipId)
            {
                return;
            }

            // The entity can be null here; then the assignment falls back to its default and the
            // recharge resolves to 0.0.
            var entity = world.GetEntity(entityId);
            // A weapon without a WeaponAssignment gets the default assignment value, so its
            // assigned fire-control id is the type's default rather than a real fire control.
            var assignment = entity is not null && entity.Has<WeaponAssignment>()
                ? entity.Get<WeaponAssignment>()
                : default;

            rows.Add(new WeaponInfo(
                entityId,
                ResolveComponentDesignName(world, weapon.ComponentDesignEntityId),
                weapon.WeaponIndex,
                ResolveWeaponType(world, weapon),
                assignment.AssignedFCId,
                ResolveRechargeSeconds(entity)));
        });

        // Uses the same ordering rule as the fire-control rows: name ignoring case, then index.
        rows.Sort((a, b) =>
        {
            int nameCompare = string.Compare(a.DesignName, b.DesignName, StringComparison.OrdinalIgnoreCase);
            return nameCompare != 0 ? nameCompare : a.Index.CompareTo(b.Index);
        });
        return rows;
    }

    /// <summary>
    /// Returns contacts seen by the ship's race. When the ship's fleet gives a system, only
    /// contacts in that system are kept. A systemId of 0 (no fleet, or a fleet without
    /// FleetComponent) disables the system filter. A ship without a ShipInstance yields an empty
    /// list.
    /// </summary>
    internal static List<ContactInfo> CollectContacts(IWorld world, EntityId shipId)
    {
        var (raceId, systemId) = ResolveShipRaceAndSystem(world, shipId);
        if (raceId == 0)
        {
            return new List<ContactInfo>();
        }

        // Keyed by target id, so the first contact found for a target wins and later contacts for
        // the same target are skipped. No sorting is applied to the result.
        var dedup = new Dictionary<long, ContactInfo>();
        world.ForEach((EntityId _, ref SensorContact contact) =>
        {
            if (contact.DetectingFactionId != raceId || contact.TargetEntityId <= 0)
            {
                return;
            }

            if (systemId != 0 && contact.SystemId != systemId)
            {
                return;
            }

            if (dedup.ContainsKey(contact.TargetEntityId))
            {
                return;
            }

            var targetId = new EntityId(contact.TargetEntityId);
            dedup[contact.TargetEntityId] = new ContactInfo(
                targetId,
                BuildContactLabel(world, contact, targetId),
                ResolveTargetRaceName(world, targetId));
        });

        return dedup.Values.ToList();
    }

    /// <summary>
    /// Missing entity or component reads as 0.0 seconds, which BuildEngagementList counts as ready
    /// to fire (at or below 0.05).
    /// </summary>
    internal static double ResolveRechargeSeconds(IEntityRef? entity)
        => entity is not null && entity.Has<WeaponRecharge>()
            ? entity.Get<WeaponRecharge>().RechargeRemainingSeconds
            : 0.0;

    /// <summary>
    /// The race comes from ShipInstance and the system from the FleetComponent of the fleet named
    /// in ShipFleetRef. The result is (0, 0) when the ship is absent or not a ship, and the system
    /// stays 0 when the fleet link is missing.
    /// </summary>
    internal static (long RaceId, long SystemId) ResolveShipRaceAndSystem(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipInstance>())
        {
            return (0L, 0L);
        }

        long raceId = ship.Get<ShipInstance>().RaceEntityId;
        long systemId = 0;
        if (ship.Has<ShipFleetRef>())
        {
            var fleetId = new EntityId(ship.Get<ShipFleetRef>().FleetEntityId);
            var fleet = world.GetEntity(fleetId);
            if (fleet is not null && fleet.Has<FleetComponent>())
            {
                systemId = fleet.Get<FleetComponent>().SystemEntityId;
            }
        }

        return (raceId, systemId);
    }

    /// <summary>
    /// Uses the resolved entity name when it has text, otherwise a generated name from the contact
    /// id. For example, an unnamed ship contact with ContactId 7 gives "Ship Contact 7 • Ship".
    /// </summary>
    internal static string BuildContactLabel(IWorld world, SensorContact contact, EntityId targetId)
    {
        string name = ResolveEntityName(world, targetId);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = contact.ContactType == Torlavan4X.Core.Features.Sensors.Enums.ContactType.Ship
                ? $"Ship Contact {contact.ContactId}"
                : $"Contact {contact.ContactId}";
        }

        return $"{name} • {contact.ContactType}";
    }

    /// <summary>
    /// Only entities with a ShipInstance carry a race here; any other target returns 0.
    /// </summary>
    internal static long ResolveTargetRaceId(IWorld world, EntityId targetId)
    {
        var ship = world.GetEntity(targetId);
        return ship is not null && ship.Has<ShipInstance>()
            ? ship.Get<ShipInstance>().RaceEntityId
            : 0L;
    }

    /// <summary>
    /// Returns an empty string when the target has no race or the race entity lacks a
    /// RaceComponent; the race name is trimmed.
    /// </summary>
    internal static string ResolveTargetRaceName(IWorld world, EntityId targetId)
    {
        long raceId = ResolveTargetRaceId(world, targetId);
        if (raceId == 0)
        {
            return string.Empty;
        }

        var race = world.GetEntity(new EntityId(raceId));
        return race is not null && race.Has<RaceComponent>()
            ? race.Get<RaceComponent>().Name.ToString().Trim()
            : string.Empty;
    }

    /// <summary>
    /// Tries the ship name, then the fleet name, then the metadata name, skipping blank values. A
    /// ship with a blank ShipName but a named MetadataComponent therefore returns the metadata
    /// name.
    /// </summary>
    internal static string ResolveEntityName(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity is null)
        {
            return string.Empty;
        }

        if (entity.Has<ShipInstance>())
        {
            string? shipName = entity.Get<ShipInstance>().ShipName.ToString();
            if (!string.IsNullOrWhiteSpace(shipName))
            {
                return shipName;
            }
        }

        if (entity.Has<FleetComponent>())
        {
            string? fleetName = entity.Get<FleetComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(fleetName))
            {
                return fleetName;
            }
        }

        if (entity.Has<MetadataComponent>())
        {
            string? metadataName = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
            {
                return metadataName;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Falls back from ComponentName to AutoDesignation and finally to the literal "Component". The
    /// same literal is returned when the design entity or its ComponentDesign is missing.
    /// </summary>
    internal static string ResolveComponentDesignName(IWorld world, EntityId componentDesignId)
    {
        var design = world.GetEntity(componentDesignId);
        if (design is null || !design.Has<ComponentDesign>())
        {
            return "Component";
        }

        var componentDesign = design.Get<ComponentDesign>();
        string? name = componentDesign.ComponentName.ToString();
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        var autoDesignation = componentDesign.AutoDesignation.ToString();
        return string.IsNullOrWhiteSpace(autoDesignation) ? "Component" : autoDesignation;
    }

    /// <summary>
    /// Only a component type equal to "missile_launcher", ignoring case, maps to Missile. Every
    /// other type, and a missing design, maps to Beam.
    /// </summary>
    internal static FireControlType ResolveWeaponType(IWorld world, ShipWeaponInstance weapon)
    {
        var design = world.GetEntity(weapon.ComponentDesignEntityId);
        if (design is null || !design.Has<ComponentDesign>())
        {
            return FireControlType.Beam;
        }

        return string.Equals(design.Get<ComponentDesign>().ComponentType.ToString(), "missile_launcher", StringComparison.OrdinalIgnoreCase)
            ? FireControlType.Missile
            : FireControlType.Beam;
    }

    /// <summary>
    /// Reads "range" from the parsed stats JSON, then "max_range", and returns 0 if neither key is
    /// present. BuildEngagementList treats 0 as unlimited range.
    /// </summary>
    internal static double ResolveFireControlRange(IWorld world, EntityId designEntityId)
    {
        var design = world.GetEntity(designEntityId);
        if (design is null || !design.Has<ComponentDesign>())
        {
            return 0;
        }

        var statsJson = design.Get<ComponentDesign>().StatsJson.ToString();
        var stats = ShipClassCalculator.ParseStatsJson(statsJson);
        return stats.TryGetValue("range", out double range) ? range
            : stats.TryGetValue("max_range", out double maxRange) ? maxRange
            : 0;
    }

    /// <summary>
    /// Returns false both when the ship has no ShipFleetRef and when the stored fleet id is 0;
    /// fleetId is 0 in both cases.
    /// </summary>
    internal static bool TryResolveShipFleetId(IWorld world, EntityId shipId, out long fleetId)
    {
        fleetId = 0;
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipFleetRef>())
        {
            return false;
        }

        fleetId = ship.Get<ShipFleetRef>().FleetEntityId;
        return fleetId != 0;
    }

    /// <summary>
    /// Coordinates come from the fleet, not the ship, so every ship in one fleet shares a position.
    /// On any failure both outputs stay 0 and the method returns false.
    /// </summary>
    internal static bool TryResolveFleetPosition(IWorld world, EntityId shipId, out double x, out double y)
    {
        x = 0;
        y = 0;
        if (!TryResolveShipFleetId(world, shipId, out long fleetId))
        {
            return false;
        }

        var fleet = world.GetEntity(new EntityId(fleetId));
        if (fleet is null || !fleet.Has<FleetComponent>())
        {
            return false;
        }

        var fleetComponent = fleet.Get<FleetComponent>();
        x = fleetComponent.X;
        y = fleetComponent.Y;
        return true;
    }

    /// <summary>
    /// Produces one entry per fire control, in the sorted order from CollectFireControls. Each
    /// entry carries the weapons whose assigned fire-control id equals that fire control's entity
    /// id, and a weapon counts as ready when its recharge is at most 0.05 seconds.
    /// </summary>
    internal static List<EngagementEntry> BuildEngagementList(IWorld world, EntityId shipId)
    {
        string shipName = ResolveEntityName(world, shipId);
        var (shipRaceId, _) = ResolveShipRaceAndSystem(world, shipId);
        var fireControls = CollectFireControls(world, shipId);
        var weapons = CollectWeapons(world, shipId);
        bool hasShipPosition = TryResolveFleetPosition(world, shipId, out double shipX, out double shipY);
        var entries = new List<EngagementEntry>();

        foreach (var fc in fireControls)
        {
            var engagementWeapons = weapons
                .Where(w => w.AssignedFireControlId == fc.EntityId)
                .Select(w => new EngagementWeapon(w.EntityId, w.DesignName, w.RechargeSeconds, w.RechargeSeconds <= 0.05))
                .ToList();

            EntityId targetFleetId = EntityId.Invalid;
            string targetName = string.Empty;
            long targetRaceId = 0;
            double range = 0;
            // Starts as in range with a range of 0. An entry with no target, a target outside any
            // fleet, or no position for the firing ship keeps these values.
            bool inRange = true;

            if (fc.TargetEntityId != EntityId.Invalid)
            {
                targetName = ResolveEntityName(world, fc.TargetEntityId);
                targetRaceId = ResolveTargetRaceId(world, fc.TargetEntityId);
                if (TryResolveShipFleetId(world, fc.TargetEntityId, out long targetFleetIdRaw))
                {
                    targetFleetId = new EntityId(targetFleetIdRaw);
                    // A distance is computed only when both ships resolve to fleet positions. For
                    // example, the ship at (0,0) and the target at (3,4) give a range of 5. A max
                    // range of 4 marks the entry out of range, and a max range of 0 leaves it in
                    // range.
                    if (hasShipPosition && TryResolveFleetPosition(world, fc.TargetEntityId, out double targetX, out double targetY))
                    {
                        double dx = targetX - shipX;
                        double dy = targetY - shipY;
                        range = System.Math.Sqrt(dx * dx + dy * dy);
                        double maxRange = ResolveFireControlRange(world, fc.ComponentDesignEntityId);
                        inRange = maxRange <= 0 || range <= maxRange;
                    }
                }
            }

            entries.Add(new EngagementEntry(
                shipId,
                shipName,
                shipRaceId,
                fc.EntityId,
                fc.ComponentDesignEntityId,
                fc.DesignName,
                fc.FireControlType,
                fc.OpenFire,
                fc.PointDefenceMode,
                fc.TargetEntityId,
                targetFleetId,
                targetName,
                targetRaceId,
                inRange,
                range,
                engagementWeapons));
        }

        return entries;
    }

    /// <summary>
    /// Collects distinct ids of ships that own at least one fire control and belong to the viewer
    /// race. The HashSet makes a ship with several fire controls build its engagement list only
    /// once.
    /// </summary>
    internal static List<EngagementEntry> BuildEngagementsForRace(IWorld world, EntityId viewerRaceId)
    {
        var shipIds = new HashSet<long>();
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (BelongsToRace(world, fc.ShipEntityId, viewerRaceId))
            {
                shipIds.Add(fc.ShipEntityId.Id);
            }
        });

        var result = new List<EngagementEntry>();
        foreach (long rawShipId in shipIds)
        {
            result.AddRange(BuildEngagementList(world, new EntityId(rawShipId)));
        }

        return result;
    }

    /// <summary>
    /// Records wars as ordered (viewer, other) pairs. A contact is kept only when the pair
    /// (detecting faction, contact faction) was recorded in that direction, so a war stored only
    /// from the other race's side does not count. Targets are deduplicated as in CollectContacts.
    /// </summary>
    internal static List<ContactInfo> CollectHostileContacts(IWorld world, EntityId viewerRaceId)
    {
        var hostilePairs = new HashSet<(long Viewer, long Other)>();
        world.ForEach((EntityId _, ref DiplomaticRelation rel) =>
        {
            if (rel.DiplomaticStatus == Torlavan4X.Core.Features.Diplomacy.Components.DiplomaticStatus.War)
            {
                hostilePairs.Add((rel.ViewerRaceId.Id, rel.OtherRaceId.Id));
            }
        });

        var dedup = new Dictionary<long, ContactInfo>();
        world.ForEach((EntityId _, ref SensorContact contact) =>
        {
            if (contact.DetectingFactionId != viewerRaceId.Id || contact.TargetEntityId <= 0)
            {
                return;
            }

            if (!hostilePairs.Contains((contact.DetectingFactionId, contact.ContactFactionId)))
            {
                return;
            }

            if (dedup.ContainsKey(contact.TargetEntityId))
            {
                return;
            }

            var targetId = new EntityId(contact.TargetEntityId);
            dedup[contact.TargetEntityId] = new ContactInfo(
                targetId,
                BuildContactLabel(world, contact, targetId),
                ResolveTargetRaceName(world, targetId));
        });

        return dedup.Values.ToList();
    }

    /// <summary>
    /// False when the ship entity is missing or has no ShipInstance, so fire controls on such
    /// entities are ignored by race-filtered queries.
    /// </summary>
    private static bool BelongsToRace(IWorld world, EntityId shipId, EntityId viewerRaceId)
    {
        var ship = world.GetEntity(shipId);
        return ship is not null
            && ship.Has<ShipInstance>()
            && ship.Get<ShipInstance>().RaceEntityId == viewerRaceId.Id;
    }

    /// <summary>
    /// Same as BuildEngagementsForRace but without the race filter: every ship that owns a fire
    /// control is included.
    /// </summary>
    internal static List<EngagementEntry> BuildAllEngagements(IWorld world)
    {
        var shipIds = new HashSet<long>();
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            shipIds.Add(fc.ShipEntityId.Id);
        });

        var result = new List<EngagementEntry>();
        foreach (long rawShipId in shipIds)
        {
            result.AddRange(BuildEngagementList(world, new EntityId(rawShipId)));
        }

        return result;
    }

    /// <summary>
    /// Takes the ship name and race from the first entry of each group. BuildEngagementList writes
    /// the same values on every entry of a ship, so the choice of entry does not matter there.
    /// </summary>
    internal static List<AttackerGroup> GroupByAttacker(IEnumerable<EngagementEntry> entries)
        => entries
            .GroupBy(e => e.ShipId)
            .Select(g => new AttackerGroup(
                g.Key,
                g.First().ShipName,
                g.First().ShipRaceId,
                g.ToList()))
            .ToList();

    /// <summary>
    /// Untargeted entries are dropped before grouping. The name, fleet and race of the target come
    /// from the group's first entry.
    /// </summary>
    internal static List<TargetGroup> GroupByTarget(IEnumerable<EngagementEntry> entries)
        => entries
            .Where(e => e.TargetEntityId != EntityId.Invalid)
            .GroupBy(e => e.TargetEntityId)
            .Select(g => new TargetGroup(
                g.Key,
                g.First().TargetName,
                g.First().TargetFleetId,
                g.First().TargetRaceId,
                g.ToList()))
            .ToList();

    /// <summary>
    /// Returns the contacts that no entry targets, keeping the order of allContacts. A contact
    /// targeted by even one fire control is excluded.
    /// </summary>
    internal static List<ContactInfo> FindGaps(IEnumerable<EngagementEntry> entries, IEnumerable<ContactInfo> allContacts)
    {
        var targeted = new HashSet<long>(entries
            .Where(e => e.TargetEntityId != EntityId.Invalid)
            .Select(e => e.TargetEntityId.Id));

        return allContacts.Where(s => !targeted.Contains(s.TargetEntityId.Id)).ToList();
    }

    /// <summary>
    /// Keeps targets aimed at by more than threshold fire controls. With the default of 1 this
    /// means two or more; a threshold of 2 needs three.
    /// </summary>
    internal static List<TargetGroup> FindConcentration(IEnumerable<EngagementEntry> entries, int threshold = 1)
        => GroupByTarget(entries).Where(g => g.Entries.Count > threshold).ToList();

    /// <summary>
    /// Builds one summary row per ship of the viewer race that owns fire controls, rebuilding each
    /// ship's engagement list to derive its counts.
    /// </summary>
    internal static List<ShipEngagementSummary> BuildShipEngagementSummaries(IWorld world, EntityId viewerRaceId)
    {
        var shipIds = new HashSet<long>();
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (BelongsToRace(world, fc.ShipEntityId, viewerRaceId))
            {
                shipIds.Add(fc.ShipEntityId.Id);
            }
        });

        var result = new List<ShipEngagementSummary>();
        foreach (long rawShipId in shipIds)
        {
            var shipId = new EntityId(rawShipId);
            var entries = BuildEngagementList(world, shipId);
            var (fleetId, fleetName) = ResolveShipFleetLabel(world, shipId);
            // The displayed target prefers a fire control that is firing at something. If none is
            // firing, it falls back to the first targeted fire control, and then to an empty
            // string.
            var firingTarget = entries.FirstOrDefault(e => e.OpenFire && e.TargetEntityId != EntityId.Invalid);
            var currentTarget = entries.FirstOrDefault(e => e.TargetEntityId != EntityId.Invalid);
            string currentTargetName = firingTarget?.TargetName ?? currentTarget?.TargetName ?? string.Empty;

            // Counts weapons across all fire controls. Only targeted entries count toward
            // out-of-range, so untargeted fire controls never add to it.
            result.Add(new ShipEngagementSummary(
                shipId,
                entries.Count > 0 ? entries[0].ShipName : ResolveEntityName(world, shipId),
                fleetId,
                fleetName,
                entries.Any(e => e.OpenFire),
                currentTarget is not null,
                currentTargetName,
                entries.Sum(e => e.Weapons.Count),
                entries.Count(e => e.TargetEntityId != EntityId.Invalid && !e.InRange),
                entries.Count));
        }

        return result;
    }

    /// <summary>
    /// A fleet with a blank name is labelled "Fleet". A ship with no fleet gets EntityId.Invalid
    /// and "Unassigned".
    /// </summary>
    internal static (EntityId FleetId, string FleetName) ResolveShipFleetLabel(IWorld world, EntityId shipId)
    {
        if (TryResolveShipFleetId(world, shipId, out long fleetId))
        {
            string fleetName = ResolveEntityName(world, new EntityId(fleetId));
            return (new EntityId(fleetId), string.IsNullOrWhiteSpace(fleetName) ? "Fleet" : fleetName);
        }

        return (EntityId.Invalid, "Unassigned");
    }

    /// <summary>
    /// Ships without a fleet share the EntityId.Invalid key and form one group. The fleet label
    /// comes from the group's first summary, and groups are ordered by fleet name ignoring case.
    /// </summary>
    internal static List<ShipFleetGroup> GroupByFleet(IEnumerable<ShipEngagementSummary> summaries)
        => summaries
            .GroupBy(s => s.FleetId)
            .Select(g => new ShipFleetGroup(
                g.Key,
                g.First().FleetName,
                g.ToList()))
            .OrderBy(g => g.FleetName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Sorting on descending booleans puts true first, so firing ships come first, then ships with
    /// a target, then the rest alphabetically ignoring case.
    /// </summary>
    internal static IEnumerable<ShipEngagementSummary> SortEngagedFirst(IEnumerable<ShipEngagementSummary> summaries)
        => summaries
            .OrderByDescending(s => s.IsFiring)
            .ThenByDescending(s => s.HasTarget)
            .ThenBy(s => s.ShipName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The filters are deferred LINQ, so they run when the result is enumerated. A null or
    /// whitespace search applies no name filter, and matching is a substring check that ignores
    /// case.
    /// </summary>
    internal static IEnumerable<ShipEngagementSummary> FilterShips(IEnumerable<ShipEngagementSummary> summaries, string? search, bool engagedOnly)
    {
        var result = summaries.AsEnumerable();
        if (engagedOnly)
        {
            result = result.Where(s => s.IsFiring || s.HasTarget);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            result = result.Where(s => s.ShipName.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        return result;
    }
}
