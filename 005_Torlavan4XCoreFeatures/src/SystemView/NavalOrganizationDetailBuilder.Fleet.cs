/*
 * Builds the read-only text and table rows for a fleet's page in the naval organization view, all
 * from one NavalOrganizationSnapshot. Most methods take the fleet's visible ship IDs and sum
 * per-ship values from NavalOrganizationQueries.ResolveShipStats, counting a ship with no stats as
 * zero. Row builders return lists of dictionaries made with BuildDetailRow and BuildCell, while
 * the summary builders return one string whose optional parts are left out when their value is
 * zero or absent. Order text comes from world components, history from logged entries, and the
 * order-of-battle from the admin hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    /// <summary>
    /// Returns label/value rows for the admin command that owns the fleet. If the fleet's
    /// AdminCommandEntityId is not a key in snapshot.Admins, only one muted Command row is returned
    /// instead of the ten-row summary.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildFleetAdminRows(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        Components.FleetComponent fleet)
    {
        var rows = new List<Dictionary<string, object>>();

        if (!snapshot.Admins.TryGetValue(fleet.AdminCommandEntityId, out var adminCommand))
        {
            rows.Add(BuildDetailRow(
                "Command",
                BuildCell("No admin command assigned.", cssClasses: ["ps-text-muted"])));
            return rows;
        }

        var adminName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(
            adminCommand.Name.ToString(),
            $"Admin {fleet.AdminCommandEntityId}");
        var homeColony = snapshot.MetadataNames.TryGetValue(adminCommand.HomeColonyEntityId, out var colonyName)
            ? colonyName
            : "No home colony";
        // A parent ID of zero means the command sits at the root. A parent ID missing from
        // snapshot.Admins still shows as "Admin {id}" rather than failing.
        var parentName = adminCommand.ParentAdminEntityId == 0
            ? "Root command"
            : snapshot.Admins.TryGetValue(adminCommand.ParentAdminEntityId, out var parentCommand)
                ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(parentCommand.Name.ToString(), $"Admin {adminCommand.ParentAdminEntityId}")
                : $"Admin {adminCommand.ParentAdminEntityId}";
        var childCount = snapshot.ChildAdminIdsByParent.TryGetValue(fleet.AdminCommandEntityId, out var childIds)
            ? childIds.Count
            : 0;
        // Civilian fleets are filtered out, so this count can be lower than the number of IDs
        // listed under the admin in FleetIdsByAdmin.
        var assignedFleetCount = snapshot.FleetIdsByAdmin.TryGetValue(fleet.AdminCommandEntityId, out var assignedFleetIds)
            ? assignedFleetIds.Count(id => !NavalOrganizationHierarchyProjection.IsCivilianFleet(snapshot, id))
            : 0;
        var leaderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, fleet.AdminCommandEntityId);
        var leaderText = ResolveAdminCommanderText(snapshot, fleet.AdminCommandEntityId);
        // The ability bonus is only looked up when a leader is assigned. The "0.##" format keeps
        // at most two decimals, so a bonus of 1.25 shows as "x1.25", 1.5 as "x1.5" and 2 as "x2".
        var fleetInitiative = leaderId == EntityId.Invalid
            ? "No commander bonus"
            : $"x{Leaders.LeaderAbilityService.GetAbilityBonus(snapshot.World, leaderId, "Fleet_Initiative"):0.##}";

        rows.Add(BuildDetailRow("Command", BuildCell(adminName)));
        rows.Add(BuildDetailRow("Type", BuildCell(BuildAdminTypeLabel(adminCommand.AdminTypeId))));
        rows.Add(BuildDetailRow("Priority", BuildCell(adminCommand.CommandPriority.ToString(CultureInfo.InvariantCulture))));
        rows.Add(BuildDetailRow("Home Colony", BuildCell(homeColony)));
        // The muted class marks a root-level parent. The empty collection expression adds no extra
        // classes for a real parent.
        rows.Add(BuildDetailRow(
            "Parent",
            BuildCell(parentName, cssClasses: adminCommand.ParentAdminEntityId == 0 ? ["ps-text-muted"] : [])));
        rows.Add(BuildDetailRow("Child Commands", BuildCell(childCount.ToString(CultureInfo.InvariantCulture))));
        rows.Add(BuildDetailRow("Assigned Fleets", BuildCell(assignedFleetCount.ToString(CultureInfo.InvariantCulture))));
        rows.Add(BuildDetailRow(
            "Commander",
            BuildCell(leaderText, cssClasses: leaderId == EntityId.Invalid ? ["ps-text-muted"] : [])));
        rows.Add(BuildDetailRow(
            "Fleet Initiative",
            BuildCell(fleetInitiative, cssClasses: leaderId == EntityId.Invalid ? ["ps-text-muted"] : [])));
        // The Status row is always last and always muted. It tells the user that editing happens
        // on the admin command node, not here.
        rows.Add(BuildDetailRow(
            "Status",
            BuildCell("Read-only summary. Select the admin command node to edit these values.", cssClasses: ["ps-text-muted"])));

        return rows;
    }

    /// <summary>
    /// Sums seven totals over the visible ships and appends each one only when it is positive. If
    /// every total is zero, including for an empty ship list, a fixed fallback sentence is returned
    /// instead of an empty string.
    /// </summary>
    internal static string BuildFleetCapacityText(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> visibleShipIds)
    {
        // Current fuel comes from ResolveShipFuel, and capacity comes from the ship's stats
        // record. The two sources are resolved separately for each ship.
        var totalFuel = visibleShipIds.Sum(shipId => ResolveShipFuel(snapshot, shipId.Id));
        var totalFuelCapacity = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.FuelCapacity ?? 0);
        var totalMaintenance = visibleShipIds.Sum(shipId => ResolveShipMaintSupply(snapshot, shipId.Id));
        var totalMaintenanceCapacity = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.MSPStored ?? 0);
        var militaryHullTons = visibleShipIds.Sum(shipId =>
        {
            var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id);
            // Each ship's FinalSizeHS is rounded up before it is scaled. For example, 12.3 becomes
            // 13, and 13 × 50 gives 650 tons. A ship with no stats adds 0.
            return Math.Ceiling(stats?.FinalSizeHS ?? 0d) * 50d;
        });
        var totalCrew = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.CrewTotal ?? 0);
        var totalFleetCost = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.TotalBuildCost ?? 0d);
        var totalTroopCapacity = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.TroopCapacity ?? 0d);
        var totalColonistCapacity = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.ColonistCapacity ?? 0d);

        var builder = new StringBuilder();
        if (totalFuelCapacity > 0)
        {
            builder.Append($"Fuel {FormatScaledValue(totalFuel)}/{FormatScaledValue(totalFuelCapacity)} litres");
        }

        if (totalMaintenanceCapacity > 0)
        {
            // A two-space separator is written before every segment except the first, so the
            // result never starts with spaces whichever totals are present.
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"MSP {FormatWholeNumber(totalMaintenance)}/{FormatWholeNumber(totalMaintenanceCapacity)}");
        }

        if (militaryHullTons > 0)
        {
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"Military Hulls {FormatWholeNumber(militaryHullTons)} tons");
        }

        if (totalCrew > 0)
        {
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"Total Crew {FormatWholeNumber(totalCrew)}");
        }

        if (totalFleetCost > 0)
        {
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"Fleet Cost {FormatWholeNumber(totalFleetCost)}");
        }

        if (totalTroopCapacity > 0)
        {
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"Troop Capacity {FormatWholeNumber(totalTroopCapacity)}");
        }

        if (totalColonistCapacity > 0)
        {
            if (builder.Length > 0)
                builder.Append("  ");
            builder.Append($"Colonist Capacity {FormatWholeNumber(totalColonistCapacity)}");
        }

        return builder.Length > 0 ? builder.ToString() : "No aggregate capacity data available.";
    }

    /// <summary>
    /// Groups the visible ships by class entity and returns labels such as "3x DD Example". Ships
    /// without a ShipClassRefs entry are skipped, and an empty input gives an empty string.
    /// </summary>
    internal static string BuildFleetClassSummary(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> visibleShipIds)
    {
        var classCounts = visibleShipIds
            .Where(shipId => snapshot.ShipClassRefs.ContainsKey(shipId.Id))
            .GroupBy(shipId => snapshot.ShipClassRefs[shipId.Id].ClassEntityId)
            .Select(group =>
            {
                // The first ship in each group supplies the class name and hull code for the whole
                // group, so all ships of one class entity share a label.
                var primaryShipId = group.First().Id;
                var className = NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, primaryShipId);
                var hullCode = NavalOrganizationHierarchyProjection.ResolveHullAbbreviation(snapshot, primaryShipId);
                // With a blank hull code there is no prefix. The Trim below removes the trailing
                // space when the class name is empty.
                var prefix = string.IsNullOrWhiteSpace(hullCode) ? string.Empty : hullCode + " ";
                return new
                {
                    Count = group.Count(),
                    Label = $"{group.Count()}x {prefix}{className}".Trim()
                };
            })
            .OrderByDescending(entry => entry.Count)
            .ThenBy(entry => entry.Label, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry.Label)
            .ToList();

        return string.Join("   ", classCounts);
    }

    /// <summary>
    /// Builds a one-line performance summary. Speed always comes first, and every later segment
    /// brings its own two-space lead, so no separator check is needed.
    /// </summary>
    internal static string BuildFleetDataText(
        NavalOrganizationSnapshot snapshot,
        Components.FleetComponent fleet,
        IReadOnlyCollection<EntityId> visibleShipIds)
    {
        // Takes the slowest ship with a positive speed. For speeds 1200, 0 and 800 the result is
        // 800. When no ship reports a positive speed, the fleet's own speed is used, clamped so it
        // is never negative.
        var minShipSpeed = visibleShipIds
            .Select(shipId => NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.Speed ?? 0)
            .Where(speed => speed > 0)
            .DefaultIfEmpty(Math.Max(0, fleet.Speed))
            .Min();

        var totalPpv = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.PPV ?? 0d);
        var annualMsp = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.OneYearCost ?? 0d);
        var geoSurvey = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.GeoSurveyPoints ?? 0d);
        var gravSurvey = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.GravSurveyPoints ?? 0d);
        var annualMining = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.OrbitalMiningRate ?? 0d);
        var annualTerraforming = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.TerraformingRate ?? 0d);
        var annualFuelProduction = visibleShipIds.Sum(shipId =>
            NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.SoriumHarvestRate ?? 0d);

        var builder = new StringBuilder();
        builder.Append($"Speed {FormatWholeNumber(fleet.Speed)} km/s");
        // "Max" appears only when the fleet is set slower than its slowest ship. For example, a
        // fleet speed of 500 with a slowest ship of 800 gives "Speed 500 km/s  Max 800 km/s".
        if (fleet.Speed < minShipSpeed)
            builder.Append($"  Max {FormatWholeNumber(minShipSpeed)} km/s");
        if (totalPpv > 0)
            builder.Append($"  PPV {totalPpv:0.#}");
        if (annualMsp > 0)
            builder.Append($"  Annual MSP {FormatScaledValue(annualMsp)}");
        if (geoSurvey > 0)
            builder.Append($"  Geo Survey {geoSurvey:0.##}");
        if (gravSurvey > 0)
            builder.Append($"  Grav Survey {gravSurvey:0.##}");
        if (annualMining > 0)
            builder.Append($"  Annual Mining {annualMining:0.#} tons");
        if (annualTerraforming > 0)
            builder.Append($"  Annual Terraforming {annualTerraforming:0.###} atm");
        // The total is divided by one million for display, so 2,500,000 shows as "2.5m litres".
        if (annualFuelProduction > 0)
            builder.Append($"  Annual Fuel Production {annualFuelProduction / 1_000_000d:0.#}m litres");

        return builder.ToString();
    }

    /// <summary>
    /// Scans every FleetStandingOrder and FleetConditionalOrder component in the world and keeps
    /// only those whose FleetEntityId equals fleetId. Standing orders, sorted by OrderIndex, come
    /// first, followed by the sorted conditional orders, all joined by four spaces.
    /// </summary>
    internal static string BuildFleetDefaultOrdersText(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> visibleShipIds,
        long fleetId)
    {
        var standingOrders = new List<(int Priority, string Label)>();
        var conditionalOrders = new List<(int Priority, string Label)>();

        snapshot.World.ForEach<Torlavan4X.Core.Features.Ship.Components.FleetStandingOrder>((EntityId id, ref Torlavan4X.Core.Features.Ship.Components.FleetStandingOrder order) =>
        {
            if (order.FleetEntityId != fleetId)
                return;

            // A blank or missing display name falls back to "Standing Order", so every matching
            // component still produces a label.
            var orderName = FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            standingOrders.Add((order.OrderIndex, string.IsNullOrWhiteSpace(orderName) ? "Standing Order" : orderName));
        });

        snapshot.World.ForEach<Torlavan4X.Core.Features.Ship.Components.FleetConditionalOrder>((EntityId id, ref Torlavan4X.Core.Features.Ship.Components.FleetConditionalOrder order) =>
        {
            if (order.FleetEntityId != fleetId)
                return;

            // A conditional order reads "Condition: Order".
            var orderText = FleetOrderRegistry.GetDisplayName((AuroraFleetCondition)order.ConditionType)
                + ": " + FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            // The Enemy and TimeElapsed suffixes are appended only when they are nonzero. Both set
            // would give "Condition: Order: Enemy: Time Elapsed 30".
            if (order.Enemy != 0)
                orderText += ": Enemy";
            if (order.TimeElapsed != 0)
                orderText += $": Time Elapsed {order.TimeElapsed}";
            conditionalOrders.Add((order.OrderIndex, orderText));
        });

        // Returns the placeholder only when neither component type had an entry for this fleet.
        if (standingOrders.Count == 0 && conditionalOrders.Count == 0)
            return "No Default Orders";

        var orderSections = standingOrders
            .OrderBy(o => o.Priority)
            .Select(o => o.Label)
            .ToList();
        orderSections.AddRange(conditionalOrders
            .OrderBy(o => o.Priority)
            .Select(o => o.Label));
        return string.Join("    ", orderSections);
    }

    /// <summary>
    /// Builds the footer from the count of loaded history entries, with the singular form for
    /// exactly one entry.
    /// </summary>
    internal static string BuildFleetHistoryFooterText(EntityId fleetId)
    {
        var recentEntries = NavalOrganizationQueries.LoadFleetHistoryEntries(fleetId);

        return recentEntries.Count switch
        {
            0 => "No fleet history recorded",
            1 => "1 fleet history entry",
            _ => $"{recentEntries.Count} fleet history entries"
        };
    }

    /// <summary>
    /// Returns one row per history entry, each with "time" and "event" keys. When there are no
    /// entries, a single muted placeholder row is returned so the table is never empty.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildFleetHistoryRows(IWorld world, EntityId fleetId)
    {
        var entries = NavalOrganizationQueries.LoadFleetHistoryEntries(fleetId);

        if (entries.Count == 0)
        {
            return
            [
                new Dictionary<string, object>
                {
                    ["time"] = BuildCell("—", cssClasses: ["ps-text-muted"]),
                    ["event"] = BuildCell(
                        "No recorded fleet history yet.",
                        "Fleet-linked log entries appear here once naval events are written.",
                        ["ps-text-muted"])
                }
            ];
        }

        // Only the first 50 entries are shown, in the order LoadFleetHistoryEntries returns them.
        // The footer counts all loaded entries, so it can report more than are listed.
        return entries
            .Take(50)
            .Select(entry => new Dictionary<string, object>
            {
                ["time"] = BuildCell(Torlavan4X.Core.Features.EventLog.EventLogFeature.FormatGameTime(world, entry.Timestamp)),
                ["event"] = BuildCell(entry.Message, entry.Category.ToString())
            })
            .ToList();
    }

    /// <summary>
    /// Builds the location line in the form "{location} System     {position}
    /// {orders}{warnings}". Only the first waypoint is described in detail, while distance and
    /// travel time cover every waypoint.
    /// </summary>
    internal static string BuildFleetLocationText(
        NavalOrganizationSnapshot snapshot,
        Components.FleetComponent fleet,
        IReadOnlyCollection<EntityId> visibleShipIds,
        long fleetId)
    {
        // A named system is shown by name, an unnamed positive system ID as "System #{id}", and an
        // ID of zero or less as "Deep Space".
        var locationText = snapshot.MetadataNames.TryGetValue(fleet.SystemEntityId, out var systemName)
            ? systemName
            : fleet.SystemEntityId > 0
                ? $"System #{fleet.SystemEntityId}"
                : "Deep Space";
        var positionText = BuildFleetPositionText(snapshot, fleet);

        var orderedWaypoints = NavalOrganizationWaypoint.GetOrderedWaypoints(snapshot, fleetId);
        string ordersText;
        if (orderedWaypoints.Count == 0)
        {
            ordersText = "No Orders";
        }
        else
        {
            var orderedWaypointIds = NavalOrganizationWaypoint.GetOrderedWaypointIds(snapshot, fleetId);
            var firstWaypoint = orderedWaypoints[0];
            // Index 0 of both lists is read together, so this relies on GetOrderedWaypointIds
            // returning IDs in the same order as GetOrderedWaypoints.
            var firstWaypointId = orderedWaypointIds[0];
            var destinationName = NavalOrganizationWaypoint.ResolveWaypointDestinationName(snapshot, firstWaypoint);
            var actionLabel = NavalOrganizationWaypoint.ResolveWaypointActionLabel(snapshot, firstWaypointId);
            // "N0" uses the current culture's digit grouping. A minimum distance of 150000 shows
            // as ": MD 150,000km".
            var minDistanceText = firstWaypoint.MinDistance > 0
                ? $": MD {firstWaypoint.MinDistance:N0}km"
                : string.Empty;
            var delayText = firstWaypoint.OrderDelayRemaining > 0
                ? ": " + FormatOrderDelay((int)firstWaypoint.OrderDelayRemaining)
                : string.Empty;
            var totalDistance = NavalOrganizationWaypoint.CalculateTotalWaypointDistance(fleet, orderedWaypoints);
            var distanceText = FormatDistanceText(totalDistance);
            // Travel time is total distance divided by fleet speed; a speed of zero or less shows
            // "N/A" instead of dividing. For example, 3,000,000 at speed 1,000 passes 3000 to
            // FormatTravelTimeText.
            var travelTimeText = fleet.Speed > 0
                ? FormatTravelTimeText(totalDistance / fleet.Speed)
                : "N/A";
            ordersText = $"Orders: {destinationName}: {actionLabel}{minDistanceText}{delayText}      All Orders Distance: {distanceText}      Travel Time Required: {travelTimeText}";
        }

        // A ship whose maintenance State equals 2 counts as overdue, and one with a positive
        // DamageCost counts as damaged. Ships without a ShipMaintenance entry count as neither,
        // and one ship can appear in both counts.
        var overdueCount = visibleShipIds.Count(shipId =>
            snapshot.ShipMaintenance.TryGetValue(shipId.Id, out var maint) && maint.State == 2);
        var damagedCount = visibleShipIds.Count(shipId =>
            snapshot.ShipMaintenance.TryGetValue(shipId.Id, out var maint) && maint.DamageCost > 0);
        var stateWarnings = new List<string>();
        if (overdueCount > 0)
            stateWarnings.Add(overdueCount == 1 ? "1 overdue" : $"{overdueCount} overdue");
        if (damagedCount > 0)
            stateWarnings.Add(damagedCount == 1 ? "1 damaged" : $"{damagedCount} damaged");
        var stateText = stateWarnings.Count > 0 ? $"     {string.Join(", ", stateWarnings)}" : "";

        return $"{locationText} System     {positionText}     {ordersText}{stateText}";
    }

    /// <summary>
    /// Builds an indented order-of-battle. The admin line at indent 0 appears only when both the
    /// fleet and its admin command are found. The fleet line at indent 1 is always written, and
    /// child entries go at indent 2. TrimEnd removes trailing whitespace left by the last line.
    /// </summary>
    internal static string BuildFleetOobText(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId)
    {
        var builder = new StringBuilder();

        if (snapshot.Fleets.TryGetValue(fleetId.Id, out var fleet)
            && snapshot.Admins.TryGetValue(fleet.AdminCommandEntityId, out var adminCommand))
        {
            var adminName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(
                adminCommand.Name.ToString(),
                $"Admin {fleet.AdminCommandEntityId}");
            AppendIndentedLine(builder, 0, $"{adminName} [{BuildAdminTypeLabel(adminCommand.AdminTypeId)} | Priority {adminCommand.CommandPriority}]");
        }

        // The fleet is looked up again so that a fleet missing from snapshot.Fleets still gets a
        // "Fleet {id}" line with its ship count.
        var fleetName = snapshot.Fleets.TryGetValue(fleetId.Id, out var fleetComponent)
            ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleetComponent.Name.ToString(), $"Fleet {fleetId.Id}")
            : $"Fleet {fleetId.Id}";
        AppendIndentedLine(
            builder,
            indent: 1,
            text: $"{fleetName} ({NavalOrganizationHierarchyProjection.CountShipsInFleet(snapshot, fleetId.Id)} ships)");

        AppendFleetOobChildren(builder, snapshot, fleetId, indent: 2);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// A named orbit body takes precedence over speed. Otherwise any speed above 1 is "In Space",
    /// so a speed of exactly 1 or less reads "Stationary".
    /// </summary>
    internal static string BuildFleetPositionText(
        NavalOrganizationSnapshot snapshot,
        Components.FleetComponent fleet)
    {
        if (fleet.OrbitBodyId > 0 && snapshot.MetadataNames.TryGetValue(fleet.OrbitBodyId, out var orbitBodyName))
            return $"Orbiting {orbitBodyName}";

        if (fleet.Speed > 1)
            return "In Space";

        return "Stationary";
    }

    /// <summary>
    /// Resolves the fleet commander once and passes it to every ship row. The row order comes from
    /// SortShips, not from the input collection.
    /// </summary>
    internal static List<Dictionary<string, object>> BuildFleetShipRows(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        IReadOnlyCollection<EntityId> visibleShipIds)
    {
        var fleetCommanderId = NavalOrganizationHierarchyProjection.ResolveFleetCommanderId(snapshot, fleetId.Id);
        var orderedShipIds = NavalOrganizationHierarchyProjection.SortShips(snapshot, visibleShipIds);

        return orderedShipIds
            .Select(shipId => BuildShipListRow(snapshot, shipId.Id, fleetCommanderId))
            .ToList();
    }
}
