using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    // Not built: the first commit's copies of BuildFleetTransportedRows, BuildFormationAnchorTree,
    // BuildFormationThreatTree and BuildMovementOrderRows. NavalOrganizationDetailBuilder.FleetDetail.cs holds the same
    // methods, with the same signatures, in fuller form, and that copy is built (see the README).
#if NAVAL_ORG_BUILDER_FIRST_COPIES
    /// <summary>
    /// Aggregates the combined cargo footprint of every ship in the fleet (minerals, installations,
    /// component designs, ordnance and colonists) for the Transported Cargo tab. Pure data —
    /// the UI renders the rows directly.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildFleetTransportedRows(IWorld world, EntityId fleetId,
        IGameRegistry? registry)
    {
        var rows = new List<Dictionary<string, object?>>();

        // ---- Minerals: aggregate ShipCargoEntry across all fleet ships ----
        var mineralTotals = new Dictionary<int, double>();
        world.ForEach<ShipCargoEntry>((_, cargo) =>
        {
            if (cargo.CargoType != ShipCargoEntry.CargoTypeMineral) return;
            // Each category keeps a running total per ID; the first time an ID is seen its total
            // starts at zero.
            if (!mineralTotals.TryGetValue(cargo.ResourceId, out var previous)) previous = 0.0;
            mineralTotals[cargo.ResourceId] = previous + cargo.StoredAmount;
        });
        // Resolve each mineral ID to its name via the game registry.
        foreach (var mineralKvp in mineralTotals.OrderBy(kvp => kvp.Key))
        {
            var (mineralId, summedAmount) = mineralKvp;
            rows.Add(new Dictionary<string, object?>
            {
                ["category"] = "Mineral",
                ["name"] = NavalOrganizationQueries.ResolveResourceName(mineralId, registry),
                ["quantity"] = summedAmount.ToString("0.##", CultureInfo.InvariantCulture)
            });
        }

        // ---- Installations / design-sourced components / ordnance / colonists ----
        var installTotals = new Dictionary<int, int>();
        var componentTotals = new Dictionary<int, double>();
        var ordnanceTotals = new Dictionary<int, int>();
        double colonistTotal = 0;

        world.ForEach<ShipFleetRef>((eid, shipRef) =>
        {
            if (shipRef.FleetEntityId != fleetId.Id) return;
            // Ship IDs are stored as bare numbers, so the entity is rebuilt with generation zero
            // before component lookups.
            var shipId = new EntityId(shipRef.ShipEntityId, 0);

            if (world.TryGetComponent<ShipInstallationCargo>(shipId, out var installCargo))
            {
                if (!installTotals.TryGetValue(installCargo.Type, out var current)) current = 0;
                installTotals[installCargo.Type] = current + installCargo.Quantity;
            }

            if (world.TryGetComponent<ShipComponentCargo>(shipId, out var compCargo))
            {
                if (!componentTotals.TryGetValue(compCargo.DesignId, out var current)) current = 0;
                componentTotals[compCargo.DesignId] = current + compCargo.Quantity;
            }

            if (world.TryGetComponent<ShipOrdnanceInventory>(shipId, out var ordnanceInventory))
            {
                for (int i = 0; i < ordnanceInventory.Count; i++)
                {
                    // Slots that cannot be read or hold no rounds are skipped, so empty ordnance
                    // slots never produce rows.
                    if (!ordnanceInventory.TryGetEntry(i, out var designId, out var quantity) || quantity <= 0)
                        continue;
                    if (!ordnanceTotals.TryGetValue(designId, out var current)) current = 0;
                    ordnanceTotals[designId] = current + quantity;
                }
            }

            if (world.TryGetComponent<ColonistCargo>(shipId, out var colonists))
                colonistTotal += colonists.Quantity;
        });

        foreach (var kvp in installTotals.OrderBy(kvp => kvp.Key))
        {
            var (type, qty) = kvp;
            rows.Add(new Dictionary<string, object?>
            {
                ["category"] = "Installation",
                ["name"] = ((InstallationType)type).ToString(),
                ["quantity"] = qty.ToString(CultureInfo.InvariantCulture)
            });
        }

        // ---- Component cargo: resolve design names via EntityId ----
        foreach (var kvp in componentTotals.OrderBy(kvp => kvp.Key))
        {
            var (designId, qty) = kvp;
            var name = $"Design #{designId}";
            var designEntity = world.GetEntity(new EntityId(designId, 0));
            // Falls back to "Design #<id>" when the design has no metadata or its name is blank
            // after trimming.
            if (designEntity != null && designEntity.Has<MetadataComponent>())
            {
                var meta = designEntity.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(meta))
                    name = meta;
            }

            rows.Add(new Dictionary<string, object?>
            {
                ["category"] = "Component",
                ["name"] = name,
                ["quantity"] = qty.ToString("0.##", CultureInfo.InvariantCulture)
            });
        }

        foreach (var kvp in ordnanceTotals.OrderBy(kvp => kvp.Key))
        {
            var (designId, qty) = kvp;
            rows.Add(new Dictionary<string, object?>
            {
                ["category"] = "Ordnance",
                ["name"] = $"Ordnance #{designId}",
                ["quantity"] = qty.ToString(CultureInfo.InvariantCulture)
            });
        }

        // ---- Colonists: only shown when cargo is present, mirroring the other categories ----
        if (colonistTotal > 0)
        {
            rows.Add(new Dictionary<string, object?>
            {
                ["category"] = "Colonists",
                ["name"] = "Colonists",
                ["quantity"] = ((long)colonistTotal).ToString(CultureInfo.InvariantCulture)
            });
        }

        return rows;
    }
    internal static List<TreeNodeDefinition> BuildFormationAnchorTree(IWorld world, EntityId fleetId, FleetComponent fleet)
    {
        var nodes = new List<TreeNodeDefinition>();

        var fleetRaceId = fleet.RaceEntityId;
        var civilianFleetIds = new HashSet<long>();
        world.ForEach<CivilianShip, ShipFleetRef>((entity, civilian, shipRef) =>
        {
            if (shipRef.FleetEntityId == fleetId.Id)
                civilianFleetIds.Add(shipRef.FleetEntityId);
        });

        world.ForEach<FleetComponent>((entity, fc) =>
        {
            if (entity.Id == fleetId.Id)
                return;

            // Two fleets with no race both count as the same faction; a null race on only one side
            // fails the equality and falls through to the civilian check.
            var sameFaction = (fleetRaceId == null && fc.RaceEntityId == null) || fc.RaceEntityId == fleetRaceId;
            // A fleet from another faction is listed only when its ID is in the civilian set,
            // which is filled only from ships that belong to the fleet being edited.
            if (!sameFaction && !civilianFleetIds.Contains(fc.Id))
                return;

            nodes.Add(new TreeNodeDefinition
            {
                Id = fc.Id,
                Parent = TreeNodeDefinition.ROOT_ID,
                Text = fc.Name.ToString()
            });
        });

        // Ordinal sort keeps the list order stable and independent of the current culture.
        nodes.Sort((a, b) => string.CompareOrdinal(a.Text, b.Text));
        return nodes;
    }

