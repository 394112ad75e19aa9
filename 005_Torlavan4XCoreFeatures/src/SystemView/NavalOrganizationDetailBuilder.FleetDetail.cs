/*
 * Builds the detail views for a selected fleet or ship in the naval organization panel from a
 * snapshot and its live world. BuildFleetDetail collects the fleet's ship ids once, then calls
 * many row and text builders and fills a single NavalOrganizationDetailView; its option flags are
 * read directly from the fleet entity's components. Movement order rows come from the fleet's
 * orbital waypoints in queue order. Explore and orbit-sequence actions held by one ship of the
 * fleet are matched to their nearest waypoint to label each row and list its actions. Rows are
 * renumbered to their position before their reorder menus are built, so the menu indices are row
 * positions and not queue indices. Rows are string-keyed dictionaries whose values are mostly
 * preformatted strings.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Systems;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.GalaxyVisibility;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Orbital.Components;
using Torlavan4X.Core.Features.Orbital.Data;
using Torlavan4X.Core.Features.Orbital.Systems;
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
    /// Builds every tab of the fleet view in one pass. The optional arguments carry the panel's
    /// current choices: destination filters and mode shape the movement tab, selectedActionType and
    /// selectedDestinationId decide whether loadable items are listed, and the two formation flags
    /// narrow the threat tree. With the defaults, destinations are system locations and no action
    /// is chosen (0). The movement parameter fields then stay hidden, and no loadable items are
    /// built.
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
        // Distinct drops a ship that the enumeration yields more than once, so the footer count
        // and the per-ship aggregates below count each ship only once.
        var shipIds = NavalOrganizationHierarchyProjection.EnumerateShipIdsForFleet(snapshot, fleetId.Id)
            .Distinct()
            .ToList();
        var fleetName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {fleetId.Id}");
        // Worked cases: one ship gives "1 ship shown", and zero or three ships give "0 ships
        // shown" or "3 ships shown".
        var footerLeft = shipIds.Count == 1 ? "1 ship shown" : $"{shipIds.Count} ships shown";
        var footerRight = string.Empty;
        // The logistics and fuel reports take no fleet argument; their rows depend only on the
        // snapshot and the report filters.
        var logisticsRows = BuildLogisticsReportRows(snapshot, reportFilters, logisticsSort);
        var fuelRows = BuildFuelReportRows(snapshot, reportFilters);
        // Autoroute mode offers no action types. The parameter flags set further down are likewise
        // false whenever the mode is not SystemLocations.
        var movementActionOptions = destinationMode == DestinationMode.Autoroute
            ? []
            : NavalOrganizationReadModel.BuildActionTypeOptions(snapshot.World, fleetId, selectedDestinationType);
        // In Autoroute mode, destinations are listed for the system resolved by the
        // effective-system query. System-location mode uses the system id stored on the fleet
        // component as it is.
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
        var movementOrderRows = BuildMovementOrderRows(snapshot.World, fleetId, snapshot.RaceId);
        var standingOrderRows = BuildStandingOrderRows(snapshot.World, fleetId);

        // When no survey is active, the four survey fields fall back to empty text and a percent
        // of 0, and ShowSurveyProgress is false.
        var hasSurveyProgress = SurveyOrderUiSupport.TryGetActiveSurveyProgress(snapshot.World, fleetId, out var surveyProgress);

        // A single ship with active sensors on makes the fleet flag true. An empty ship list gives
        // false.
        var fleetActiveSensorsAnyOn = shipIds.Any(s => NavalOrganizationHierarchyProjection.ShipActiveSensorsIsOn(snapshot, s.Id));
        // Only ships whose shield record has a positive maximum strength count here, so an
        // unshielded ship does not block "all raised". Example: three ships, two shielded and both
        // raised, one with no shield, gives true. With no shielded ship the Count check keeps the
        // flag false, because All on an empty list would return true.
        var shipsWithShields = shipIds
            .Where(s => snapshot.ShipShields.TryGetValue(s.Id, out var shield) && shield.MaxStrength > 0d)
            .ToList();
        var fleetShieldsAllRaised = shipsWithShields.Count > 0
            && shipsWithShields.All(s => NavalOrganizationHierarchyProjection.ShipShieldsIsRaised(snapshot, s.Id));
        var showingLoadableItems = false;
        List<Dictionary<string, object?>> loadableItemRows = [];
        string? selectedLoadItemId = null;
        // Loadable items are built only when the chosen action needs an item and a destination has
        // been picked. Otherwise the list stays empty and the flag false. The incoming
        // selectedLoadItemValue is passed on only in that case, so a selection is dropped once the
        // action no longer needs items.
        if (ActionDefinition.NeedsItemSelection(selectedActionType) && selectedDestinationId != EntityId.Invalid)
        {
            loadableItemRows = NavalOrganizationService.BuildLoadableItemRows(
                snapshot.World,
                fleetId,
                selectedDestinationId,
                selectedActionType,
                snapshot.Registry);
            showingLoadableItems = true;
            selectedLoadItemId = selectedLoadItemValue;
        }

        // Each flag near the end looks up the fleet entity in the world again. When the entity or
        // its component is absent, the flag is false and nothing throws. The parameter fields show
        // only in SystemLocations mode. Order delay and minimum available appear for any non-zero
        // action. Minimum distance, maximum items, orbit distance and load sub-units follow the
        // visibility returned for that action type.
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
            HistoryRows = BuildFleetHistoryRows(snapshot.World, fleetId),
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
    /// Fills only the ship overview and combat tab fields; the fleet-only fields of the view keep
    /// their defaults. specDisplay, "card" by default, is passed to both spec content builders.
    /// selectedShipCombatFcId chooses the selection in the combat assignment tree. Loading ordnance
    /// is offered when at least one colony option exists. Unloading is offered when the ship has
    /// loaded entries, and default loading when the ship has an ordnance template.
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

    /// <summary>
    /// Collects one fleet's standing and conditional orders as display text sorted by OrderIndex
    /// and stores them under the fleet id. An entry is written only when the fleet has at least one
    /// order of that kind, so a missing key means none. An existing entry for the fleet is
    /// replaced, not merged. Each call scans every order component in the world.
    /// </summary>
    private static void AppendFleetOrderText(
        long fleetId,
        Dictionary<long, List<(int orderIndex, string text)>> standingText,
        Dictionary<long, List<(int orderIndex, string text)>> conditionalText,
        IWorld world)
    {
        var standingOrders = new List<(int orderIndex, string text)>();
        foreach (var (_, order) in world.GetComponents<FleetStandingOrder>())
        {
            // Orders of another fleet, and orders whose type is zero or negative, are left out.
            if (order.FleetEntityId != fleetId || order.StandingOrderType <= 0)
                continue;
            var label = FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            standingOrders.Add((order.OrderIndex, label));
        }

        var conditionalOrders = new List<(int orderIndex, string text)>();
        foreach (var (_, order) in world.GetComponents<FleetConditionalOrder>())
        {
            // Conditional orders are filtered by their order type, not their condition type, so a
            // conditional with no order to run is skipped. Example: condition label A with order
            // label B gives the text "if A, B".
            if (order.FleetEntityId != fleetId || order.StandingOrderType <= 0)
                continue;
            var conditionLabel = FleetOrderRegistry.GetDisplayName((AuroraFleetCondition)order.ConditionType);
            var orderLabel = FleetOrderRegistry.GetDisplayName((AuroraStandingOrder)order.StandingOrderType);
            conditionalOrders.Add((order.OrderIndex, $"if {conditionLabel}, {orderLabel}"));
        }

        if (standingOrders.Count > 0)
        {
            // Sorting by OrderIndex makes the text follow queue order, whatever order the world
            // enumerates the components in.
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
    /// Offers as formation anchors every other fleet of the same race except civilian fleets. The
    /// first pass builds the civilian set from the fleet reference of each ship carrying
    /// CivilianShip, skipping fleet id 0.
    /// </summary>
    private static List<TreeNodeDefinition> BuildFormationAnchorTree(IWorld world, EntityId fleetId, FleetComponent fleet)
    {
        var civilianFleetIds = new HashSet<long>();
        world.ForEach((EntityId _, ref CivilianShip civilian, ref ShipFleetRef civilianFleetRef) =>
        {
            if (civilianFleetRef.FleetEntityId != 0)
                civilianFleetIds.Add(civilianFleetRef.FleetEntityId);
        });

        var fleetRaceId = fleet.RaceEntityId;
        var nodes = new List<TreeNodeDefinition>();
        foreach (var (candidateId, candidate) in world.GetComponents<FleetComponent>())
        {
            if (candidate.RaceEntityId != fleetRaceId || candidateId.Id == fleetId.Id)
                continue;
            if (civilianFleetIds.Contains(candidateId.Id))
                continue;
            // The label is the fleet's name. DataId and the command payload hold the id as
            // invariant-culture digits, so the command receives the same text in any culture.
            nodes.Add(new TreeNodeDefinition
            {
                Text = candidate.Name.ToString(),
                DataId = candidateId.Id.ToString(CultureInfo.InvariantCulture),
                Command = "core.naval_org.select_formation_anchor",
                CommandPayload = new { nodeId = candidateId.Id.ToString(CultureInfo.InvariantCulture) }
            });
        }

        // Names are compared ordinally without case. List.Sort is not stable, so fleets with equal
        // names have no fixed order.
        nodes.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase));
        return nodes;
    }

    /// <summary>
    /// Mixes sensor contacts and fleets of other races into one list, sorted by label at the end.
    /// BuildFleetDetail passes both filters as true by default.
    /// </summary>
    private static List<TreeNodeDefinition> BuildFormationThreatTree(IWorld world, EntityId fleetId, FleetComponent fleet, bool filterCurrentContacts, bool filterCurrentSystem)
    {
        // When the effective system resolves to 0 or less, the system filter is skipped for both
        // contacts and fleets, so every location passes.
        var fleetSystemId = NavalOrganizationQueries.ResolveEffectiveSystemId(world, fleetId, fleet.SystemEntityId);
        var nodes = new List<TreeNodeDefinition>();

        foreach (var (contactId, contact) in world.GetComponents<SensorContact>())
        {
            // With the contacts filter on, only contacts held by this fleet's race are kept. With
            // it off, contacts of every faction are listed.
            if (filterCurrentContacts && contact.DetectingFactionId != fleet.RaceEntityId)
                continue;
            if (filterCurrentSystem && fleetSystemId > 0 && contact.SystemId != fleetSystemId)
                continue;

            // Ship contacts also show their speed, for example "Ship Contact 42 (Speed 1500)".
            // Other contact types show only the id.
            var label = contact.ContactType == ContactType.Ship
                ? $"Ship Contact {contact.ContactId} (Speed {contact.Speed})"
                : $"Contact {contact.ContactId}";

            // The label shows ContactId, while DataId and the payload carry the entity id of the
            // contact component, which is what the select command receives.
            nodes.Add(new TreeNodeDefinition
            {
                Text = label,
                DataId = contactId.Id.ToString(CultureInfo.InvariantCulture),
                Command = "core.naval_org.select_formation_threat",
                CommandPayload = new { nodeId = contactId.Id.ToString(CultureInfo.InvariantCulture) }
            });
        }

        // The detection index is built only when the contacts filter is on. A null index disables
        // the detection check in the loop below.
        var detected = filterCurrentContacts ? DetectedEntitiesIndex.Build(world) : null;
        foreach (var (candidateId, candidate) in world.GetComponents<FleetComponent>())
        {
            // Every fleet of another race is offered as a threat; with the contacts filter on,
            // only the fleets the race currently detects.
            if (candidate.RaceEntityId == fleet.RaceEntityId)
                continue;
            if (detected != null && !detected.IsDetected(fleet.RaceEntityId, candidateId.Id))
                continue;
            if (filterCurrentSystem && fleetSystemId > 0 && candidate.SystemEntityId != fleetSystemId)
                continue;

            nodes.Add(new TreeNodeDefinition
            {
                Text = $"Fleet: {candidate.Name}",
                DataId = candidateId.Id.ToString(CultureInfo.InvariantCulture),
                Command = "core.naval_org.select_formation_threat",
                CommandPayload = new { nodeId = candidateId.Id.ToString(CultureInfo.InvariantCulture) }
            });
        }

        // Contacts and fleets are sorted together by label, so the "Contact", "Fleet:" and "Ship
        // Contact" entries group by their prefix.
        nodes.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase));
        return nodes;
    }

    /// <summary>
    /// Lists what the fleet carries: first one row per installation type, then one row per resource
    /// handle, each with string id, name and quantity. Counts from several ships merge into one
    /// fleet total. For example, ships carrying 2 and 3 of the same installation give a single row
    /// with quantity "5".
    /// </summary>
    private static List<Dictionary<string, object?>> BuildFleetTransportedRows(IWorld world, EntityId fleetId, IGameRegistry registry)
    {
        var rows = new List<Dictionary<string, object?>>();
        // The id is converted to the long form that ShipFleetRef.FleetEntityId is compared with in
        // both passes.
        var fleetEntityId = NavalOrganizationService.NormalizeLongId(fleetId);
        var seen = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        var seenResources = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);

        // Installations loaded as ship cargo
        foreach (var (shipId, fleetRef) in world.GetComponents<ShipFleetRef>())
        {
            if (fleetRef.FleetEntityId != fleetEntityId)
                continue;

            var shipEntity = world.GetEntity(shipId);
            if (shipEntity is not { } shipRef || !shipRef.Has<ShipInstallationCargo>())
                continue;

            var installationCargo = shipRef.Get<ShipInstallationCargo>();
            // Only the types returned by the registry are checked, so installation cargo of any
            // other type does not appear.
            var transportableTypes = InstallationCargoPointRegistry.GetTransportableTypes();
            foreach (var installationType in transportableTypes)
            {
                var qty = installationCargo.GetQuantity(installationType);
                if (qty <= 0)
                    continue;

                // The row id is the installation type's numeric value as a string.
                var id = ((int)installationType).ToString();
                // Rows are keyed by installation type, so a later ship carrying a type adds its
                // count to the existing row. The quantity shown is the fleet total.
                if (seen.TryGetValue(id, out var installationRow))
                {
                    // The quantity is kept as a string for display, so merging parses it back: "2"
                    // plus 3 becomes "5".
                    installationRow["quantity"] = (int.Parse((string)installationRow["quantity"]!) + qty).ToString();
                    continue;
                }

                var name = InstallationCargoPointRegistry.GetDisplayName(installationType);
                // Cargo points are divided by 25000 and shown with up to two decimals: 37500 gives
                // "1.5" and 50000 gives "2". The name then reads "<name> (1.5)".
                var points = (InstallationCargoPointRegistry.GetCargoPoints(installationType) / 25000d).ToString("0.##");
                rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["name"] = $"{name} ({points})",
                    ["quantity"] = qty.ToString()
                });
                // The seen map holds the same dictionary instance that was added to rows, so a
                // later merge through seen changes the listed row in place.
                seen[id] = rows[^1];
            }
        }

        // Regular cargo
        foreach (var (shipId, fleetRef) in world.GetComponents<ShipFleetRef>())
        {
            if (fleetRef.FleetEntityId != fleetEntityId)
                continue;

            // Every ShipCargoEntry in the world is scanned once per fleet ship and filtered by
            // ship id. Entries with an amount of zero or less are skipped.
            foreach (var (_, entry) in world.GetComponents<ShipCargoEntry>())
            {
                if (entry.ShipEntityId.Id != shipId.Id || entry.Amount <= 0)
                    continue;

                var id = entry.ResourceHandle.ToString();
                // Resource handles have their own "seen" map, apart from installation type numbers.
                // A second ship's cargo of the same resource adds to the existing row, so the
                // quantity shown is the fleet total.
                if (seenResources.TryGetValue(id, out var resourceRow))
                {
                    // N0 writes group separators in the current culture, and NumberStyles.Number
                    // parses them back in that same culture. Example: 1500 plus 2000 gives "3,500"
                    // where the culture groups with commas. The long cast truncates the amount, so
                    // 12.9 counts as 12.
                    resourceRow["quantity"] = (long.Parse((string)resourceRow["quantity"]!, NumberStyles.Number) + (long)entry.Amount).ToString("N0");
                    continue;
                }

                rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["name"] = NavalOrganizationQueries.ResolveResourceName(entry.ResourceHandle, registry),
                    ["quantity"] = ((long)entry.Amount).ToString("N0")
                });
                seenResources[id] = rows[^1];
            }
        }

        return rows;
    }

    /// <summary>
    /// Gives one row per stockpile component of the colony with a positive amount. Rows are not
    /// merged, so two components with the same handle give two rows. Amounts are truncated to long
    /// and formatted with N0.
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

    /// <summary>
    /// The waypoint-to-action maps are built once, before the loop, and every row reads from them.
    /// Rows first carry the queue index and are renumbered to their position at the end.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildMovementOrderRows(
        IWorld world,
        EntityId fleetId,
        EntityId viewerFactionId)
    {
        var exploreActionIndexByWaypoint = BuildExploreActionIndexByWaypoint(world, fleetId);
        var actionDetailsByWaypoint = BuildActionDetailsByWaypoint(world, fleetId);
        // Only orbital orders that do not orbit a fleet are listed, in OrderIndex order. OrderBy
        // is stable, so equal indices keep their enumeration order.
        var waypoints = world.GetComponents<FleetWaypoint>()
            .Where(pair => pair.Component.FleetEntityId == fleetId.Id
                && pair.Component.OrderCategory == MovementOrderCategory.Orbital
                && pair.Component.OrbitType != (int)OrbitType.Fleet)
            .OrderBy(pair => pair.Component.OrderIndex)
            .ToList();

        // Jump point labels are built once per call from the viewer faction's side and are used
        // only by the local display-text function below.
        var jumpPointDisplay = JumpPointDisplaySupport.Build(world, viewerFactionId);
        var rows = new List<Dictionary<string, object?>>(waypoints.Count);
        foreach (var (waypointId, waypoint) in waypoints)
        {
            // The secondary state belongs to the whole fleet, so it gives the same answer for
            // every waypoint in this loop.
            var isJumping = ActionWaypointExecutionService.ResolveFleetSecondaryState(
                world, fleetId.Id) == FleetSecondaryState.Jumping;
            var targetPosition = OrbitDestinationResolver.ResolveTargetPosition(world, waypoint);
            OrbitDestinationResolver.TryResolveTargetPositionAt(world, waypoint, 0f, true, out var etaPosition);
            // The ETA is chosen in this order. If the fleet is jumping and a jump position
            // resolves, the time is to that position at dropout speed. Otherwise, if a routed
            // position resolves at time 0, the time is to its node. If neither resolves, a planner
            // estimate for the waypoint is used.
            var secondsToWaypoint = isJumping && OrbitDestinationResolver.TryResolveJumpPosition(world, waypoint, out var jumpPosition)
                ? FleetMovementPlanner.ResolveSecondsToPositionWithSpeed(world, fleetId.Id, jumpPosition.X, jumpPosition.Y, DropoutSpeedMode.DropoutSpeed)
                : etaPosition is { } routedPosition
                    ? FleetMovementPlanner.ResolveSecondsToPosition(world, fleetId.Id, routedPosition.Node.X, routedPosition.Node.Y)
                    : FleetMovementPlanner.ResolveEstimatedFleetSecondsToWaypoint(world, fleetId, waypoint);
            var barText = ResolveWaypointBarText(world, waypoint, targetPosition);
            var orderLocationText = ResolveWaypointDisplayText(world, waypoint);

            // Labels use the target id, e.g. "Body #12" or "Point 12". Orbit types not listed read
            // "Order #12".
            var description = string.Empty;
            if (waypoint.OrderCategory == MovementOrderCategory.Orbital)
            {
                description = waypoint.OrbitType switch
                {
                    (int)OrbitType.Body => $"Body #{waypoint.TargetEntityId}",
                    (int)OrbitType.Wreck => $"Wreck #{waypoint.TargetEntityId}",
                    (int)OrbitType.Nebula => $"Nebula #{waypoint.TargetEntityId}",
                    (int)OrbitType.PointOfInterest => $"Point {waypoint.TargetEntityId}",
                    _ => $"Order #{waypoint.TargetEntityId}"
                };
            }

            var actionSequence = waypoint.OrderCategory == MovementOrderCategory.Orbital
                ? ResolveOrbitalActionSequenceLabel(waypoint, exploreActionIndexByWaypoint, world)
                : $"X{0}";

            // "waypointIndex" holds the queue index only until RenumberMovementOrderRows replaces
            // it with the row position.
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = ((long)waypointId.Id).ToString(),
                ["waypointIndex"] = waypoint.OrderIndex,
                ["displayIndex"] = string.Empty,
                ["orderText"] = orderLocationText,
                ["orderType"] = waypoint.OrderLabel,
                ["actionSequence"] = actionSequence,
                ["secondsToWaypoint"] = $"{secondsToWaypoint:0.0}",
                ["progressPercent"] = FormatPercent(waypoint.GetProgress()),
                ["barText"] = barText,
                ["barFillPercent"] = FormatPercent(waypoint.GetProgress()),
                ["barEmptyPercent"] = FormatPercent(1f - waypoint.GetProgress()),
                ["orderDescription"] = description,
                ["actionDetails"] = BuildActionDetailBoxes(actionDetailsByWaypoint, (long)waypointId.Id)
            });
        }

        // The trailing row is appended before renumbering, so it gets a position too. Menus are
        // built last, so rowCount includes it and the last row's Move Down is disabled correctly.
        EnsureTrailingStationaryMovementOrder(world, fleetId, exploreActionIndexByWaypoint, actionDetailsByWaypoint, waypoints, rows);
        RenumberMovementOrderRows(rows);
        // Each row's menu moves or removes its order, named by the waypoint id.
        foreach (var row in rows)
            DataGridRowHelper.AddContextMenuItems(row, BuildMovementOrderMenu(row, rows.Count));

        return rows;

        // This local function captures jumpPointDisplay and, inside this method, hides the static
        // method of the same name. A point-of-interest order with a jump point entry shows that
        // entry's FullLabel.
        string ResolveWaypointDisplayText(IWorld world, FleetWaypoint waypoint)
        {
            if (waypoint.OrderCategory == MovementOrderCategory.Orbital
                && waypoint.OrbitType == (int)OrbitType.PointOfInterest)
            {
                // If the built value is not a Dictionary<long, JumpPointDisplayEntry>, an empty
                // one is used, and the text comes from the location resolver.
                var surveyNames = jumpPointDisplay as Dictionary<long, JumpPointDisplayEntry> ?? [];
                if (surveyNames.TryGetValue(waypoint.TargetEntityId, out var entry))
                    return entry.FullLabel;
            }

            return OrbitDestinationResolver.ResolveLocationDisplayText(world, waypoint);
        }
    }

    /// <summary>
    /// Appends an "Ongoing Actions" row with an ETA of "0.0" for a final queued order the fleet
    /// already sits at. It returns unchanged when the fleet entity is missing, has no position, has
    /// no waypoints, or a row with the same id already exists. The row text comes from the static
    /// display method, so no jump point label is used here.
    /// </summary>
    private static void EnsureTrailingStationaryMovementOrder(
        IWorld world,
        EntityId fleetId,
        Dictionary<long, int> exploreActionIndexByWaypoint,
        Dictionary<long, List<(int actionOrder, string actionType, int load, int unload)>> actionDetailsByWaypoint,
        List<(EntityId componentId, FleetWaypoint component)> waypoints,
        List<Dictionary<string, object?>> rows)
    {
        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity is not { } fleetRef || !fleetRef.Has<PositionComponent>() || waypoints.Count == 0)
            return;

        var fleetPosition = fleetRef.Get<PositionComponent>();
        var trailing = FindTrailingStationaryMovement(fleetPosition, waypoints);
        if (trailing is null)
            return;

        var (componentId, waypoint) = trailing.Value;
        // The existing rows are checked by comparing id strings ordinally.
        if (rows.Any(row => string.Equals(row.GetValueOrDefault("id")?.ToString(), ((long)componentId.Id).ToString(), StringComparison.Ordinal)))
            return;

        var orderText = ResolveWaypointDisplayText(world, waypoint);
        var actionSequence = ResolveOrbitalActionSequenceLabel(waypoint, exploreActionIndexByWaypoint, world);

        rows.Add(new Dictionary<string, object?>
        {
            ["id"] = ((long)componentId.Id).ToString(),
            ["waypointIndex"] = waypoint.OrderIndex,
            ["displayIndex"] = string.Empty,
            ["orderText"] = orderText,
            ["orderType"] = waypoint.OrderLabel,
            ["actionSequence"] = actionSequence,
            ["secondsToWaypoint"] = "0.0",
            ["progressPercent"] = FormatPercent(waypoint.GetProgress()),
            ["barText"] = "Ongoing Actions",
            ["barFillPercent"] = FormatPercent(waypoint.GetProgress()),
            ["barEmptyPercent"] = FormatPercent(1f - waypoint.GetProgress()),
            ["orderDescription"] = $"Order #{waypoint.TargetEntityId}",
            ["actionDetails"] = BuildActionDetailBoxes(actionDetailsByWaypoint, (long)componentId.Id)
        });
    }

    /// <summary>
    /// The loop body either returns or breaks on its first pass, so the result is the last waypoint
    /// or null. The last waypoint is returned only when it is orbital and its coordinates equal the
    /// fleet position exactly. Example: waypoint at (100, 50) and fleet at (100, 50) returns it,
    /// while a fleet at (100.01, 50) gives null.
    /// </summary>
    private static (EntityId componentId, FleetWaypoint component)? FindTrailingStationaryMovement(
        PositionComponent fleetPosition,
        List<(EntityId componentId, FleetWaypoint component)> waypoints)
    {
        for (var index = waypoints.Count - 1; index >= 0; index--)
        {
            var entry = waypoints[index];
            if (!IsTerminalOrbitalMovementOrder(entry.component, fleetPosition, entry.component))
                break;

            var (componentId, waypoint) = entry;
            FleetWaypoint? nextWaypoint = index < waypoints.Count - 1 ? waypoints[index + 1].component : null;
            if (!IsTerminalOrbitalMovementOrder(waypoint, fleetPosition, nextWaypoint))
                break;

            return (componentId, waypoint);
        }

        return null;
    }

    /// <summary>
    /// Example: rows holding queue indices 4, 7 and 9 become 0, 1 and 2 with display text "1.",
    /// "2." and "3.". The reorder menus therefore send row positions.
    /// </summary>
    private static void RenumberMovementOrderRows(List<Dictionary<string, object?>> rows)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            rows[index]["waypointIndex"] = index;
            rows[index]["displayIndex"] = $"{index + 1}.";
        }
    }

    /// <summary>
    /// Text priority: a non-blank body action text first, then the destination coordinates to one
    /// decimal such as "12.3,-4.0", and last the order label followed by the target id.
    /// </summary>
    private static string ResolveWaypointBarText(IWorld world, FleetWaypoint waypoint, PositionComponent? destinationPosition)
    {
        if (OrbitDestinationResolver.TryResolveBodyAction(world, waypoint, out var actionText)
            && !string.IsNullOrWhiteSpace(actionText))
            return actionText;

        return destinationPosition is { } resolved
            ? $"{resolved.X:0.0},{resolved.Y:0.0}"
            : $"{waypoint.OrderLabel} {waypoint.TargetEntityId}";
    }

    /// <summary>
    /// Returns an empty dictionary when the waypoint has no matched actions. Otherwise it holds one
    /// key, "0", whose value is an array of boxes sorted by action order.
    /// </summary>
    internal static Dictionary<string, object?> BuildActionDetailBoxes(
        Dictionary<long, List<(int actionOrder, string actionType, int load, int unload)>> actionDetailsByWaypoint,
        long waypointId)
    {
        if (!actionDetailsByWaypoint.TryGetValue(waypointId, out var details))
            return [];

        var sorted = new List<Dictionary<string, object?>>(details.Count);
        var visibleActions = details.OrderBy(item => item.actionOrder).ToList();
        // Each box points to the next box's order. Example: actions with orders 3 and 1 sort to 1,
        // 3. Box 1 gets nextLabel "3:", and the last box gets an empty label.
        for (var index = 0; index < visibleActions.Count; index++)
        {
            var detail = visibleActions[index];
            sorted.Add(new Dictionary<string, object?>
            {
                ["order"] = detail.actionOrder,
                ["type"] = detail.actionType,
                ["load"] = $"Load {detail.load}",
                ["unload"] = $"Unload {detail.unload}",
                ["nextLabel"] = index + 1 < visibleActions.Count ? $"{visibleActions[index + 1].actionOrder}:" : string.Empty
            });
        }

        var dict = new Dictionary<string, object?>();
        if (sorted.Count > 0)
            dict["0"] = sorted.ToArray();
        return dict;
    }

    /// <summary>
    /// The actions are read from the first fleet ship, in component enumeration order, that holds
    /// ShipMovementResources. Its action list stands for the whole fleet. When no ship has it, the
    /// map is empty, and every sequence label reads "X0".
    /// </summary>
    private static Dictionary<long, int> BuildExploreActionIndexByWaypoint(IWorld world, EntityId fleetId)
    {
        var controller = world.GetComponents<ShipFleetRef>()
            .Where(pair => pair.Component.FleetEntityId == (long)fleetId.Id
                && pair.Id.Id != 0
                && pair.Component.FleetEntityId == (long)fleetId.Id)
            .Select(pair => world.GetEntity(new EntityId(pair.Id.Id)))
            .FirstOrDefault(entity => entity is { } ref_ && ref_.Has<ShipMovementResources>());

        if (controller is not { } controllerRef || !controllerRef.Has<ShipMovementResources>())
            return [];

        var actions = controllerRef.Get<ShipMovementResources>().Actions;
        var indexByWaypoint = new Dictionary<long, int>();
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            // Explore actions always count. Orbit actions count only when their order type is
            // Sequence.
            if (action.ActionId != ActionIds.Explore && action.ActionId != ActionIds.Orbit)
                continue;
            if (action.ActionId == ActionIds.Orbit && action.OrderType != ActionOrderType.Sequence)
                continue;

            var nearestId = ResolveNearestActionWaypointId(world, fleetId, action.TargetPosition);
            // The first action in list order that maps to a waypoint sets its index, and later
            // actions for the same waypoint are ignored. An id of 0 means no waypoint resolved.
            if (nearestId > 0 && !indexByWaypoint.ContainsKey(nearestId))
                indexByWaypoint[nearestId] = action.OrderIndex;
        }

        return indexByWaypoint;

        // Finds the nearest fleet waypoint by squared distance; comparing squares gives the same
        // order as comparing distances. Ties keep the earlier waypoint because equal distances are
        // skipped. Example: an action at (10, 0) with waypoints at (12, 0), d² 4, and (7, 0), d²
        // 9, picks the first. Waypoints whose target cannot be resolved are skipped.
        static long ResolveNearestActionWaypointId(IWorld world, EntityId fleetId, PositionComponent actionTarget)
        {
            long bestId = 0;
            var bestDistanceSquared = float.MaxValue;
            var hasBest = false;

            foreach (var (waypointId, waypoint) in world.GetComponents<FleetWaypoint>())
            {
                if (waypoint.FleetEntityId != (long)fleetId.Id
                    || waypoint.OrderCategory != MovementOrderCategory.Orbital
                    || waypoint.OrbitType == (int)OrbitType.Fleet
                    || !OrbitDestinationResolver.TryResolveTargetPosition(world, waypoint, out var targetPosition))
                {
                    continue;
                }

                var dx = targetPosition.X - actionTarget.X;
                var dy = targetPosition.Y - actionTarget.Y;
                var distanceSquared = (dx * dx) + (dy * dy);
                if (hasBest && distanceSquared >= bestDistanceSquared)
                    continue;

                hasBest = true;
                bestDistanceSquared = distanceSquared;
                bestId = (long)waypointId.Id;
            }

            return bestId;
        }
    }

    /// <summary>
    /// Uses the same controlling ship and action filter as the explore index, but keeps every
    /// matching action under its nearest waypoint, in action-list order. BuildActionDetailBoxes
    /// later sorts them by order. The waypoint list is loaded once and reused for each action.
    /// </summary>
    private static Dictionary<long, List<(int actionOrder, string actionType, int load, int unload)>> BuildActionDetailsByWaypoint(
        IWorld world,
        EntityId fleetId)
    {
        var controller = world.GetComponents<ShipFleetRef>()
            .Where(pair => pair.Component.FleetEntityId == (long)fleetId.Id
                && pair.Id.Id != 0
                && pair.Component.FleetEntityId == (long)fleetId.Id)
            .Select(pair => world.GetEntity(new EntityId(pair.Id.Id)))
            .FirstOrDefault(entity => entity is { } ref_ && ref_.Has<ShipMovementResources>());

        if (controller is not { } controllerRef || !controllerRef.Has<ShipMovementResources>())
            return [];

        var actions = controllerRef.Get<ShipMovementResources>().Actions;
        var waypoints = world.GetComponents<FleetWaypoint>().ToList();

        var result = new Dictionary<long, List<(int, string, int, int)>>();
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            if (action.ActionId != ActionIds.Explore && action.ActionId != ActionIds.Orbit)
                continue;
            if (action.ActionId == ActionIds.Orbit && action.OrderType != ActionOrderType.Sequence)
                continue;

            var nearestWaypointId = FindNearestWaypointIdForTarget(world, fleetId, waypoints, action.TargetPosition);
            if (nearestWaypointId <= 0)
                continue;

            if (!result.TryGetValue(nearestWaypointId, out var details))
            {
                details = [];
                result[nearestWaypointId] = details;
            }

            details.Add((action.OrderIndex, ActionOrderPresentation.ResolveActionTypeLabel(action), action.LoadOrder, action.UnloadOrder));
        }

        return result;

        // Uses the same nearest rule as the explore index, over the preloaded list: the earlier
        // waypoint wins a tie, and 0 comes back when no waypoint qualifies.
        static long FindNearestWaypointIdForTarget(IWorld world, EntityId fleetId, List<(EntityId componentId, FleetWaypoint component)> waypoints, PositionComponent actionTarget)
        {
            var bestWaypointId = 0L;
            var bestDistanceSquared = float.MaxValue;
            var hasMatch = false;

            foreach (var (waypointComponentId, waypoint) in waypoints)
            {
                if (waypoint.FleetEntityId != (long)fleetId.Id
                    || waypoint.OrderCategory != MovementOrderCategory.Orbital
                    || waypoint.OrbitType == (int)OrbitType.Fleet)
                {
                    continue;
                }

                if (!OrbitDestinationResolver.TryResolveTargetPosition(
                    world,
                    waypoint,
                    out var targetPosition))
                {
                    continue;
                }

                var dx = targetPosition.X - actionTarget.X;
                var dy = targetPosition.Y - actionTarget.Y;
                var distanceSquared = (dx * dx) + (dy * dy);
                if (hasMatch && distanceSquared >= bestDistanceSquared)
                    continue;

                hasMatch = true;
                bestDistanceSquared = distanceSquared;
                bestWaypointId = (long)waypointComponentId.Id;
            }

            return bestWaypointId;
        }
    }

    /// <summary>
    /// A fraction as a whole percent, e.g. 0.25 gives "25%".
    /// </summary>
    private static string FormatPercent(float fraction)
        => FormattableString.Invariant($"{Math.Clamp(fraction, 0f, 1f) * 100f:0}%");

    /// <summary>
    /// "X" and the order index of the first explore or orbit action matched to the order, else
    /// "X0". The order is found by its fleet and its place in the queue.
    /// </summary>
    private static string ResolveOrbitalActionSequenceLabel(FleetWaypoint waypoint, Dictionary<long, int> exploreActionIndexByWaypoint, IWorld world)
    {
        // The waypoint is found by fleet and OrderIndex rather than by its own id. The first
        // matching component that has an entry in the map gives the label.
        foreach (var (waypointId, candidate) in world.GetComponents<FleetWaypoint>())
        {
            if (candidate.FleetEntityId == waypoint.FleetEntityId && candidate.OrderIndex == waypoint.OrderIndex
                && exploreActionIndexByWaypoint.TryGetValue(waypointId.Id, out var orderIndex))
                return $"X{orderIndex}";
        }

        return $"X{0}";
    }

    /// <summary>
    /// A queued order the fleet already sits at, with no next order leading elsewhere.
    /// </summary>
    private static bool IsTerminalOrbitalMovementOrder(FleetWaypoint waypoint, PositionComponent fleetPosition, FleetWaypoint? nextWaypoint)
        => waypoint.OrderCategory == MovementOrderCategory.Orbital
            && (float)waypoint.X == fleetPosition.X && (float)waypoint.Y == fleetPosition.Y
            && (nextWaypoint is not { } next || (next.X == waypoint.X && next.Y == waypoint.Y));

    /// <summary>
    /// Used only by EnsureTrailingStationaryMovementOrder. The text comes from the location
    /// resolver alone.
    /// </summary>
    private static string ResolveWaypointDisplayText(IWorld world, FleetWaypoint waypoint)
        => OrbitDestinationResolver.ResolveLocationDisplayText(world, waypoint);

    /// <summary>
    /// The direct int cast works because RenumberMovementOrderRows has already set "waypointIndex"
    /// to an int. Move Up is disabled on the first row and Move Down on the last. The disabled
    /// items still carry newIndex -1 or rowCount. Example: with three rows, row 0 has Up disabled
    /// and Down sending "1". Remove is always enabled.
    /// </summary>
    private static List<MenuItemDefinition> BuildMovementOrderMenu(Dictionary<string, object?> row, int rowCount)
    {
        var waypointId = row["id"]?.ToString();
        var index = (int)row["waypointIndex"]!;
        return
        [
            new() { Text = "Move Up", Command = "core.naval_org.reorder_waypoint", CommandPayload = new { waypointId, newIndex = (index - 1).ToString(CultureInfo.InvariantCulture) }, IsDisabled = index == 0 },
            new() { Text = "Move Down", Command = "core.naval_org.reorder_waypoint", CommandPayload = new { waypointId, newIndex = (index + 1).ToString(CultureInfo.InvariantCulture) }, IsDisabled = index == rowCount - 1 },
            new() { Text = "Remove", Command = "core.system_view.remove_movement_waypoint", CommandPayload = new { waypointEntityId = waypointId } }
        ];
    }
}
