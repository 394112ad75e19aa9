// Not in the build: the first commit's .4 copies of four builder methods that NavalOrganizationDetailBuilder.7.cs
// holds in fuller form (waypoint ids, ETAs, the formation anchor/threat commands, detected contacts only). Both
// copies share their signatures, so only one can compile; the .7 copy is built.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Position;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Movement;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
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
}