#endif
    internal static List<Dictionary<string, object?>> BuildFormationSettingsRows(IWorld world, EntityId fleetId, FleetComponent fleet)
    {
        var entity = world.GetEntity(fleetId);
        // A fleet without formation orders gets the same seven settings with default values, so
        // the table keeps a fixed shape either way.
        if (entity == null || !entity.Has<FormationOrdersComponent>())
        {
            return new List<Dictionary<string, object?>>
            {
                new() { ["setting"] = "Anchor Fleet", ["value"] = "None" },
                new() { ["setting"] = "Desired Distance", ["value"] = "Not Set" },
                new() { ["setting"] = "Desired Bearing Offset", ["value"] = "Not Set" },
                new() { ["setting"] = "Specific Threat", ["value"] = "None" },
                new() { ["setting"] = "Guard vs Hostile Warship", ["value"] = "No" },
                new() { ["setting"] = "Guard vs Hostile Contact", ["value"] = "No" },
                new() { ["setting"] = "Use Anchor Fleet Destination", ["value"] = "No" }
            };
        }

        var comp = entity.Get<FormationOrdersComponent>();

        var anchorLabel = "None";
        if (comp.AnchorFleetEntityId != 0)
        {
            // Fleet IDs are stored as bare numbers, so the entity is looked up with generation
            // zero; an ID that no longer resolves to a fleet still gets a numbered label.
            var anchorEntity = world.GetEntity(new EntityId(comp.AnchorFleetEntityId, 0));
            anchorLabel = anchorEntity != null && anchorEntity.Has<FleetComponent>()
                ? anchorEntity.Get<FleetComponent>().Name.ToString()
                : $"Fleet {comp.AnchorFleetEntityId}";
        }

        var desiredDistanceDisplay = comp.FormationDistance > 0 ? $"{comp.FormationDistance} km" : "Not Set";
        // Once an anchor fleet is set, the bearing offset is always shown, so an offset of zero
        // prints as "0°" rather than "Not Set".
        var desiredOffsetDisplay = comp.FormationBearingOffset != 0 || comp.AnchorFleetEntityId != 0
            ? $"{comp.FormationBearingOffset}°"
            : "Not Set";

        var specificThreatLabel = "None";
        if (comp.SpecificThreatEntityId != 0)
        {
            var threatEntity = world.GetEntity(new EntityId(comp.SpecificThreatEntityId, 0));
            // A sensor contact label wins over a fleet name when the threat entity carries both
            // components; an entity with neither falls back to its raw ID.
            specificThreatLabel = threatEntity != null && threatEntity.Has<SensorContact>()
                ? $"Contact {threatEntity.Get<SensorContact>().ContactId}"
                : threatEntity != null && threatEntity.Has<FleetComponent>()
                    ? threatEntity.Get<FleetComponent>().Name.ToString()
                    : $"Entity {comp.SpecificThreatEntityId}";
        }

        return new List<Dictionary<string, object?>>
        {
            new() { ["setting"] = "Anchor Fleet", ["value"] = anchorLabel },
            new() { ["setting"] = "Desired Distance", ["value"] = desiredDistanceDisplay },
            new() { ["setting"] = "Desired Bearing Offset", ["value"] = desiredOffsetDisplay },
            new() { ["setting"] = "Specific Threat", ["value"] = specificThreatLabel },
            new() { ["setting"] = "Guard vs Hostile Warship", ["value"] = comp.GuardNearestHostileWarship ? "Yes" : "No" },
            new() { ["setting"] = "Guard vs Hostile Contact", ["value"] = comp.GuardNearestHostileContact ? "Yes" : "No" },
            new() { ["setting"] = "Use Anchor Fleet Destination", ["value"] = comp.UseAnchorDestination ? "Yes" : "No" }
        };
    }

