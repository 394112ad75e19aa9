/*
 * Each update gives grouped NPC fleets their group's standing orders, then handles every race that
 * has a design philosophy. If a fleet brain is registered, the brain assigns loose ships and
 * orders idle fleets. Otherwise the built-in path runs: at war, it sends idle offensive fleets to
 * intercept enemy fleets in systems where the race has fleets. It then puts every ship with no
 * fleet into the race's first NPC fleet, creating a muster fleet at the race's first colony if
 * none exists. `_fleetSerial` numbers those created fleets across all races.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Npc.Systems
{
    [ModSystem(SystemGroup.PopulationAndProduction)]
    [RunOrder(60)]
    [OverridableByCapability("torlavan4x.ai.npr")]
    public sealed class NpcFleetDecisionSystem : ISystem
    {
        /// <summary>
        /// Counts muster fleets created by this instance across every race; it is incremented
        /// before naming, so the first one gets suffix 1.
        /// </summary>
        private int _fleetSerial;
        /// <summary>
        /// Stays null with the parameterless constructor, so every race then takes the built-in
        /// path.
        /// </summary>
        private INpcBrainRegistry? _brainRegistry;

        public NpcFleetDecisionSystem() { }

        public NpcFleetDecisionSystem(INpcBrainRegistry? brainRegistry) =>
            _brainRegistry = brainRegistry;

        public void Update(IWorld world, GameTime time)
        {
            EnsureGroupFleetsHaveStandingOrders(world);

            // Looked up once per update; a null registry or a missing brain both select the
            // built-in path for all races.
            var fleetBrain = _brainRegistry?.Get<INpcFleetBrain>();

            world.ForEach<
                NpcDesignPhilosophyComponent,
                RaceComponent>(
                (raceId, ref philosophy, ref race) =>
                {
                    // With a brain, the built-in deployment and muster steps are skipped; the
                    // return leaves only this race's callback.
                    if (fleetBrain is not null)
                    {
                        foreach (var ship in FindUnassignedShips(world, raceId))
                            fleetBrain.AssignShipToFleet(ship, raceId, in philosophy, world);

                        fleetBrain.IssueIdleFleetOrders(raceId, in philosophy, world);
                        return;
                    }

                    DeployBattleFleetsToThreats(world, raceId);

                    // Gathered after deployment, which only adds waypoints and does not touch ship
                    // fleet references.
                    var unassigned = FindUnassignedShips(world, raceId);
                    if (unassigned.Count == 0)
                        return;

                    var fleetId = FindOrCreateFleet(world, raceId, in philosophy, in race);
                    // With no NPC fleet and no colony, the ships stay unassigned and are found
                    // again next update.
                    if (fleetId == EntityId.Invalid)
                        return;

                    AssignShipsToFleet(world, fleetId, unassigned);
                });
        }

        private static void EnsureGroupFleetsHaveStandingOrders(IWorld world)
        {
            world.ForEach<
                FleetComponent,
                NpcFleetAssignmentComponent>(
                (fleetId, ref _, ref assignment) =>
                {
                    // An empty key marks a fleet with no operational group, which gets no standing
                    // orders.
                    var groupKey = assignment.OperationalGroupId.ToString();
                    if (string.IsNullOrEmpty(groupKey))
                        return;

                    // Runs for every grouped fleet on every update, before any race is processed.
                    NpcStandingOrders.AssignFromGroup(world, fleetId, groupKey, force: false);
                });
        }

        internal static List<EntityId> FindUnassignedShips(IWorld world, EntityId raceId)
        {
            var ships = new List<EntityId>();
            world.ForEach<ShipFleetRef, ShipInstance>((shipId, ref fleetRef, ref ship) =>
            {
                // Race ids are compared as raw longs against the race entity's id.
                if (ship.RaceEntityId != raceId.Id)
                    return;

                // Zero means no fleet; ships without a `ShipFleetRef` component are never visited
                // by this query, so they are never collected.
                if (fleetRef.FleetEntityId == 0)
                    ships.Add(shipId);
            });

            return ships;
        }

        private EntityId FindOrCreateFleet(
            IWorld world,
            EntityId raceId,
            in NpcDesignPhilosophyComponent philosophy,
            in RaceComponent race)
        {
            var existingFleet = EntityId.Invalid;
            // Only fleets carrying an NPC assignment component qualify, and the first match in
            // iteration order is kept.
            world.ForEach<FleetComponent, NpcFleetAssignmentComponent>((fleetId, ref fleet, ref _) =>
            {
                if (fleet.RaceEntityId == raceId.Id && existingFleet == EntityId.Invalid)
                    existingFleet = fleetId;
            });

            if (existingFleet != EntityId.Invalid)
                return existingFleet;

            // The race's first owned colony serves as the home location for the admin command and
            // the new fleet.
            var homeSystemId = FindHomeColony(world, raceId);
            if (homeSystemId == EntityId.Invalid)
                return EntityId.Invalid;

            // The root admin command must exist before the fleet is created, because its id is
            // passed to the factory.
            var adminCommandId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, homeSystemId);

            _fleetSerial++;
            var raceName = race.Name.ToString().Trim();
            // A blank or whitespace-only race name falls back to the generic prefix; for example,
            // the third fleet created overall for a race named "Vey" is "Vey Muster Fleet 3".
            var fleetName = string.IsNullOrWhiteSpace(raceName)
                ? $"NPR Muster Fleet {_fleetSerial}"
                : $"{raceName} Muster Fleet {_fleetSerial}";

            var newFleetId = FleetFactory.CreateFleet(world, fleetName, raceId, adminCommandId, homeSystemId);
            var newFleetRef = world.GetEntity(newFleetId);
            // If the entity cannot be resolved, no standing order is attached, but the new id is
            // still returned.
            newFleetRef?.Set(new FleetStandingOrder
            {
                FleetEntityId = newFleetId.Id,
                OrderIndex = 0,
                StandingOrderType = (int)AuroraStandingOrder.NoOrder
            });
            return newFleetId;
        }

        private static EntityId FindHomeColony(IWorld world, EntityId raceId)
        {
            var result = EntityId.Invalid;

            world.ForEach<ColonyComponent>((colonyId, ref colony) =>
            {
                // The query cannot stop early, so later colonies are skipped once a match is held.
                if (result != EntityId.Invalid)
                    return;

                if (colony.OwnerRaceId == raceId)
                    result = colonyId;
            });

            return result;
        }

        private static void AssignShipsToFleet(IWorld world, EntityId fleetId, List<EntityId> ships)
        {
            // A ref to the fleet component, so the count change at the end is written straight
            // into the entity; `fleetId` must resolve to an entity with a `FleetComponent`.
            ref var fleet = ref world.GetEntity(fleetId).Get<FleetComponent>();

            var assigned = 0;
            foreach (var shipId in ships)
            {
                var shipRef = world.GetEntity(shipId);
                if (shipRef is null)
                    continue;

                // An existing reference is updated in place; otherwise the component is added.
                if (shipRef.Has<ShipFleetRef>())
                    shipRef.Get<ShipFleetRef>().FleetEntityId = fleetId.Id;
                else
                    shipRef.Set(new ShipFleetRef { FleetEntityId = fleetId.Id });

                assigned++;
            }

            // Only ships that resolved are counted; for example, three ids with one missing entity
            // add 2.
            fleet.ShipCount += assigned;
        }

        internal static void DeployBattleFleetsToThreats(IWorld world, EntityId raceId)
        {
            var hostileRaceIds = new HashSet<long>();
            // Only relations at war with a nonzero other race id are kept, and the set drops
            // duplicates.
            foreach (var (_, relation) in DiplomaticRelationRegistry.GetAllRelationsForRace(world, raceId))
            {
                if (relation.DiplomaticStatus != DiplomaticStatus.War)
                    continue;

                if (relation.OtherRaceId.Id == 0)
                    continue;

                hostileRaceIds.Add(relation.OtherRaceId.Id);
            }

            if (hostileRaceIds.Count == 0)
                return;

            // Threats are only looked for in systems where this race currently has a fleet.
            var systemIds = CollectNprOccupiedSystems(world, raceId);
            if (systemIds.Count == 0)
                return;

            var hostiles = CollectHostileFleets(world, hostileRaceIds, systemIds);
            if (hostiles.Count == 0)
                return;

            // Holds fleets already sent this update, so each fleet answers at most one hostile;
            // with two hostiles and one idle fleet, the second hostile gets no response.
            var assignments = new HashSet<long>();
            foreach (var hostile in hostiles)
            {
                var (battleFleetId, interceptorX, interceptorY) =
                    FindNearestIdleBattleFleet(world, raceId, hostile.SystemId, hostile.X, hostile.Y, assignments);

                if (battleFleetId == EntityId.Invalid)
                    continue;

                assignments.Add(battleFleetId.Id);
                IssueInterceptWaypoint(world, battleFleetId, hostile);
            }
        }

        private static HashSet<long> CollectNprOccupiedSystems(IWorld world, EntityId raceId)
        {
            var systems = new HashSet<long>();
            world.ForEach<FleetComponent>((_, ref fleet) =>
            {
                if (fleet.RaceEntityId == raceId.Id && fleet.SystemEntityId != 0)
                    systems.Add(fleet.SystemEntityId);
            });
            return systems;
        }

        /// <summary>
        /// A snapshot of a hostile fleet's id, system and position, taken when hostiles are
        /// collected.
        /// </summary>
        private readonly struct HostileFleet
        {
            public readonly long FleetId;
            public readonly long SystemId;
            public readonly double X;
            public readonly double Y;

            public HostileFleet(long fleetId, long systemId, double x, double y)
            {
                FleetId = fleetId;
                SystemId = systemId;
                X = x;
                Y = y;
            }
        }

        private static List<HostileFleet> CollectHostileFleets(
            IWorld world,
            IReadOnlySet<long> hostileRaceIds,
            IReadOnlySet<long> systemIds)
        {
            var hostiles = new List<HostileFleet>();
            world.ForEach<FleetComponent>((fleetId, ref fleet) =>
            {
                if (!hostileRaceIds.Contains(fleet.RaceEntityId))
                    return;

                // The system must be in the occupied set and the owner must be in the war set.
                if (!systemIds.Contains(fleet.SystemEntityId))
                    return;

                hostiles.Add(new HostileFleet(fleetId.Id, fleet.SystemEntityId, fleet.X, fleet.Y));
            });
            return hostiles;
        }

        private static (EntityId Fleet, double X, double Y) FindNearestIdleBattleFleet(
            IWorld world,
            EntityId raceId,
            long systemId,
            double hostileX,
            double hostileY,
            IReadOnlySet<long> alreadyAssigned)
        {
            var bestFleet = EntityId.Invalid;
            var bestX = 0.0;
            var bestY = 0.0;
            var bestDist = double.MaxValue;

            world.ForEach<FleetComponent, NpcFleetAssignmentComponent>(
                (fleetId, ref fleet, ref assignment) =>
                {
                    // Candidates must belong to the race and be in the hostile's system.
                    if (fleet.RaceEntityId != raceId.Id || fleet.SystemEntityId != systemId)
                        return;

                    if (alreadyAssigned.Contains(fleetId.Id))
                        return;

                    // Fleets with no group, an unknown group, or a non-offensive group are never
                    // used.
                    var groupKey = assignment.OperationalGroupId.ToString();
                    if (string.IsNullOrEmpty(groupKey) ||
                        !NpcOperationalGroupRegistry.TryGetById(groupKey, out var group) ||
                        group is null || !group.OffensiveForce)
                    {
                        return;
                    }

                    // A fleet that already has a waypoint counts as busy.
                    if (WaypointCreationSupport.HasWaypoint(world, fleetId))
                        return;

                    var dx = fleet.X - hostileX;
                    var dy = fleet.Y - hostileY;
                    // Squared distance keeps the ordering without a square root; for a hostile at
                    // (0,0), a fleet at (3,4) scores 25 and loses to one at (0,4) scoring 16. Ties
                    // keep the earlier fleet.
                    var distSq = dx * dx + dy * dy;
                    if (distSq < bestDist)
                    {
                        bestDist = distSq;
                        bestFleet = fleetId;
                        bestX = fleet.X;
                        bestY = fleet.Y;
                    }
                });

            return (bestFleet, bestX, bestY);
        }

        private static void IssueInterceptWaypoint(IWorld world, EntityId interceptorId, HostileFleet hostile)
        {
            // Checked again so an interceptor is never given a second waypoint.
            if (WaypointCreationSupport.HasWaypoint(world, interceptorId))
                return;

            // Targets the hostile's recorded position as a point, not a body.
            var waypointId = WaypointCreationSupport.CreateWaypoint(
                world,
                interceptorId,
                orderIndex: 0,
                targetBodyId: 0L,
                x: hostile.X,
                y: hostile.Y);

            WaypointCreationSupport.AttachAction(world, waypointId, FleetWaypointActionType.InterceptFleet, 0);

            var waypointRef = world.GetEntity(waypointId);
            // Links the waypoint to the hostile fleet's id so the intercept can follow it after it
            // moves.
            if (waypointRef is not null && waypointRef.Has<FleetWaypoint>())
                waypointRef.Get<FleetWaypoint>().FollowTargetEntityId = hostile.FleetId;
        }
    }
}
