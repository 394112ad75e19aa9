/*
 * Builds the read-only data for the naval organization screen from the ECS world, and answers
 * smaller per-selection questions for it. BuildViewModel picks a race and calls BuildSnapshot,
 * which copies that race's admin commands, fleets, sub-fleets, ships and related components into
 * snapshot dictionaries keyed by raw entity id, along with parent-to-children index maps. The
 * hierarchy projection then resolves the selection and builds the tree, and the detail builder
 * fills every panel field, both reading only the snapshot. BuildSnapshot's passes depend on their
 * order, because later passes filter on what earlier passes stored. The remaining public methods
 * read the world directly for one selection, and the ship-naming queries share
 * TryResolveShipNamingContext.
 */
using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Holds no state of its own: every method reads the world passed to it, so each result reflects
/// the world at the moment of the call.
/// </summary>
internal static class NavalOrganizationReadModel
{
    /// <summary>
    /// Most parameters are not used here and go straight to the detail builder. This method only
    /// settles which race and node are selected, builds the tree, and copies the detail result into
    /// the view model. When no race can be offered, it returns early with only race options, a
    /// message and all-disabled actions.
    /// </summary>
    public static NavalOrganizationViewModel BuildViewModel(
        IWorld world,
        IGameRegistry registry,
        EntityId requestedRaceId,
        NavalOrganizationSelection? requestedSelection,
        NavalOrganizationReportFilters? reportFilters = null,
        NavalOrganizationLogisticsSortType logisticsSort = NavalOrganizationLogisticsSortType.FuelAvailable,
        AuroraStandingOrder? selectedStandingOrderType = null,
        bool showCivilians = true,
        Dictionary<Torlavan4X.Core.Features.Ship.Data.DestinationFilterCategory, bool> destinationFilters = null!,
        Torlavan4X.Core.Features.Ship.Data.DestinationMode destinationMode = Torlavan4X.Core.Features.Ship.Data.DestinationMode.SystemLocations,
        Torlavan4X.Core.Features.Ship.Data.DestinationType? selectedDestinationType = null,
        int selectedActionType = 0,
        string? selectedLoadItemValue = null,
        EntityId selectedDestinationId = default,
        bool formationFilterCurrentContacts = true,
        bool formationFilterCurrentSystem = true,
        bool autoExpandSelection = true,
        List<SelectOptionDefinition>? selectableRaceOptions = null,
        string specDisplay = "card",
        EntityId selectedShipCombatFcId = default)
    {
        // A null filter set falls back to the shared Default instance, so the detail builder
        // always receives a value.
        var filters = reportFilters ?? NavalOrganizationReportFilters.Default;
        List<SelectOptionDefinition> raceOptions;
        List<(EntityId RaceId, string Label)> availableRaces;
        // Options supplied by the caller take priority. Their Value strings are parsed back into
        // race ids, and entries that parse to Invalid are dropped from availableRaces. raceOptions
        // keeps the caller's list exactly as given.
        if (selectableRaceOptions != null && selectableRaceOptions.Count > 0)
        {
            raceOptions = selectableRaceOptions;
            availableRaces = selectableRaceOptions
                .Select(option => (RaceId: NavalOrganizationQueries.ParseRaceOptionValue(option.Value), Label: option.Label ?? string.Empty))
                .Where(entry => entry.RaceId != EntityId.Invalid)
                .ToList();
        }
        else
        {
            // Without caller options, both lists come from the player races. The option Value is
            // the numeric id as a string, which matches what ParseRaceOptionValue reads back on
            // the other path.
            availableRaces = NavalOrganizationQueries.GetPlayerRaces(world);
            raceOptions = availableRaces.Select(static option => new SelectOptionDefinition
            {
                Label = option.Label,
                Value = option.RaceId.Id.ToString()
            }).ToList();
        }

        // With no races there is nothing to snapshot, so no tree or detail is built and every
        // action flag passed to NavalOrganizationActionState is false.
        if (availableRaces.Count == 0)
        {
            return new NavalOrganizationViewModel
            {
                RaceOptions = raceOptions,
                EmptyMessage = "No races are available for Naval Organization.",
                Actions = new NavalOrganizationActionState(false, false, false, false, false, false, false, false, false, false, false, false, false, false)
            };
        }

        // The requested race is kept only if it normalizes to a valid id that appears among the
        // available races. Otherwise the first available race is used. For example, a request for
        // race 42 with races [7, 9] available selects 7.
        var selectedRaceId = NavalOrganizationService.NormalizeEntityId(requestedRaceId);
        if (selectedRaceId == EntityId.Invalid || availableRaces.All(option => option.RaceId != selectedRaceId))
        {
            selectedRaceId = availableRaces[0].RaceId;
        }

        // Timing runs only when the environment variable is exactly "1". Otherwise every timestamp
        // stays 0L and Stopwatch is never read.
        var perfEnabled = Environment.GetEnvironmentVariable("TORLAVAN_PERF_SYSTEMS") == "1";
        var tA = perfEnabled ? Stopwatch.GetTimestamp() : 0L;
        // The snapshot holds only the selected race's naval data, so the tree and detail below
        // never see other races' fleets.
        var snapshot = BuildSnapshot(world, registry, selectedRaceId);
        var tB = perfEnabled ? Stopwatch.GetTimestamp() : 0L;
        // ResolveSelection checks the requested node against the snapshot. If nothing resolves,
        // the first root admin command is selected, which is the first one in CompareAdmins order
        // because BuildSnapshot sorts RootAdminIds before returning.
        var selectedNode = NavalOrganizationHierarchyProjection.ResolveSelection(snapshot, requestedSelection);
        if (!selectedNode.HasValue && snapshot.RootAdminIds.Count > 0)
        {
            selectedNode = new NavalOrganizationSelection(
                NavalOrganizationNodeType.AdminCommand,
                snapshot.RootAdminIds[0]);
        }

        // With auto-expansion off, the expanded set is empty and ordinal, so no node is forced
        // open by the selection.
        var expandedNodeIds = autoExpandSelection ? NavalOrganizationQueries.BuildExpandedNodeSet(snapshot, selectedNode) : new HashSet<string>(StringComparer.Ordinal);
        // The tree is built only from root admin commands. Child admins, fleets and lower levels
        // are reached from each root inside BuildAdminNode.
        var treeNodes = snapshot.RootAdminIds
            .Select(adminId => NavalOrganizationHierarchyProjection.BuildAdminNode(snapshot, adminId, selectedNode, expandedNodeIds, showCivilians))
            .ToList();
        // Drop locations are stamped onto the finished node list, so this call has to come after
        // every root node is built.
        NavalOrganizationService.StampDropLocations(snapshot, treeNodes);
        var tC = perfEnabled ? Stopwatch.GetTimestamp() : 0L;
        // The detail builder receives the snapshot rather than the world, along with every
        // pass-through setting from the caller.
        var detail = NavalOrganizationDetailBuilder.BuildDetail(snapshot, selectedNode, filters, logisticsSort, selectedStandingOrderType, destinationFilters, destinationMode, selectedDestinationType, selectedActionType, selectedLoadItemValue, selectedDestinationId, formationFilterCurrentContacts, formationFilterCurrentSystem, specDisplay, selectedShipCombatFcId);
        if (perfEnabled)
        {
            var tD = Stopwatch.GetTimestamp();
            // Each phase is reported in milliseconds as tick difference × 1000 /
            // Stopwatch.Frequency. For example, 2,000,000 ticks at a frequency of 10,000,000
            // prints 200.00.
            Console.WriteLine($"[NavalBuildVM] snapshot={(tB - tA) * 1000.0 / Stopwatch.Frequency:F2} tree={(tC - tB) * 1000.0 / Stopwatch.Frequency:F2} detail={(tD - tC) * 1000.0 / Stopwatch.Frequency:F2} admins={snapshot.RootAdminIds.Count} fleets={snapshot.Fleets.Count} ships={snapshot.Ships.Count}");
        }

        // Detail fields are copied one to one. EmptyMessage is set only when the tree has no
        // nodes, and the action state also depends on whether any tree node exists.
        return new NavalOrganizationViewModel
        {
            SelectedRaceId = selectedRaceId,
            RaceOptions = raceOptions,
            TreeNodes = treeNodes,
            SelectedNode = selectedNode,
            EmptyMessage = treeNodes.Count == 0 ? "No naval commands or fleets are defined for the selected race yet." : string.Empty,
            DetailRows = detail.SummaryRows,
            DetailClassSummary = detail.ClassSummary,
            FleetLocation = detail.FleetLocation,
            FleetCommander = detail.FleetCommander,
            FleetSpeed = detail.FleetSpeed,
            FleetCapacity = detail.FleetCapacity,
            FleetDefaultOrders = detail.FleetDefaultOrders,
            SurveyProgressTitle = detail.SurveyProgressTitle,
            SurveyProgressText = detail.SurveyProgressText,
            SurveyProgressEtaText = detail.SurveyProgressEtaText,
            SurveyProgressPercent = detail.SurveyProgressPercent,
            ShipListRows = detail.ShipListRows,
            ShipListFooterLeft = detail.ShipListFooterLeft,
            ShipListFooterRight = detail.ShipListFooterRight,
            HistoryRows = detail.HistoryRows,
            HistoryFooterLeft = detail.HistoryFooterLeft,
            OobText = detail.OobText,
            LogisticsRows = detail.LogisticsRows,
            LogisticsFooterLeft = detail.LogisticsFooterLeft,
            LogisticsFooterRight = detail.LogisticsFooterRight,
            FuelRows = detail.FuelRows,
            FuelFooterLeft = detail.FuelFooterLeft,
            FuelFooterRight = detail.FuelFooterRight,
            MovementOrderTypeOptions = detail.MovementOrderTypeOptions,
            MovementLocationOptions = detail.MovementLocationOptions,
            MovementRows = detail.MovementRows,
            MovementFooterLeft = detail.MovementFooterLeft,
            MovementFooterRight = detail.MovementFooterRight,
            CycleOrdersEnabled = detail.CycleOrdersEnabled,
            MaxSpeedEnabled = detail.MaxSpeedEnabled,
            JumpCapableEnabled = detail.JumpCapableEnabled,
            ShowMovementFilters = detail.ShowMovementFilters,
            ShowMovementActions = detail.ShowMovementActions,
            ShowMovementParameters = detail.ShowMovementParameters,
            ShowParamMinDistance = detail.ShowParamMinDistance,
            ShowParamOrderDelay = detail.ShowParamOrderDelay,
            ShowParamMaxItems = detail.ShowParamMaxItems,
            ShowParamOrbDistance = detail.ShowParamOrbDistance,
            ShowParamMinAvailable = detail.ShowParamMinAvailable,
            ShowParamLoadSubUnits = detail.ShowParamLoadSubUnits,
            ShowingLoadableItems = detail.ShowingLoadableItems,
            LoadableItemRows = detail.LoadableItemRows,
            MovementDestinationMode = detail.MovementDestinationMode,
            CopyStandingOnDetach = detail.CopyStandingOnDetach,
            CopyConditionalOnDetach = detail.CopyConditionalOnDetach,
            IgnoreStandingOrders = detail.IgnoreStandingOrders,
            IgnoreConditionalOrders = detail.IgnoreConditionalOrders,
            StandingRows = detail.StandingRows,
            StandingFooterLeft = detail.StandingFooterLeft,
            StandingFooterRight = detail.StandingFooterRight,
            StandingTreeNodes = detail.StandingTreeNodes,
            ShipCombatAssignmentTree = detail.ShipCombatAssignmentTree,
            ShipCombatTargetsTree = detail.ShipCombatTargetsTree,
            StandingConditionOptions = detail.StandingConditionOptions,
            StandingTemplateOptions = detail.StandingTemplateOptions,
            FleetTransportedRows = detail.FleetTransportedRows,
            ShipOverviewCrewStatusRows = detail.ShipOverviewCrewStatusRows,
            ShipOverviewLogisticsRows = detail.ShipOverviewLogisticsRows,
            ShipOverviewOrdnanceRows = detail.ShipOverviewOrdnanceRows,
            ShipOverviewOrdnanceCapacityText = detail.ShipOverviewOrdnanceCapacityText,
            ShipOverviewOrdnanceCapacityPercent = detail.ShipOverviewOrdnanceCapacityPercent,
            ShipOverviewOrdnanceColonyOptions = detail.ShipOverviewOrdnanceColonyOptions,
            ShipOverviewOrdnanceDesignOptions = detail.ShipOverviewOrdnanceDesignOptions,
            ShipOverviewCanLoadOrdnance = detail.ShipOverviewCanLoadOrdnance,
            ShipOverviewCanUnloadOrdnance = detail.ShipOverviewCanUnloadOrdnance,
            ShipOverviewCanLoadDefaultOrdnance = detail.ShipOverviewCanLoadDefaultOrdnance,
            ShipOverviewCargoRows = detail.ShipOverviewCargoRows,
            ShipOverviewArmourCells = detail.ShipOverviewArmourCells,
            ShipOverviewArmourColumnCount = detail.ShipOverviewArmourColumnCount,
            ShipOverviewArmourRating = detail.ShipOverviewArmourRating,
            ShipOverviewUnsupportedText = detail.ShipOverviewUnsupportedText,
            ShipOverviewClassDesignText = detail.ShipOverviewClassDesignText,
            ShipOverviewSpecText = detail.ShipOverviewSpecText,
            ShipOverviewClassDesignChildren = detail.ShipOverviewClassDesignChildren,
            ShipOverviewSpecChildren = detail.ShipOverviewSpecChildren,
            AdminRows = detail.AdminRows,
            AdminHintText = detail.AdminHintText,
            AdminTypeOptions = detail.AdminTypeOptions,
            AdminTypeValue = detail.AdminTypeValue,
            AdminHomeColonyOptions = detail.AdminHomeColonyOptions,
            AdminHomeColonyValue = detail.AdminHomeColonyValue,
            AdminPriorityValue = detail.AdminPriorityValue,
            AdminEditorAdminId = detail.AdminEditorAdminId,
            AdminAutoAssignValue = detail.AdminAutoAssignValue,
            AdminRequiredBonusValue = detail.AdminRequiredBonusValue,
            AdminSecondaryBonusValue = detail.AdminSecondaryBonusValue,
            AdminTertiaryBonusValue = detail.AdminTertiaryBonusValue,
            AdminMinimumRankValue = detail.AdminMinimumRankValue,
            AdminBonusOptions = detail.AdminBonusOptions,
            AdminMinimumRankOptions = detail.AdminMinimumRankOptions,
            ShowFleetSummary = detail.ShowFleetSummary,
            ShowSurveyProgress = detail.ShowSurveyProgress,
            ShowShipList = detail.ShowShipList,
            ShowDetailTabs = detail.ShowDetailTabs,
            ShowSelectOnMap = detail.ShowSelectOnMap,
            ShowAdminEditor = detail.ShowAdminEditor,
            ShowFleetTab = detail.ShowFleetTab,
            ShowShipListTab = detail.ShowShipListTab,
            ShowOobTab = detail.ShowOobTab,
            ShowLogisticsTab = detail.ShowLogisticsTab,
            ShowFuelTab = detail.ShowFuelTab,
            ShowShipOverviewTab = detail.ShowShipOverviewTab,
            ShowAdminTab = detail.ShowAdminTab,
            ShippingSummaryRows = detail.ShippingSummaryRows,
            ShippingTransactionRows = detail.ShippingTransactionRows,
            ShowShippingTab = detail.ShowShippingTab,
            IsCivilianFleet = detail.IsCivilianFleet,
            FleetActiveSensorsAnyOn = detail.FleetActiveSensorsAnyOn,
            ShipActiveSensorsOn = detail.ShipActiveSensorsOn,
            FleetShieldsAllRaised = detail.FleetShieldsAllRaised,
            ShipShieldsRaised = detail.ShipShieldsRaised,
            FormationSettingsRows = detail.FormationSettingsRows,
            FormationAnchorTreeNodes = detail.FormationAnchorTreeNodes,
            FormationThreatTreeNodes = detail.FormationThreatTreeNodes,
            Actions = NavalOrganizationQueries.BuildActionState(snapshot, selectedNode, treeNodes.Count > 0)
        };
    }