#if NAVAL_ORG_BUILDER_FIRST_COPIES
    internal static List<TreeNodeDefinition> BuildFormationThreatTree(
        IWorld world,
        EntityId fleetId,
        FleetComponent fleet,
        bool filterCurrentContacts,
        bool filterCurrentSystem)
    {
        var nodes = new List<TreeNodeDefinition>();
        var fleetSystemId = fleet.SystemEntityId;

        world.ForEach<SensorContact>((entity, contact) =>
        {
            // With the contacts filter on, a contact is kept only when its status has the Active
            // flag set.
            if (filterCurrentContacts && (contact.Status & TargetStatus.Active) == 0) return;
            // Fleets and contacts are matched on system ID directly, so entries without a recorded
            // system are dropped when the system filter is on.
            if (filterCurrentSystem && contact.SourceSystemEntityId != fleetSystemId) return;

            var label = string.IsNullOrEmpty(contact.DisplayName)
                ? $"Contact {contact.ContactId}"
                : $"{contact.DisplayName} (#{contact.ContactId})";

            nodes.Add(new TreeNodeDefinition
            {
                Id = entity.Id,
                Parent = TreeNodeDefinition.ROOT_ID,
                Text = label
            });
        });

        world.ForEach<FleetComponent>((entity, fc) =>
        {
            // The fleet itself is excluded so it can never be picked as its own threat or anchor.
            if (entity.Id == fleetId.Id) return;
            if (filterCurrentSystem && fc.SystemEntityId != fleetSystemId) return;

            nodes.Add(new TreeNodeDefinition
            {
                Id = fc.Id,
                Parent = TreeNodeDefinition.ROOT_ID,
                Text = fc.Name.ToString()
            });
        });

        // Contacts and fleets share one flat list under the root, ordered ordinally by label.
        nodes.Sort((a, b) => string.CompareOrdinal(a.Text, b.Text));
        return nodes;
    }

