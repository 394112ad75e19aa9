/*
 * Builds what the naval organization detail view shows for fleets and ships: summary rows, select
 * options, ship class spec text or cards, short formatted strings, order-of-battle text and cargo
 * component rows. Each method reads a NavalOrganizationSnapshot or the IWorld and returns new
 * lists, strings or widget definitions, and no state is kept between calls. The two spec methods
 * walk the same chain from ship to class reference, class and class stats. They pass the output of
 * BuildShipClassCalculationInput to the spec generators and fall back to fixed messages when a
 * lookup or the generation fails. The order-of-battle methods write into the caller's
 * StringBuilder, with AppendSubFleetOob recursing through sub-fleets and handing each ship to
 * AppendShipOob.
 */
using System.Globalization;
using System.Text;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Ship;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    /// <summary>
    /// Returns five label/value rows in a fixed order: Location, Commander, Fleet Data, Capacity
    /// and Default Orders. The Default Orders value is always styled muted.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildFleetSummaryRows(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        FleetComponent fleet,
        IReadOnlyCollection<EntityId> visibleShipIds)
    {
        var commander = ResolveFleetCommanderText(snapshot, fleetId.Id);
        // The muted style depends on an exact ordinal match with the placeholder text from
        // ResolveFleetCommanderText. If that text is reworded there, a missing commander is shown
        // unstyled.
        var commanderClass = string.Equals(commander, "No Fleet Commander", StringComparison.Ordinal)
            ? new[] { "ps-text-muted" }
            : [];

        var rows = new List<Dictionary<string, object>>();

        rows.Add(BuildDetailRow("Location", BuildFleetLocationText(
            snapshot, fleet, visibleShipIds, fleetId.Id)));

        rows.Add(BuildDetailRow("Commander", BuildCell(commander, null, commanderClass)));

        rows.Add(BuildDetailRow("Fleet Data", BuildFleetDataText(
            snapshot, fleet, visibleShipIds)));

        rows.Add(BuildDetailRow("Capacity", BuildFleetCapacityText(
            snapshot, visibleShipIds)));

        rows.Add(BuildDetailRow("Default Orders", BuildCell(BuildFleetDefaultOrdersText(
            snapshot, visibleShipIds, fleetId.Id), null, new[] { "ps-text-muted" })));

        return rows;
    }

    /// <summary>
    /// Returns an empty option list when the race has no rank theme, which is signalled by a
    /// negative handle.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildMinimumRankOptions(NavalOrganizationSnapshot snapshot)
    {
        var builder = new SelectOptionBuilder();
        int rankThemeHandle = NavalOrganizationQueries.GetRaceRankThemeHandle(snapshot);
        if (rankThemeHandle >= 0)
        {
            // Options are ordered by descending level, the entry rank first, so they read from lowest
            // to highest rank, and the value is the level written with invariant digits.
            foreach (var entry in NamingThemeRegistry.GetRankEntries(snapshot.Registry, rankThemeHandle).OrderByDescending(static entry => entry.Level))
                builder.Add(entry.Naval, entry.Level.ToString(CultureInfo.InvariantCulture));
        }

        return builder.Build();
    }

    /// <summary>
    /// Builds one ComponentAggregate per component design on the class, with stats parsed from each
    /// design's JSON. The remaining calculation inputs are fixed values and are not read from the
    /// world or the race.
    /// </summary>
    internal static CalculationInput BuildShipClassCalculationInput(IWorld world, EntityId classId, ShipClass shipClass)
    {
        var components = new List<ComponentAggregate>();
        double cloakReduction;
        foreach (var (designEntityId, design, quantity) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            // A design whose entity is missing or has no ComponentDesignStatus counts as
            // Available.
            var designFlags = DesignState.Available;
            var designEntity = world.GetEntity(designEntityId);
            if (designEntity is not null && designEntity.Has<ComponentDesignStatus>())
                designFlags = designEntity.Get<ComponentDesignStatus>().State;

            components.Add(new ComponentAggregate
            {
                Design = design,
                Status = designFlags,
                Quantity = quantity,
                Stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString()),
            });
        }

        // The cloak reduction is the largest single value, not a sum. For example, components with
        // 0, 25 and 40 give 40, and a component without the key counts as 0. The Count guard is
        // needed because Max throws InvalidOperationException on an empty sequence.
        cloakReduction = components.Count == 0 ? 0.0 : components.Max(component =>
            component.Stats.TryGetValue("cloak_reduction_pct", out var cloak) ? cloak : 0.0);

        return new CalculationInput
        {
            ShipClass = shipClass,
            Components = components,
            ShipbuildingRateTech = 1.0,
            RaceShipBuilding = 400.0,
            CargoShuttleStrength = 0.0,
            CargoShuttleLoadModifier = 1.0,
            ThermalReductionModifier = 1.0,
            CloakReduction = cloakReduction,
            ArmourPerHS = 1.0,
        };
    }

    /// <summary>
    /// Returns the class spec as plain text and never throws. Any missing registry, class
    /// reference, class or class stats entry returns the same unavailable message.
    /// </summary>
    internal static string BuildShipClassDesignText(NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (snapshot.Registry is null
            || !snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef)
            || !snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass)
            || !snapshot.ClassStats.TryGetValue(shipClassRef.ClassEntityId, out var shipClassStats))
            return "Class design text is unavailable for this ship.";

        // A stored class id that normalizes to EntityId.Invalid is treated the same as a missing
        // lookup.
        var classId = NavalOrganizationService.NormalizeLongId(shipClassRef.ClassEntityId);
        if (classId == EntityId.Invalid)
            return "Class design text is unavailable for this ship.";

        var classEntity = NavalOrganizationQueries.ResolveEntity(snapshot.World, classId);
        // When the class entity or its ClassBuildCost is absent, the default struct value is
        // passed on to the generator.
        var buildCost = classEntity is not null && classEntity.Has<ClassBuildCost>()
            ? classEntity.Get<ClassBuildCost>()
            : default;
        var calculation = BuildShipClassCalculationInput(snapshot.World, classId, shipClass);

        var hullDescription = string.Empty;
        // Any exception from the hull lookup is swallowed, and the hull is then described as
        // "Ship" so that spec generation can still proceed.
        try
        {
            hullDescription = ClassDesignUiController.GetHullDescription(snapshot.Registry, shipClass).Description;
        }
        catch
        {
            hullDescription = "Ship";
        }

        // A failure inside the generator still yields the class name followed by an explanation,
        // instead of an empty result.
        try
        {
            return ClassSpecGenerator.Generate(
                shipClass,
                shipClassStats,
                calculation,
                hullDescription,
                string.Empty,
                buildCost,
                ClassComponentRegistry.IsClassBuildable(snapshot.World, classId));
        }
        catch
        {
            return $"{shipClass.ClassName}\n\nClass design text is unavailable because one or more component definitions could not be resolved.";
        }
    }

    /// <summary>
    /// Uses the same lookup chain and fallbacks as BuildShipClassDesignText but returns widgets.
    /// The value "classic" in any letter case gives a single text label. Any other value, including
    /// null, gives the card layout.
    /// </summary>
    internal static List<WidgetDefinition> BuildShipSpecContent(
        NavalOrganizationSnapshot snapshot,
        long shipId,
        string specDisplay)
    {
        if (snapshot.Registry is null
            || !snapshot.ShipClassRefs.TryGetValue(shipId, out var shipClassRef)
            || !snapshot.Classes.TryGetValue(shipClassRef.ClassEntityId, out var shipClass)
            || !snapshot.ClassStats.TryGetValue(shipClassRef.ClassEntityId, out var shipClassStats))
            return [ClassicSpecLabel("Class design text is unavailable for this ship.")];

        var classId = NavalOrganizationService.NormalizeLongId(shipClassRef.ClassEntityId);
        if (classId == EntityId.Invalid)
            return [ClassicSpecLabel("Class design text is unavailable for this ship.")];

        var classEntity = NavalOrganizationQueries.ResolveEntity(snapshot.World, classId);
        var buildCost = classEntity is not null && classEntity.Has<ClassBuildCost>()
            ? classEntity.Get<ClassBuildCost>()
            : default;
        var calculation = BuildShipClassCalculationInput(snapshot.World, classId, shipClass);

        var hullDescription = string.Empty;
        try
        {
            hullDescription = ClassDesignUiController.GetHullDescription(snapshot.Registry, shipClass).Description;
        }
        catch
        {
            hullDescription = "Ship";
        }

        // Computed once, so the classic and card branches get the same buildable flag.
        var isPlayerBuildable = ClassComponentRegistry.IsClassBuildable(snapshot.World, classId);

        try
        {
            if (string.Equals(specDisplay, "classic", StringComparison.OrdinalIgnoreCase))
            {
                var classicSpec = ClassSpecGenerator.Generate(
                    shipClass,
                    shipClassStats,
                    calculation,
                    hullDescription,
                    string.Empty,
                    buildCost,
                    isPlayerBuildable);
                return [ClassicSpecLabel(classicSpec)];
            }

            // The class's own armour tech id is used when it has a non-blank string form.
            // Otherwise the armour tech is resolved from the owner race. An unresolved tech
            // becomes an empty name.
            var armourTech = !string.IsNullOrWhiteSpace(shipClass.ArmourTechId.ToString())
                ? ClassDesignArmourTechResolver.ResolveById(snapshot.Registry, shipClass.ArmourTechId.ToString())
                : ClassDesignArmourTechResolver.Resolve(snapshot.World, snapshot.Registry, shipClass.OwnerRaceId);

            return ClassSpecCardBuilder.Build(
                shipClass,
                shipClassStats,
                calculation,
                hullDescription,
                buildCost,
                isPlayerBuildable,
                armourTech?.Name ?? string.Empty,
                snapshot.Registry);
        }
        catch
        {
            return [ClassicSpecLabel(
                $"{shipClass.ClassName}\n\n" +
                "Class design text is unavailable because one or more component definitions could not be resolved.")];
        }
    }

    /// <summary>
    /// Text is rendered with AllowHtml set, so any markup in the generated spec is interpreted
    /// rather than shown literally.
    /// </summary>
    internal static LabelDefinition ClassicSpecLabel(string text)
    {
        return new LabelDefinition
        {
            Text = text,
            AllowHtml = true,
            Classes = ["designer-specs"],
        };
    }

    /// <summary>
    /// Ids of zero or below show a dash. A positive id with no display name shows a generic label,
    /// for example 7 gives "Bonus 7".
    /// </summary>
    internal static string FormatBonusLabel(int bonusId)
    {
        if (bonusId <= 0)
            return "—";

        var name = LeaderBonusTypeRegistry.GetDisplayName(bonusId);
        return string.IsNullOrEmpty(name) ? $"Bonus {bonusId}" : name;
    }

    /// <summary>
    /// Picks the unit by magnitude, formatting with the current culture. For example, 2,500,000,000
    /// gives "2.5 b km", 3,400,000 gives "3.4 m km", 12,345 gives "12,345 km" and 500 gives "500.0
    /// km".
    /// </summary>
    internal static string FormatDistanceText(double distanceKm)
    {
        if (distanceKm >= 1_000_000_000.0)
            return $"{distanceKm / 1_000_000_000.0:0.0} b km";
        if (distanceKm >= 1_000_000.0)
            return $"{distanceKm / 1_000_000.0:0.0} m km";
        if (distanceKm >= 1_000.0)
            return $"{distanceKm:0,0} km";
        return $"{distanceKm:0.0} km";
    }

    /// <summary>
    /// Zero or below shows a dash. A missing registry, a missing rank theme, or no entry with that
    /// level falls back to "Rank n". Otherwise the first entry whose level matches supplies the
    /// naval rank name.
    /// </summary>
    internal static string FormatMinimumRankLabel(NavalOrganizationSnapshot snapshot, int rankPriority)
    {
        if (rankPriority <= 0)
            return "—";
        if (snapshot.Registry is null)
            return $"Rank {rankPriority}";

        var rankThemeHandle = NavalOrganizationQueries.GetRaceRankThemeHandle(snapshot);
        if (rankThemeHandle < 0)
            return $"Rank {rankPriority}";

        foreach (var entry in NamingThemeRegistry.GetRankEntries(snapshot.Registry, rankThemeHandle))
            if (entry.Level == rankPriority)
                return entry.Naval;

        return $"Rank {rankPriority}";
    }

    /// <summary>
    /// Shows at most the two largest nonzero units and drops the rest. For example, 90061 gives
    /// "Delay 1d 1h", 3725 gives "Delay 1h 2m", 150 gives "Delay 2m" and 45 gives "Delay 45s". Zero
    /// or negative gives an empty string.
    /// </summary>
    internal static string FormatOrderDelay(int totalSeconds)
    {
        if (totalSeconds <= 0)
            return string.Empty;

        var days = totalSeconds / 86400;
        var hours = totalSeconds % 86400 / 3600;
        var minutes = totalSeconds % 3600 / 60;

        if (days > 0)
            return hours <= 0 ? $"Delay {days}d" : $"Delay {days}d {hours}h";
        if (hours > 0)
            return minutes <= 0 ? $"Delay {hours}h" : $"Delay {hours}h {minutes}m";
        if (minutes <= 0)
            return $"Delay {totalSeconds}s";
        return $"Delay {minutes}m";
    }

    /// <summary>
    /// Below 170000 seconds the result is in hours, for example 7200 gives "2.0 hours". Below
    /// 1700000 it is in days with one decimal, for example 259200 gives "3.0 days". Above that it
    /// is in whole days, for example 2,000,000 gives "23 days".
    /// </summary>
    internal static string FormatTravelTimeText(double timeSeconds)
    {
        if (timeSeconds < 170000)
            return $"{timeSeconds / 3600:0.0} hours";
        if (timeSeconds < 1700000)
            return $"{timeSeconds / (3600 * 24):0.0} days";
        // Math.Round here uses the default midpoint-to-even rounding, so exactly 2.5 days would
        // show as 2.
        return $"{Math.Round(timeSeconds / (3600 * 24)):N0} days";
    }

    /// <summary>
    /// Writes the ship line as "name [class]". Any squadrons the ship carries follow one level
    /// deeper, sorted by name without regard to case, with their craft one more level in.
    /// </summary>
    internal static void AppendShipOob(
        StringBuilder builder,
        NavalOrganizationSnapshot snapshot,
        EntityId shipId,
        int indent)
    {
        var shipClassName = NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId.Id);
        AppendIndentedLine(builder, indent, BuildShipDisplayName(snapshot, shipId.Id) + " [" + shipClassName + "]");

        if (!snapshot.SquadronIdsByShip.TryGetValue(shipId.Id, out var childSquadronIds))
            return;

        foreach (var squadronId in childSquadronIds.OrderBy(
            id => NavalOrganizationHierarchyProjection.ResolveSquadronName(snapshot, id),
            StringComparer.OrdinalIgnoreCase))
        {
            var squadronName = NavalOrganizationHierarchyProjection.ResolveSquadronName(snapshot, squadronId);
            // A squadron with no ship list is still listed, with a count of 0.
            var craftCount = snapshot.ShipIdsBySquadron.TryGetValue(squadronId.Id, out var squadronShipIds)
                ? squadronShipIds.Count
                : 0;
            AppendIndentedLine(builder, indent + 1, $"{squadronName} ({craftCount} craft)");

            // The out value is null when the lookup failed, so the craft listing is skipped for
            // that squadron.
            if (squadronShipIds is null)
                continue;

            foreach (var craftId in NavalOrganizationHierarchyProjection.SortShips(snapshot, squadronShipIds.ToArray()))
                AppendIndentedLine(builder, indent + 2, BuildShipDisplayName(snapshot, craftId.Id));
        }
    }

    /// <summary>
    /// Writes a depth-first outline: the sub-fleet header with its ship count, then child
    /// sub-fleets sorted by name and each recursed one level deeper, and then its direct ships.
    /// There is no visited set, so the parent-to-child map must not contain a cycle.
    /// </summary>
    internal static void AppendSubFleetOob(
        StringBuilder builder,
        NavalOrganizationSnapshot snapshot,
        EntityId subFleetId,
        int indent)
    {
        var name = NavalOrganizationHierarchyProjection.ResolveSubFleetName(snapshot, subFleetId);
        var shipCount = NavalOrganizationHierarchyProjection.CountShipsInSubFleet(snapshot, subFleetId.Id);
        AppendIndentedLine(builder, indent, $"{name} ({shipCount} ships)");

        if (snapshot.ChildSubFleetIdsByParent.TryGetValue(subFleetId.Id, out var childSubFleetIds))
        {
            foreach (var childId in childSubFleetIds.OrderBy(
                id => NavalOrganizationHierarchyProjection.ResolveSubFleetName(snapshot, id),
                StringComparer.OrdinalIgnoreCase))
            {
                AppendSubFleetOob(builder, snapshot, childId, indent + 1);
            }
        }

        if (snapshot.ShipIdsBySubFleet.TryGetValue(subFleetId.Id, out var directShipIds))
        {
            // Ships that belong to a squadron are left out here, because AppendShipOob already
            // lists them under their carrier ship, and keeping them would show them twice.
            var directShips = directShipIds
                .Where(id => !snapshot.SquadronShipIds.Contains(id.Id))
                .ToArray();
            foreach (var shipId in NavalOrganizationHierarchyProjection.SortShips(snapshot, directShips))
                AppendShipOob(builder, snapshot, shipId, indent + 1);
        }
    }

    /// <summary>
    /// Returns the systems the fleet can reach from the given system, sorted by name without regard
    /// to case. Each value is the system id in invariant digits.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildAutorouteOptions(IWorld world, long systemEntityId, EntityId fleetId)
    {
        var reachable = AutorouteService.GetReachableSystems(world, systemEntityId, fleetId);
        if (reachable.Count == 0)
        {
            // When nothing is reachable, a single disabled placeholder with an empty value keeps
            // the select from being empty.
            return [
                new SelectOptionDefinition
                {
                    Label = "No reachable systems via jump points",
                    Value = string.Empty,
                    IsDisabled = true,
                },
            ];
        }

        return reachable
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new SelectOptionDefinition
            {
                Label = r.ColonyCount > 0
                    ? $"{r.Name} ({r.ColonyCount} colonies)"
                    : r.Name,
                Value = r.SystemId.ToString(CultureInfo.InvariantCulture),
            })
            .ToList();
    }

    /// <summary>
    /// Lists the component stockpile at the destination. The result is empty when the entity is
    /// missing or has no stockpile. Entries that cannot be read, or whose quantity is zero or
    /// below, are skipped.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildComponentLoadRows(IWorld world, EntityId destinationId)
    {
        var entity = world.GetEntity(destinationId);
        if (entity is null || !entity.Has<ColonyComponentStockpile>())
            return [];

        var stockpile = entity.Get<ColonyComponentStockpile>();
        var rows = new List<Dictionary<string, object>>();
        for (var index = 0; index < stockpile.Count; index++)
        {
            if (!stockpile.TryGetEntry(index, out var componentId, out var quantity) || quantity <= 0.0)
                continue;

            rows.Add(new Dictionary<string, object>
            {
                ["id"] = componentId.ToString(),
                ["name"] = $"Component #{componentId}",
                ["quantity"] = ((long)quantity).ToString("N0"),
            });
        }

        return rows;
    }

    /// <summary>
    /// Lists the component ids queued for loading on the fleet, keeping only the first occurrence
    /// of each id in queue order. The quantity is fixed at "0".
    /// </summary>
    internal static List<Dictionary<string, object>> BuildComponentUnloadRows(IWorld world, EntityId fleetId)
    {
        var rows = new List<Dictionary<string, object>>();
        var seenIds = new HashSet<string>();
        foreach (var componentId in NavalOrganizationQueries.GetQueuedLoadItemIds(
            world, fleetId, 155))
        {
            if (!seenIds.Add(componentId))
                continue;

            rows.Add(new Dictionary<string, object>
            {
                ["id"] = componentId,
                ["name"] = $"Component #{componentId}",
                ["quantity"] = "0",
            });
        }

        return rows;
    }
}
