/*
 * Turns one fleet's entity-component world data into display rows and lookup lists for the naval
 * organization detail panel. Each builder scans the world with ForEach over one or two component
 * types and filters by fleet, system or race id. It then shapes the matches into string-keyed row
 * dictionaries, tuples or a total map, and most table cells go through BuildCell with an optional
 * tooltip and CSS classes. The movement builder indexes waypoint actions by waypoint id in a first
 * pass, so the pass over waypoints can look them up. The standing builder merges standing and
 * conditional orders into one list before judging validity. Nothing is kept between calls; each
 * method reads the world afresh.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    // Builds the movement rows for the fleet's queued waypoints, describing the
    // deferred arrival actions attached to each waypoint.
    private static List<Dictionary<string, object>> BuildMovementRows(
        IWorld world,
        EntityId fleetId,
        EntityId viewerFactionId,
        Dictionary<long, JumpPointDisplayEntry> jumpPointDisplay)
    {
        // Every waypoint action in the world is indexed by its waypoint's id, including actions of
        // other fleets. The per-waypoint lookup below is then a dictionary hit instead of a
        // rescan.
        Dictionary<long, List<(int ActionType, string ItemName, int Quantity, int MinQuantity)>> actionDetailsByWaypoint = new();
        world.ForEach<FleetWaypointAction>((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!actionDetailsByWaypoint.TryGetValue(action.WaypointEntityId, out List<(int ActionType, string ItemName, int Quantity, int MinQuantity)>? details))
            {
                details = new List<(int ActionType, string ItemName, int Quantity, int MinQuantity)>();
                actionDetailsByWaypoint[action.WaypointEntityId] = details;
            }

            details.Add((action.ActionType, action.GetItemName(), action.Quantity, action.MinQuantity));
        });

        List<(EntityId Id, FleetWaypoint Waypoint)> waypoints = new();
        world.ForEach<FleetWaypoint>((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            // Only this fleet's waypoints with a non-negative order index become rows. Rows follow
            // the world's iteration order, since nothing here sorts by OrderIndex.
            if (waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
            {
                waypoints.Add((waypointId, waypoint));
            }
        });

        return waypoints
            .Select(entry =>
            {
                EntityId destinationId = NavalOrganizationService.NormalizeLongId(entry.Waypoint.SystemBodyEntityId);
                string destination = NavalOrganizationQueries.ResolveMovementDestinationLabel(
                    world,
                    destinationId,
                    entry.Waypoint.X,
                    entry.Waypoint.Y,
                    viewerFactionId,
                    jumpPointDisplay);
                // A waypoint with no recorded actions is labelled Move. The same literal later
                // selects the empty tooltip and the plain description form.
                string actionText = actionDetailsByWaypoint.TryGetValue(entry.Id.Id, out var details)
                    ? NavalOrganizationWaypoint.DescribeWaypointActions(details)
                    : "Move";
                // Min distance is shown only when positive. For example, 5000 becomes ": MD
                // 5,000km", grouped by the current culture because N0 is not given a culture here.
                string minDistanceText = entry.Waypoint.MinDistance > 0d
                    ? $": MD {entry.Waypoint.MinDistance:N0}km"
                    : string.Empty;
                // The remaining delay is truncated to int before formatting, and zero or a
                // negative delay adds nothing.
                string delayText = entry.Waypoint.OrderDelayRemaining > 0
                    ? ": " + FormatOrderDelay((int)entry.Waypoint.OrderDelayRemaining)
                    : string.Empty;

                // Sequence is 1-based, so OrderIndex 0 shows as "1". Coordinates keep at most one
                // decimal, so 12.34 shows as "12.3" and 5.0 as "5". The parameters cell reads, for
                // example, "3 actions" only when a waypoint has more than one action.
                return new Dictionary<string, object>
                {
                    ["id"] = entry.Id.Id.ToString(CultureInfo.InvariantCulture),
                    ["sequence"] = BuildCell((entry.Waypoint.OrderIndex + 1).ToString(CultureInfo.InvariantCulture), null),
                    ["destination"] = BuildCell(destination, null),
                    ["coordinates"] = BuildCell(FormattableString.Invariant($"{entry.Waypoint.X:0.#}, {entry.Waypoint.Y:0.#}"), null),
                    ["action"] = BuildCell(
                        actionText,
                        actionText == "Move" ? string.Empty : "Deferred arrival actions execute after fleet arrival."),
                    ["parameters"] = BuildCell(
                        actionDetailsByWaypoint.TryGetValue(entry.Id.Id, out var actionDetails) && actionDetails.Count > 1
                            ? $"{actionDetails.Count} actions"
                            : "",
                        null),
                    ["description"] = BuildCell(
                        actionText == "Move"
                            ? destination + ": Move" + minDistanceText + delayText
                            : $"{destination}: {actionText}{minDistanceText}{delayText}",
                        null)
                };
            })
            .ToList();
    }

    // Lists the ordnance designs loaded aboard the fleet's ships, one row per design.
    private static List<Dictionary<string, object>> BuildFleetOrdnanceRows(IWorld world, long fleetEntityId)
    {
        // Rows are keyed by design handle. Only the first loaded entry seen for a design adds a
        // row, and it carries that entry's quantity; later entries of the same design on any ship
        // of the fleet add nothing.
        HashSet<string> seen = new();
        List<Dictionary<string, object>> rows = new();

        world.ForEach<ShipFleetRef>((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetEntityId)
            {
                return;
            }

            // Ships are matched against the raw fleet id, and each matching ship's loaded ordnance
            // is read through the cargo operation service.
            foreach (OrdnanceCargoOperationService.LoadedOrdnanceEntry entry in OrdnanceCargoOperationService.GetLoadedOrdnanceEntries(world, shipId))
            {
                string id = entry.DesignHandle.ToString();
                if (seen.Add(id))
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        ["id"] = id,
                        ["name"] = $"Ordnance #{entry.DesignHandle}",
                        ["quantity"] = entry.Quantity.ToString("N0")
                    });
                }
            }
        });

        return rows;
    }

    // Accumulates cargo holdings across the fleet's ships into a mineral id to amount map.
    internal static Dictionary<int, double> BuildFleetMineralTotals(IWorld world, EntityId fleetId, IReadOnlyList<EntityId> shipIds)
    {
        Dictionary<int, double> mineralTotals = new();

        // Invalid ship ids are skipped. For each remaining ship the whole ShipCargoEntry set is
        // scanned again, so the cost grows with the number of ships times the number of cargo
        // entries.
        foreach (EntityId shipId in shipIds.Where(id => id.IsValid))
        {
            world.ForEach<ShipCargoEntry>((EntityId _, ref ShipCargoEntry cargo) =>
            {
                // Entries of zero or negative amount never create a key. For example, two ships
                // holding 10 and 5 of resource 3 give {3: 15}.
                if (cargo.Amount <= 0d || cargo.ShipEntityId != shipId)
                {
                    return;
                }

                mineralTotals[cargo.ResourceHandle] = mineralTotals.TryGetValue(cargo.ResourceHandle, out double amount)
                    ? amount + cargo.Amount
                    : cargo.Amount;
            });
        }

        return mineralTotals;
    }

    // Builds the standing and conditional order rows for the fleet, with validity
    // judged against the fleet's survey capability.
    private static List<Dictionary<string, object>> BuildStandingRows(
        IWorld world,
        EntityId fleetId,
        FleetSurveyCapability capability)
    {
        // One tuple shape holds both order kinds, so the two scans below can share the row
        // projection at the end.
        List<(int OrderIndex, EntityId OrderId, AuroraStandingOrder Order, string Kind, string Group, string Name, string Condition, string Waypoint)> rows = new();

        world.ForEach<FleetStandingOrder>((EntityId orderId, ref FleetStandingOrder order) =>
        {
            if (order.FleetEntityId != fleetId.Id)
            {
                return;
            }

            // The stored int order type is cast to the enum. Standing orders always show condition
            // "Always" and waypoint "No".
            AuroraStandingOrder standingOrder = (AuroraStandingOrder)order.StandingOrderType;
            rows.Add((
                order.OrderIndex,
                orderId,
                standingOrder,
                "Standing",
                FleetOrderRegistry.GetDisplayName(FleetOrderRegistry.GetGroup(standingOrder)),
                FleetOrderRegistry.GetDisplayName(standingOrder),
                "Always",
                "No"));
        });

        world.ForEach<FleetConditionalOrder>((EntityId orderId, ref FleetConditionalOrder order) =>
        {
            if (order.FleetEntityId != fleetId.Id)
            {
                return;
            }

            // For conditional orders, the condition comes from the stored condition type, and the
            // waypoint reads "Yes" only when CreateFleetWaypoint is set.
            AuroraStandingOrder standingOrder = (AuroraStandingOrder)order.StandingOrderType;
            AuroraFleetCondition condition = (AuroraFleetCondition)order.ConditionType;
            rows.Add((
                order.OrderIndex,
                orderId,
                standingOrder,
                "Conditional",
                FleetOrderRegistry.GetDisplayName(FleetOrderRegistry.GetGroup(standingOrder)),
                FleetOrderRegistry.GetDisplayName(standingOrder),
                FleetOrderRegistry.GetDisplayName(condition),
                order.CreateFleetWaypoint ? "Yes" : "No"));
        });

        // Standing rows come before conditional rows, each group in world iteration order.
        // Validity is judged per row from its order type against the passed survey capability.
        return rows
            .Select(row =>
            {
                SurveyOrderValidity validity = SurveyOrderUiSupport.GetStandingOrderValidity(row.Order, in capability);
                return new Dictionary<string, object>
                {
                    ["id"] = row.OrderId.Id.ToString(CultureInfo.InvariantCulture),
                    ["sequence"] = BuildCell((row.OrderIndex + 1).ToString(CultureInfo.InvariantCulture), null),
                    ["kind"] = BuildCell(row.Kind, null),
                    ["group"] = BuildCell(row.Group, null),
                    ["order"] = BuildCell(row.Name, null),
                    ["validity"] = BuildCell(validity.Text, validity.Tooltip, validity.Classes),
                    ["condition"] = BuildCell(
                        row.Condition,
                        null,
                        row.Condition == "Always" ? new[] { "ps-text-muted" } : Array.Empty<string>()),
                    ["waypoint"] = BuildCell(
                        row.Waypoint,
                        null,
                        row.Waypoint == "Yes" ? new[] { "ps-text-success" } : new[] { "ps-text-muted" })
                };
            })
            .ToList();
    }

    // Collects the standing order templates available to the fleet's race.
    private static List<(EntityId Id, string Name)> CollectStandingOrderTemplates(IWorld world, EntityId normalizedRaceId)
    {
        List<(EntityId Id, string Name)> templates = new();

        world.ForEach<StandingOrderTemplate>((EntityId templateId, ref StandingOrderTemplate template) =>
        {
            // An invalid race id turns the filter off, so every template in the world is returned.
            // Names pass through BuildNameOrFallback with "Template <id>" as the fallback.
            if (normalizedRaceId != EntityId.Invalid && template.RaceEntityId != normalizedRaceId.Id)
            {
                return;
            }

            templates.Add((
                templateId,
                NavalOrganizationHierarchyProjection.BuildNameOrFallback(template.Name.ToString(), $"Template {templateId.Id}")));
        });

        return templates;
    }

    // Collects the bodies and jump points in the fleet's system that can serve as
    // movement destinations.
    private static List<(EntityId Id, string Label, int Kind, double OrbitDistance)> CollectMovementBodies(
        IWorld world,
        EntityId normalizedSystemId,
        IEnumerable<JumpPointDisplayEntry> jumpPoints,
        out List<JumpPointDisplayEntry> systemJumpPoints)
    {
        List<(EntityId Id, string Label, int Kind, double OrbitDistance)> bodies = new();

        // An invalid system id keeps every jump point here, and the body scan below likewise keeps
        // every body.
        systemJumpPoints = jumpPoints
            .Where(entry => normalizedSystemId == EntityId.Invalid || entry.SystemId == normalizedSystemId)
            .ToList();

        world.ForEach<CelestialBodyComponent>((EntityId bodyId, ref CelestialBodyComponent body) =>
        {
            if (normalizedSystemId != EntityId.Invalid && !NavalOrganizationQueries.IsBodyInFleetSystem(world, bodyId, normalizedSystemId))
            {
                return;
            }

            IEntityRef? entity = NavalOrganizationQueries.ResolveEntity(world, bodyId);
            // The name falls back to "Body <id>" when the entity cannot be resolved or has no
            // metadata.
            string name = entity != null && entity.Has<MetadataComponent>()
                ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(entity.Get<MetadataComponent>().Name.ToString(), $"Body {bodyId.Id}")
                : $"Body {bodyId.Id}";
            double orbitDistance = entity != null && entity.Has<OrbitComponent>()
                ? entity.Get<OrbitComponent>().Distance
                : 0d;
            // When the orbit reports DistanceInKm, the distance is converted to millions of km, so
            // 150,000,000 becomes 150. Otherwise the raw value passes through unchanged, and a
            // body without an orbit gets 0.
            double orbitDistanceMillionKm = entity != null && entity.Has<OrbitComponent>() && entity.Get<OrbitComponent>().DistanceInKm
                ? orbitDistance / 1e6
                : orbitDistance;
            // Kind is 1 for any non-default body type and 0 for the default one. The label appends
            // the type name in parentheses.
            int kind = body.Type != default ? 1 : 0;

            bodies.Add((bodyId, $"{name} ({body.Type})", kind, orbitDistanceMillionKm));
        });

        return bodies;
    }

    // Resolves whether any ship in the fleet has active sensors on and whether every
    // shield-equipped ship has its shields raised.
    private static (bool ActiveSensorsAnyOn, bool ShieldsAllRaised) ResolveFleetSensorAndShieldState(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyList<EntityId> shipIds)
    {
        // Is false for an empty ship list, because Any needs at least one ship with active sensors
        // on.
        bool activeSensorsAnyOn = shipIds.Any(s => NavalOrganizationHierarchyProjection.ShipActiveSensorsIsOn(snapshot, s.Id));
        // Only ships with a shield entry of positive max strength count as shielded. With none,
        // ShieldsAllRaised is false rather than vacuously true.
        List<EntityId> shieldedShips = shipIds
            .Where(s => snapshot.ShipShields.TryGetValue(s.Id, out ShipShieldState shield) && shield.MaxStrength > 0d)
            .ToList();
        bool shieldsAllRaised = shieldedShips.Count > 0 &&
            shieldedShips.All(s => NavalOrganizationHierarchyProjection.ShipShieldsIsRaised(snapshot, s.Id));

        return (activeSensorsAnyOn, shieldsAllRaised);
    }
}