#endif
    internal static string BuildFuelFooterRight(NavalOrganizationReportFilters reportFilters)
    {
        return $"Range sorted ascending | {DescribeReportFilters(reportFilters)} | 'D' marks ships with general damage because fuel-storage-specific damage is not modelled yet.";
    }

    internal static List<Dictionary<string, object?>> BuildFuelReportRows(NavalOrganizationSnapshot snapshot, NavalOrganizationReportFilters reportFilters)
    {
        var refuelingFleetIds = NavalOrganizationQueries.GetFleetsWithShipyardTasks(snapshot.World);

        return NavalOrganizationQueries.GetReportShipIds(snapshot, reportFilters, refuelingFleetIds)
            .Where(shipId => NavalOrganizationQueries.ShouldIncludeFuelReportShip(snapshot, shipId.Id))
            .OrderBy(shipId => NavalOrganizationQueries.ResolveShipStats(snapshot, shipId.Id)?.FuelRange ?? double.MaxValue)
            .ThenBy(shipId => BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase)
            .Select(shipId => BuildFuelReportRow(snapshot, shipId.Id))
            .ToList();
    }

    internal static List<Dictionary<string, object?>> BuildInstallationLoadRows(IWorld world, EntityId destinationId)
    {
        // Shows installations at the source colony so player can select which ones to load
        var colonyEntity = world.GetEntity(destinationId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
            return new List<Dictionary<string, object?>>();

        var capacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
        var rows = new List<Dictionary<string, object?>>();

        foreach (var installationType in InstallationCargoPointRegistry.GetTransportableTypes())
        {
            // Only transportable types with at least one installation present at the colony are
            // offered for loading.
            var count = IndustryInstallationCounter.GetInstallationCount(in capacity, installationType);
            if (count <= 0) continue;

            var displayName = InstallationCargoPointRegistry.GetDisplayName(installationType);
            // The cargo-point figure is divided by 25000 and shown with up to two decimals; for
            // example, 50000 cargo points shows as "2".
            var cps = (InstallationCargoPointRegistry.GetCargoPoints(installationType) / 25000.0).ToString("0.##");

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = ((int)installationType).ToString(),
                ["name"] = $"{displayName} ({cps})",
                ["quantity"] = count.ToString()
            });
        }

        return rows;
    }

    internal static List<Dictionary<string, object?>> BuildInstallationUnloadRows(IWorld world, EntityId fleetId)
    {
        // Shows installations queued for loading, so player can choose what to unload
        var seen = new HashSet<string>();
        var rows = new List<Dictionary<string, object?>>();
        var fleetEntityId = fleetId.Id;

        world.ForEach<ShipFleetRef>((entity, ref shipRef) =>
        {
            if (shipRef.FleetEntityId != fleetEntityId) return;
        });

        foreach (var (id, destinationId) in NavalOrganizationQueries.GetQueuedLoadItems(world, fleetId, 94))
        {
            // The queue can list the same item more than once; only its first occurrence is kept,
            // along with the destination paired with it.
            if (!seen.Add(id)) continue;
            // Queued IDs that are not integers cannot map to an installation type and are skipped.
            if (!int.TryParse(id, out var numericId)) continue;

            var type = (InstallationType)numericId;
            var displayName = InstallationCargoPointRegistry.GetDisplayName(type);
            var cps = (InstallationCargoPointRegistry.GetCargoPoints(type) / 25000.0).ToString("0.##");
            var count = NavalOrganizationQueries.GetColonyInstallationCount(world, destinationId, type);

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["name"] = $"{displayName} ({cps})",
                ["quantity"] = count.ToString()
            });
        }

        // Unload rows are ordered by their display name, ignoring case.
        rows.Sort((a, b) => string.Compare(
            a["name"] as string, b["name"] as string,
            StringComparison.OrdinalIgnoreCase));
        return rows;
    }

    internal static string BuildLogisticsFooterRight(
        NavalOrganizationLogisticsSortType logisticsSort,
        NavalOrganizationReportFilters reportFilters)
    {
        return $"Sort: {NavalOrganizationReadModel.BuildLogisticsSortLabel(logisticsSort)} | {DescribeReportFilters(reportFilters)} | Ammo remains n/a until live ordnance state exists.";
    }

    internal static List<Dictionary<string, object?>> BuildLogisticsReportRows(
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationReportFilters reportFilters,
        NavalOrganizationLogisticsSortType logisticsSort)
    {
        var refuelingFleetIds = NavalOrganizationQueries.GetFleetsWithShipyardTasks(snapshot.World);
        var shipIds = NavalOrganizationQueries.GetReportShipIds(snapshot, reportFilters, refuelingFleetIds).ToList();

        return NavalOrganizationQueries.SortLogisticsReportShips(snapshot, shipIds, logisticsSort)
            .Select(shipId => BuildLogisticsReportRow(snapshot, shipId.Id))
            .ToList();
    }

    internal static List<Dictionary<string, object?>> BuildMineralLoadRows(IWorld world, EntityId destinationId, IGameRegistry? registry)
    {
        var rows = new List<Dictionary<string, object?>>();
        var colonyId = destinationId.Id;

        world.ForEach<ColonyStockpileComponent>((entity, ref stockpile) =>
        {
            // Each stockpile entry holds one resource of one colony.
            if (stockpile.ColonyId.Id != colonyId) return;

            // Resources with zero or negative stock are left out; quantities are truncated to
            // whole units and grouped with separators.
            if (stockpile.Amount <= 0.0) return;
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = stockpile.ResourceHandle.ToString(),
                ["name"] = NavalOrganizationQueries.ResolveResourceName(stockpile.ResourceHandle, registry),
                ["quantity"] = ((long)stockpile.Amount).ToString("N0")
            });
        });

        rows.Sort((a, b) => {
            // IDs that fail to parse sort after every numeric ID.
            var aId = int.TryParse(a["id"]?.ToString(), out var numA) ? numA : int.MaxValue;
            var bId = int.TryParse(b["id"]?.ToString(), out var numB) ? numB : int.MaxValue;
            return aId.CompareTo(bId);
        });
        return rows;
    }

    internal static List<Dictionary<string, object?>> BuildMineralUnloadRows(IWorld world, EntityId fleetId, IGameRegistry? registry)
    {
        // Collects the distinct queued mineral IDs alongside a destination colony, then resolves
        // each one's name and the quantity held in that colony's stockpile.
        var seen = new HashSet<string>();
        var rows = new List<Dictionary<string, object?>>();
        var fleetEntityId = fleetId.Id;

        world.ForEach<ShipFleetRef>((entity, ref shipRef) =>
        {
            if (shipRef.FleetEntityId != fleetEntityId) return;
        });

        foreach (var (id, destinationId) in NavalOrganizationQueries.GetQueuedLoadItems(world, fleetId, 92))
        {
            if (!seen.Add(id)) continue;
            // A queued ID that does not parse is looked up as resource 0 rather than skipped, so
            // it still produces a row.
            var resourceId = int.TryParse(id, out var numericId) ? numericId : 0;
            var qty = NavalOrganizationQueries.GetColonyMineralAmount(world, destinationId, resourceId);
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["name"] = NavalOrganizationQueries.ResolveResourceName(resourceId, registry),
                ["quantity"] = ((long)qty).ToString("N0")
            });
        }

        NavalOrganizationQueries.HasQueuedLoadAction(world, fleetId, 90);

        rows.Sort((a, b) => {
            var aId = int.TryParse(a["id"]?.ToString(), out var numA) ? numA : int.MaxValue;
            var bId = int.TryParse(b["id"]?.ToString(), out var numB) ? numB : int.MaxValue;
            return aId.CompareTo(bId);
        });
        return rows;
    }

