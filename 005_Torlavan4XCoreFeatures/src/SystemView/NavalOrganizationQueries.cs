/*
 * Helpers for the naval organization screen that turn a NavalOrganizationSnapshot or the live
 * IWorld into action flags, tree expansion sets, report rows and sort orders, labels and names,
 * leader rankings, and order and cargo validation. Snapshot-based methods read only the
 * dictionaries on the snapshot passed in. World-based methods scan components with IWorld.ForEach
 * on every call, so their cost grows with the number of entities. Most lookups normalize ids
 * through NavalOrganizationService, and ResolveEntity is the common path that returns null for an
 * Invalid id. The class holds no state; most members only read, while
 * TryAssignAvailableNavalLeaders assigns leaders to admin commands through LeaderAssignmentSystem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.SystemView;

internal static class NavalOrganizationQueries
{
    /// <summary>
    /// Turns the current selection into the toolbar flags passed positionally to
    /// NavalOrganizationActionState. All arguments are bools, so the order here must match the
    /// constructor's parameter order; swapping two of them still compiles but swaps the flags.
    /// </summary>
    internal static NavalOrganizationActionState BuildActionState(
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationSelection? selection,
        bool hasNodes)
    {
        if (selection == null)
        {
            // With nothing selected every flag is false except the tenth argument, where hasNodes
            // is passed through unchanged.
            return new NavalOrganizationActionState(false, false, false, false, false, false, false, false, false, hasNodes, false, false, false, false);
        }
        // Only a root admin makes this false, that is an admin found in the snapshot with
        // ParentAdminEntityId of 0. Any other node type, an admin missing from the snapshot, or a
        // child admin yields true.
        var canEditSelectedAdmin = selection.Value.NodeType != NavalOrganizationNodeType.AdminCommand || !snapshot.Admins.TryGetValue(selection.Value.EntityId.Id, out var admin) || admin.ParentAdminEntityId != 0;
        // These flags depend only on NodeType. For example, a Fleet selection enables dissolve,
        // add-sub-fleet, scuttle, history and the fleet-selection flag. A Ship selection enables
        // both edit flags and history but not scuttle.
        var hasSelectedFleet = selection.Value.NodeType == NavalOrganizationNodeType.AdminCommand;
        var canAddSubAdmin = selection.Value.NodeType == NavalOrganizationNodeType.AdminCommand;
        var isFleetSelection = selection.Value.NodeType is NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.SubFleet;
        var canEditFleet = selection.Value.NodeType == NavalOrganizationNodeType.Ship;
        var canDissolveFleet = selection.Value.NodeType == NavalOrganizationNodeType.Fleet;
        var canAddSubFleet = selection.Value.NodeType == NavalOrganizationNodeType.Fleet;
        var canEditSelectedSquadron = selection.Value.NodeType == NavalOrganizationNodeType.Ship;
        var canScuttle = selection.Value.NodeType != NavalOrganizationNodeType.Ship;
        var canShowHistory = selection.Value.NodeType is NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.Ship;
        // The last three flags are computed by NavalOrganizationHierarchyProjection from the
        // snapshot and the selection rather than from the node type alone.
        return new NavalOrganizationActionState(
            hasSelectedFleet,
            canAddSubAdmin,
            isFleetSelection,
            canEditFleet,
            canDissolveFleet,
            canAddSubFleet,
            canEditSelectedSquadron,
            canScuttle,
            canEditSelectedAdmin,
            hasNodes,
            canShowHistory,
            NavalOrganizationHierarchyProjection.SelectionHasShields(snapshot, selection.Value),
            NavalOrganizationHierarchyProjection.HasLaunchableCraft(snapshot, selection.Value),
            NavalOrganizationHierarchyProjection.HasLandableCraft(snapshot, selection.Value));
    }

    /// <summary>
    /// Collects the tree node ids to expand for the selection: usually the selected node itself
    /// plus its ancestors, which NavalOrganizationService helpers add into the same set.
    /// </summary>
    internal static HashSet<string> BuildExpandedNodeSet(NavalOrganizationSnapshot snapshot, NavalOrganizationSelection? selection)
    {
        // Node ids are compared ordinally, so ids that differ only in case are kept as distinct
        // entries.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (selection == null)
        {
            return ids;
        }
        switch (selection.Value.NodeType)
        {
            case NavalOrganizationNodeType.AdminCommand:
                // For an admin only its ancestors are added, not the admin's own node id.
                NavalOrganizationService.AddAdminAncestors(snapshot, selection.Value.EntityId.Id, ids);
                break;
            case NavalOrganizationNodeType.Fleet:
                ids.Add(selection.Value.NodeId);
                NavalOrganizationService.AddFleetAncestors(snapshot, selection.Value.EntityId.Id, ids);
                break;
            case NavalOrganizationNodeType.SubFleet:
                ids.Add(selection.Value.NodeId);
                NavalOrganizationService.AddSubFleetAncestors(snapshot, selection.Value.EntityId.Id, ids);
                break;
            case NavalOrganizationNodeType.Ship:
                ids.Add(selection.Value.NodeId);
                NavalOrganizationService.AddShipAncestors(snapshot, selection.Value.EntityId.Id, ids);
                break;
            case NavalOrganizationNodeType.Squadron:
                // A squadron missing from the snapshot adds nothing. Otherwise the set gets its
                // own node, its parent ship's node built with BuildNodeId, and that ship's
                // ancestors.
                if (snapshot.Squadrons.TryGetValue(selection.Value.EntityId.Id, out var squadron))
                {
                    ids.Add(selection.Value.NodeId);
                    ids.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.Ship, squadron.ParentShipEntityId));
                    NavalOrganizationService.AddShipAncestors(snapshot, squadron.ParentShipEntityId, ids);
                }
                break;
            case NavalOrganizationNodeType.ShippingLine:
                ids.Add(selection.Value.NodeId);
                // A shipping line expands itself and the first root admin. With no root admins,
                // FirstOrDefault gives the default EntityId and its Id is used as-is.
                ids.Add(NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.AdminCommand, snapshot.RootAdminIds.FirstOrDefault().Id));
                break;
        }
        return ids;
    }

    /// <summary>
    /// Builds a compact status string from one-letter flags in the fixed order S, T, F, A, O. For
    /// example, an armed supply ship whose maintenance State is 2 gives "SAO", while a ship with no
    /// class data and no maintenance record gives "-".
    /// </summary>
    internal static string BuildLogisticsStatusFlags(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var flags = new List<string>();
        // The class-based letters need both the ship's class ref and the class in the snapshot; if
        // either lookup fails, none of S, T, F or A is added.
        if (snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef) &&
            snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var shipClass))
        {
            if (shipClass.SupplyShip)
            {
                flags.Add("S");
            }

            if (shipClass.Tanker)
            {
                flags.Add("T");
            }

            if (shipClass.FighterClass)
            {
                flags.Add("F");
            }

            // A is added when IsShipNonArmed is false, meaning the class is not commercial and its
            // stats report PPV above zero. Missing stats count as unarmed.
            if (!IsShipNonArmed(shipClass, ResolveShipStats(snapshot, shipId)))
            {
                flags.Add("A");
            }
        }

        // O does not depend on class data. It is added when the maintenance record's State equals
        // 2 or its OverhaulFactor is below 1.0.
        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maintenance) &&
            (maintenance.State == 2 || maintenance.OverhaulFactor < 1.0))
        {
            flags.Add("O");
        }

        // An empty list becomes a single dash rather than an empty string.
        return flags.Count == 0 ? "-" : string.Join(string.Empty, flags.Distinct());
    }

    /// <summary>
    /// Suggests a squadron name from the selected node's name: a selection named Home Fleet gives
    /// "Home Fleet Strikegroup". A blank or missing name gives "New Strikegroup".
    /// </summary>
    internal static string BuildSuggestedSquadronName(IWorld world, NavalOrganizationSelection? selection)
    {
        var parentName = NavalOrganizationReadModel.GetSelectionName(world, selection);
        return string.IsNullOrWhiteSpace(parentName) ? "New Strikegroup" : $"{parentName} Strikegroup";
    }

    /// <summary>
    /// Builds the time-since-overhaul cell from ResolveTimeSinceOverhaulYears, formatted to one
    /// decimal, so 2.34 becomes "2.3y". The ps-text-warning class is added only when the deploy
    /// percent exceeds 100.
    /// </summary>
    internal static object BuildTimeSinceOverhaulCell(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var years = ResolveTimeSinceOverhaulYears(snapshot, shipId);
        // A ship without a deploy percent is treated as 0, so it never gets the warning style.
        var deploy = NavalOrganizationDetailBuilder.ResolveDeployPercent(snapshot, shipId) ?? 0.0;

        // Zero years, from an unknown ship or no elapsed time, always renders "0.0y" without the
        // warning, even when deployment is over 100 percent.
        if (years <= 0)
        {
            return NavalOrganizationDetailBuilder.BuildCell("0.0y");
        }

        if (deploy > 100.0)
        {
            return NavalOrganizationDetailBuilder.BuildCell($"{years:0.0}y", null, "ps-text-warning");
        }

        return NavalOrganizationDetailBuilder.BuildCell($"{years:0.0}y");
    }

    /// <summary>
    /// Collects every non-blank, trimmed ship name for the race by scanning all ShipInstance
    /// components. The set ignores case, so "Valiant" and "valiant" count once.
    /// </summary>
    internal static HashSet<string> CollectShipNamesForRace(IWorld world, EntityId raceId)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        world.ForEach((EntityId _, ref ShipInstance ship) =>
        {
            if (ship.RaceEntityId != raceId.Id)
            {
                return;
            }

            var name = ship.ShipName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        });

        return names;
    }

    /// <summary>
    /// Lazily yields all descendants of a sub-fleet in pre-order: each child comes before its own
    /// descendants, and a child's whole subtree is yielded before its next sibling. A parent with
    /// no entry in ChildSubFleetIdsByParent yields nothing.
    /// </summary>
    internal static IEnumerable<EntityId> EnumerateChildSubFleetIds(NavalOrganizationSnapshot snapshot, long parentSubFleetId)
    {
        if (!snapshot.ChildSubFleetIdsByParent.TryGetValue(parentSubFleetId, out var childIds))
        {
            yield break;
        }

        foreach (var childSubFleetId in childIds)
        {
            yield return childSubFleetId;

            foreach (var descendantId in EnumerateChildSubFleetIds(snapshot, childSubFleetId.Id))
            {
                yield return descendantId;
            }
        }
    }

    /// <summary>
    /// Yields every sub-fleet of a fleet: each root sub-fleet from RootSubFleetIdsByFleet, followed
    /// by its descendants from EnumerateChildSubFleetIds in the same pre-order. A fleet with no
    /// entry yields nothing.
    /// </summary>
    internal static IEnumerable<EntityId> EnumerateSubFleetIdsForFleet(NavalOrganizationSnapshot snapshot, long fleetId)
    {
        if (!snapshot.RootSubFleetIdsByFleet.TryGetValue(fleetId, out var rootIds))
        {
            yield break;
        }

        foreach (var rootSubFleetId in rootIds)
        {
            yield return rootSubFleetId;

            foreach (var descendantId in EnumerateChildSubFleetIds(snapshot, rootSubFleetId.Id))
            {
                yield return descendantId;
            }
        }
    }

    /// <summary>
    /// Keeps only the selected ids that are also in the source, in selection order and without
    /// duplicates. For example, source {A, B} and selection [B, C, B] give [B]. An empty selection
    /// returns an empty list without building the set.
    /// </summary>
    internal static List<EntityId> FilterFleetShipSelection(IReadOnlyCollection<EntityId> sourceShipIds, IReadOnlyCollection<EntityId> selectedShipIds)
    {
        if (selectedShipIds.Count == 0)
        {
            return new List<EntityId>();
        }

        var source = new HashSet<EntityId>(sourceShipIds);
        return selectedShipIds
            .Where(source.Contains)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Tells whether a fleet can perform an action code, choosing the check first by
    /// ActionDefinition's category and then by the code itself. Codes not listed, and categories
    /// other than Colony, Cargo and Ordnance, return true without inspecting the fleet.
    /// </summary>
    internal static bool FleetHasCapabilityForAction(IWorld world, EntityId fleetId, int actionType)
    {
        var category = ActionDefinition.GetCategory(actionType);
        return category switch
        {
            ActionCategory.Colony => ColonistTransferCommand.FleetHasColonistCargo(world, fleetId),
            ActionCategory.Cargo => actionType switch
            {
                90 or 151 => CargoOperationService.FleetHasMineralCargoCapacity(world, fleetId),
                91 or 93 => CargoOperationService.FleetHasLoadedMinerals(world, fleetId),
                94 or 155 => InstallationCargoOperationService.FleetHasInstallationCargoCapacity(world, fleetId),
                54 or 95 => InstallationCargoOperationService.FleetHasLoadedInstallations(world, fleetId),
                _ => true
            },
            ActionCategory.Ordnance => actionType switch
            {
                110 or 112 or 141 =>
                    OrdnanceCargoOperationService.FleetHasOrdnanceCapacity(world, fleetId),
                111 =>
                    OrdnanceCargoOperationService.FleetHasLoadedOrdnance(world, fleetId),
                _ => true
            },
            _ => true
        };
    }

    /// <summary>
    /// Forwards to ColonistTransferCommand, the same check the Colony category uses in
    /// FleetHasCapabilityForAction.
    /// </summary>
    internal static bool FleetHasColonistCargo(IWorld world, EntityId fleetId)
    {
        return ColonistTransferCommand.FleetHasColonistCargo(world, fleetId);
    }

    /// <summary>
    /// Lists a race's admin commands in hierarchy order. It builds a full snapshot for the race and
    /// sorts the admin keys with NavalOrganizationHierarchyProjection.CompareAdmins. Each key is
    /// cast to int and paired with 0 as the second EntityId argument.
    /// </summary>
    internal static List<EntityId> GetAdminIdsForRace(IWorld world, EntityId raceId)
    {
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, null, raceId);
        return snapshot.Admins.Keys
            .Select(key => new EntityId((int)key, 0))
            .OrderBy(id => id, Comparer<EntityId>.Create((left, right) => NavalOrganizationHierarchyProjection.CompareAdmins(snapshot, left, right)))
            .ToList();
    }

    /// <summary>
    /// Returns unassigned, active naval commanders that match the race, best first: highest
    /// Fleet_Initiative bonus, then highest Crew_Training bonus, then lowest RankLevel, then name
    /// ignoring case.
    /// </summary>
    internal static List<EntityId> GetAvailableNavalLeaderIds(IWorld world, EntityId raceId)
    {
        // The player race count is taken once here, so LeaderMatchesRace can apply its single-race
        // fallback without rescanning races for each leader.
        var playerRaceCount = GetPlayerRaces(world).Count;
        var candidates = new List<(EntityId LeaderId, float Initiative, float Training, int RankLevel, string Name)>();

        world.ForEach((EntityId leaderId, ref LeaderComponent leader, ref LeaderAssignmentComponent assignment) =>
        {
            var normalizedLeaderId = NavalOrganizationService.NormalizeEntityId(leaderId);
            // A leader is skipped if its id normalizes to Invalid, it is inactive, it is not a
            // NavalCommander, it already has a positive CurrentAssignment id, or it fails the race
            // match.
            if (normalizedLeaderId == EntityId.Invalid ||
                !leader.IsActive ||
                leader.Type != LeaderType.NavalCommander ||
                assignment.CurrentAssignment.Id > 0 ||
                !LeaderMatchesRace(world, normalizedLeaderId, raceId, playerRaceCount))
            {
                return;
            }

            candidates.Add((
                normalizedLeaderId,
                LeaderAbilityService.GetAbilityBonus(world, normalizedLeaderId, "Fleet_Initiative"),
                LeaderAbilityService.GetAbilityBonus(world, normalizedLeaderId, "Crew_Training"),
                leader.RankLevel,
                ResolveLeaderNameForMessage(world, normalizedLeaderId)));
        });

        // For example, two leaders with equal initiative and training bonuses of 0.1 and 0.3 put
        // the 0.3 leader first. RankLevel decides only when both bonuses tie.
        return candidates
            .OrderByDescending(candidate => candidate.Initiative)
            .ThenByDescending(candidate => candidate.Training)
            .ThenBy(candidate => candidate.RankLevel)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.LeaderId)
            .ToList();
    }

    /// <summary>
    /// Reads the installation count from the colony's ColonyIndustryCapacityComponent; a missing
    /// entity or component gives 0. The colony id is wrapped with 0 as the second EntityId argument
    /// and is not normalized.
    /// </summary>
    internal static int GetColonyInstallationCount(IWorld world, long colonyId, InstallationType installationType)
    {
        var entity = world.GetEntity(new EntityId(colonyId, 0));
        if (entity == null || !entity.Has<ColonyIndustryCapacityComponent>())
        {
            return 0;
        }

        var capacity = entity.Get<ColonyIndustryCapacityComponent>();
        return IndustryInstallationCounter.GetInstallationCount(in capacity, installationType);
    }

    /// <summary>
    /// Sums Amount over every stockpile entry whose colony id and resource handle both match, so
    /// several matching entries add up; no match gives 0. Each call scans all
    /// ColonyStockpileComponent entities.
    /// </summary>
    internal static double GetColonyMineralAmount(IWorld world, long colonyId, int resourceHandle)
    {
        var amount = 0.0;
        world.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ColonyId.Id == colonyId && stock.ResourceHandle == resourceHandle)
            {
                amount += stock.Amount;
            }
        });
        return amount;
    }

    /// <summary>
    /// Gathers a fleet's standing and conditional orders into one list. All standing orders come
    /// first, marked non-conditional with condition 0 and no waypoint flag, then all conditional
    /// ones. The list is not sorted here; each entry carries its OrderIndex.
    /// </summary>
    internal static List<StandingOrderEntry> GetFleetStandingOrderEntries(IWorld world, EntityId fleetId)
    {
        // Orders are matched on the Id of the normalized fleet only.
        var normalizedFleetId = NavalOrganizationService.NormalizeEntityId(fleetId);
        var entries = new List<StandingOrderEntry>();

        world.ForEach((EntityId orderId, ref FleetStandingOrder order) =>
        {
            if (order.FleetEntityId != normalizedFleetId.Id)
            {
                return;
            }

            entries.Add(new StandingOrderEntry(
                orderId,
                order.OrderIndex,
                false,
                order.StandingOrderType,
                0,
                false));
        });

        world.ForEach((EntityId orderId, ref FleetConditionalOrder order) =>
        {
            if (order.FleetEntityId != normalizedFleetId.Id)
            {
                return;
            }

            entries.Add(new StandingOrderEntry(
                orderId,
                order.OrderIndex,
                true,
                order.StandingOrderType,
                order.ConditionType,
                order.CreateFleetWaypoint));
        });

        return entries;
    }

    /// <summary>
    /// Collects the raw Id of every fleet referenced by a ShipyardTask, skipping tasks whose
    /// FleetId is Invalid. These ids are not normalized, whereas HasShipyardTaskForFleet normalizes
    /// each task's FleetId before comparing. IsShipInShipyardFleet tests fleet Ids against this
    /// set.
    /// </summary>
    internal static HashSet<long> GetFleetsWithShipyardTasks(IWorld world)
    {
        var fleetIds = new HashSet<long>();
        world.ForEach((EntityId _, ref ShipyardTask task) =>
        {
            if (task.FleetId != EntityId.Invalid)
            {
                fleetIds.Add(task.FleetId.Id);
            }
        });

        return fleetIds;
    }

    /// <summary>
    /// Maps the sort choice to its string key. A value without a case falls back to
    /// "fuel_available", the same key as FuelAvailable.
    /// </summary>
    internal static string GetLogisticsSortValue(NavalOrganizationLogisticsSortType logisticsSort)
    {
        return logisticsSort switch
        {
            NavalOrganizationLogisticsSortType.FuelAvailable => "fuel_available",
            NavalOrganizationLogisticsSortType.MSPMax => "msp_max",
            NavalOrganizationLogisticsSortType.DeploymentTime => "deployment_time",
            NavalOrganizationLogisticsSortType.OrdnanceMagazine => "ordnance_magazine",
            NavalOrganizationLogisticsSortType.TimeSinceOverhaul => "time_since_overhaul",
            _ => "fuel_available"
        };
    }

    /// <summary>
    /// Lists races owned by a human player, named from RaceComponent with a "Race N" fallback for
    /// blank names, and sorted by name ignoring case. List.Sort is not stable, so two races whose
    /// names match ignoring case can come out in either order.
    /// </summary>
    internal static List<(EntityId RaceId, string Name)> GetPlayerRaces(IWorld world)
    {
        var races = new List<(EntityId RaceId, string Name)>();

        world.ForEach((EntityId raceId, ref RaceComponent race) =>
        {
            var normalizedRaceId = NavalOrganizationService.NormalizeEntityId(raceId);
            // IsPlayerControlledRace resolves the owning player entity and requires
            // PlayerComponent.IsHuman.
            if (!IsPlayerControlledRace(world, normalizedRaceId))
            {
                return;
            }

            var raceName = race.Name.ToString().Trim();
            if (string.IsNullOrWhiteSpace(raceName))
            {
                raceName = $"Race {normalizedRaceId.Id}";
            }

            races.Add((normalizedRaceId, raceName));
        });

        races.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));
        return races;
    }

    /// <summary>
    /// Projects GetQueuedLoadItems down to the item ids, keeping their order and any duplicates.
    /// </summary>
    internal static List<string> GetQueuedLoadItemIds(IWorld world, EntityId fleetId, int loadActionType)
    {
        return GetQueuedLoadItems(world, fleetId, loadActionType)
            .Select(i => i.ItemId)
            .ToList();
    }

    /// <summary>
    /// Finds the items queued for a load action across a fleet's waypoints, each with its
    /// destination body. The first pass maps every waypoint entity Id of the fleet to its
    /// SystemBodyEntityId. The second pass keeps actions of the given type on those waypoints.
    /// </summary>
    internal static List<(string ItemId, long DestSystemBodyEntityId)> GetQueuedLoadItems(IWorld world, EntityId fleetId, int loadActionType)
    {
        var items = new List<(string ItemId, long DestSystemBodyEntityId)>();
        // Waypoints are matched on the raw Id of fleetId, which is not normalized.
        var fleetIdLong = fleetId.Id;
        var waypointDestinations = new Dictionary<long, long>();

        world.ForEach((EntityId wpEntityId, ref FleetWaypoint wp) =>
        {
            if (wp.FleetEntityId == fleetIdLong)
            {
                waypointDestinations[wpEntityId.Id] = wp.SystemBodyEntityId;
            }
        });

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (action.ActionType == loadActionType && waypointDestinations.ContainsKey(action.WaypointEntityId))
            {
                // Actions without an item id are dropped, so a matching action can still add
                // nothing.
                var itemId = action.GetItemId();
                if (!string.IsNullOrEmpty(itemId))
                {
                    items.Add((itemId, waypointDestinations[action.WaypointEntityId]));
                }
            }
        });

        return items;
    }

    /// <summary>
    /// Returns the race's rank theme handle from FactionRankProfileComponent. It returns -1 when
    /// the snapshot has no race, the race entity cannot be resolved, or the entity lacks the
    /// component.
    /// </summary>
    internal static int GetRaceRankThemeHandle(NavalOrganizationSnapshot snapshot)
    {
        if (snapshot.RaceId == EntityId.Invalid)
        {
            return -1;
        }

        var race = ResolveEntity(snapshot.World, snapshot.RaceId);
        return race != null && race.Has<FactionRankProfileComponent>()
            ? race.Get<FactionRankProfileComponent>().RankThemeHandle
            : -1;
    }

    /// <summary>
    /// Lazily yields the snapshot's ships that pass the report filters, with each Exclude flag
    /// removing one kind of ship. Ships lacking a class ref or a class in the snapshot are left out
    /// whatever the filters say.
    /// </summary>
    internal static IEnumerable<EntityId> GetReportShipIds(
        NavalOrganizationSnapshot snapshot,
        NavalOrganizationReportFilters reportFilters,
        HashSet<long> fleetsWithShipyardTasks)
    {
        foreach (var shipId in snapshot.Ships.Keys.Select(rawId => new EntityId(rawId, 0)))
        {
            if (!snapshot.ShipClassRefs.TryGetValue(shipId.Id, out var classRef) ||
                !snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var shipClass))
            {
                continue;
            }

            // Stats may be null. IsShipNonArmed then treats PPV as 0, so such ships are excluded
            // whenever ExcludeNonArmed is set.
            var stats = ResolveShipStats(snapshot, shipId.Id);

            if (reportFilters.ExcludeSupplyShips && shipClass.SupplyShip)
            {
                continue;
            }

            if (reportFilters.ExcludeTankers && shipClass.Tanker)
            {
                continue;
            }

            if (reportFilters.ExcludeFighters && shipClass.FighterClass)
            {
                continue;
            }

            if (reportFilters.ExcludeFacs && IsFastAttackCraft(shipClass))
            {
                continue;
            }

            // Shipyard membership is checked through the world, not the snapshot: the ship's fleet
            // is resolved and its Id is looked up in the precomputed fleetsWithShipyardTasks set.
            if (reportFilters.ExcludeShipyard && IsShipInShipyardFleet(snapshot.World, shipId, fleetsWithShipyardTasks))
            {
                continue;
            }

            if (reportFilters.ExcludeNonArmed && IsShipNonArmed(shipClass, stats))
            {
                continue;
            }

            yield return shipId;
        }
    }

    /// <summary>
    /// Ranks leaders for an admin by the bonus ids it names. An admin with no positive bonus id
    /// falls back to GetAvailableNavalLeaderIds and its initiative-and-training order.
    /// </summary>
    internal static List<EntityId> GetSortedCandidatesForAdmin(IWorld world, EntityId raceId, NavalAdminCommand admin)
    {
        var playerRaceCount = GetPlayerRaces(world).Count;
        var hasBonus = admin.RequiredBonusId > 0 || admin.SecondaryBonusId > 0 || admin.TertiaryBonusId > 0;

        if (!hasBonus)
        {
            return GetAvailableNavalLeaderIds(world, raceId);
        }

        var candidates = new List<(EntityId LeaderId, float Required, float Secondary, float Tertiary, string Name)>();
        // With no required bonus, bonus id 1 still feeds the primary score. Secondary and tertiary
        // scores are 0 when their ids are not positive.
        var requiredId = admin.RequiredBonusId > 0 ? admin.RequiredBonusId : 1;
        var secondaryId = admin.SecondaryBonusId;
        var tertiaryId = admin.TertiaryBonusId;

        world.ForEach((EntityId leaderId, ref LeaderComponent leader, ref LeaderAssignmentComponent assignment) =>
        {
            var normalizedLeaderId = NavalOrganizationService.NormalizeEntityId(leaderId);
            if (normalizedLeaderId == EntityId.Invalid ||
                !leader.IsActive ||
                leader.Type != LeaderType.NavalCommander ||
                assignment.CurrentAssignment.Id > 0 ||
                !LeaderMatchesRace(world, normalizedLeaderId, raceId, playerRaceCount))
            {
                return;
            }

            // When a required bonus is set, leaders whose value for it is 1 or less are excluded
            // outright.
            if (admin.RequiredBonusId > 0 && LeaderBonusLookup.GetBonus(world, normalizedLeaderId, admin.RequiredBonusId) <= 1f)
            {
                return;
            }

            // The primary score adds bonus 14 to the required bonus. For example, 1.3 plus 0.2
            // gives 1.5, which sorts ahead of 1.4 whatever the secondary scores are.
            var primary = LeaderBonusLookup.GetBonus(world, normalizedLeaderId, requiredId) +
                          LeaderBonusLookup.GetBonus(world, normalizedLeaderId, 14);
            var secondary = secondaryId > 0
                ? LeaderBonusLookup.GetBonus(world, normalizedLeaderId, secondaryId)
                : 0f;
            var tertiary = tertiaryId > 0
                ? LeaderBonusLookup.GetBonus(world, normalizedLeaderId, tertiaryId)
                : 0f;

            candidates.Add((
                normalizedLeaderId,
                primary,
                secondary,
                tertiary,
                ResolveLeaderNameForMessage(world, normalizedLeaderId)));
        });

        // Sorted by highest primary, then secondary, then tertiary, then name ignoring case. Rank
        // level plays no part here.
        return candidates
            .OrderByDescending(candidate => candidate.Required)
            .ThenByDescending(candidate => candidate.Secondary)
            .ThenByDescending(candidate => candidate.Tertiary)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.LeaderId)
            .ToList();
    }

    /// <summary>
    /// Tells whether any action of the given type is queued on the fleet's waypoints. It uses the
    /// same two passes as GetQueuedLoadItems but does not require an item id. The found flag only
    /// skips the checks; ForEach still visits every action.
    /// </summary>
    internal static bool HasQueuedLoadAction(IWorld world, EntityId fleetId, int loadActionType)
    {
        var fleetIdLong = fleetId.Id;
        var waypointIds = new HashSet<long>();
        var found = false;

        world.ForEach((EntityId wpEntityId, ref FleetWaypoint wp) =>
        {
            if (wp.FleetEntityId == fleetIdLong)
            {
                waypointIds.Add(wpEntityId.Id);
            }
        });

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!found && action.ActionType == loadActionType && waypointIds.Contains(action.WaypointEntityId))
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// Scans ShipyardTask components for one whose normalized FleetId equals fleetId; fleetId
    /// itself is compared as given, without normalizing.
    /// </summary>
    internal static bool HasShipyardTaskForFleet(IWorld world, EntityId fleetId)
    {
        var hasTask = false;
        world.ForEach((EntityId _, ref ShipyardTask task) =>
        {
            // ForEach keeps visiting the remaining tasks; this return only skips their work once a
            // match is found.
            if (hasTask)
            {
                return;
            }

            if (NavalOrganizationService.NormalizeEntityId(task.FleetId) == fleetId)
            {
                hasTask = true;
            }
        });

        return hasTask;
    }

    /// <summary>
    /// Tells whether a body belongs to a system. It first asks FleetFactory.ResolveSystemEntityId.
    /// If that does not match, it walks OrbitComponent parents upward from the body and returns
    /// true when any step equals the system id.
    /// </summary>
    internal static bool IsBodyInFleetSystem(IWorld world, EntityId bodyId, EntityId fleetSystemId)
    {
        var normalizedBodyId = NavalOrganizationService.NormalizeEntityId(bodyId);
        var normalizedFleetSystemId = NavalOrganizationService.NormalizeEntityId(fleetSystemId);
        if (normalizedBodyId == EntityId.Invalid || normalizedFleetSystemId == EntityId.Invalid)
        {
            return false;
        }

        if (FleetFactory.ResolveSystemEntityId(world, normalizedBodyId) == normalizedFleetSystemId)
        {
            return true;
        }

        var currentBodyId = normalizedBodyId;
        // The walk stops after 16 steps, so a deeper or looping chain returns false. For example,
        // a body whose parent's parent has the system id matches on the third check.
        for (var depth = 0; depth < 16; depth++)
        {
            if (currentBodyId == normalizedFleetSystemId)
            {
                return true;
            }

            var bodyEntity = ResolveEntity(world, currentBodyId);
            // A body without an orbit ends the walk with false, and so does an orbit whose parent
            // normalizes to Invalid.
            if (bodyEntity == null || !bodyEntity.Has<OrbitComponent>())
            {
                return false;
            }

            var parentId = NavalOrganizationService.NormalizeEntityId(bodyEntity.Get<OrbitComponent>().Parent);
            if (parentId == EntityId.Invalid)
            {
                return false;
            }

            currentBodyId = parentId;
        }

        return false;
    }

    /// <summary>
    /// True only when both ships have an entry in shipFleet, both fleets are in the snapshot, and
    /// SameLocation finds the two fleets in the same system at exactly the same X and Y.
    /// </summary>
    internal static bool IsCoLocatedMothership(NavalOrganizationSnapshot snapshot, Dictionary<long, long> shipFleet, long shipId, long mothershipId)
    {
        if (!shipFleet.TryGetValue(shipId, out var shipFleetId) ||
            !shipFleet.TryGetValue(mothershipId, out var mothershipFleetId) ||
            !snapshot.Fleets.TryGetValue(shipFleetId, out var shipFleet2) ||
            !snapshot.Fleets.TryGetValue(mothershipFleetId, out var mothershipFleet))
        {
            return false;
        }

        return SameLocation(shipFleet2, mothershipFleet);
    }

    /// <summary>
    /// A class counts here when its MainFunction is 3, or when it is neither commercial nor a
    /// fighter class and its TotalSize is at most 20. For example, a non-commercial, non-fighter
    /// class of size 18 qualifies, while one of size 20.5 does not.
    /// </summary>
    internal static bool IsFastAttackCraft(ShipClass shipClass)
    {
        return shipClass.MainFunction == 3 ||
               (!shipClass.Commercial && !shipClass.FighterClass && shipClass.TotalSize <= 20.0);
    }

    /// <summary>
    /// Follows the race's RaceComponent.OwnerPlayerId to the player entity. Returns true only if
    /// that player has PlayerComponent with IsHuman set; any missing link gives false.
    /// </summary>
    internal static bool IsPlayerControlledRace(IWorld world, EntityId raceId)
    {
        var race = ResolveEntity(world, raceId);
        if (race == null || !race.Has<RaceComponent>())
        {
            return false;
        }

        var ownerPlayerId = NavalOrganizationService.NormalizeEntityId(race.Get<RaceComponent>().OwnerPlayerId);
        var player = ResolveEntity(world, ownerPlayerId);
        return player != null && player.Has<PlayerComponent>() && player.Get<PlayerComponent>().IsHuman;
    }

    /// <summary>
    /// False when the ship's fleet cannot be resolved; otherwise true exactly when the fleet's Id
    /// is in the precomputed set.
    /// </summary>
    internal static bool IsShipInShipyardFleet(IWorld world, EntityId shipId, HashSet<long> fleetsWithShipyardTasks)
    {
        return NavalOrganizationHierarchy.TryResolveShipFleetId(world, shipId, out var fleetId) &&
               fleetsWithShipyardTasks.Contains(fleetId.Id);
    }

    /// <summary>
    /// Commercial classes always count as unarmed. Any other class counts as armed only if its
    /// stats exist and PPV is above zero.
    /// </summary>
    internal static bool IsShipNonArmed(ShipClass shipClass, ShipClassStats? stats)
    {
        return shipClass.Commercial || (stats?.PPV ?? 0.0) <= 0.0;
    }

    /// <summary>
    /// Lists the action codes treated as unloads. 54, 91, 93, 95 and 111 are also the codes
    /// FleetHasCapabilityForAction checks against loaded cargo.
    /// </summary>
    internal static bool IsUnloadAction(int actionType)
    {
        return actionType is 54
            or 91
            or 93
            or 95
            or 111
            or 156;
    }

    /// <summary>
    /// Accepts admin type ids 0 through 6 inclusive, so 7 and -1 are rejected.
    /// </summary>
    internal static bool IsValidAdminType(int adminTypeId)
    {
        return adminTypeId is >= 0 and <= 6;
    }

    /// <summary>
    /// Valid means listed in FleetOrderRegistry.GetConditions; the list is fetched on every call.
    /// </summary>
    internal static bool IsValidStandingCondition(AuroraFleetCondition conditionType)
    {
        return FleetOrderRegistry.GetConditions().Contains(conditionType);
    }

    /// <summary>
    /// Valid means present in FleetOrderRegistry.GetAllOrders.
    /// </summary>
    internal static bool IsValidStandingOrder(AuroraStandingOrder orderType)
    {
        return FleetOrderRegistry.GetAllOrders().Contains(orderType);
    }

    /// <summary>
    /// Decides whether a leader belongs to a race by comparing rank and naming themes. An Invalid
    /// race accepts every leader. When either entity cannot be resolved, or no comparable
    /// components exist, the leader is accepted only if there is at most one player race.
    /// </summary>
    internal static bool LeaderMatchesRace(IWorld world, EntityId leaderId, EntityId raceId, int playerRaceCount)
    {
        if (raceId == EntityId.Invalid)
        {
            return true;
        }

        var leader = ResolveEntity(world, leaderId);
        var race = ResolveEntity(world, raceId);

        if (leader == null || race == null)
        {
            return playerRaceCount <= 1;
        }

        var hasValidationData = false;

        // Each check runs only when both sides carry the relevant component, and any mismatch
        // rejects at once.
        if (leader.Has<RankProfileComponent>() && race.Has<FactionRankProfileComponent>())
        {
            hasValidationData = true;
            if (leader.Get<RankProfileComponent>().RankThemeHandle != race.Get<FactionRankProfileComponent>().RankThemeHandle)
            {
                return false;
            }
        }

        if (leader.Has<LeaderNamingProfileComponent>() && race.Has<FactionLeaderNamingDefaultsComponent>())
        {
            hasValidationData = true;
            var leaderNames = leader.Get<LeaderNamingProfileComponent>();
            var raceNames = race.Get<FactionLeaderNamingDefaultsComponent>();
            if (leaderNames.FirstNameThemeHandle != raceNames.FirstNameThemeHandle ||
                leaderNames.LastNameThemeHandle != raceNames.LastNameThemeHandle)
            {
                return false;
            }
        }

        // For example, with two player races, a leader with a matching rank theme but no naming
        // profile passes, while a leader with neither profile fails.
        return hasValidationData || playerRaceCount <= 1;
    }

    /// <summary>
    /// Reads the global EventLogFeature.State, flattens all its buckets and keeps the fleet's
    /// entries, newest Timestamp first. Without state the result is empty.
    /// </summary>
    internal static List<EventEntry> LoadFleetHistoryEntries(EntityId fleetId)
    {
        var state = EventLogFeature.State;
        if (state == null)
        {
            return new List<EventEntry>();
        }

        return state.Buckets
            .SelectMany(bucket => bucket.Entries)
            .Where(entry => entry.FleetId == fleetId)
            .OrderByDescending(entry => entry.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Returns the base name if no node of that type uses it, else the first free "name (n)" for n
    /// from 2 to 9999. For example, if "Home Fleet" and "Home Fleet (2)" exist, the result is "Home
    /// Fleet (3)". If every candidate is taken, the base name is returned even though it exists.
    /// </summary>
    internal static string MakeUniqueName(IWorld world, EntityId raceId, NavalOrganizationNodeType nodeType, string baseName)
    {
        var normalizedBase = baseName.Trim();
        // A whitespace-only base keeps its untrimmed form rather than becoming empty.
        if (string.IsNullOrWhiteSpace(normalizedBase))
        {
            normalizedBase = baseName;
        }

        if (!NameExists(world, raceId, nodeType, normalizedBase))
        {
            return normalizedBase;
        }

        for (var suffix = 2; suffix < 10000; suffix++)
        {
            var candidate = $"{normalizedBase} ({suffix})";
            if (!NameExists(world, raceId, nodeType, candidate))
            {
                return candidate;
            }
        }

        return normalizedBase;
    }

    /// <summary>
    /// Checks names ignoring case. Admin and fleet names are checked only within the race, while
    /// sub-fleet and squadron names are checked across all races. Any other node type reports no
    /// clash.
    /// </summary>
    internal static bool NameExists(IWorld world, EntityId raceId, NavalOrganizationNodeType nodeType, string candidate)
    {
        var exists = false;
        var comparison = StringComparison.OrdinalIgnoreCase;

        switch (nodeType)
        {
            case NavalOrganizationNodeType.AdminCommand:
                world.ForEach((EntityId _, ref NavalAdminCommand admin) =>
                {
                    if (!exists && admin.RaceEntityId == raceId.Id && string.Equals(admin.Name.ToString(), candidate, comparison))
                    {
                        exists = true;
                    }
                });
                break;
            case NavalOrganizationNodeType.Fleet:
                world.ForEach((EntityId _, ref FleetComponent fleet) =>
                {
                    if (!exists && fleet.RaceEntityId == raceId.Id && string.Equals(fleet.Name.ToString(), candidate, comparison))
                    {
                        exists = true;
                    }
                });
                break;
            case NavalOrganizationNodeType.SubFleet:
                world.ForEach((EntityId _, ref SubFleet subFleet) =>
                {
                    if (!exists && string.Equals(subFleet.Name.ToString(), candidate, comparison))
                    {
                        exists = true;
                    }
                });
                break;
            case NavalOrganizationNodeType.Squadron:
                world.ForEach((EntityId _, ref Squadron squadron) =>
                {
                    if (!exists && string.Equals(squadron.Name.ToString(), candidate, comparison))
                    {
                        exists = true;
                    }
                });
                break;
        }

        return exists;
    }

    /// <summary>
    /// Parses a UI option value into a race id using invariant integer parsing, accepting only
    /// positive values. "42" gives id 42, while "0", "-3", "abc" or null give Invalid.
    /// </summary>
    internal static EntityId ParseRaceOptionValue(object? value)
    {
        var text = value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return EntityId.Invalid;
        }

        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raceId) && raceId > 0
            ? new EntityId(raceId, 0)
            : EntityId.Invalid;
    }

    /// <summary>
    /// Column count from the ship's armour damage record, or 0 when the snapshot has none.
    /// </summary>
    internal static int ResolveArmourColumnCount(NavalOrganizationSnapshot snapshot, long shipId)
    {
        return !snapshot.ShipArmour.TryGetValue(shipId, out var armourDamage)
            ? 0
            : armourDamage.ColumnCount;
    }

    /// <summary>
    /// Class armour rating cast to int, which drops any fraction, so 4.9 becomes 4. A ship without
    /// a class ref (class id 0) or without class stats gives 0.
    /// </summary>
    internal static int ResolveArmourRating(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var classId = ResolveShipClassId(snapshot, shipId);
        if (classId == 0)
        {
            return 0;
        }

        return !snapshot.ClassStats.TryGetValue(classId, out var stats)
            ? 0
            : (int)stats.ArmourRating;
    }

    /// <summary>
    /// Predicts the system a fleet ends up in after its queued waypoints, taken in OrderIndex
    /// order. Each waypoint with action code 70 or 71 at a body that has a JumpPointComponent with
    /// a positive LinkedSystemEntityId replaces the running system, so the last such waypoint wins.
    /// With no waypoints, or none that qualify, currentSystemId is returned unchanged.
    /// </summary>
    internal static long ResolveEffectiveSystemId(IWorld world, EntityId fleetId, long currentSystemId)
    {
        var entries = NavalOrganizationWaypoint.GetFleetWaypointEntries(world, fleetId)
            .OrderBy(w => w.Item2.OrderIndex)
            .ToList();

        if (entries.Count == 0)
        {
            return currentSystemId;
        }
        var effectiveSystemId = currentSystemId;
        foreach (var entry in entries)
        {
            var actionTypes = NavalOrganizationWaypoint.GetWaypointActionTypes(world, entry.Item1);
            var hasJumpAction = actionTypes.Any(actionType => actionType == 70 || actionType == 71);
            if (hasJumpAction)
            {
                var bodyId = NavalOrganizationService.NormalizeLongId(entry.Item2.SystemBodyEntityId);
                var bodyEntity = world.GetEntity(bodyId);
                if (bodyEntity != null && bodyEntity.Has<JumpPointComponent>())
                {
                    var jp = bodyEntity.Get<JumpPointComponent>();
                    if (jp.LinkedSystemEntityId > 0)
                    {
                        effectiveSystemId = jp.LinkedSystemEntityId;
                    }
                }
            }
        }

        return effectiveSystemId;
    }

    /// <summary>
    /// Common lookup for this class: normalizes the id and returns null for Invalid instead of
    /// calling GetEntity.
    /// </summary>
    internal static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        var normalizedId = NavalOrganizationService.NormalizeEntityId(entityId);
        return normalizedId == EntityId.Invalid ? null : world.GetEntity(normalizedId);
    }

    /// <summary>
    /// Returns the speed of the slowest contributing ship, rounded away from zero and at least 1.
    /// Returns 0 when the id is Invalid or no ship has a positive class speed.
    /// </summary>
    internal static int ResolveFleetMaximumSpeed(IWorld world, EntityId fleetId)
    {
        var resolvedFleetId = NavalOrganizationService.NormalizeEntityId(fleetId);
        if (resolvedFleetId == EntityId.Invalid)
        {
            return 0;
        }

        // Towing state is built once up front: which ship ids are being towed, and how much mass
        // each tug pulls.
        ShipTractorLinkService.BuildTowingState(world, out var towedShipIds, out var tugTowedMass);

        var maximumSpeed = double.MaxValue;
        var foundShipSpeed = false;
        world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef, ref ShipClassRef shipClassRef) =>
        {
            if (fleetRef.FleetEntityId != resolvedFleetId.Id)
            {
                return;
            }

            // Towed ships do not limit the fleet directly; their mass slows their tug instead,
            // below.
            if (towedShipIds.Contains(shipId.Id))
            {
                return;
            }

            var classEntity = ResolveEntity(world, NavalOrganizationService.NormalizeLongId(shipClassRef.ClassEntityId));
            if (classEntity == null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            var speed = classEntity.Get<ShipClassStats>().Speed;
            if (speed <= 0.0)
            {
                return;
            }

            // A tug's speed is scaled by its share of the combined mass: speed 1000, own mass 5000
            // and towed mass 5000 give 500. A tug whose own mass resolves to 0 keeps its full
            // speed.
            if (tugTowedMass.TryGetValue(shipId.Id, out var towedMass) && towedMass > 0.0)
            {
                var towingShipMass = ShipTractorLinkService.ResolveShipMass(world, shipId);
                if (towingShipMass > 0.0)
                {
                    speed *= towingShipMass / (towingShipMass + towedMass);
                }
            }

            maximumSpeed = Math.Min(maximumSpeed, speed);
            foundShipSpeed = true;
        });

        // Math.Max keeps a slow but moving fleet at 1 rather than 0: 0.4 rounds to 0 and becomes
        // 1, while 2.5 rounds to 3.
        return foundShipSpeed
            ? Math.Max(1, (int)Math.Round(maximumSpeed, MidpointRounding.AwayFromZero))
            : 0;
    }

    /// <summary>
    /// Uses the formation's metadata name when present and not blank, else "Formation N", with N as
    /// the raw Id in invariant culture.
    /// </summary>
    internal static string ResolveGroundFormationName(IWorld world, EntityId formationId)
    {
        var entity = ResolveEntity(world, formationId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            var name = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        return "Formation " + formationId.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Delegates to LeadersUiQueries.ResolveEntityName with "Leader N" as the fallback, and uses
    /// the same fallback when the entity cannot be resolved.
    /// </summary>
    internal static string ResolveLeaderNameForMessage(IWorld world, EntityId leaderId)
    {
        var leader = ResolveEntity(world, leaderId);
        return leader != null
            ? LeadersUiQueries.ResolveEntityName(leader, $"Leader {leaderId.Id}")
            : $"Leader {leaderId.Id}";
    }

    /// <summary>
    /// Builds a readable destination label, checked in this order. An Invalid id gives a deep-space
    /// label with coordinates to at most one decimal, so (12.34, 5) becomes "(12.3, 5)". An
    /// unresolvable id gives "Body N". A jump point uses the display table, and a sensor contact
    /// uses DestinationListBuilder. Anything else uses its metadata name, falling back to "Body N".
    /// </summary>
    internal static string ResolveMovementDestinationLabel(IWorld world, EntityId destinationId, double x, double y, EntityId viewerFactionId = default, IReadOnlyDictionary<long, JumpPointDisplayEntry>? jumpPointDisplay = null)
    {
        if (destinationId == EntityId.Invalid)
        {
            return FormattableString.Invariant($"Deep-space waypoint ({x:0.#}, {y:0.#})");
        }

        var entity = ResolveEntity(world, destinationId);
        if (entity == null)
        {
            return $"Body {destinationId.Id}";
        }

        if (entity.Has<JumpPointComponent>())
        {
            // The jump point table is built for viewerFactionId only when none was passed in and
            // the destination is a jump point; a caller labeling many destinations can pass one
            // table to reuse it.
            jumpPointDisplay ??= JumpPointDisplaySupport.Build(world, viewerFactionId);
            return jumpPointDisplay.TryGetValue(destinationId.Id, out var entry)
                ? entry.FullLabel
                : $"Jump Point {destinationId.Id}";
        }

        if (entity.Has<SensorContact>())
        {
            var contact = entity.Get<SensorContact>();
            return DestinationListBuilder.BuildContactLabel(world, contact);
        }

        return !entity.Has<MetadataComponent>()
            ? $"Body {destinationId.Id}"
            : NavalOrganizationHierarchyProjection.BuildNameOrFallback(entity.Get<MetadataComponent>().Name.ToString(), $"Body {destinationId.Id}");
    }

    /// <summary>
    /// Wraps the handle as an entity id. OrdnanceDesign and OrdnanceDesignStatus are both needed to
    /// build the designer's record and use its DisplayName; otherwise "Design #N" is returned.
    /// </summary>
    internal static string ResolveOrdnanceDesignName(IWorld world, int designHandle)
    {
        var entity = ResolveEntity(world, new EntityId(designHandle, 0));
        if (entity == null || !entity.Has<OrdnanceDesign>() || !entity.Has<OrdnanceDesignStatus>())
        {
            return "Design #" + designHandle.ToString(CultureInfo.InvariantCulture);
        }

        var record = new OrdnanceDesignerUiFeature.OrdnanceDesignRecord(
            entity.Id,
            entity.Get<OrdnanceDesign>(),
            entity.Get<OrdnanceDesignStatus>());
        return record.DisplayName;
    }

    /// <summary>
    /// Finds the registered GameResource whose registry index equals the handle by scanning all
    /// resources. A null registry or no match gives "Mineral #N".
    /// </summary>
    internal static string ResolveResourceName(int resourceHandle, IGameRegistry? registry)
    {
        if (registry == null)
        {
            return $"Mineral #{resourceHandle}";
        }

        var registry_data = registry.Get<GameResource>();
        foreach (var resource in registry_data.GetAll())
        {
            if (registry_data.GetIndex(resource.Id) == resourceHandle)
            {
                return resource.Name;
            }
        }

        return $"Mineral #{resourceHandle}";
    }

    /// <summary>
    /// An order is active when the fleet can carry it out: a survey order needs the matching survey
    /// sensors, and no other order is held back.
    /// </summary>
    internal static bool IsStandingOrderActive(AuroraStandingOrder orderType, in FleetSurveyCapability capability)
    {
        var validity = SurveyOrderUiSupport.GetStandingOrderValidity(orderType, capability);
        // Validity is compared by its Text: either "Ready" or the not-applicable text counts as
        // active.
        return validity.Text == "Ready" || validity.Text == SurveyOrderValidity.NotApplicable.Text;
    }

    /// <summary>
    /// The standing order a stored (int)AuroraStandingOrder names; null for NoOrder or a value
    /// that names none.
    /// </summary>
    internal static AuroraStandingOrder? ResolveStandingOrderType(int orderType)
        => orderType != (int)AuroraStandingOrder.NoOrder && Enum.IsDefined(typeof(AuroraStandingOrder), orderType)
            ? (AuroraStandingOrder)orderType
            : null;

    /// <summary>
    /// Builds a full snapshot for the normalized race only to take its first root admin; with none,
    /// the default EntityId is returned.
    /// </summary>
    internal static EntityId ResolveRootAdminIdForRace(IWorld world, EntityId raceId)
    {
        var snapshot = NavalOrganizationReadModel.BuildSnapshot(world, null, NavalOrganizationService.NormalizeEntityId(raceId));
        return snapshot.RootAdminIds.FirstOrDefault();
    }

    /// <summary>
    /// Class entity id from the ship's class ref, or 0 when the ship has none. ResolveArmourRating
    /// treats 0 as no class.
    /// </summary>
    internal static long ResolveShipClassId(NavalOrganizationSnapshot snapshot, long shipId)
    {
        return snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef)
            ? classRef.ClassEntityId
            : 0;
    }

    /// <summary>
    /// Names the ship's fleet. Returns "No Fleet" when the fleet cannot be resolved or lacks
    /// FleetComponent, and BuildNameOrFallback turns a blank fleet name into "Fleet N".
    /// </summary>
    internal static string ResolveShipFleetName(IWorld world, long shipId)
    {
        if (!NavalOrganizationHierarchy.TryResolveShipFleetId(world, new EntityId((int)shipId, 0), out var fleetId))
        {
            return "No Fleet";
        }

        var fleetEntity = ResolveEntity(world, fleetId);
        return fleetEntity == null || !fleetEntity.Has<FleetComponent>()
            ? "No Fleet"
            : NavalOrganizationHierarchyProjection.BuildNameOrFallback(fleetEntity.Get<FleetComponent>().Name.ToString(), $"Fleet {fleetId.Id}");
    }

    /// <summary>
    /// Chooses the ship-name theme: the ship class's NameThemeHandle when it is 0 or more, else the
    /// race's default ship-name theme, else -1.
    /// </summary>
    internal static int ResolveShipNameThemeHandle(IWorld world, EntityId raceId, EntityId shipId)
    {
        var shipEntity = ResolveEntity(world, shipId);
        if (shipEntity != null && shipEntity.Has<ShipClassRef>())
        {
            var classEntity = ResolveEntity(world, NavalOrganizationService.NormalizeLongId(shipEntity.Get<ShipClassRef>().ClassEntityId));
            if (classEntity != null && classEntity.Has<ShipClass>())
            {
                var shipClass = classEntity.Get<ShipClass>();
                if (shipClass.NameThemeHandle >= 0)
                {
                    return shipClass.NameThemeHandle;
                }
            }
        }

        var raceEntity = ResolveEntity(world, raceId);
        return raceEntity != null && raceEntity.Has<DefaultNamingPolicyComponent>()
            ? raceEntity.Get<DefaultNamingPolicyComponent>().ShipNameThemeHandle
            : -1;
    }

    /// <summary>
    /// Returns current/capacity as a fraction, not a percentage, so 250 of 1000 gives 0.25. Zero or
    /// negative capacity gives double.MaxValue, which places such ships last in the ascending
    /// logistics sorts.
    /// </summary>
    internal static double ResolveShipPercent(double current, double capacity)
    {
        return capacity <= 0.0 ? double.MaxValue : current / capacity;
    }

    /// <summary>
    /// Finds the ship's race through its fleet's RaceEntityId. Returns Invalid if the ship has no
    /// ShipFleetRef or the fleet cannot be resolved.
    /// </summary>
    internal static EntityId ResolveShipRaceId(IWorld world, EntityId shipId)
    {
        var shipEntity = ResolveEntity(world, shipId);
        if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
        {
            return EntityId.Invalid;
        }

        var fleetEntity = ResolveEntity(world, NavalOrganizationService.NormalizeLongId(shipEntity.Get<ShipFleetRef>().FleetEntityId));
        return fleetEntity == null || !fleetEntity.Has<FleetComponent>()
            ? EntityId.Invalid
            : NavalOrganizationService.NormalizeLongId(fleetEntity.Get<FleetComponent>().RaceEntityId);
    }

    /// <summary>
    /// Class stats for the ship from the snapshot, or null if either the class ref or the stats are
    /// missing.
    /// </summary>
    internal static ShipClassStats? ResolveShipStats(NavalOrganizationSnapshot snapshot, long shipId)
    {
        return snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef) && snapshot.ClassStats.TryGetValue(classRef.ClassEntityId, out var stats)
            ? stats
            : null;
    }

    /// <summary>
    /// Names the system of the ship's fleet. Returns "Unknown" if the fleet cannot be found and
    /// "Deep Space" if the fleet's system id normalizes to Invalid. A system without usable
    /// metadata gives "System N".
    /// </summary>
    internal static string ResolveShipSystemName(IWorld world, long shipId)
    {
        if (!NavalOrganizationHierarchy.TryResolveShipFleetId(world, new EntityId((int)shipId, 0), out var fleetId))
        {
            return "Unknown";
        }

        var fleetEntity = ResolveEntity(world, fleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return "Unknown";
        }

        var systemId = NavalOrganizationService.NormalizeLongId(fleetEntity.Get<FleetComponent>().SystemEntityId);
        if (systemId == EntityId.Invalid)
        {
            return "Deep Space";
        }

        var systemEntity = ResolveEntity(world, systemId);
        return systemEntity == null || !systemEntity.Has<MetadataComponent>()
            ? $"System {systemId.Id}"
            : NavalOrganizationHierarchyProjection.BuildNameOrFallback(systemEntity.Get<MetadataComponent>().Name.ToString(), $"System {systemId.Id}");
    }

    /// <summary>
    /// Returns Invalid for an Invalid or non-positive body id without calling FleetFactory.
    /// </summary>
    internal static EntityId ResolveSystemForBody(IWorld world, EntityId bodyId)
    {
        return bodyId == EntityId.Invalid || bodyId.Id <= 0
            ? EntityId.Invalid
            : FleetFactory.ResolveSystemEntityId(world, bodyId);
    }

    /// <summary>
    /// Years since the last overhaul, or since construction when no positive overhaul time is
    /// recorded, using 365-day years of 31,536,000 seconds; 63,072,000 elapsed seconds gives 2.0.
    /// Unknown ships give 0, and a reference time later than the current game time is clamped to 0.
    /// </summary>
    internal static double ResolveTimeSinceOverhaulYears(NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.Ships.TryGetValue(shipId, out var shipInstance))
        {
            return 0.0;
        }

        var referenceTime = shipInstance.ConstructedGameTime;
        if (snapshot.ShipTimestamps.TryGetValue(shipId, out var ts) && ts.LastOverhaulGameTime > 0)
        {
            referenceTime = ts.LastOverhaulGameTime;
        }

        var elapsedSeconds = Math.Max(0.0, snapshot.GameTime.TotalTime - referenceTime);
        return elapsedSeconds / (60.0 * 60.0 * 24.0 * 365.0);
    }

    /// <summary>
    /// Exact equality on system id and both coordinates, so fleets even slightly apart count as
    /// being in different places.
    /// </summary>
    internal static bool SameLocation(FleetComponent a, FleetComponent b)
    {
        return a.SystemEntityId == b.SystemEntityId && a.X == b.X && a.Y == b.Y;
    }

    /// <summary>
    /// Serializes orders into a template string, one token per entry joined by '|'. Standing orders
    /// become "S:type" and conditional ones "C:type:condition:flag", with flag 1 when a fleet
    /// waypoint is created. For example, standing order 5 then conditional order 7 on condition 2
    /// with a waypoint gives "S:5|C:7:2:1".
    /// </summary>
    internal static string SerializeStandingOrderTemplate(IReadOnlyList<StandingOrderEntry> entries)
    {
        return string.Join('|', entries.Select(entry =>
            entry.IsConditional
                ? $"C:{entry.StandingOrderType.ToString(CultureInfo.InvariantCulture)}:{entry.ConditionType.ToString(CultureInfo.InvariantCulture)}:{(entry.CreateFleetWaypoint ? 1 : 0).ToString(CultureInfo.InvariantCulture)}"
                : $"S:{entry.StandingOrderType.ToString(CultureInfo.InvariantCulture)}"));
    }

    /// <summary>
    /// True when the ship's class has a ShipClassOrdnanceTemplate with Count above 0; any missing
    /// link gives false.
    /// </summary>
    internal static bool ShipHasOrdnanceTemplate(IWorld world, EntityId shipId)
    {
        var shipEntity = ResolveEntity(world, shipId);
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            return false;
        }

        var classEntity = ResolveEntity(world, NavalOrganizationService.NormalizeLongId(shipEntity.Get<ShipClassRef>().ClassEntityId));
        return classEntity != null && classEntity.Has<ShipClassOrdnanceTemplate>() && classEntity.Get<ShipClassOrdnanceTemplate>().Count > 0;
    }

    /// <summary>
    /// Fuel reports include only ships whose class stats exist and have FuelCapacity above 0.
    /// </summary>
    internal static bool ShouldIncludeFuelReportShip(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var stats = ResolveShipStats(snapshot, shipId);
        return stats.HasValue && stats.Value.FuelCapacity > 0.0;
    }

    /// <summary>
    /// Orders logistics report ships by the chosen measure, breaking ties by display name ignoring
    /// case. The query is lazy and runs when enumerated.
    /// </summary>
    internal static IEnumerable<EntityId> SortLogisticsReportShips(
        NavalOrganizationSnapshot snapshot,
        IReadOnlyCollection<EntityId> shipIds,
        NavalOrganizationLogisticsSortType logisticsSort)
    {
        // The deployment and overhaul sorts are descending, putting the longest-deployed and
        // longest-since-overhaul ships first; a missing deploy percent counts as 0.
        return logisticsSort switch
        {
            NavalOrganizationLogisticsSortType.FuelAvailable => shipIds
                .OrderBy(shipId =>
                {
                    // Fuel is ranked by fraction of capacity, ascending, so the emptiest ships
                    // come first. Ships with no fuel capacity sort last because ResolveShipPercent
                    // returns MaxValue for them.
                    var fuel = NavalOrganizationDetailBuilder.ResolveShipFuel(snapshot, shipId.Id);
                    var stats = ResolveShipStats(snapshot, shipId.Id);
                    return ResolveShipPercent(fuel, stats?.FuelCapacity ?? 0.0);
                })
                .ThenBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase),
            NavalOrganizationLogisticsSortType.MSPMax => shipIds
                .OrderBy(shipId =>
                {
                    // Maintenance supply is ranked the same way, against the class's MSPStored.
                    var supply = NavalOrganizationDetailBuilder.ResolveShipMaintSupply(snapshot, shipId.Id);
                    var stats = ResolveShipStats(snapshot, shipId.Id);
                    return ResolveShipPercent(supply, stats?.MSPStored ?? 0.0);
                })
                .ThenBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase),
            NavalOrganizationLogisticsSortType.DeploymentTime => shipIds
                .OrderByDescending(shipId => NavalOrganizationDetailBuilder.ResolveDeployPercent(snapshot, shipId.Id) ?? 0.0)
                .ThenBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase),
            NavalOrganizationLogisticsSortType.OrdnanceMagazine => shipIds
                .OrderBy(shipId =>
                {
                    // The magazine sort uses class magazine capacity alone, smallest first, with
                    // missing stats counted as 0.
                    var stats = ResolveShipStats(snapshot, shipId.Id);
                    return stats?.MagazineCapacity ?? 0.0;
                })
                .ThenBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase),
            NavalOrganizationLogisticsSortType.TimeSinceOverhaul => shipIds
                .OrderByDescending(shipId => ResolveTimeSinceOverhaulYears(snapshot, shipId.Id))
                .ThenBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase),
            _ => shipIds
                .OrderBy(shipId => NavalOrganizationDetailBuilder.BuildShipDisplayName(snapshot, shipId.Id), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Converts text to a FixedString32, keeping only the first 32 characters, so a 40-character
    /// name keeps 32. Null, empty or whitespace-only input gives an empty value, and non-blank text
    /// is not trimmed.
    /// </summary>
    internal static FixedString32 ToAssignmentName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (FixedString32)string.Empty;
        }

        return (FixedString32)(value.Length <= 32 ? value : value.Substring(0, 32));
    }

    /// <summary>
    /// Applies the same rules as ToAssignmentName.
    /// </summary>
    internal static FixedString32 ToMetadataName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (FixedString32)string.Empty;
        }

        return (FixedString32)(value.Length <= 32 ? value : value.Substring(0, 32));
    }

    /// <summary>
    /// Fills admin command leader slots from the race's available naval commanders. Returns false
    /// only when no valid admin id is given, and true otherwise. assignedCount counts successful
    /// assignments, and remainingVacancies counts admins that reached candidate selection but got
    /// no leader.
    /// </summary>
    internal static bool TryAssignAvailableNavalLeaders(
        IWorld world,
        EntityId raceId,
        IEnumerable<EntityId> adminIds,
        bool vacanciesOnly,
        bool autoAssignOnly,
        out int assignedCount,
        out int remainingVacancies)
    {
        assignedCount = 0;
        remainingVacancies = 0;

        // Ids are normalized, Invalid ones dropped and duplicates removed, so each admin is
        // processed at most once.
        var normalizedIds = adminIds
            .Select(NavalOrganizationService.NormalizeEntityId)
            .Where(id => id != EntityId.Invalid)
            .Distinct()
            .ToList();

        if (normalizedIds.Count == 0)
        {
            return false;
        }

        // Tracks leaders assigned in this call, so one leader never fills two admins even if a
        // later candidate list still includes them.
        var usedLeaderIds = new HashSet<long>();

        for (var i = 0; i < normalizedIds.Count; i++)
        {
            var adminId = normalizedIds[i];
            var adminEntity = ResolveEntity(world, adminId);
            // Admins that are missing, lack NavalAdminCommand, are not set to AutoAssign while
            // autoAssignOnly is set, or end up without a LeaderAssignmentTargetComponent are
            // skipped and not counted as vacancies.
            if (adminEntity == null || !adminEntity.Has<NavalAdminCommand>())
            {
                continue;
            }

            ref var admin = ref adminEntity.Get<NavalAdminCommand>();
            if (autoAssignOnly && !admin.AutoAssign)
            {
                continue;
            }

            // The target is read only after EnsureAdminLeaderTarget has run, and only if the
            // component is present afterwards.
            NavalOrganizationService.EnsureAdminLeaderTarget(adminEntity, admin);
            if (!adminEntity.Has<LeaderAssignmentTargetComponent>())
            {
                continue;
            }

            var target = adminEntity.Get<LeaderAssignmentTargetComponent>();
            // With vacanciesOnly set, an admin whose target already holds a leader (a positive id)
            // is left alone and not counted.
            if (vacanciesOnly && target.CurrentLeader.Id > 0)
            {
                continue;
            }

            // Candidates are ranked separately for each admin by GetSortedCandidatesForAdmin, so
            // admins with different bonus ids can prefer different leaders.
            var candidates = GetSortedCandidatesForAdmin(world, raceId, admin);
            var assignedThisAdmin = false;

            for (var j = 0; j < candidates.Count; j++)
            {
                var candidateLeaderId = candidates[j];
                if (usedLeaderIds.Contains(candidateLeaderId.Id))
                {
                    continue;
                }

                // A positive MinimumRankPriority rejects leaders whose RankLevel is greater than
                // it: with 3, a level 4 leader is skipped while a level 2 leader may be assigned.
                // A leader entity that cannot be resolved passes this check.
                if (admin.MinimumRankPriority > 0)
                {
                    var leaderEntity = ResolveEntity(world, candidateLeaderId);
                    if (leaderEntity != null && leaderEntity.Has<LeaderComponent>() &&
                        leaderEntity.Get<LeaderComponent>().RankLevel > admin.MinimumRankPriority)
                    {
                        continue;
                    }
                }

                // CanAssignTo must pass before TryAssignLeader is attempted. A failure in either
                // moves on to the next candidate rather than ending the search for this admin.
                if (!LeaderAssignmentSystem.CanAssignTo(world, candidateLeaderId, adminId) ||
                    !LeaderAssignmentSystem.TryAssignLeader(world, candidateLeaderId, adminId))
                {
                    continue;
                }

                usedLeaderIds.Add(candidateLeaderId.Id);
                assignedCount++;
                assignedThisAdmin = true;
                // Only the first successful candidate is assigned to each admin.
                break;
            }

            if (!assignedThisAdmin)
            {
                remainingVacancies++;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds the naming theme whose registry index equals the handle by scanning all themes,
    /// skipping null entries. A negative handle returns false at once, and theme stays null
    /// whenever false is returned.
    /// </summary>
    internal static bool TryGetNamingTheme(IGameRegistry registry, int handle, out NamingThemeDefinition? theme)
    {
        theme = null;
        if (handle < 0)
        {
            return false;
        }

        var themeRegistry = registry.Get<NamingThemeDefinition>();
        foreach (var candidate in themeRegistry.GetAll())
        {
            if (candidate != null && themeRegistry.GetIndex(candidate.Id) == handle)
            {
                theme = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves where a fleet movement order points and how to label it. Outputs start as the
    /// fleet's own position, an empty label, no jump point and a generic error, so every false
    /// return carries at least that message. The destination kind is tried in order (celestial
    /// body, survey location, fleet, sensor contact, jump point), and the first matching component
    /// decides.
    /// </summary>
    internal static bool TryResolveMovementDestination(
        IWorld world,
        in FleetComponent fleet,
        EntityId destinationId,
        EntityId viewerFactionId,
        out double x,
        out double y,
        out string destinationLabel,
        out bool isJumpPoint,
        out string errorMessage)
    {
        x = fleet.X;
        y = fleet.Y;
        destinationLabel = string.Empty;
        isJumpPoint = false;
        errorMessage = "Select a valid system destination.";

        var normalizedDestinationId = NavalOrganizationService.NormalizeEntityId(destinationId);
        var destinationEntity = ResolveEntity(world, normalizedDestinationId);
        if (normalizedDestinationId == EntityId.Invalid || destinationEntity == null)
        {
            return false;
        }

        // When the fleet's own system id normalizes to Invalid, every same-system check below is
        // skipped and any resolvable destination kind is accepted.
        var currentSystemId = NavalOrganizationService.NormalizeLongId(fleet.SystemEntityId);

        // Bodies are checked with IsBodyInFleetSystem, which also accepts a body whose orbit chain
        // leads to the system.
        if (destinationEntity.Has<CelestialBodyComponent>())
        {
            if (currentSystemId != EntityId.Invalid && !IsBodyInFleetSystem(world, normalizedDestinationId, currentSystemId))
            {
                errorMessage = "Movement orders currently support destinations in the fleet's current system only.";
                return false;
            }

            // A body without PositionComponent keeps the fleet's coordinates as x and y.
            if (destinationEntity.Has<PositionComponent>())
            {
                var position = destinationEntity.Get<PositionComponent>();
                x = position.X;
                y = position.Y;
            }

            destinationLabel = ResolveMovementDestinationLabel(world, normalizedDestinationId, x, y, viewerFactionId);
            return true;
        }

        if (destinationEntity.Has<SurveyLocationComponent>())
        {
            var location = destinationEntity.Get<SurveyLocationComponent>();
            var locationSystemId = NavalOrganizationService.NormalizeEntityId(new EntityId(location.SystemEntityId, 0));
            // A survey location with no valid system id is accepted.
            if (currentSystemId != EntityId.Invalid && locationSystemId != EntityId.Invalid && locationSystemId != currentSystemId)
            {
                errorMessage = "Movement orders currently support destinations in the fleet's current system only.";
                return false;
            }

            x = location.X;
            y = location.Y;
            // LocationIndex is zero-based, so index 0 is labeled "Survey Location #1".
            destinationLabel = $"Survey Location #{location.LocationIndex + 1}";
            return true;
        }

        if (destinationEntity.Has<FleetComponent>())
        {
            var targetFleet = destinationEntity.Get<FleetComponent>();
            // Target fleets, and contacts below, are compared only when their system id is
            // positive; one with no system passes.
            if (currentSystemId != EntityId.Invalid && targetFleet.SystemEntityId > 0 && NavalOrganizationService.NormalizeLongId(targetFleet.SystemEntityId) != currentSystemId)
            {
                errorMessage = "Destination fleet is in a different system.";
                return false;
            }

            x = targetFleet.X;
            y = targetFleet.Y;
            destinationLabel = ResolveMovementDestinationLabel(world, normalizedDestinationId, x, y, viewerFactionId);
            return true;
        }

        if (destinationEntity.Has<SensorContact>())
        {
            var contact = destinationEntity.Get<SensorContact>();
            if (currentSystemId != EntityId.Invalid && contact.SystemId > 0 && NavalOrganizationService.NormalizeLongId(contact.SystemId) != currentSystemId)
            {
                errorMessage = "Contact is in a different system.";
                return false;
            }

            x = contact.PositionX;
            y = contact.PositionY;
            destinationLabel = ResolveMovementDestinationLabel(world, normalizedDestinationId, x, y, viewerFactionId);
            return true;
        }

        // An entity with none of the handled components is rejected with the generic message.
        if (!destinationEntity.Has<JumpPointComponent>())
        {
            return false;
        }

        var jumpPoint = destinationEntity.Get<JumpPointComponent>();
        var jumpPointSystemId = NavalOrganizationService.NormalizeLongId(jumpPoint.SystemEntityId);
        if (currentSystemId != EntityId.Invalid && jumpPointSystemId != EntityId.Invalid && jumpPointSystemId != currentSystemId)
        {
            errorMessage = "Movement orders currently support destinations in the fleet's current system only.";
            return false;
        }

        x = jumpPoint.X;
        y = jumpPoint.Y;
        destinationLabel = ResolveMovementDestinationLabel(world, normalizedDestinationId, x, y, viewerFactionId);
        // Only the jump point branch sets isJumpPoint.
        isJumpPoint = true;
        return true;
    }

    /// <summary>
    /// Succeeds only for a Fleet node whose entity resolves and has FleetComponent. Both outputs
    /// are reset first, so on false fleetEntity is null and fleet is default.
    /// </summary>
    internal static bool TryResolveSelectedFleetForOrders(IWorld world, NavalOrganizationSelection? selection, out IEntityRef? fleetEntity, out FleetComponent fleet)
    {
        fleetEntity = null;
        fleet = default;
        if (selection == null || selection.Value.NodeType != NavalOrganizationNodeType.Fleet)
        {
            return false;
        }

        var candidate = ResolveEntity(world, selection.Value.EntityId);
        if (candidate == null || !candidate.Has<FleetComponent>())
        {
            return false;
        }

        fleetEntity = candidate;
        fleet = candidate.Get<FleetComponent>();
        return true;
    }

    /// <summary>
    /// Maps a selection to its owning fleet. A fleet maps directly, and a sub-fleet through its
    /// AnchorFleetEntityId when nonzero, else its ParentFleetEntityId. A ship maps through
    /// ShipFleetRef, and a squadron through its parent ship's ShipFleetRef. Admin commands and
    /// other types return false.
    /// </summary>
    internal static bool TryResolveSelectionFleetId(IWorld world, NavalOrganizationSelection? selection, out EntityId fleetId)
    {
        fleetId = EntityId.Invalid;
        if (selection == null)
        {
            return false;
        }

        switch (selection.Value.NodeType)
        {
            case NavalOrganizationNodeType.Fleet:
                fleetId = NavalOrganizationService.NormalizeEntityId(selection.Value.EntityId);
                return fleetId != EntityId.Invalid;
            case NavalOrganizationNodeType.SubFleet:
                var subFleetEntity = ResolveEntity(world, selection.Value.EntityId);
                if (subFleetEntity == null || !subFleetEntity.Has<SubFleet>())
                {
                    return false;
                }

                var subFleet = subFleetEntity.Get<SubFleet>();
                fleetId = NavalOrganizationService.NormalizeLongId(subFleet.AnchorFleetEntityId != 0 ? subFleet.AnchorFleetEntityId : subFleet.ParentFleetEntityId);
                return fleetId != EntityId.Invalid;
            case NavalOrganizationNodeType.Ship:
                var shipEntity = ResolveEntity(world, selection.Value.EntityId);
                if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
                {
                    return false;
                }

                fleetId = NavalOrganizationService.NormalizeLongId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
                return fleetId != EntityId.Invalid;
            case NavalOrganizationNodeType.Squadron:
                var squadronEntity = ResolveEntity(world, selection.Value.EntityId);
                if (squadronEntity == null || !squadronEntity.Has<Squadron>())
                {
                    return false;
                }

                var squadron = squadronEntity.Get<Squadron>();
                var shipEntity2 = ResolveEntity(world, NavalOrganizationService.NormalizeLongId(squadron.ParentShipEntityId));
                if (shipEntity2 == null || !shipEntity2.Has<ShipFleetRef>())
                {
                    return false;
                }

                fleetId = NavalOrganizationService.NormalizeLongId(shipEntity2.Get<ShipFleetRef>().FleetEntityId);
                return fleetId != EntityId.Invalid;
            default:
                return false;
        }
    }

    /// <summary>
    /// Overload without an out parameter: wraps the selection as nullable and returns Invalid on
    /// failure.
    /// </summary>
    public static EntityId TryResolveSelectionFleetId(IWorld world, NavalOrganizationSelection selection)
    {
        return TryResolveSelectionFleetId(world, (NavalOrganizationSelection?)selection, out var fleetId)
            ? fleetId
            : EntityId.Invalid;
    }

    /// <summary>
    /// Finds the race behind a selection. Admin commands and fleets read RaceEntityId directly.
    /// Other node types, and admins or fleets whose entity or component is missing, fall back to
    /// NavalOrganizationService.TryResolveFleetHistoryContext.
    /// </summary>
    internal static bool TryResolveSelectionRaceId(IWorld world, NavalOrganizationSelection selection, out EntityId raceId)
    {
        raceId = EntityId.Invalid;
        var entity = ResolveEntity(world, selection.EntityId);

        switch (selection.NodeType)
        {
            case NavalOrganizationNodeType.AdminCommand:
                if (entity != null && entity.Has<NavalAdminCommand>())
                {
                    raceId = NavalOrganizationService.NormalizeLongId(entity.Get<NavalAdminCommand>().RaceEntityId);
                    return raceId != EntityId.Invalid;
                }

                break;
            case NavalOrganizationNodeType.Fleet:
                if (entity != null && entity.Has<FleetComponent>())
                {
                    raceId = NavalOrganizationService.NormalizeLongId(entity.Get<FleetComponent>().RaceEntityId);
                    return raceId != EntityId.Invalid;
                }

                break;
        }

        if (NavalOrganizationService.TryResolveFleetHistoryContext(world, selection, out var context))
        {
            raceId = context.RaceId;
            return raceId != EntityId.Invalid;
        }

        return false;
    }

    /// <summary>
    /// Runs the matching service validation for action codes 90, 91, 94 and 54 and returns its
    /// success flag and message. Every other code returns success with an empty message.
    /// </summary>
    internal static (bool Success, string Message) ValidateCargoAction(IWorld world, EntityId fleetId, EntityId destId, int actionType)
    {
        switch (actionType)
        {
            case 90:
                var loadResult = CargoOperationService.ValidateLoadFleetMinerals(world, fleetId, destId);
                return (loadResult.Success, loadResult.Message);
            case 91:
                var unloadResult = CargoOperationService.ValidateUnloadFleetMinerals(world, fleetId, destId);
                return (unloadResult.Success, unloadResult.Message);
            case 94:
                var loadInstResult = InstallationCargoOperationService.ValidateLoadFleetInstallations(world, fleetId, destId);
                return (loadInstResult.Success, loadInstResult.Message);
            case 54:
                var unloadInstResult = InstallationCargoOperationService.ValidateUnloadFleetInstallations(world, fleetId, destId);
                return (unloadInstResult.Success, unloadInstResult.Message);
            default:
                return (true, string.Empty);
        }
    }
}
