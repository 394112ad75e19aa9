/*
 * Abandons a colony by first checking that it exists, has population state, is not a homeworld and
 * belongs to the caller. It then removes or unlinks everything that points at it: industry queue
 * items, research projects, shipyard tasks, fleet waypoints and their actions, colonist cargo
 * sources and leader assignments. Last, it zeroes the colony's population and resyncs the
 * abandoned tag. Each clearing helper gathers the matching ids in one ForEach pass and destroys or
 * unassigns them only after that pass ends. CountInstallations is a separate query that sums the
 * colony's installation counts.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Research.Components;
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonyAbandonmentCommand
{
    /// <summary>
    /// Adds up all twelve counters of the industry capacity component; for example 3 factories and
    /// 2 mines with everything else at zero gives 5. A colony without that component reports 0
    /// instead of failing.
    /// </summary>
    public static int CountInstallations(IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return 0;
        }

        var capacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
        return capacity.FactoryCount
            + capacity.OrdnanceFactoryCount
            + capacity.FighterFactoryCount
            + capacity.FuelRefineryCount
            + capacity.MaintenanceFacilityCount
            + capacity.AutomatedMineCount
            + capacity.InfrastructureCount
            + capacity.ConventionalIndustryCount
            + capacity.MineCount
            + capacity.AcademyCount
            + capacity.ResearchLabCount
            + capacity.FinancialCentreCount;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so a missing colony is reported
    /// before ownership is looked at. Nothing in the world changes until every check has passed.
    /// </summary>
    public static ColonyAbandonmentResult TryAbandonColony(
        IWorld world,
        EntityId colonyId,
        string playerId)
    {
        var colonyEntity = ColonyValidation.ResolveEntity(world, colonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
        {
            return ColonyAbandonmentResult.Fail($"Colony {colonyId.Id} was not found.");
        }

        if (!colonyEntity.Has<PopulationComponent>())
        {
            return ColonyAbandonmentResult.Fail("Colony does not have population storage state.");
        }

        // Homeworlds are the colonies that ColonyEstablishmentCommand tags as a race's capital, so
        // a capital can never be abandoned here.
        if (colonyEntity.Has<HomeworldTag>())
        {
            return ColonyAbandonmentResult.Fail("Homeworld colonies cannot be abandoned.");
        }

        // A null or blank playerId skips the ownership check entirely, because PlayerOwnsColony
        // returns true for it.
        if (!PlayerOwnsColony(world, colonyEntity, playerId))
        {
            return ColonyAbandonmentResult.Fail("Player does not own this colony.");
        }

        // All cleanup compares against the id of the resolved entity rather than the colonyId
        // argument.
        var resolvedColonyId = colonyEntity.Id;
        ClearIndustryQueue(world, resolvedColonyId);
        ClearResearchProjects(world, resolvedColonyId);
        ClearShipyardTasks(world, resolvedColonyId);
        ClearWaypoints(world, resolvedColonyId);
        ClearCargoSourceReferences(world, resolvedColonyId);
        ClearLeaderAssignments(world, resolvedColonyId);

        // This is taken by ref so the writes land in the stored component. SyncAbandonedTag then
        // reconciles the AbandonedTag with the zeroed population.
        ref var population = ref colonyEntity.Get<PopulationComponent>();
        population.Count = 0L;
        population.GrowthAccumulator = 0.0;
        ColonyAbandonmentState.SyncAbandonedTag(colonyEntity);

        var colonyName = ColonyValidation.GetEntityName(colonyEntity, $"Colony {resolvedColonyId.Id}");
        return ColonyAbandonmentResult.Ok($"Abandoned colony on {colonyName}.");
    }

    private static bool PlayerOwnsColony(
        IWorld world,
        IEntityRef colonyEntity,
        string? playerId)
    {
        // Ownership follows colony OwnerRaceId to the race, then OwnerPlayerId to the player. It
        // compares the player's Name with playerId ignoring case, so "Blue" matches "BLUE".
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return true;
        }

        var raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;
        var raceEntity = ColonyValidation.ResolveEntity(world, raceId);
        // A missing race or player entity, or one without its expected component, counts as not
        // owned.
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
        {
            return false;
        }

        var playerEntityId = raceEntity.Get<RaceComponent>().OwnerPlayerId;
        var playerEntity = ColonyValidation.ResolveEntity(world, playerEntityId);
        if (playerEntity is null || !playerEntity.Has<PlayerComponent>())
        {
            return false;
        }

        var playerName = playerEntity.Get<PlayerComponent>().Name.ToString();
        return string.Equals(playerName, playerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Queue items are linked to the colony by EntityId, and all of them are destroyed, not only
    /// the first one found.
    /// </summary>
    private static void ClearIndustryQueue(IWorld world, EntityId colonyId)
    {
        var queueIds = new List<EntityId>();
        world.ForEach<IndustryQueueItemComponent>((queueId, ref item) =>
        {
            if (item.ColonyId == colonyId)
            {
                queueIds.Add(queueId);
            }
        });

        DestroyEntities(world, queueIds);
    }

    private static void ClearResearchProjects(IWorld world, EntityId colonyId)
    {
        var projectIds = new List<EntityId>();
        world.ForEach<ResearchProjectAssignment>((projectId, ref project) =>
        {
            if (project.ColonyId == colonyId)
            {
                projectIds.Add(projectId);
            }
        });

        DestroyEntities(world, projectIds);
    }

    private static void ClearShipyardTasks(IWorld world, EntityId colonyId)
    {
        var taskIds = new List<EntityId>();
        world.ForEach<ShipyardTask>((taskId, ref task) =>
        {
            if (task.ColonyId == colonyId)
            {
                taskIds.Add(taskId);
            }
        });

        DestroyEntities(world, taskIds);
    }

    /// <summary>
    /// Waypoints store the target body as a raw long, so they are matched against colonyId.Id.
    /// Their fleets are recorded so the surviving waypoints can be renumbered afterwards.
    /// </summary>
    private static void ClearWaypoints(IWorld world, EntityId colonyId)
    {
        var waypointIds = new List<EntityId>();
        var fleetIds = new HashSet<EntityId>();
        world.ForEach<FleetWaypoint>((waypointId, ref waypoint) =>
        {
            if (waypoint.SystemBodyEntityId != colonyId.Id)
            {
                return;
            }

            waypointIds.Add(waypointId);
            // The HashSet collapses duplicates, so a fleet with several matching waypoints is
            // reindexed only once.
            fleetIds.Add(NormalizeLongId(waypoint.FleetEntityId));
        });

        if (waypointIds.Count == 0)
        {
            return;
        }

        // Actions refer to their waypoint by long id, so the destroyed waypoints' ids are put in a
        // set for lookup.
        var waypointSet = new HashSet<long>();
        for (var index = 0; index < waypointIds.Count; index++)
        {
            waypointSet.Add(waypointIds[index].Id);
        }

        var actionIds = new List<EntityId>();
        world.ForEach<FleetWaypointAction>((actionId, ref action) =>
        {
            if (waypointSet.Contains(action.WaypointEntityId))
            {
                actionIds.Add(actionId);
            }
        });

        // Actions are destroyed before their waypoints, and reindexing runs only after both are
        // gone.
        DestroyEntities(world, actionIds);
        DestroyEntities(world, waypointIds);

        foreach (var fleetId in fleetIds)
        {
            ReindexFleetWaypoints(world, fleetId);
        }
    }

    /// <summary>
    /// The cargo entities stay alive; only their SourceColonyId is reset to EntityId.Invalid.
    /// </summary>
    private static void ClearCargoSourceReferences(IWorld world, EntityId colonyId)
    {
        world.ForEach<ColonistCargoComponent>((_, ref cargo) =>
        {
            if (cargo.SourceColonyId == colonyId)
            {
                cargo.SourceColonyId = EntityId.Invalid;
            }
        });
    }

    /// <summary>
    /// Each leader assigned to the colony is released through
    /// LeaderAssignmentSystem.UnassignLeader. The colony's own CurrentLeader slot is then set to
    /// Invalid whether or not any leader was found.
    /// </summary>
    private static void ClearLeaderAssignments(IWorld world, EntityId colonyId)
    {
        var leaderIds = new List<EntityId>();
        world.ForEach<LeaderAssignmentComponent>((leaderId, ref assignment) =>
        {
            if (assignment.CurrentAssignment == colonyId)
            {
                leaderIds.Add(leaderId);
            }
        });

        for (var index = 0; index < leaderIds.Count; index++)
        {
            LeaderAssignmentSystem.UnassignLeader(world, leaderIds[index]);
        }

        var colonyEntity = world.GetEntity(colonyId);
        if (colonyEntity is not null && colonyEntity.Has<LeaderAssignmentTargetComponent>())
        {
            colonyEntity.Get<LeaderAssignmentTargetComponent>()
                .CurrentLeader = EntityId.Invalid;
        }
    }

    /// <summary>
    /// Renumbers a fleet's waypoints to 0..n-1 while keeping their relative order; for example
    /// order indexes 0, 2 and 5 become 0, 1 and 2. Ties are broken by entity id. Waypoints with a
    /// negative index are skipped and keep their value.
    /// </summary>
    private static void ReindexFleetWaypoints(IWorld world, EntityId fleetId)
    {
        var remaining = new List<(EntityId waypointId, int orderIndex)>();
        world.ForEach<FleetWaypoint>((waypointId, ref waypoint) =>
        {
            if (NormalizeLongId(waypoint.FleetEntityId) != fleetId
                || waypoint.OrderIndex < 0)
            {
                return;
            }

            remaining.Add((
                waypointId,
                waypoint.OrderIndex));
        });

        remaining.Sort((left, right) =>
        {
            var comparison = left.orderIndex.CompareTo(right.orderIndex);
            return comparison == 0
                ? left.waypointId.Id.CompareTo(right.waypointId.Id)
                : comparison;
        });

        // The position in the sorted list becomes the new OrderIndex.
        for (var index = 0; index < remaining.Count; index++)
        {
            var waypointEntity = world.GetEntity(remaining[index].waypointId);
            if (waypointEntity is not null
                && waypointEntity.Has<FleetWaypoint>())
            {
                waypointEntity.Get<FleetWaypoint>().OrderIndex = index;
            }
        }
    }

    private static void DestroyEntities(IWorld world, List<EntityId> entityIds)
    {
        for (var index = 0; index < entityIds.Count; index++)
        {
            world.DestroyEntity(entityIds[index]);
        }
    }

    /// <summary>
    /// Turns a stored long into an EntityId, with 0 as the second constructor argument. Zero or
    /// negative values give EntityId.Invalid.
    /// </summary>
    private static EntityId NormalizeLongId(long entityId)
    {
        return entityId > 0L ? new EntityId((int)entityId, 0) : EntityId.Invalid;
    }
}