    /// <summary>
    /// Copies the components of one race into the snapshot in a fixed order of world passes.
    /// Colonies, admins, fleets, shipping lines, ships and waypoints are filtered to the race.
    /// Metadata names, leader targets, classes, class stats, civilian ship records and squadrons
    /// are kept for every entity. Dictionaries are keyed by entityId.Id, and the index maps group
    /// child ids under a parent id.
    /// </summary>
    internal static NavalOrganizationSnapshot BuildSnapshot(
        IWorld world,
        IGameRegistry registry,
        EntityId raceId)
    {
        // The world is stored on the snapshot so that downstream builders can still reach it when
        // they need to.
        var snapshot = new NavalOrganizationSnapshot(raceId, registry) { World = world };
        // A later write for the same Id overwrites an earlier one, so each entity ends with the
        // name from its last visited MetadataComponent.
        world.ForEach((EntityId entityId, ref MetadataComponent meta) => snapshot.MetadataNames[entityId.Id] = meta.Name.ToString());
        // Explicit assignment-target components are recorded first, so they take precedence over
        // the targets inferred in the next pass.
        world.ForEach((EntityId entityId, ref LeaderAssignmentTargetComponent target) =>
        {
            snapshot.LeaderTargets[entityId.Id] = target;
        });
        // Fills in targets from the leader side. Only assignments with a positive target id and
        // the type "Ship" (ignoring case) are used, and only where no target is already recorded.
        // The inferred entry carries the leader id, the category "Ship" and a default assignment
        // name.
        world.ForEach((EntityId leaderId, ref LeaderAssignmentComponent assignment) =>
        {
            var currentAssignment = assignment.CurrentAssignment;
            if (currentAssignment.Id <= 0 ||
                !string.Equals(assignment.AssignmentType.ToString(), "Ship", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (snapshot.LeaderTargets.ContainsKey(currentAssignment.Id))
            {
                return;
            }

            snapshot.LeaderTargets[currentAssignment.Id] = new LeaderAssignmentTargetComponent
            {
                CurrentLeader = leaderId,
                AssignmentCategory = "Ship",
                AssignmentName = default
            };
        });
        // If more than one entity carries a GameTimeComponent, the last one visited sets both
        // GameTime and CurrentTick. CurrentTick is an int cast of Ticks.
        world.ForEach((EntityId _, ref GameTimeComponent gameTime) =>
        {
            snapshot.GameTime = gameTime;
            snapshot.CurrentTick = (int)gameTime.Ticks;
        });
        // Colonies are filtered by comparing EntityId values, while the passes below compare the
        // raw Id against long race fields.
        world.ForEach((EntityId colonyId, ref ColonyComponent colony) =>
        {
            if (colony.OwnerRaceId != raceId) return;
            snapshot.Colonies[colonyId.Id] = colony;
        });
        // All ship classes are stored regardless of race. Class stats are stored only when the
        // resolved class entity also has ShipClassStats, so readers must look them up with
        // TryGetValue.
        world.ForEach((EntityId classId, ref Features.ClassDesign.Components.ShipClass shipClass) =>
        {
            snapshot.Classes[classId.Id] = shipClass;
            var resolvedShipClass = NavalOrganizationQueries.ResolveEntity(world, classId);
            if (resolvedShipClass != null && resolvedShipClass.Has<Features.ClassDesign.Components.ShipClassStats>())
            {
                snapshot.ClassStats[classId.Id] = resolvedShipClass.Get<Features.ClassDesign.Components.ShipClassStats>();
            }
        });
        // Admin commands whose parent id is 0 become roots. Every other admin is indexed under its
        // stored parent id without checking that the parent was kept.
        world.ForEach((EntityId adminId, ref NavalAdminCommand admin) =>
        {
            if (admin.RaceEntityId != raceId.Id) return;
            snapshot.Admins[adminId.Id] = admin;
            if (admin.ParentAdminEntityId == 0)
                snapshot.RootAdminIds.Add(NavalOrganizationService.NormalizeEntityId(adminId));
            else
                NavalOrganizationService.AddEntityId(snapshot.ChildAdminIdsByParent, admin.ParentAdminEntityId, adminId);
        });
        // Each race fleet is indexed under the admin command id stored on the fleet, as the tree
        // uses it to place fleets beneath admins.
        world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
        {
            if (fleet.RaceEntityId != raceId.Id) return;
            snapshot.Fleets[fleetId.Id] = fleet;
            NavalOrganizationService.AddEntityId(snapshot.FleetIdsByAdmin, fleet.AdminCommandEntityId, fleetId);
        });
        // Shipping lines must be stored before the civilian-ship pass, which only links fleets to
        // lines present here.
        world.ForEach((EntityId shippingLineId, ref Features.CivilianShipping.Components.ShippingLine shippingLine) =>
        {
            if (shippingLine.RaceEntityId != raceId.Id) return;
            snapshot.ShippingLines[shippingLineId.Id] = shippingLine;
            snapshot.RaceShippingLineIds.Add(NavalOrganizationService.NormalizeEntityId(shippingLineId));
        });

        // This query visits only entities that have both CivilianShip and ShipFleetRef. The
        // civilian record is stored for each of them whatever the race, but a fleet is linked to a
        // line only when both ids are non-zero and the line belongs to this race.
        world.ForEach((EntityId shipId, ref CivilianShip civShip, ref ShipFleetRef fleetRef) =>
        {
            snapshot.CivilianShips[shipId.Id] = civShip;

            if (civShip.ShippingLineEntityId == 0 || fleetRef.FleetEntityId == 0)
                return;

            if (!snapshot.ShippingLines.ContainsKey(civShip.ShippingLineEntityId))
                return;

            // The fleet id arrives as a long and is normalized to an EntityId before it is indexed
            // under the line and added to the civilian fleet set.
            var fleetEntityId = NavalOrganizationService.NormalizeLongId(fleetRef.FleetEntityId);
            NavalOrganizationService.AddEntityId(snapshot.FleetIdsByShippingLine, civShip.ShippingLineEntityId, fleetEntityId);
            snapshot.CivilianFleetIds.Add(fleetEntityId.Id);
        });

        // A sub-fleet is kept when either its parent fleet or its anchor fleet belongs to the
        // race, so this pass has to follow the fleet pass.
        world.ForEach((EntityId subFleetId, ref SubFleet subFleet) =>
        {
            if (!snapshot.Fleets.ContainsKey(subFleet.ParentFleetEntityId) && !snapshot.Fleets.ContainsKey(subFleet.AnchorFleetEntityId))
            {
                return;
            }

            snapshot.SubFleets[subFleetId.Id] = subFleet;
            // For root placement the anchor fleet is preferred over the parent fleet. For example,
            // anchor 0 with parent 15 groups under fleet 15, while anchor 20 with parent 15 groups
            // under 20.
            var anchorFleetId = subFleet.AnchorFleetEntityId != 0 ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId;
            // Nested sub-fleets are indexed under their parent sub-fleet only. Just the top-level
            // sub-fleets appear under a fleet.
            if (subFleet.ParentSubFleetEntityId != 0)
            {
                NavalOrganizationService.AddEntityId(snapshot.ChildSubFleetIdsByParent, subFleet.ParentSubFleetEntityId, subFleetId);
            }
            else
            {
                NavalOrganizationService.AddEntityId(snapshot.RootSubFleetIdsByFleet, anchorFleetId, subFleetId);
            }
        });

        // Squadrons are stored for every race and grouped by the ship that owns them.
        world.ForEach((EntityId squadronId, ref Squadron squadron) =>
        {
            snapshot.Squadrons[squadronId.Id] = squadron;
            NavalOrganizationService.AddEntityId(snapshot.SquadronIdsByShip, squadron.ParentShipEntityId, squadronId);
        });

        // A ship is kept only if it is not destroyed, belongs to the race and has a ShipFleetRef.
        // Every optional component below is copied only when present, so a missing dictionary
        // entry means the ship lacks that component.
        world.ForEach((EntityId shipId, ref ShipInstance ship) =>
        {
            if (ship.Destroyed || ship.RaceEntityId != raceId.Id) return;
            // The entity reference is resolved once and reused for all of the Has/Get checks on
            // this ship.
            var resolvedShip = NavalOrganizationQueries.ResolveEntity(world, shipId);
            if (resolvedShip == null || !resolvedShip.Has<ShipFleetRef>()) return;
            snapshot.Ships[shipId.Id] = ship;
            if (resolvedShip.Has<ShipClassRef>())
            {
                snapshot.ShipClassRefs[shipId.Id] = resolvedShip.Get<ShipClassRef>();
            }
            if (resolvedShip.Has<ShipMaintenanceState>())
            {
                snapshot.ShipMaintenance[shipId.Id] = resolvedShip.Get<ShipMaintenanceState>();
            }
            if (resolvedShip.Has<ShipResources>())
            {
                snapshot.ShipResources[shipId.Id] = resolvedShip.Get<ShipResources>();
            }
            if (resolvedShip.Has<ShipTimestamps>())
            {
                snapshot.ShipTimestamps[shipId.Id] = resolvedShip.Get<ShipTimestamps>();
            }
            if (resolvedShip.Has<Features.Combat.Components.ShipShieldState>())
            {
                snapshot.ShipShields[shipId.Id] = resolvedShip.Get<Features.Combat.Components.ShipShieldState>();
            }
            if (resolvedShip.Has<Features.Sensors.Components.SensorSettings>())
            {
                snapshot.ShipSensorSettings[shipId.Id] = resolvedShip.Get<Features.Sensors.Components.SensorSettings>();
            }
            if (resolvedShip.Has<ShipTrainingState>())
            {
                snapshot.ShipTraining[shipId.Id] = resolvedShip.Get<ShipTrainingState>();
            }
            if (resolvedShip.Has<Features.Combat.Components.ShipArmourDamage>())
            {
                snapshot.ShipArmour[shipId.Id] = resolvedShip.Get<Features.Combat.Components.ShipArmourDamage>();
            }
            if (resolvedShip.Has<Features.GroundCombat.Components.ShipCrew>())
            {
                snapshot.ShipCrew[shipId.Id] = resolvedShip.Get<Features.GroundCombat.Components.ShipCrew>();
            }
            if (resolvedShip.Has<ShipInstallationCargo>())
            {
                snapshot.ShipInstallationCargo[shipId.Id] = resolvedShip.Get<ShipInstallationCargo>();
            }
            if (resolvedShip.Has<ShipComponentCargo>())
            {
                snapshot.ShipComponentCargo[shipId.Id] = resolvedShip.Get<ShipComponentCargo>();
            }
            if (resolvedShip.Has<ShipOrdnanceCargo>())
            {
                snapshot.ShipOrdnanceCargo[shipId.Id] = resolvedShip.Get<ShipOrdnanceCargo>();
            }
            if (resolvedShip.Has<ColonistCargoComponent>())
            {
                snapshot.ColonistCargo[shipId.Id] = resolvedShip.Get<ColonistCargoComponent>();
            }

            // A ship is placed under its sub-fleet only if that sub-fleet was kept in the earlier
            // pass. A zero or unknown sub-fleet id places the ship directly under its fleet
            // instead, which is why this pass must come after the sub-fleet pass.
            var subFleetId = resolvedShip.Has<ShipSubFleetRef>()
                ? resolvedShip.Get<ShipSubFleetRef>().SubFleetEntityId
                : 0;
            if (subFleetId != 0 && snapshot.SubFleets.ContainsKey(subFleetId))
            {
                NavalOrganizationService.AddEntityId(snapshot.ShipIdsBySubFleet, subFleetId, shipId);
            }
            else
            {
                NavalOrganizationService.AddEntityId(snapshot.DirectShipIdsByFleet, resolvedShip.Get<ShipFleetRef>().FleetEntityId, shipId);
            }

            // Squadron membership is recorded in addition to the fleet or sub-fleet placement
            // above, not as a replacement for it.
            if (resolvedShip.Has<ShipSquadronRef>())
            {
                snapshot.SquadronShipIds.Add(shipId.Id);
                NavalOrganizationService.AddEntityId(snapshot.ShipIdsBySquadron, resolvedShip.Get<ShipSquadronRef>().SquadronEntityId, shipId);
            }

            // A mothership id of 0 counts as no mothership and leaves no entry.
            if (resolvedShip.Has<ShipMothershipRef>())
            {
                var mothershipId = resolvedShip.Get<ShipMothershipRef>().MothershipEntityId;
                if (mothershipId != 0)
                    snapshot.ShipMothershipRefs[shipId.Id] = mothershipId;
            }
        });
        // Cargo entries are separate entities that point at a ship. They are kept only for ships
        // already stored, which requires the ship pass to run first. Entries are appended per ship
        // in visit order, and repeated resource handles stay as separate tuples.
        world.ForEach((EntityId _, ref ShipCargoEntry entry) =>
        {
            var shipEntityId = entry.ShipEntityId.Id;
            if (!snapshot.Ships.ContainsKey(shipEntityId)) return;
            if (!snapshot.MineralCargo.TryGetValue(shipEntityId, out var list))
            {
                list = new List<(int ResourceHandle, double Amount)>();
                snapshot.MineralCargo[shipEntityId] = list;
            }

            list.Add((entry.ResourceHandle, entry.Amount));
        });
        // Waypoints are kept only for fleets of the race, so this pass depends on the fleet pass.
        world.ForEach((EntityId waypointId, ref FleetWaypoint wp) =>
        {
            if (!snapshot.Fleets.ContainsKey(wp.FleetEntityId)) return;
            snapshot.Waypoints[waypointId.Id] = wp;
            NavalOrganizationService.AddEntityId(snapshot.WaypointIdsByFleet, wp.FleetEntityId, waypointId);
        });
        // Actions are attached only to waypoints stored in the previous pass. A waypoint's list
        // holds the raw action type ints in visit order.
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!snapshot.Waypoints.ContainsKey(action.WaypointEntityId)) return;
            if (!snapshot.WaypointActionsByWaypoint.TryGetValue(action.WaypointEntityId, out var actionTypes))
            {
                actionTypes = new List<int>();
                snapshot.WaypointActionsByWaypoint[action.WaypointEntityId] = actionTypes;
            }

            actionTypes.Add(action.ActionType);
        });
        // Roots are sorted last because CompareAdmins reads the finished snapshot.
        snapshot.RootAdminIds.Sort((left, right) => NavalOrganizationHierarchyProjection.CompareAdmins(snapshot, left, right));
        return snapshot;
    }



    /// <summary>
    /// Reads the name directly from the world for the selected node type. An unknown node type or
    /// no selection gives an empty string. Ships use ShipName, while the other node types use Name.
    /// </summary>
    public static string GetSelectionName(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue)
        {
            return string.Empty;
        }

        return selection.Value.NodeType switch
        {
            NavalOrganizationNodeType.AdminCommand => NavalOrganizationService.TryGetComponentName<NavalAdminCommand>(world, selection.Value.EntityId, admin => admin.Name.ToString()),
            NavalOrganizationNodeType.Fleet => NavalOrganizationService.TryGetComponentName<FleetComponent>(world, selection.Value.EntityId, fleet => fleet.Name.ToString()),
            NavalOrganizationNodeType.SubFleet => NavalOrganizationService.TryGetComponentName<SubFleet>(world, selection.Value.EntityId, subFleet => subFleet.Name.ToString()),
            NavalOrganizationNodeType.Squadron => NavalOrganizationService.TryGetComponentName<Squadron>(world, selection.Value.EntityId, squadron => squadron.Name.ToString()),
            NavalOrganizationNodeType.Ship => NavalOrganizationService.TryGetComponentName<ShipInstance>(world, selection.Value.EntityId, ship => ship.ShipName.ToString()),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Only fleet selections return a value. A negative speed is clamped to 0 and formatting uses
    /// the invariant culture, so -5 becomes "0".
    /// </summary>
    public static string GetSelectedFleetSpeedValue(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
        {
            return string.Empty;
        }

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return string.Empty;
        }

        var speed = Math.Max(0, fleetEntity.Get<FleetComponent>().Speed);
        return speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the trimmed name, so a name stored with spaces around it shows without them.
    /// </summary>
    public static string GetSelectedShipNameValue(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue || selection.Value.NodeType != NavalOrganizationNodeType.Ship)
        {
            return string.Empty;
        }

        var shipEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (shipEntity == null || !shipEntity.Has<ShipInstance>())
        {
            return string.Empty;
        }

        var ship = shipEntity.Get<ShipInstance>();
        return ship.ShipName.ToString().Trim();
    }

    /// <summary>
    /// Returns the naming theme's Id. An empty string means the ship's naming context or its theme
    /// could not be resolved.
    /// </summary>
    public static string GetSelectedShipNameThemeLabel(IWorld world, IGameRegistry registry, NavalOrganizationSelection? selection)
    {
        if (!TryResolveShipNamingContext(world, registry, selection, out _, out _, out _, out var themeHandle, out _))
        {
            return string.Empty;
        }

        if (!NavalOrganizationQueries.TryGetNamingTheme(registry, themeHandle, out var theme))
        {
            return string.Empty;
        }

        return theme.Id;
    }

    /// <summary>
    /// Keeps each theme name that no other ship of the same race uses, ignoring case, and always
    /// keeps the ship's own current name. For example, with theme [Ajax, Hood], another ship named
    /// "ajax" and this ship named Hood, the result is [Hood]. Each candidate name scans every ship
    /// in the world.
    /// </summary>
    public static List<string> GetShipAvailableNames(IWorld world, IGameRegistry registry, NavalOrganizationSelection? selection)
    {
        if (!TryResolveShipNamingContext(world, registry, selection, out _, out var ship, out var raceId, out _, out var availableNames))
        {
            return [];
        }

        var currentName = ship.ShipName.ToString().Trim();
        return availableNames
            .Where(name =>
                !IsShipNameInUseByOtherShip(world, raceId, selection!.Value.EntityId, name) ||
                string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Returns the theme names already used by the race's ships, in theme order. The matching
    /// follows whatever comparer the collection returned by CollectShipNamesForRace uses.
    /// </summary>
    public static List<string> GetShipRecentlyUsedNames(IWorld world, IGameRegistry registry, NavalOrganizationSelection? selection)
    {
        if (!TryResolveShipNamingContext(world, registry, selection, out _, out _, out var raceId, out _, out var availableNames))
        {
            return [];
        }

        var usedNames = NavalOrganizationQueries.CollectShipNamesForRace(world, raceId);
        return availableNames
            .Where(name => usedNames.Contains(name))
            .ToList();
    }

    /// <summary>
    /// Only the first selected ship determines the source fleet. A target fleet must be of the same
    /// race, in the same system and within 0.01 of the source on each axis, and the source fleet
    /// itself is excluded. For example, with the source at (100.0, 50.0), a fleet at (100.005,
    /// 50.02) is rejected because Y differs by 0.02.
    /// </summary>
    public static List<SelectOptionDefinition> GetShipTransferFleetOptions(IWorld world, IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (selectedShipIds.Count == 0)
        {
            return [];
        }

        var firstShip = NavalOrganizationQueries.ResolveEntity(world, selectedShipIds.First());
        if (firstShip == null || !firstShip.Has<ShipFleetRef>())
        {
            return [];
        }

        var sourceFleetId = NavalOrganizationService.NormalizeLongId(firstShip.Get<ShipFleetRef>().FleetEntityId);
        var sourceFleetEntity = NavalOrganizationQueries.ResolveEntity(world, sourceFleetId);
        if (sourceFleetEntity == null || !sourceFleetEntity.Has<FleetComponent>())
        {
            return [];
        }

        var sourceFleet = sourceFleetEntity.Get<FleetComponent>();
        var sourceSystemId = NavalOrganizationService.NormalizeLongId(sourceFleet.SystemEntityId);
        var sourceRaceId = NavalOrganizationService.NormalizeLongId(sourceFleet.RaceEntityId);
        var sourceX = sourceFleet.X;
        var sourceY = sourceFleet.Y;

        var options = new List<SelectOptionDefinition>();
        world.ForEach((EntityId fleetEntityId, ref FleetComponent fleet) =>
        {
            if (fleetEntityId == sourceFleetId)
            {
                return;
            }

            if (NavalOrganizationService.NormalizeLongId(fleet.RaceEntityId) != sourceRaceId)
            {
                return;
            }

            if (NavalOrganizationService.NormalizeLongId(fleet.SystemEntityId) != sourceSystemId)
            {
                return;
            }

            if (Math.Abs(fleet.X - sourceX) > 0.01 || Math.Abs(fleet.Y - sourceY) > 0.01)
            {
                return;
            }

            // A fleet without metadata is listed under the generic label "Fleet". The option Value
            // is always the invariant-culture id.
            var label = "Fleet";
            var fleetEntity = world.GetEntity(fleetEntityId);
            if (fleetEntity != null && fleetEntity.Has<MetadataComponent>())
            {
                label = fleetEntity.Get<MetadataComponent>().Name.ToString();
            }

            options.Add(new SelectOptionDefinition
            {
                Label = label,
                Value = fleetEntityId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        });

        return options;
    }

    /// <summary>
    /// Finds carriers of the selected node's race that sit at the same place. A snapshot supplies
    /// the candidates, and each candidate's position is then resolved with the same context
    /// resolver used for the source.
    /// </summary>
    public static List<SelectOptionDefinition> GetLandTargetCarrierOptions(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue)
        {
            return [];
        }

        if (!NavalOrganizationService.TryResolveFleetHistoryContext(
                world,
                selection,
                out var sourceContext))
        {
            return [];
        }

        // The snapshot is read here only for ShipClassRefs and ClassStats, which cover the race's
        // live ships that have a fleet.
        var snapshot = BuildSnapshot(world, registry: null!, sourceContext.RaceId);

        var carriers = new List<long>();
        // Ships without a class reference never appear, and a class with no stored stats is
        // skipped. Any hangar capacity above zero counts as a carrier.
        foreach (var (shipId, _) in snapshot.ShipClassRefs)
        {
            if (!snapshot.ClassStats.TryGetValue(snapshot.ShipClassRefs[shipId].ClassEntityId, out var stats))
                continue;
            if (stats.HangarCapacity > 0)
            {
                carriers.Add(shipId);
            }
        }

        var options = new List<SelectOptionDefinition>();
        foreach (var carrierId in carriers)
        {
            // The raw ship id is wrapped as a Ship selection so that TryResolveFleetHistoryContext
            // can give the carrier's race, system and position.
            var carrierSel = new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, new EntityId(carrierId, 0));
            if (!NavalOrganizationService.TryResolveFleetHistoryContext(
                    world,
                    carrierSel,
                    out var carrierContext))
            {
                continue;
            }

            if (carrierContext.RaceId != sourceContext.RaceId)
            {
                continue;
            }

            if (carrierContext.SystemId != sourceContext.SystemId)
            {
                continue;
            }

            // The position tolerance is the same 0.01 on each axis that is used for fleet transfer
            // targets.
            if (Math.Abs(carrierContext.WorldX - sourceContext.WorldX) > 0.01 ||
                Math.Abs(carrierContext.WorldY - sourceContext.WorldY) > 0.01)
            {
                continue;
            }

            // The label is the carrier's metadata name when present and "Carrier" otherwise.
            var carrierEntity = world.GetEntity(carrierSel.EntityId);
            var name = carrierEntity != null && carrierEntity.Has<Torlavan4X.Core.Components.MetadataComponent>()
                ? carrierEntity.Get<Torlavan4X.Core.Components.MetadataComponent>().Name.ToString()
                : null ?? "Carrier";

            options.Add(new SelectOptionDefinition
            {
                Label = name,
                Value = carrierId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        return options;
    }

    /// <summary>
    /// Lists the player races other than the fleet's current race, for a fleet selection only.
    /// Invalid race ids are also excluded.
    /// </summary>
    public static List<SelectOptionDefinition> GetTransferFleetRaceOptions(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
        {
            return [];
        }

        var fleetEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return [];
        }

        var currentRaceId = NavalOrganizationService.NormalizeLongId(fleetEntity.Get<FleetComponent>().RaceEntityId);

        return NavalOrganizationQueries.GetPlayerRaces(world)
            .Where(option => option.RaceId != EntityId.Invalid && option.RaceId != currentRaceId)
            .Select(option => new SelectOptionDefinition
            {
                Label = option.Name,
                Value = option.RaceId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// With a destination type, only the actions valid for that type are offered. Otherwise every
    /// action type is offered. Action 0 is always skipped, and Value is the action number as text.
    /// </summary>
    public static List<SelectOptionDefinition> BuildActionTypeOptions(
        IWorld world,
        EntityId fleetId,
        DestinationType? destinationType)
    {
        var options = new List<SelectOptionDefinition>();
        int[] actions;

        if (destinationType.HasValue)
        {
            actions = ActionDefinition.GetValidActions(destinationType.Value);
        }
        else
        {
            actions = ActionDefinition.GetAllActionTypes();
        }

        foreach (var action in actions)
        {
            if (action == 0)
            {
                continue;
            }

            options.Add(new SelectOptionDefinition
            {
                Label = ActionDefinition.GetActionDisplayName(action),
                Value = action.ToString()
            });
        }

        return options;
    }

    /// <summary>
    /// An unrecognized sort value gets the "Fuel Available" label, the same as the default sort
    /// used by BuildViewModel.
    /// </summary>
    internal static string BuildLogisticsSortLabel(NavalOrganizationLogisticsSortType logisticsSort)
    {
        return logisticsSort switch
        {
            NavalOrganizationLogisticsSortType.FuelAvailable => "Fuel Available",
            NavalOrganizationLogisticsSortType.MSPMax => "MSP Available",
            NavalOrganizationLogisticsSortType.DeploymentTime => "Deployment Time",
            NavalOrganizationLogisticsSortType.OrdnanceMagazine => "Magazine Capacity",
            NavalOrganizationLogisticsSortType.TimeSinceOverhaul => "Time Since Overhaul",
            _ => "Fuel Available"
        };
    }

    /// <summary>
    /// The switch picks the option source by mode. Every mode other than Autoroute and
    /// OrderTemplates, including SystemLocations, lists system locations, and only that path
    /// receives the category filters.
    /// </summary>
    public static List<SelectOptionDefinition> BuildMovementLocationOptions(
        IWorld world,
        long systemEntityId,
        EntityId viewerFactionId,
        EntityId fleetId,
        Dictionary<Torlavan4X.Core.Features.Ship.Data.DestinationFilterCategory, bool> filters = null!,
        Torlavan4X.Core.Features.Ship.Data.DestinationMode mode = Torlavan4X.Core.Features.Ship.Data.DestinationMode.SystemLocations)
    {
        switch (mode)
        {
            case Torlavan4X.Core.Features.Ship.Data.DestinationMode.Autoroute:
                return NavalOrganizationDetailBuilder.BuildAutorouteOptions(world, systemEntityId, fleetId);

            case Torlavan4X.Core.Features.Ship.Data.DestinationMode.OrderTemplates:
                return Torlavan4X.Core.Features.Ship.OrderTemplateService.ListTemplates(world, viewerFactionId.Id, systemEntityId);

            default:
                return NavalOrganizationDetailBuilder.BuildSystemLocationOptions(world, systemEntityId, viewerFactionId, fleetId, filters);
        }
    }

    /// <summary>
    /// Scans every ship in the world. Once a match sets inUse, later visits return at once. The
    /// ship itself and ships of other races are ignored, and names are compared ignoring case.
    /// </summary>
    internal static bool IsShipNameInUseByOtherShip(IWorld world, EntityId raceId, EntityId shipId, string candidate)
    {
        var inUse = false;
        world.ForEach((EntityId currentShipId, ref ShipInstance ship) =>
        {
            if (inUse || currentShipId == shipId || ship.RaceEntityId != raceId.Id)
            {
                return;
            }

            if (string.Equals(ship.ShipName.ToString(), candidate, StringComparison.OrdinalIgnoreCase))
            {
                inUse = true;
            }
        });
        return inUse;
    }

    /// <summary>
    /// True exactly when TryResolveMapFocus can resolve a fleet context for the selection.
    /// </summary>
    public static bool SupportsMapFocus(IWorld world, NavalOrganizationSelection? selection)
    {
        return TryResolveMapFocus(world, selection, out _);
    }

    /// <summary>
    /// The context's world coordinates are converted to AU for the map. On failure, focus stays
    /// default and false is returned.
    /// </summary>
    public static bool TryResolveMapFocus(
        IWorld world,
        NavalOrganizationSelection? selection,
        out NavalOrganizationMapFocus focus)
    {
        focus = default;
        if (!NavalOrganizationService.TryResolveFleetHistoryContext(world, selection, out var context))
        {
            return false;
        }

        focus = new NavalOrganizationMapFocus(
            context.FleetId,
            context.SystemId,
            NavalOrganizationService.NormalizeDistanceToAu(context.WorldX),
            NavalOrganizationService.NormalizeDistanceToAu(context.WorldY));
        return true;
    }

    internal static bool TryResolveShipNamingContext(
        IWorld world,
        IGameRegistry registry,
        NavalOrganizationSelection? selection,
        out IEntityRef? shipEntity,
        out ShipInstance ship,
        out EntityId raceId,
        out int themeHandle,
        out List<string> themeNames)
    {
        // Every out value is set to a neutral value first: null, default, Invalid, -1 and an empty
        // list. This way callers that discard some outs, or that get false back, still see defined
        // values.
        shipEntity = null;
        ship = default;
        raceId = EntityId.Invalid;
        themeHandle = -1;
        themeNames = [];
        // Succeeds only for a ship selection whose entity has ShipInstance, a valid race, a
        // non-negative theme handle, a theme found in the registry and at least one non-blank
        // theme name.
        if (!selection.HasValue || selection.Value.NodeType != NavalOrganizationNodeType.Ship)
        {
            return false;
        }

        var resolvedShipEntity = NavalOrganizationQueries.ResolveEntity(world, selection.Value.EntityId);
        if (resolvedShipEntity == null || !resolvedShipEntity.Has<ShipInstance>())
        {
            return false;
        }

        var resolvedShip = resolvedShipEntity.Get<ShipInstance>();
        var resolvedRaceId = NavalOrganizationService.NormalizeLongId(resolvedShip.RaceEntityId);
        if (resolvedRaceId == EntityId.Invalid)
        {
            return false;
        }

        var resolvedThemeHandle = NavalOrganizationQueries.ResolveShipNameThemeHandle(world, resolvedRaceId, selection.Value.EntityId);
        if (resolvedThemeHandle < 0)
        {
            return false;
        }

        if (!NavalOrganizationQueries.TryGetNamingTheme(registry, resolvedThemeHandle, out var theme))
        {
            return false;
        }

        // Names are trimmed, blanks are dropped and case-insensitive duplicates are removed with
        // the first spelling kept. For example, [" Ajax", "ajax", "", "Hood"] becomes ["Ajax",
        // "Hood"].
        var resolvedThemeNames = theme.Names
            .Select(name => name?.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (resolvedThemeNames.Count == 0)
        {
            return false;
        }

        // Outs are assigned only after every check has passed, so a false return never leaves
        // partial results.
        shipEntity = resolvedShipEntity;
        ship = resolvedShip;
        raceId = resolvedRaceId;
        themeHandle = resolvedThemeHandle;
        themeNames = resolvedThemeNames;
        return true;
    }



    /// <summary>
    /// Builds confirmation text from the node type and its current name. For example, a fleet gives
    /// "Delete Fleet 'First Fleet'? …", and when the name is blank only the node type is shown.
    /// </summary>
    public static string BuildDeletePrompt(IWorld world, NavalOrganizationSelection? selection)
    {
        if (!selection.HasValue)
        {
            return "Nothing is selected.";
        }

        var name = GetSelectionName(world, selection);

        var label = !string.IsNullOrWhiteSpace(name) ? $"{selection.Value.NodeType} '{name}'" : selection.Value.NodeType.ToString();
        return $"Delete {label}? This action updates the fleet hierarchy immediately.";
    }
}
