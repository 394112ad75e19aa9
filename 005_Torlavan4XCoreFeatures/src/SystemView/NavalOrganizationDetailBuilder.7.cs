using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Systems;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    /// <summary>
    /// This builds the full fleet panel view. The movement, standing-order and formation tabs are
    /// derived from the live world. The logistics and fuel reports come from the snapshot filtered
    /// by reportFilters.
    /// </summary>
    internal static NavalOrganizationDetailView BuildFleetDetail(
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        FleetComponent fleet,
        NavalOrganizationReportFilters reportFilters,
        NavalOrganizationLogisticsSortType logisticsSort,
        AuroraStandingOrder? selectedStandingOrderType,
        Dictionary<DestinationFilterCategory, bool>? destinationFilters = null,
        DestinationMode destinationMode = DestinationMode.SystemLocations,
        DestinationType? selectedDestinationType = null,
        int selectedActionType = 0,
        string? selectedLoadItemValue = null,
        EntityId selectedDestinationId = default,
        bool formationFilterCurrentContacts = true,
        bool formationFilterCurrentSystem = true)
    {
        // The same ship can be reached more than once through the hierarchy, so duplicates are
        // removed before counting and building rows.
        var shipIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, fleetId.Id)
            .Distinct()
            .ToList();
        var fleetName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {fleetId.Id}");
        // Handles the singular case, so one ship shows as "1 ship shown".
        var footerLeft = shipIds.Count == 1 ? "1 ship shown" : $"{shipIds.Count} ships shown";
        var footerRight = string.Empty;
        var logisticsRows = BuildLogisticsReportRows(snapshot, reportFilters, logisticsSort);
        var fuelRows = BuildFuelReportRows(snapshot, reportFilters);
        // Autoroute mode offers no action types, because the destination is a whole system.
        var movementActionOptions = destinationMode == DestinationMode.Autoroute
            ? []
            : NavalOrganizationReadModel.BuildActionTypeOptions(snapshot.World, fleetId, selectedDestinationType);
        // In autoroute mode, location options come from the effective system, so a fleet without a
        // stored system id still gets options.
        var systemId = destinationMode == DestinationMode.Autoroute
            ? NavalOrganizationQueries.ResolveEffectiveSystemId(snapshot.World, fleetId, fleet.SystemEntityId)
            : fleet.SystemEntityId;
        var movementLocationOptions = NavalOrganizationReadModel.BuildMovementLocationOptions(
            snapshot.World,
            systemId,
            snapshot.RaceId,
            fleetId,
            destinationFilters,
            destinationMode);
        var movementOrderRows = BuildMovementOrderRows(snapshot.World, fleetId, snapshot.RaceId, snapshot.Registry);
        var standingOrderRows = BuildStandingOrderRows(snapshot.World, fleetId);

        var hasSurveyProgress = SurveyOrderUiSupport.TryGetActiveSurveyProgress(snapshot.World, fleetId, out var surveyProgress);

        var fleetActiveSensorsAnyOn = shipIds.Any(s => NavalOrganizationHierarchyProjection.ShipActiveSensorsIsOn(snapshot, s.Id));
        // Ships with no shield capacity are excluded. Otherwise they would stop "all raised" from
        // ever being true.
        var shipsWithShields = shipIds
            .Where(s => snapshot.ShipShields.TryGetValue(s.Id, out var shield) && shield.MaxStrength > 0d)
            .ToList();
        // A fleet with no shielded ships reports shields as not raised, rather than the vacuous
        // true that All would give.
        var fleetShieldsAllRaised = shipsWithShields.Count > 0
            && shipsWithShields.All(s => NavalOrganizationHierarchyProjection.ShipShieldsIsRaised(snapshot, s.Id));
        var showingLoadableItems = false;
        List<Dictionary<string, object?>> loadableItemRows = [];
        string? selectedLoadItemId = null;
        // Loadable items are only built once both an item-type action and a real destination have
        // been chosen. Otherwise the list stays empty.
        if (ActionDefinition.NeedsItemSelection(selectedActionType) && selectedDestinationId != EntityId.Invalid)
        {
            loadableItemRows = NavalOrganizationService.BuildLoadableItemRows(
                snapshot.World,
                fleetId,
                selectedDestinationId,
                selectedActionType,
                snapshot.Registry);
            showingLoadableItems = true;
            // The chosen item is echoed back only while the item list is showing, so a stale
            // selection is dropped when the action changes.
            selectedLoadItemId = selectedLoadItemValue;
        }

        var detail = new NavalOrganizationDetailView
        {
            SummaryRows = BuildFleetSummaryRows(snapshot, fleetId, fleet, shipIds),
            ClassSummary = BuildFleetClassSummary(snapshot, shipIds),
            FleetLocation = BuildFleetLocationText(snapshot, fleet, shipIds, fleetId.Id),
            FleetCommander = ResolveFleetCommanderText(snapshot, fleetId.Id),
            FleetSpeed = BuildFleetDataText(snapshot, fleet, shipIds),
            FleetCapacity = BuildFleetCapacityText(snapshot, shipIds),
            FleetDefaultOrders = BuildFleetDefaultOrdersText(snapshot, shipIds, fleetId.Id),
            SurveyProgressTitle = hasSurveyProgress ? surveyProgress.Title : string.Empty,
            SurveyProgressText = hasSurveyProgress ? surveyProgress.ProgressText : string.Empty,
            SurveyProgressEtaText = hasSurveyProgress ? surveyProgress.EtaText : string.Empty,
            SurveyProgressPercent = hasSurveyProgress ? surveyProgress.Percent : 0d,
            ShipListRows = BuildFleetShipRows(snapshot, fleetId, shipIds),
            ShipListFooterLeft = footerLeft,
            ShipListFooterRight = footerRight,
            HistoryRows = BuildFleetHistoryRows(fleetId),
            HistoryFooterLeft = BuildFleetHistoryFooterText(fleetId),
            OobText = BuildFleetOobText(snapshot, fleetId),
            LogisticsRows = logisticsRows,
            LogisticsFooterLeft = BuildReportFooterLeft(logisticsRows.Count, "logistics row"),
            LogisticsFooterRight = BuildLogisticsFooterRight(logisticsSort, reportFilters),
            FuelRows = fuelRows,
            FuelFooterLeft = BuildReportFooterLeft(fuelRows.Count, "fuel row"),
            FuelFooterRight = BuildFuelFooterRight(reportFilters),
            MovementOrderTypeOptions = movementActionOptions,
            MovementLocationOptions = movementLocationOptions,
            MovementRows = movementOrderRows,
            MovementFooterLeft = BuildReportFooterLeft(movementOrderRows.Count, "move order"),
            MovementFooterRight = movementOrderRows.Count == 0
                ? "Select a destination and add movement orders. Use filters to narrow destinations."
                : "Drag rows to reorder. Cycle Moves re-appends completed orders for patrol loops.",
            ShowingLoadableItems = showingLoadableItems,
            LoadableItemRows = loadableItemRows,
            SelectedLoadItemId = selectedLoadItemId,
            CycleOrdersEnabled = snapshot.World.GetEntity(fleetId) is { } cycleEntityRef
                && cycleEntityRef.Has<CycleOrders>(),
            MaxSpeedEnabled = snapshot.World.GetEntity(fleetId) is { } maxSpeedEntityRef
                && maxSpeedEntityRef.Has<FleetMovementOptions>()
                && maxSpeedEntityRef.Get<FleetMovementOptions>().UseMaximumSpeed,
            JumpCapableEnabled = snapshot.World.GetEntity(fleetId) is { } jumpEntityRef
                && jumpEntityRef.Has<FleetMovementOptions>()
                && jumpEntityRef.Get<FleetMovementOptions>().AssumeJumpCapable,
            CopyStandingOnDetach = snapshot.World.GetEntity(fleetId) is { } copyStandingEntityRef
                && copyStandingEntityRef.Has<FleetComponent>()
                && copyStandingEntityRef.Get<FleetComponent>().CopyStandingOnDetach,
            CopyConditionalOnDetach = snapshot.World.GetEntity(fleetId) is { } copyConditionalEntityRef
                && copyConditionalEntityRef.Has<FleetComponent>()
                && copyConditionalEntityRef.Get<FleetComponent>().CopyConditionalOnDetach,
            IgnoreStandingOrders = snapshot.World.GetEntity(fleetId) is { } ignoreStandingEntityRef
                && ignoreStandingEntityRef.Has<FleetComponent>()
                && ignoreStandingEntityRef.Get<FleetComponent>().IgnoreStandingOrders,
            IgnoreConditionalOrders = snapshot.World.GetEntity(fleetId) is { } ignoreConditionalEntityRef
                && ignoreConditionalEntityRef.Has<FleetComponent>()
                && ignoreConditionalEntityRef.Get<FleetComponent>().IgnoreConditionalOrders,
            ShowMovementFilters = destinationMode == DestinationMode.SystemLocations,
            ShowMovementActions = true,
            ShowMovementParameters = destinationMode == DestinationMode.SystemLocations
                && selectedActionType != 0,
            ShowParamMinDistance = destinationMode == DestinationMode.SystemLocations
                && ActionDefinition.GetParameterVisibility(selectedActionType).ShowMinDistance,
            ShowParamOrderDelay = destinationMode == DestinationMode.SystemLocations
                && selectedActionType != 0,
            ShowParamMaxItems = destinationMode == DestinationMode.SystemLocations
                && ActionDefinition.GetParameterVisibility(selectedActionType).ShowMaxItems,
            ShowParamOrbDistance = destinationMode == DestinationMode.SystemLocations
                && ActionDefinition.GetParameterVisibility(selectedActionType).ShowOrbDistance,
            ShowParamMinAvailable = destinationMode == DestinationMode.SystemLocations
                && selectedActionType != 0,
            ShowParamLoadSubUnits = destinationMode == DestinationMode.SystemLocations
                && ActionDefinition.GetParameterVisibility(selectedActionType).ShowLoadSubUnits,
            MovementDestinationMode = destinationMode,
            StandingRows = standingOrderRows,
            StandingFooterLeft = BuildReportFooterLeft(standingOrderRows.Count, "standing order"),
            StandingFooterRight = string.Empty,
            StandingTreeNodes = BuildStandingOrderTreeNodes(selectedStandingOrderType),
            StandingConditionOptions = BuildStandingConditionOptions(),
            StandingTemplateOptions = BuildStandingTemplateOptions(snapshot.World, snapshot.RaceId),
            FleetTransportedRows = BuildFleetTransportedRows(snapshot.World, fleetId, snapshot.Registry),
            AdminRows = BuildFleetAdminRows(snapshot, fleetId, fleet),
            AdminHintText = "Read-only summary of the assigned admin command. Select an admin command node to edit type, priority, home colony, or commander assignment.",
            FormationSettingsRows = BuildFormationSettingsRows(snapshot.World, fleetId, fleet),
            FormationAnchorTreeNodes = BuildFormationAnchorTree(snapshot.World, fleetId, fleet),
            FormationThreatTreeNodes = BuildFormationThreatTree(snapshot.World, fleetId, fleet, formationFilterCurrentContacts, formationFilterCurrentSystem),
            ShowFleetSummary = true,
            ShowSurveyProgress = hasSurveyProgress,
            ShowShipList = true,
            ShowDetailTabs = true,
            ShowSelectOnMap = true,
            ShowFleetTab = true,
            ShowShipListTab = true,
            ShowOobTab = true,
            ShowLogisticsTab = true,
            ShowFuelTab = true,
            ShowAdminTab = true,
            IsCivilianFleet = NavalOrganizationHierarchyProjection.IsCivilianFleet(snapshot, fleetId),
            FleetActiveSensorsAnyOn = fleetActiveSensorsAnyOn,
            FleetShieldsAllRaised = fleetShieldsAllRaised
        };

        return detail;
    }

    /// <summary>
    /// This builds the ship panel view. The snapshot supplies crew, armour and spec data, and the
    /// live world supplies ordnance, cargo and combat trees.
    /// </summary>
    internal static NavalOrganizationDetailView BuildShipDetail(
        NavalOrganizationSnapshot snapshot,
        EntityId shipId,
        ShipInstance ship,
        string specDisplay = "card",
        EntityId selectedShipCombatFcId = default)
    {
        var shipName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(
            ship.ShipName.ToString(),
            NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId.Id));
        var detail = new NavalOrganizationDetailView
        {
            ShowDetailTabs = true,
            ShowSelectOnMap = NavalOrganizationReadModel.SupportsMapFocus(
                snapshot.World,
                new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, shipId)),
            ShowShipOverviewTab = true,
            ShipActiveSensorsOn = NavalOrganizationHierarchyProjection.ShipActiveSensorsIsOn(snapshot, shipId.Id),
            ShipShieldsRaised = NavalOrganizationHierarchyProjection.ShipShieldsIsRaised(snapshot, shipId.Id),
            ShipOverviewCrewStatusRows = BuildShipOverviewCrewStatusRows(snapshot, shipId.Id),
            ShipOverviewLogisticsRows = BuildShipOverviewLogisticsRows(snapshot, shipId.Id),
            ShipOverviewOrdnanceRows = BuildShipOverviewOrdnanceRows(snapshot, shipId),
            ShipOverviewOrdnanceCapacityText = BuildShipOverviewOrdnanceCapacityText(snapshot.World, shipId),
            ShipOverviewOrdnanceCapacityPercent = BuildShipOverviewOrdnanceCapacityPercent(snapshot.World, shipId),
            ShipOverviewOrdnanceColonyOptions = BuildShipOverviewOrdnanceColonyOptions(snapshot.World, shipId),
            ShipOverviewOrdnanceDesignOptions = BuildShipOverviewOrdnanceDesignOptions(snapshot.World, shipId),
            ShipOverviewCanLoadOrdnance = BuildShipOverviewOrdnanceColonyOptions(snapshot.World, shipId).Count > 0,
            ShipOverviewCanUnloadOrdnance = OrdnanceCargoOperationService.GetLoadedOrdnanceEntries(snapshot.World, shipId).Count > 0,
            ShipOverviewCanLoadDefaultOrdnance = NavalOrganizationQueries.ShipHasOrdnanceTemplate(snapshot.World, shipId),
            ShipOverviewCargoRows = BuildShipCargoRows(snapshot.World, shipId, snapshot.Registry),
            ShipOverviewArmourCells = BuildShipArmourCells(snapshot, shipId.Id),
            ShipOverviewArmourColumnCount = NavalOrganizationQueries.ResolveArmourColumnCount(snapshot, shipId.Id),
            ShipOverviewArmourRating = NavalOrganizationQueries.ResolveArmourRating(snapshot, shipId.Id),
            ShipOverviewUnsupportedText = "Not yet modelled: auto-refuel, auto-resupply, target speed, range bands, deployment clock, crew casualties, and mothership assignment.",
            ShipCombatAssignmentTree = ShipCombatTabBuilder.BuildAssignmentTree(snapshot.World, shipId, selectedShipCombatFcId),
            ShipCombatTargetsTree = ShipCombatTabBuilder.BuildTargetsTree(snapshot.World, shipId),
            ShipOverviewClassDesignText = BuildShipClassDesignText(snapshot, shipId.Id),
            ShipOverviewSpecText = BuildShipDesignSpecText(snapshot, shipId.Id),
            ShipOverviewClassDesignChildren = BuildShipSpecContent(snapshot, shipId.Id, specDisplay),
            ShipOverviewSpecChildren = BuildShipSpecContent(snapshot, shipId.Id, specDisplay)
        };
        return detail;
    }

    private static void AppendFleetOrderText(
        long fleetId,
        Dictionary<long, List<(int orderIndex, string text)>> standingText,
        Dictionary<long, List<(int orderIndex, string text)>> conditionalText,
        IWorld world)
    {
        var standingOrders = new List<(int orderIndex, string text)>();
        foreach (var (_, order) in world.GetComponents<FleetStandingOrder>())
        {
            // Entries with a standing order type of zero or below are ignored. Orders are
            // collected as (order index, label) pairs so they can be sorted by the fleet's own
            // ordering.
            if (order.FleetEntityId != fleetId || order.StandingOrderType <= 0)
                continue;
            var label = FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            standingOrders.Add((order.OrderIndex, label));
        }

        var conditionalOrders = new List<(int orderIndex, string text)>();
        foreach (var (_, order) in world.GetComponents<FleetConditionalOrder>())
        {
            if (order.FleetEntityId != fleetId || order.StandingOrderType <= 0)
                continue;
            var conditionLabel = FleetOrderRegistry.GetDisplayName((AuroraFleetCondition)order.ConditionType);
            var orderLabel = FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            conditionalOrders.Add((order.OrderIndex, $"if {conditionLabel}, {orderLabel}"));
        }

        // A fleet with no orders gets no entry in the dictionary, rather than an empty list, so
        // callers can test for presence.
        if (standingOrders.Count > 0)
        {
            standingOrders.Sort((a, b) => a.orderIndex.CompareTo(b.orderIndex));
            standingText[fleetId] = standingOrders;
        }

        if (conditionalOrders.Count > 0)
        {
            conditionalOrders.Sort((a, b) => a.orderIndex.CompareTo(b.orderIndex));
            conditionalText[fleetId] = conditionalOrders;
        }
    }

    /// <summary>
    /// Only stockpile entries with a positive amount for the given colony are listed. Amounts are
    /// truncated to whole units and shown with group separators.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildLoadableColonyCargoRows(IWorld world, long colonyId, Torlavan.Api.Data.IGameRegistry registry)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var (_, stock) in world.GetComponents<ColonyStockpileComponent>())
        {
            if (stock.ColonyId.Id != colonyId || stock.Amount <= 0)
                continue;

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = stock.ResourceHandle.ToString(),
                ["name"] = NavalOrganizationQueries.ResolveResourceName(stock.ResourceHandle, registry),
                ["quantity"] = ((long)stock.Amount).ToString("N0")
            });
        }

        return rows;
    }
}
