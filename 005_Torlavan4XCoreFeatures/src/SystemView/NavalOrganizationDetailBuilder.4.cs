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
