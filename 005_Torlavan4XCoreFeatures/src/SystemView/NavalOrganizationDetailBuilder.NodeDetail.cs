/*
 * Builds the view data behind the naval organization detail panel: select-option lists for
 * standing-order templates and destinations, per-ship fuel and logistics report rows, a text
 * summary of report filters, and the detail view for the selected hierarchy node. BuildDetail is
 * the entry point. It looks the selected entity up in the NavalOrganizationSnapshot dictionary for
 * its node type, then either fills a view itself or hands off to BuildFleetDetail or
 * BuildShipDetail. Option lists use entity ids formatted with the invariant culture as their
 * values, and an empty value for placeholder entries.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Systems;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    /// <summary>
    /// Lists the standing-order templates the race may pick, as select options. The scan collects
    /// (id, name) pairs from all template entities. The result is either a single disabled
    /// placeholder, or a "No template selected" entry followed by the templates sorted by name.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildStandingTemplateOptions(IWorld world, EntityId raceId)
    {
        var normalizedRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
        var templates = new List<(EntityId Id, string Name)>();
        // A template is listed when it has no owning race, or when its race is the normalized race
        // id.
        world.ForEach((EntityId id, ref Torlavan4X.Core.Features.Ship.Components.StandingOrderTemplate template) =>
        {
            if (template.RaceEntityId == 0 ||
                template.RaceEntityId == normalizedRaceId.Id)
            {
                templates.Add((id, template.Name.ToString()));
            }
        });
        // With no templates the list holds one disabled entry, so the control still shows a reason
        // instead of being empty.
        if (templates.Count == 0)
        {
            return
            [
                new SelectOptionDefinition
                {
                    Label = "No saved templates",
                    Value = string.Empty,
                    IsDisabled = true
                }
            ];
        }

        // The leading entry has an empty value and is not disabled, so picking "no template" is a
        // valid choice. Its empty value cannot match a template entry, because a formatted number
        // is never empty.
        var options = new List<SelectOptionDefinition>
        {
            new()
            {
                Label = "No template selected",
                Value = string.Empty
            }
        };
        // Sorting is ordinal and case-insensitive, so "alpha" and "Alpha" sort together and the
        // order does not depend on the current culture. Each value is the template entity's Id
        // formatted with the invariant culture, e.g. 42 becomes "42".
        options.AddRange(templates
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new SelectOptionDefinition
            {
                Label = entry.Name,
                Value = entry.Id.Id.ToString(CultureInfo.InvariantCulture)
            }));

        return options;
    }

    /// <summary>
    /// Builds the destination choices for a fleet. When the system id normalizes to a valid entity,
    /// the whole job goes to DestinationListBuilder, using its DefaultFilters when no filters are
    /// given. Only otherwise is a list built here from surveyed jump points and celestial bodies.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildSystemLocationOptions(
        IWorld world,
        long systemEntityId,
        EntityId viewerFactionId,
        EntityId fleetId,
        Dictionary<Torlavan4X.Core.Features.Ship.Data.DestinationFilterCategory, bool>? filters)
    {
        // NormalizeLongId turns the raw long into an EntityId. Only a result other than
        // EntityId.Invalid counts as a selected system.
        var normalizedSystemId = NavalOrganizationService.NormalizeLongId(systemEntityId);
        if (normalizedSystemId != EntityId.Invalid)
        {
            return DestinationListBuilder.Build(
                world,
                normalizedSystemId,
                viewerFactionId,
                fleetId,
                filters ?? DestinationListBuilder.DefaultFilters);
        }

        // Reached only when the system id normalized to EntityId.Invalid.
        var bodies = new List<(EntityId Id, string Name, int JumpIndex, double Distance)>();

        // Only surveyed jump points are offered (the display lists no other), ordered by their
        // index. They always come before the bodies in the final list.
        var jumpPointEntries = Torlavan4X.Core.Features.Survey.JumpPointDisplaySupport
            .Build(world, viewerFactionId)
            .Values
            .OrderBy(entry => entry.Index)
            .Select(entry => new SelectOptionDefinition
            {
                Label = entry.FullLabel,
                Value = entry.JumpPointId.Id.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();

        // Collects every entity that has both a metadata component and a celestial body component.
        // A body without an OrbitComponent gets distance 0.0, which sorts it ahead of any body
        // with a larger distance.
        world.ForEach((EntityId entityId, ref MetadataComponent metadata, ref CelestialBodyComponent body) =>
        {
            if (normalizedSystemId != EntityId.Invalid && DetectionSupport.ResolveBodySystemId(world, entityId) != normalizedSystemId.Id)
            {
                return;
            }

            // A blank or whitespace name falls back to "Body {id}" so that every option has a
            // visible label. A body has no jump index, so bodies order by distance from their
            // parent.
            var name = metadata.Name.ToString();
            bodies.Add((
                entityId,
                string.IsNullOrWhiteSpace(name) ? $"Body {entityId.Id}" : name,
                0,
                world.TryGetComponent<OrbitComponent>(entityId, out var orbit) ? orbit.Distance : 0.0));
        });

        // Bodies sort by jump index, then distance, then name as a case-insensitive tiebreak. Two
        // bodies at the same distance, e.g. both 0.0 with no orbit, therefore appear
        // alphabetically regardless of case.
        var options = jumpPointEntries
            .Concat(bodies
                .OrderBy(entry => entry.JumpIndex)
                .ThenBy(entry => entry.Distance)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new SelectOptionDefinition
                {
                    Label = entry.Name,
                    Value = entry.Id.Id.ToString(CultureInfo.InvariantCulture)
                }))
            .ToList();

        // On this path the system id is Invalid, so the single placeholder reads "No system
        // selected". It is disabled and has an empty value.
        if (options.Count == 0)
        {
            options.Add(new SelectOptionDefinition
            {
                Label = normalizedSystemId == EntityId.Invalid ? "No system selected" : "No system bodies available",
                Value = string.Empty,
                IsDisabled = true
            });
        }

        return options;
    }

    /// <summary>
    /// Builds one fuel report row keyed by column name. Fuel and capacity are shown in thousands
    /// with at most one decimal: a capacity of 12345 becomes "12.3" and 50000 becomes "50". Missing
    /// stats make power, efficiency, capacity and range all read "0".
    /// </summary>
    internal static Dictionary<string, object?> BuildFuelReportRow(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId);
        var fuel = ResolveShipFuel(snapshot, shipId);
        var capacity = stats?.FuelCapacity ?? 0d;
        // A ship counts as damaged only when it has a maintenance entry with a DamageCost above
        // zero. The capacity cell then gets a " D" suffix, a damage note and the ps-text-warning
        // class, e.g. "12.3 D".
        var hasDamageState = snapshot.ShipMaintenance.TryGetValue(shipId, out var maintenance) && maintenance.DamageCost > 0d;
        var capacityValue = (capacity / 1000d).ToString("0.#", CultureInfo.InvariantCulture);
        var capacityCell = BuildCell(
            hasDamageState ? $"{capacityValue} D" : capacityValue,
            hasDamageState ? "General ship damage present." : string.Empty,
            hasDamageState ? ["ps-text-warning"] : Array.Empty<string>());
        // The ship-name cell gets the class name as its second argument, the same slot the
        // capacity cell uses for its damage note. The percent and state cells receive the raw fuel
        // and capacity, not the values divided by 1000.
        return new Dictionary<string, object?>
        {
            ["ship_name"] = BuildCell(BuildShipDisplayName(snapshot, shipId), NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId)),
            ["class_name"] = BuildCell(NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId), null),
            ["fleet_name"] = BuildCell(NavalOrganizationQueries.ResolveShipFleetName(snapshot.World, shipId), null),
            ["system_name"] = BuildCell(NavalOrganizationQueries.ResolveShipSystemName(snapshot.World, shipId), null),
            ["power"] = BuildCell((stats?.TotalEnginePower ?? 0d).ToString("0.#", CultureInfo.InvariantCulture), null),
            ["efficiency"] = BuildCell((stats?.FuelEfficiency ?? 0d).ToString("0.#", CultureInfo.InvariantCulture), null),
            ["fuel_k"] = BuildCell((fuel / 1000d).ToString("0.#", CultureInfo.InvariantCulture), null),
            ["fuel_pct"] = BuildResourcePercentCell(fuel, capacity, "Fuel percentage is not available."),
            ["fuel_state"] = BuildFuelStateCell(fuel, capacity),
            ["capacity_k"] = capacityCell,
            ["range_b"] = BuildCell((stats?.FuelRange ?? 0d).ToString("0.#", CultureInfo.InvariantCulture), null)
        };
    }

    /// <summary>
    /// Builds one logistics report row keyed by column name. Fuel is measured against FuelCapacity
    /// and maintenance supply against MSPStored, both falling back to 0 when stats are missing. The
    /// ammo column is always an unavailable cell with a fixed note.
    /// </summary>
    internal static Dictionary<string, object?> BuildLogisticsReportRow(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var stats = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId);
        var row = new Dictionary<string, object?>
        {
            ["ship_name"] = BuildCell(BuildShipDisplayName(snapshot, shipId), NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId)),
            ["class_name"] = BuildCell(NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId), null),
            ["fleet_name"] = BuildCell(NavalOrganizationQueries.ResolveShipFleetName(snapshot.World, shipId), null),
            ["system_name"] = BuildCell(NavalOrganizationQueries.ResolveShipSystemName(snapshot.World, shipId), null),
            ["status_flags"] = BuildCell(NavalOrganizationQueries.BuildLogisticsStatusFlags(snapshot, shipId), null),
            ["fuel"] = BuildResourcePercentCell(ResolveShipFuel(snapshot, shipId), stats?.FuelCapacity ?? 0d, "Fuel state is not available."),
            ["ammo"] = BuildUnavailableCell("Live ordnance availability is not modelled yet."),
            ["msp"] = BuildResourcePercentCell(ResolveShipMaintSupply(snapshot, shipId), stats?.MSPStored ?? 0d, "Maintenance supply state is not available."),
            ["deploy"] = BuildDeployCell(snapshot, shipId),
            ["tso"] = NavalOrganizationQueries.BuildTimeSinceOverhaulCell(snapshot, shipId)
        };

        return row;
    }

    /// <summary>
    /// Summarises the set exclusion flags as one phrase, in the fixed order supply ships, tankers,
    /// fighters, FACs, shipyard fleets, non-armed hulls. Only the supply-ship entry carries the
    /// word "excluding". With supply ships and fighters excluded the result is "excluding supply
    /// ships, fighters"; with no flag set it is "all hull types shown".
    /// </summary>
    internal static string DescribeReportFilters(NavalOrganizationReportFilters reportFilters)
    {
        var parts = new List<string>();
        if (reportFilters.ExcludeSupplyShips)
        {
            parts.Add("excluding supply ships");
        }

        if (reportFilters.ExcludeTankers)
        {
            parts.Add("tankers");
        }

        if (reportFilters.ExcludeFighters)
        {
            parts.Add("fighters");
        }

        if (reportFilters.ExcludeFacs)
        {
            parts.Add("FACs");
        }

        if (reportFilters.ExcludeShipyard)
        {
            parts.Add("shipyard fleets");
        }

        if (reportFilters.ExcludeNonArmed)
        {
            parts.Add("non-armed hulls");
        }

        return parts.Count == 0
            ? "all hull types shown"
            : string.Join(", ", parts);
    }

    /// <summary>
    /// Builds the detail view for the selected hierarchy node. A null selection, a node type with
    /// no case, or an id missing from the snapshot dictionary for its type each yield an empty
    /// NavalOrganizationDetailView. The destination, order and formation parameters only reach
    /// BuildFleetDetail; specDisplay and selectedShipCombatFcId only reach BuildShipDetail.
    /// </summary>
    internal static NavalOrganizationDetailView BuildDetail(
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection? selection,
        NavalOrganizationReportFilters reportFilters,
        NavalOrganizationLogisticsSortType logisticsSort,
        Torlavan4X.Core.Features.Ship.Data.AuroraStandingOrder? selectedStandingOrderType,
        Dictionary<Torlavan4X.Core.Features.Ship.Data.DestinationFilterCategory, bool>? destinationFilters = null,
        Torlavan4X.Core.Features.Ship.Data.DestinationMode destinationMode = Torlavan4X.Core.Features.Ship.Data.DestinationMode.SystemLocations,
        Torlavan4X.Core.Features.Ship.Data.DestinationType? selectedDestinationType = null,
        int selectedActionType = 0,
        string? selectedLoadItemValue = null,
        EntityId selectedDestinationId = default,
        bool formationFilterCurrentContacts = true,
        bool formationFilterCurrentSystem = true,
        string specDisplay = "card",
        EntityId selectedShipCombatFcId = default)
    {
        if (selection is null)
        {
            return new NavalOrganizationDetailView();
        }

        switch (selection.Value.NodeType)
        {
            // An admin command gets the full admin editor plus logistics and fuel tabs built from
            // reportFilters and logisticsSort. Map focus is off for this node type.
            case NavalOrganizationNodeType.AdminCommand:
                if (snapshot.Admins.TryGetValue(selection.Value.EntityId.Id, out var admin))
                {
                    // Both row lists are built before the view so that their counts can feed the
                    // footer texts.
                    var logisticsRows = BuildLogisticsReportRows(snapshot, reportFilters, logisticsSort);
                    var fuelRows = BuildFuelReportRows(snapshot, reportFilters);
                    _ = snapshot.MetadataNames.TryGetValue(admin.HomeColonyEntityId, out var adminHomeSystemName);
                    if (snapshot.ChildAdminIdsByParent.TryGetValue(selection.Value.EntityId.Id, out var childrenForDetail))
                    {
                        _ = childrenForDetail.Count;
                    }

                    if (snapshot.FleetIdsByAdmin.TryGetValue(selection.Value.EntityId.Id, out var adminFleetIds))
                    {
                        _ = adminFleetIds.Count(id => !NavalOrganizationHierarchyProjection.IsCivilianFleet(snapshot, id));
                    }

                    _ = NavalOrganizationHierarchyProjection.BuildNameOrFallback(
                        admin.Name.ToString(),
                        $"Admin {selection.Value.EntityId.Id}");
                    // Numeric fields are formatted with the invariant culture. The three bonus ids
                    // and the minimum rank priority become an empty string when 0 or below, so a
                    // RequiredBonusId of 0 is sent as "" rather than "0".
                    return new NavalOrganizationDetailView
                    {
                        AdminRows = BuildAdminCommandRows(snapshot, selection.Value.EntityId, admin),
                        AdminHintText = string.Empty,
                        AdminTypeOptions = BuildAdminTypeOptions(),
                        AdminTypeValue = admin.AdminTypeId.ToString(CultureInfo.InvariantCulture),
                        AdminHomeColonyOptions = BuildAdminHomeColonyOptions(snapshot),
                        AdminHomeColonyValue = admin.HomeColonyEntityId.ToString(CultureInfo.InvariantCulture),
                        AdminPriorityValue = admin.CommandPriority.ToString(CultureInfo.InvariantCulture),
                        AdminEditorAdminId = selection.Value.EntityId,
                        AdminAutoAssignValue = admin.AutoAssign,
                        AdminRequiredBonusValue = admin.RequiredBonusId > 0
                            ? admin.RequiredBonusId.ToString(CultureInfo.InvariantCulture)
                            : string.Empty,
                        AdminSecondaryBonusValue = admin.SecondaryBonusId > 0
                            ? admin.SecondaryBonusId.ToString(CultureInfo.InvariantCulture)
                            : string.Empty,
                        AdminTertiaryBonusValue = admin.TertiaryBonusId > 0
                            ? admin.TertiaryBonusId.ToString(CultureInfo.InvariantCulture)
                            : string.Empty,
                        AdminMinimumRankValue = admin.MinimumRankPriority > 0
                            ? admin.MinimumRankPriority.ToString(CultureInfo.InvariantCulture)
                            : string.Empty,
                        AdminBonusOptions = BuildBonusOptions(),
                        AdminMinimumRankOptions = BuildMinimumRankOptions(snapshot),
                        ShowDetailTabs = true,
                        ShowAdminEditor = true,
                        ShowLogisticsTab = true,
                        ShowFuelTab = true,
                        ShowAdminTab = true,
                        ShowSelectOnMap = false,
                        LogisticsRows = logisticsRows,
                        LogisticsFooterLeft = BuildReportFooterLeft(logisticsRows.Count, "logistics row"),
                        LogisticsFooterRight = BuildLogisticsFooterRight(logisticsSort, reportFilters),
                        FuelRows = fuelRows,
                        FuelFooterLeft = BuildReportFooterLeft(fuelRows.Count, "fuel row"),
                        FuelFooterRight = BuildFuelFooterRight(reportFilters)
                    };
                }

                // An admin id missing from snapshot.Admins breaks out to the empty view at the
                // end.
                break;
            // Fleet detail construction is delegated, with every destination, order and formation
            // choice passed through unchanged.
            case NavalOrganizationNodeType.Fleet:
                if (snapshot.Fleets.TryGetValue(selection.Value.EntityId.Id, out var fleet))
                {
                    return BuildFleetDetail(
                        snapshot,
                        selection.Value.EntityId,
                        fleet,
                        reportFilters,
                        logisticsSort,
                        selectedStandingOrderType,
                        destinationFilters,
                        destinationMode,
                        selectedDestinationType,
                        selectedActionType,
                        selectedLoadItemValue,
                        selectedDestinationId,
                        formationFilterCurrentContacts,
                        formationFilterCurrentSystem);
                }

                break;
            case NavalOrganizationNodeType.SubFleet:
                if (snapshot.SubFleets.TryGetValue(selection.Value.EntityId.Id, out var subFleet))
                {
                    _ = NavalOrganizationHierarchyProjection
                        .CountShipsInSubFleet(snapshot, selection.Value.EntityId.Id);
                    _ = NavalOrganizationHierarchyProjection.BuildNameOrFallback(
                        subFleet.Name.ToString(),
                        $"Sub-Fleet {selection.Value.EntityId.Id}");
                    // A sub-fleet gets a view with no tabs, where only ShowSelectOnMap is set, as
                    // decided by NavalOrganizationReadModel.SupportsMapFocus.
                    return new NavalOrganizationDetailView
                    {
                        ShowSelectOnMap = NavalOrganizationReadModel.SupportsMapFocus(snapshot.World, selection)
                    };
                }

                break;
            case NavalOrganizationNodeType.Ship:
                // The ship path is the only one that receives specDisplay and
                // selectedShipCombatFcId.
                if (snapshot.Ships.TryGetValue(selection.Value.EntityId.Id, out var ship))
                {
                    return BuildShipDetail(snapshot, selection.Value.EntityId, ship, specDisplay, selectedShipCombatFcId);
                }

                break;
            case NavalOrganizationNodeType.Squadron:
                if (snapshot.Squadrons.TryGetValue(selection.Value.EntityId.Id, out var squadron))
                {
                    // The squadron stores only a raw parent ship id. An EntityId is built from it,
                    // with 0 as the second constructor argument, before the ship's fleet is
                    // resolved.
                    var parentShipId = new EntityId(squadron.ParentShipEntityId, 0);
                    // When the parent ship resolves to a fleet that is also in the snapshot, the
                    // squadron shows that fleet's detail, with the fleet id rather than the
                    // squadron id as the subject.
                    if (NavalOrganizationHierarchy.TryResolveShipFleetId(snapshot.World, parentShipId, out var parentFleetId) &&
                        snapshot.Fleets.TryGetValue(parentFleetId.Id, out var parentFleet))
                    {
                        return BuildFleetDetail(
                            snapshot,
                            parentFleetId,
                            parentFleet,
                            reportFilters,
                            logisticsSort,
                            selectedStandingOrderType,
                            destinationFilters,
                            destinationMode,
                            selectedDestinationType,
                            selectedActionType,
                            selectedLoadItemValue,
                            selectedDestinationId,
                            formationFilterCurrentContacts,
                            formationFilterCurrentSystem);
                    }

                    // Otherwise, as for a sub-fleet, only map focus is set.
                    return new NavalOrganizationDetailView
                    {
                        ShowSelectOnMap = NavalOrganizationReadModel.SupportsMapFocus(snapshot.World, selection)
                    };
                }

                break;
            // A shipping line is not looked up in the snapshot. The view is created with the
            // shipping tab on, then passed to ShippingTabDataBuilder together with the world, the
            // line's id, the current tick and the ticks per year.
            case NavalOrganizationNodeType.ShippingLine:
                var shippingDetail = new NavalOrganizationDetailView
                {
                    ShowDetailTabs = true,
                    ShowShippingTab = true
                };
                Torlavan4X.Core.Features.CivilianShipping.UI.ShippingTabDataBuilder.PopulateSummaryAndTransactions(
                    shippingDetail, snapshot.World, selection.Value.EntityId.Id, snapshot.CurrentTick, snapshot.TicksPerYear);
                return shippingDetail;
        }

        // Reached by every break above: either the selected entity was not found for its node
        // type, or the node type has no case.
        return new NavalOrganizationDetailView();
    }
}