#if NAVAL_ORG_BUILDER_FIRST_COPIES
    internal static List<Dictionary<string, object?>> BuildMovementOrderRows(IWorld world, EntityId fleetId, EntityId viewerFactionId)
    {
        var actionDetailsByWaypoint = new Dictionary<long, List<(int ActionType, string Details, int SourceId, int Quantity)>>();
        var jumpPointDisplay = JumpPointDisplaySupport.Build(world, viewerFactionId);

        world.ForEach<FleetWaypointAction>((_, action) =>
        {
            // Only pending actions are grouped; completed ones never show up in a waypoint's task
            // or load text.
            if (action.Completed)
                return;

            if (!actionDetailsByWaypoint.TryGetValue(action.WaypointEntityId, out var list))
            {
                list = new List<(int ActionType, string Details, int SourceId, int Quantity)>();
                actionDetailsByWaypoint[action.WaypointEntityId] = list;
            }

            // For action type 1 with a source, the label is resolved through the jump point
            // display built for the viewing faction; otherwise ordnance, then quantity, then "N/A"
            // are tried in order.
            var details = action.ActionType switch
            {
                1 when action.SourceEntityId != 0 =>
                    jumpPointDisplay.ResolveLabel(new EntityId(action.SourceEntityId, 0)),
                _ when action.OrdnanceType != 0 => $"Ordnance #{action.OrdnanceType}",
                _ when action.QuantityToLoad != 0 => action.QuantityToLoad.ToString("N0"),
                _ => "N/A"
            };

            list.Add((action.ActionType, details, action.SourceEntityId, action.QuantityToLoad));
        });

        var waypoints = new List<(EntityId Entity, FleetWaypoint Data)>();
        world.ForEach<FleetWaypoint>((entity, wp) =>
        {
            if (wp.FleetId == fleetId.Id)
                waypoints.Add((entity, wp));
        });

        return waypoints
            .OrderBy(entry => entry.Data.OrderIndex)
            .ThenBy(entry => entry.Entity.Id)
            .Select(entry =>
            {
                var dest = world.GetEntity(new EntityId(entry.Data.TargetBodyId, 0));
                var destLabel = dest?.Has<MetadataComponent>() == true
                    ? dest.Get<MetadataComponent>().Name.ToString()
                    : $"System Body {entry.Data.TargetBodyId}";

                // With no fleet ID the distance stays zero and shows as "N/A"; otherwise
                // kilometres are converted to Gkm, so 1,500,000 km shows as "1.5 Gkm".
                var distanceKm = fleetId != default ? NavalOrganizationQueries.ComputeWaypointDistance(world, fleetId, entry.Data.TargetBodyId) : 0.0;
                var distanceGkm = distanceKm / 1_000_000.0;
                var distanceStr = distanceGkm > 0 ? $"{distanceGkm:0.#} Gkm" : "N/A";

                List<(int ActionType, string Details, int SourceId, int Quantity)>? facilityDetails = null;
                actionDetailsByWaypoint.TryGetValue(entry.Entity.Id, out facilityDetails);
                var hasLoadAction = facilityDetails?.Any(d =>
                    d.ActionType == FleetWaypointActionTypes.LoadMineral ||
                    d.ActionType == FleetWaypointActionTypes.LoadOrdnance ||
                    d.ActionType == FleetWaypointActionTypes.LoadInstallation) ?? false;

                // Waypoints with no load action get the task text "Travel" even if they hold other
                // pending actions.
                var detailsText = hasLoadAction && facilityDetails != null
                    ? string.Join(", ", facilityDetails.Select(d =>
                    {
                        var shortName = d.ActionType switch
                        {
                            FleetWaypointActionTypes.LoadMineral => NavalOrganizationQueries.ShortName(
                                NavalOrganizationQueries.ResolveResourceByIdGlobal(d.SourceId, world)),
                            FleetWaypointActionTypes.LoadOrdnance => $"Ordnance #{d.SourceId}",
                            FleetWaypointActionTypes.LoadInstallation => NavalOrganizationQueries.ResolveInstallationTypeName(d.SourceId),
                            _ => string.Empty
                        };
                        var unit = d.ActionType switch
                        {
                            FleetWaypointActionTypes.LoadMineral => " tonnes",
                            FleetWaypointActionTypes.LoadOrdnance => " rounds",
                            FleetWaypointActionTypes.LoadInstallation => " facilities",
                            _ => string.Empty
                        };
                        return $"{d.Quantity:N0}{unit} {shortName}";
                    }))
                    : "Travel";

                // The task text is parsed back into order data; only rows with a positive integer
                // amount feed the load summary, and if none qualify it reads "N/A".
                var manageOrderData = NavalOrganizationReadModel.TryParseManageOrderData(detailsText);
                var loadSummary = manageOrderData != null
                    ? manageOrderData.Rows.Aggregate(new List<string>(), (list, row) =>
                    {
                        if (int.TryParse(row.Amount, out var amt) && amt > 0)
                        {
                            var shortName = NavalOrganizationQueries.ShortName(row.Name);
                            list.Add($"{amt:N0} tonnes {shortName}");
                        }
                        return list;
                    }) is var prettyLoad && prettyLoad.Count > 0
                        ? string.Join(", ", prettyLoad)
                        : "N/A"
                    : "N/A";

                return new Dictionary<string, object?>
                {
                    ["waypoint"] = destLabel,
                    ["distance"] = distanceStr,
                    ["eta"] = "N/A",
                    ["task"] = detailsText,
                    ["load"] = loadSummary,
                    ["destinationId"] = entry.Data.TargetBodyId,
                    ["actionEntityId"] = facilityDetails?.FirstOrDefault().SourceId ?? 0,
                    ["loadResources"] = manageOrderData,
                    ["hasRefuel"] = hasLoadAction ? 1 : 0,
                    ["hasJumpTransit"] = facilityDetails?.Any(d => d.ActionType == FleetWaypointActionTypes.JumpTransit) ?? false
                };
            })
            .ToList();
    }

