/*
 * Turns the world's entity components into dropdown options for choosing a fleet destination in
 * one star system. Build reads the filter dictionary and calls one Add method for each enabled
 * category. Each Add method walks one component type through world.ForEach, keeps the entities
 * that belong to the system (and, where a faction is given, to that faction) and appends a tuple
 * of group number, label and entity id to a shared results list. That list is then sorted by group
 * number and label and converted to options whose value is the entity id as text. Contact labels
 * are built by BuildContactLabel and its helpers, which read the ship, class and name components
 * of the contact's target.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Sensors.Enums;
using System;
using System.Globalization;
using System.Linq;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Builds a grouped destination list for the fleet set-destination dropdown.
/// Groups: jump points, populations, celestial bodies, fleets, waypoints, Lagrange points,
/// mineral sites, survey locations and contacts.
/// Categories are filterable via a DestinationFilterCategory dictionary.
/// Each entry has a label (displayed) and a value (entity id string).
/// </summary>
internal static class DestinationListBuilder
{
    /// <summary>
    /// Builds a new destination list, sorted by group and then by label.
    /// </summary>
    public static List<SelectOptionDefinition> Build(
        IWorld world,
        EntityId systemId,
        EntityId raceId,
        EntityId fleetId,
        Dictionary<DestinationFilterCategory, bool> filters)
    {
        // Accumulator shared by every Add method. Order is a fixed group number per category: jump
        // points 0, populations 1, bodies 3, fleets 4, waypoints 5, Lagrange points 6, mineral
        // sites 7, survey locations 8, contacts 9. That number alone decides which group sorts
        // first.
        var results = new List<(int Order, string Label, long EntityId)>();

        // Collect bodies with completed geological surveys for this race and hide them.
        HashSet<long>? surveyedBodies = null;
        // A missing key falls back to the defaultValue given at each lookup, so a partial or empty
        // dictionary behaves like DefaultFilters for the categories read here. The surveyed set is
        // built only when the faction is valid; otherwise it stays null and nothing is hidden.
        if (filters.GetValueOrDefault(DestinationFilterCategory.ExcludeSurveyed, defaultValue: false)
            && raceId != EntityId.Invalid)
        {
            // This must run before AddPopulations and AddSystemBodies, which both receive the set
            // and skip any id found in it.
            surveyedBodies = CollectSurveyedBodies(world, raceId);
        }

        // Populations (colonies) in the system
        if (filters.GetValueOrDefault(DestinationFilterCategory.Populations, defaultValue: true))
        {
            AddPopulations(world, systemId, results, surveyedBodies);
        }

        // Jump Points — sort by Index
        if (filters.GetValueOrDefault(DestinationFilterCategory.JumpPoints, defaultValue: true))
            AddJumpPoints(world, systemId, raceId, results);

        // Celestial Bodies (Stars, Planets, etc.) — Bodies category defaults checked
        if (filters.GetValueOrDefault(DestinationFilterCategory.SystemBodies, defaultValue: true))
            AddSystemBodies(world, systemId, results, filters, surveyedBodies);

        // Fleets in the system, restricted to the viewer faction when one is given
        if (filters.GetValueOrDefault(DestinationFilterCategory.Fleets, defaultValue: false))
            AddFleets(world, systemId, raceId, fleetId, results);

        // Waypoints, restricted to the viewer faction when one is given
        if (filters.GetValueOrDefault(DestinationFilterCategory.Waypoints, defaultValue: false))
            AddWaypoints(world, fleetId, raceId, results);

        // Lagrange Points — all LPs in the system, no faction check
        if (filters.GetValueOrDefault(DestinationFilterCategory.LagrangePoints, defaultValue: false))
            AddLagrangePoints(world, systemId, results);

        // Mineral Sites — all mineral deposits in the system
        if (filters.GetValueOrDefault(DestinationFilterCategory.MineralSites, defaultValue: false))
            AddMineralSites(world, systemId, results);

        // Survey Locations — all survey locations in the system
        if (filters.GetValueOrDefault(DestinationFilterCategory.SurveyLocations, defaultValue: false))
            AddSurveyLocations(world, systemId, results);

        // Contacts — all contacts held by the viewer faction in the selected system
        if (filters.GetValueOrDefault(DestinationFilterCategory.Contacts, defaultValue: false))
            AddContacts(world, systemId, raceId, results);

        // Sort by Order (group), then by label within each group
        return results
            .OrderBy(r => r.Order)
            .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .Select(r => new SelectOptionDefinition
            {
                Label = r.Label,
                Value = r.EntityId.ToString()
            })
            .ToList();
    }

    /// <summary>Default filter state: Populations, Bodies, JPs, Planets, Dwarf Planets, Exclude TP and Order Filtering enabled, all others disabled.</summary>
    public static Dictionary<DestinationFilterCategory, bool> DefaultFilters => new()
    {
        [DestinationFilterCategory.Populations] = true,
        [DestinationFilterCategory.SystemBodies] = true,
        [DestinationFilterCategory.JumpPoints] = true,
        [DestinationFilterCategory.Fleets] = false,
        [DestinationFilterCategory.Waypoints] = false,
        [DestinationFilterCategory.LagrangePoints] = false,
        [DestinationFilterCategory.MineralSites] = false,
        [DestinationFilterCategory.SurveyLocations] = false,
        [DestinationFilterCategory.Planets] = true,
        [DestinationFilterCategory.DwarfPlanets] = true,
        [DestinationFilterCategory.Moons] = false,
        [DestinationFilterCategory.Comets] = false,
        [DestinationFilterCategory.Asteroids] = false,
        [DestinationFilterCategory.Contacts] = false,
        [DestinationFilterCategory.Civilians] = false,
        [DestinationFilterCategory.Lifepods] = false,
        [DestinationFilterCategory.Wrecks] = false,
        [DestinationFilterCategory.ExcludeTP] = true,
        [DestinationFilterCategory.ExcludeSurveyed] = false,
        [DestinationFilterCategory.OrderFiltering] = true,
    };

    // ------------------------------------------------------------------
    // Category builders
    // ------------------------------------------------------------------

    /// <summary>
    /// Walks GeoSurveyProgressComponent entities and collects body IDs where the viewer faction
    /// has a completed geological survey.
    /// </summary>
    private static HashSet<long> CollectSurveyedBodies(IWorld world, EntityId raceId)
    {
        var surveyed = new HashSet<long>();
        world.ForEach<GeoSurveyProgressComponent>((_, ref progress) =>
        {
            // A body can have progress records for several factions. Only a record with the
            // viewer's FactionEntityId and Completed set adds its BodyEntityId, and duplicate ids
            // collapse in the set.
            if (progress.FactionEntityId == raceId.Id && progress.Completed)
                surveyed.Add(progress.BodyEntityId);
        });
        return surveyed;
    }

    private static void AddPopulations(IWorld world, EntityId systemId,
        List<(int, string, long)> results,
        HashSet<long>? surveyedBodies)
    {
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            // A colony's system is resolved through FleetFactory.ResolveSystemEntityId rather than
            // read from a field on the component. Colonies that resolve to another system are
            // dropped.
            if (FleetFactory.ResolveSystemEntityId(world, colonyId) != systemId) return;
            if (surveyedBodies != null && surveyedBodies.Contains(colonyId.Id)) return;
            // A colony without a non-blank metadata name is listed as "Colony", so several such
            // colonies share that label and differ only by value.
            var colonyName = ResolveName(world, colonyId, "Colony");
            results.Add((1, colonyName, colonyId.Id));
        });
    }

    private static void AddJumpPoints(IWorld world, EntityId systemId,
        EntityId viewerFactionId,
        List<(int, string, long)> results)
    {
        // Display entries are keyed by jump point id and supply the label and Index. A point
        // without an entry falls back to its metadata name or "Jump Point".
        var displayEntries = JumpPointDisplaySupport.Build(world, viewerFactionId);

        var visibleJPs = new HashSet<long>();
        // A jump point is listed only if the viewer faction has a survey state for it with Charted
        // or Explored set. Other points in the system stay out of the dropdown.
        world.ForEach<JumpPointSurveyState>((_, ref state) =>
        {
            if (state.FactionEntityId == viewerFactionId.Id
                && (state.Charted || state.Explored))
            {
                visibleJPs.Add(state.JumpPointEntityId);
            }
        });

        // Collect into a temp list first for Index-based ordering.
        var systemJps = new List<(int, string, long)>();
        world.ForEach<JumpPointComponent>((jpId, ref jp) =>
        {
            if (jp.SystemEntityId != systemId.Id) return;
            if (!visibleJPs.Contains(jpId.Id)) return;

            string label = displayEntries.TryGetValue(jpId.Id, out var dispEntry)
                ? dispEntry.FullLabel
                : ResolveName(world, jpId, "Jump Point");

            // A point with no display entry gets int.MaxValue, so the local sort places it after
            // every indexed point. Example: Indexes 2 and 1 plus one point without an entry are
            // added in the order 1, 2, then the unindexed point.
            var order = displayEntries.TryGetValue(jpId.Id, out dispEntry)
                ? dispEntry.Index
                : int.MaxValue;
            systemJps.Add((order, label, jpId.Id));
        });

        // OrderBy is stable, so points with an equal Index keep the order ForEach produced. Every
        // entry is then added to results under group 0.
        foreach (var jp in systemJps.OrderBy(j => j.Item1))
        {
            results.Add((0, jp.Item2, jp.Item3));
        }
    }

    private static void AddSystemBodies(IWorld world, EntityId systemId,
        List<(int, string, long)> results,
        Dictionary<DestinationFilterCategory, bool> filters,
        HashSet<long>? surveyedBodies)
    {
        // The sub-type switches default to the same values as DefaultFilters. Unless the caller
        // enables more, only planets and dwarf planets appear, and stars appear with them.
        var showPlanets = filters.GetValueOrDefault(DestinationFilterCategory.Planets, defaultValue: true);
        var showDwarfPlanets = filters.GetValueOrDefault(DestinationFilterCategory.DwarfPlanets, defaultValue: true);
        var showMoons = filters.GetValueOrDefault(DestinationFilterCategory.Moons, defaultValue: false);
        var showComets = filters.GetValueOrDefault(DestinationFilterCategory.Comets, defaultValue: false);
        var showAsteroids = filters.GetValueOrDefault(DestinationFilterCategory.Asteroids, defaultValue: false);
        // Stars shown when planets or dwarf planets are shown
        var showStars = showPlanets || showDwarfPlanets;

        world.ForEach<CelestialBodyComponent>((bodyId, ref body) =>
        {
            if (FleetFactory.ResolveSystemEntityId(world, bodyId) != systemId) return;

            // Bodies that carry a ColonyComponent are skipped because AddPopulations lists them;
            // without this check a colonised body would appear in both group 1 and group 3.
            var bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity != null && bodyEntity.Has<ColonyComponent>()) return; // Colonies are listed under populations
            if (surveyedBodies != null && surveyedBodies.Contains(bodyId.Id)) return;

            // Apply type filter
            var show = body.Type switch
            {
                CelestialType.Star => showStars,
                CelestialType.Planet => showPlanets,
                CelestialType.GasGiant => showPlanets,
                CelestialType.Superjovian => showPlanets,
                CelestialType.DwarfPlanet => showDwarfPlanets,
                CelestialType.Moon => showMoons,
                CelestialType.Comet => showComets,
                CelestialType.Asteroid => showAsteroids,
                _ => true
            };
            // The switch above maps gas giants and superjovians to the Planet setting. Any type it
            // does not name is shown regardless of filters. A false result drops the body here.
            if (!show) return;

            // An unnamed body gets a label built from its id; for example, id 42 gives "Body 42".
            var name = ResolveName(world, bodyId, $"Body {bodyId.Id}");
            results.Add((3, name, bodyId.Id));
        });
    }

    private static void AddFleets(IWorld world, EntityId systemId, EntityId raceId,
        EntityId currentFleetId, List<(int, string, long)> results)
    {
        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            // Fleets are matched by their SystemEntityId field. The fleet being given orders is
            // excluded, so it is never offered as its own destination.
            if (fleet.SystemEntityId != systemId.Id) return;
            if (fleetId == currentFleetId) return;
            // Apply faction filter when faction is specified
            if (raceId != EntityId.Invalid && fleet.RaceEntityId != raceId.Id) return;
            // With an invalid raceId the faction check above is skipped, and fleets of every
            // faction in the system are listed.
            results.Add((4, fleet.Name.ToString(), fleetId.Id));
        });
    }

    private static void AddWaypoints(IWorld world, EntityId currentFleetId,
        EntityId raceId, List<(int, string, long)> results)
    {
        world.ForEach<FleetWaypoint>((wpId, ref wp) =>
        {
            // Only the owning fleet is compared here: waypoints of the ordered fleet are skipped,
            // and no system check is made for waypoints.
            if (wp.FleetEntityId == currentFleetId.Id) return;
            var wpEntity = world.GetEntity(wpId);
            string label;
            // The faction check needs FleetWaypointDetails, so a waypoint without that component
            // is listed for any viewer under a coordinate label.
            if (wpEntity != null && wpEntity.Has<FleetWaypointDetails>())
            {
                var ownerFilter = wpEntity.Get<FleetWaypointDetails>();
                // Apply faction filter when faction is specified
                if (raceId != EntityId.Invalid && ownerFilter.RaceId != raceId.Id) return;
                label = ownerFilter.Name.ToString();
            }
            else
            {
                // F0 rounds to whole units using the current culture; for example, X 1234.6 and Y
                // -50.2 give "Waypoint (1235, -50)".
                label = $"Waypoint ({wp.X:F0}, {wp.Y:F0})";
            }
            results.Add((5, label, wpId.Id));
        });
    }

    private static void AddLagrangePoints(IWorld world, EntityId systemId,
        List<(int, string, long)> results)
    {
        world.ForEach<LagrangePointComponent>((lpId, ref lp) =>
        {
            // Lagrange points are matched by their SystemEntityId field only, and unnamed ones are
            // labelled "LP".
            if (lp.SystemEntityId != systemId.Id) return;
            var name = ResolveName(world, lpId, "LP");
            results.Add((6, name, lpId.Id));
        });
    }

    private static void AddMineralSites(IWorld world, EntityId systemId,
        List<(int, string, long)> results)
    {
        world.ForEach<MineralDepositComponent>((depositId, ref _) =>
        {
            // No system field is read from the deposit component, so the deposit's system is
            // resolved through FleetFactory, as for colonies and bodies.
            if (FleetFactory.ResolveSystemEntityId(world, depositId) != systemId) return;
            var name = ResolveName(world, depositId, "Mineral Site");
            results.Add((7, name, depositId.Id));
        });
    }

    private static void AddSurveyLocations(IWorld world, EntityId systemId,
        List<(int, string, long)> results)
    {
        // The label is built from LocationIndex only; no metadata name is consulted.
        world.ForEach<SurveyLocationComponent>((locId, ref loc) =>
        {
            if (loc.SystemEntityId != systemId.Id) return;
            // Only survey locations in the given system are listed. The label
            // is one-based: LocationIndex 0 becomes "Survey Location #1".
            var name = $"Survey Location #{loc.LocationIndex + 1}";
            results.Add((8, name, locId.Id));
        });
    }

    private static void AddContacts(IWorld world, EntityId systemId,
        EntityId raceId, List<(int, string, long)> results)
    {
        // Contacts are stored per detecting faction, so without a valid viewer there is nothing to
        // match and the whole category is skipped.
        if (raceId == EntityId.Invalid) return;
        world.ForEach<SensorContact>((contactEntityId, ref contact) =>
        {
            if (contact.DetectingFactionId != raceId.Id) return;
            if (contact.SystemId != systemId.Id) return;
            if (contact.ContactFactionId == raceId.Id) return; // skip own detections
            // Skip contacts that have no resolved target
            if (contact.TargetEntityId <= 0) return;
            // The option value is the contact entity's id, not the target's, so selecting it
            // refers to the SensorContact entity.
            var label = BuildContactLabel(world, in contact);
            results.Add((9, label, contactEntityId.Id));
        });
    }

    public static string BuildContactLabel(IWorld world, in SensorContact contact)
    {
        // The target is looked up by id and may be absent. Every label returned starts with "CON:"
        // and passes through TrimContactLabel.
        var targetEntity = world.GetEntity(new EntityId(contact.TargetEntityId));
        var methodPart = BuildContactMethodPart(world, in contact, targetEntity);
        // Speed is appended only when positive, with invariant digit grouping; for example, 1200
        // gives "   1,200 km/s".
        var speedPart = contact.Speed > 0 ? "   " + contact.Speed.ToString("N0", CultureInfo.InvariantCulture) + " km/s" : string.Empty;

        if (targetEntity == null)
        {
            // Without a target entity, only the method, signature and speed remain, for example
            // "CON: Active 13   1,200 km/s".
            return TrimContactLabel("CON: " + methodPart + speedPart);
        }

        string contactName;
        if (contact.ContactType == ContactType.Ship)
        {
            // Ship contacts use the ShipInstance name and the class tonnage. A blank name drops
            // the name part, giving for example "CON: 1,013 tons   Thermal C13".
            var shipName = ResolveShipName(targetEntity);
            var tonnage = ResolveShipTonnage(world, targetEntity);
            var tonnagePart = tonnage > 0 ? tonnage.ToString("N0", CultureInfo.InvariantCulture) + " tons   " : string.Empty;
            if (!string.IsNullOrWhiteSpace(shipName))
            {
                return TrimContactLabel($"CON: {shipName}  {tonnagePart}{methodPart}{speedPart}");
            }
            return TrimContactLabel("CON: " + tonnagePart + methodPart + speedPart);
        }
        else
        {
            // Non-ship targets use their metadata name, falling back to "Population" or "Contact"
            // according to the contact type.
            contactName = ResolveName(world, new EntityId(contact.TargetEntityId),
                contact.ContactType == ContactType.Population ? "Population" : "Contact");
        }

        return TrimContactLabel($"CON: {contactName}  {methodPart}{speedPart}");
    }

    private static string BuildContactMethodPart(IWorld world, in SensorContact contact, IEntityRef? targetEntity)
    {
        var methodStr = DescribeContactMethod(contact.ContactMethod);
        // A zero or negative signature leaves only the method word, with no number after it.
        if (contact.Signature <= 0f)
            return methodStr;

        // Rounding goes half away from zero, so 12.5 becomes 13 and 12.4 becomes 12.
        var sigStr = ((int)Math.Round(contact.Signature, MidpointRounding.AwayFromZero))
            .ToString(CultureInfo.InvariantCulture);

        // For Thermal contacts with a target: M or C flag between method and signature, no space.
        if (contact.ContactMethod == ContactMethod.ThermalPassive && targetEntity != null)
        {
            // Only thermal contacts with a resolved target get the M or C flag, written directly
            // before the number, as in "Thermal C13". Other methods give the form "Active 13".
            var cflag = ResolveMilitaryCommercialFlag(world, targetEntity);
            return methodStr + " " + cflag + sigStr;
        }

        return methodStr + " " + sigStr;
    }

    /// <summary>
    /// Returns "M" (Military) or "C" (Commercial) based on the ship class flag.
    /// Targets without a resolvable ship class default to "M".
    /// </summary>
    private static string ResolveMilitaryCommercialFlag(IWorld world, IEntityRef shipEntity)
    {
        // The class entity is fetched from the world by ShipClassRef.ClassEntityId, the same
        // lookup that ResolveShipTonnage performs.
        if (shipEntity.Has<ShipClassRef>())
        {
            var shipClassRef = shipEntity.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(shipClassRef.ClassEntityId));
            if (classEntity != null && classEntity.Has<ClassDesign.Components.ShipClass>())
            {
                var shipClass = classEntity.Get<ClassDesign.Components.ShipClass>();
                return shipClass.Commercial ? "C" : "M";
            }
        }
        return "M";
    }

    private static string TrimContactLabel(string label)
    {
        // Trailing spaces come from the fixed separators when later parts are empty. Once they are
        // removed, a label that is only the prefix is replaced by "CON: Contact".
        var trimmed = label.TrimEnd();
        if (trimmed.EndsWith("CON:", StringComparison.Ordinal))
        {
            return "CON: Contact";
        }
        return trimmed;
    }

    private static int ResolveShipTonnage(IWorld world, IEntityRef shipEntity)
    {
        if (shipEntity.Has<ShipClassRef>())
        {
            var shipClassRef = shipEntity.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(shipClassRef.ClassEntityId));
            if (classEntity != null && classEntity.Has<ClassDesign.Components.ShipClass>())
            {
                var shipClass = classEntity.Get<ClassDesign.Components.ShipClass>();
                // Tonnage is TotalSize times 50, rounded up; for example, 20.25 gives 1012.5 and
                // then 1013. A missing class or a non-positive size yields 0, which
                // BuildContactLabel treats as no tonnage.
                if (shipClass.TotalSize > 0)
                    return (int)Math.Ceiling(shipClass.TotalSize * 50.0);
            }
        }
        return 0;
    }

    private static string ResolveShipName(IEntityRef shipEntity)
    {
        if (shipEntity.Has<ShipInstance>())
        {
            var shipInstance = shipEntity.Get<ShipInstance>();
            // The name is trimmed. A blank result leads to the empty string, which
            // BuildContactLabel uses to choose the unnamed form of the label.
            var name = shipInstance.ShipName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        return string.Empty;
    }

    private static string DescribeContactMethod(ContactMethod method)
    {
        // Any method not listed falls back to its enum member name.
        return method switch
        {
            ContactMethod.Active => "Active",
            ContactMethod.ThermalPassive => "Thermal",
            ContactMethod.ActiveMissile => "Missile",
            ContactMethod.EMPassive => "EM",
            ContactMethod.Transponder => "Transponder",
            _ => method.ToString()
        };
    }

    private static string ResolveName(IWorld world, EntityId entityId, string fallback)
    {
        // Most categories use this lookup. The trimmed MetadataComponent name wins, while a
        // missing entity, a missing component or a blank name returns the caller's fallback.
        var entity = world.GetEntity(entityId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            var name = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return fallback;
    }
}