#endif
    internal static List<Dictionary<string, object?>> BuildOrdnanceLoadRows(IWorld world, EntityId destinationId)
    {
        var colonyEntity = world.GetEntity(destinationId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyOrdnanceStockpile>())
            return new List<Dictionary<string, object?>>();

        var stockpile = colonyEntity.Get<ColonyOrdnanceStockpile>();
        var rows = new List<Dictionary<string, object?>>();
        for (int i = 0; i < stockpile.Count; i++)
        {
            // Unreadable slots and slots with no stock are skipped, so only ordnance that is
            // actually held is offered.
            if (!stockpile.TryGetEntry(i, out var designId, out var quantity) || quantity <= 0) continue;
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = designId.ToString(),
                ["name"] = $"Ordnance #{designId}",
                ["quantity"] = quantity.ToString("N0")
            });
        }
        return rows;
    }

    internal static List<Dictionary<string, object?>> BuildOrdnanceUnloadRows(IWorld world, EntityId fleetId)
    {
        var seen = new HashSet<string>();
        var rows = new List<Dictionary<string, object?>>();
        var fleetEntityId = fleetId.Id;

        world.ForEach<ShipFleetRef>((entity, ref shipRef) =>
        {
            if (shipRef.FleetEntityId != fleetEntityId) return;
        });

        foreach (var id in NavalOrganizationQueries.GetQueuedLoadItemIds(world, fleetId, 110))
        {
            // Duplicate queued IDs produce a single row.
            if (!seen.Add(id)) continue;
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["name"] = $"Ordnance #{id}",
                ["quantity"] = "0"
            });
        }
        return rows;
    }

    internal static string BuildReportFooterLeft(int count, string rowLabel)
    {
        // Adds a plural "s" for any count except one, so 0 gives "0 ships" and 1 gives "1 ship".
        return $"{count} {rowLabel}{(count == 1 ? "" : "s")}";
    }

    internal static List<int> BuildShipArmourCells(NavalOrganizationSnapshot snapshot, long shipId)
    {
        // A ship with no armour record gets an empty list rather than an error.
        if (!snapshot.ShipArmour.TryGetValue(shipId, out var armour))
            return new List<int>();

        // One cell per armour column, in column order, each holding that column's damage value.
        var cells = new List<int>(armour.ColumnCount);
        for (int index = 0; index < armour.ColumnCount; index++)
            cells.Add(armour.GetDamageAt(index));

        return cells;
    }
}
