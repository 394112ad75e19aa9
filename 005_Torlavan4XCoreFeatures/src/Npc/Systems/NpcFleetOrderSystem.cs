/*
 * Turns each fleet's standing order into waypoints, but only while the fleet has none queued, so a
 * fleet is given new work once its earlier waypoints are gone. Survey orders target unsurveyed
 * bodies or survey locations in the fleet's current system. If there are none, they send the fleet
 * to the nearest jump point leading to an explored system that still has such targets. Stabilise
 * orders target the nearest unstabilised jump point, and salvage orders target the nearest wreck.
 * Most dead ends fall back to a guard waypoint at the race's first colony. Entity ids are
 * normalised before comparison so that ids built in different places match.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.AuroraImporter;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Npc.Systems;

[ModSystem(SystemGroup.AiController)]
[RunPhase(SystemRunPhase.ShipNavigation)]
[RunOrder(65)]
[RunInterval(172800d)]
public sealed class NpcFleetOrderSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // A non-positive step means no time has passed, so no orders are issued for this tick.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        // The fleet acted on is resolved from the order's own FleetEntityId, not from the entity
        // being iterated.
        world.ForEach((EntityId fleetEntityId, ref FleetStandingOrder order) =>
        {
            var resolvedFleetId = NormalizeEntityId(order.FleetEntityId);
            if (resolvedFleetId == EntityId.Invalid)
            {
                return;
            }

            // Skip fleets that already have waypoints
            if (WaypointCreationSupport.HasWaypoint(world, resolvedFleetId))
            {
                return;
            }

            // Reaching here means the fleet's queue is empty, so each run only refills idle fleets
            // and never appends to an existing route.
            var fleetEntity = world.GetEntity(resolvedFleetId);
            if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            {
                return;
            }

            ref var fleet = ref fleetEntity.Get<FleetComponent>();
            // A fleet without a positive system id has no system in which to look for targets.
            if (fleet.SystemEntityId <= 0)
            {
                return;
            }

            GenerateWaypointsForStandingOrder(world, resolvedFleetId, ref fleet, in order);
        });
    }

    private void GenerateWaypointsForStandingOrder(
        IWorld world,
        EntityId fleetId,
        ref FleetComponent fleet,
        in FleetStandingOrder order)
    {
        // Standing order codes are grouped by the kind of target they need; unlisted codes send an
        // NPR fleet home to guard it, and leave a player's fleet to the systems serving that order.
        switch (order.StandingOrderType)
        {
            case 4:
            case 13:
            case 49:
                GenerateGeoSurveyWaypoints(world, fleetId, ref fleet);
                break;

            case 5:
            case 14:
                GenerateGravSurveyWaypoints(world, fleetId, ref fleet);
                break;

            case 20:
                GenerateStabiliseWaypoint(world, fleetId, ref fleet);
                break;

            case 27:
                GenerateSalvageWaypoint(world, fleetId, ref fleet);
                break;

            // These codes are listed only to keep them out of the default branch, so no waypoint
            // is made for any race, including NPRs.
            case 15:
            case 16:
            case 17:
                break;

            // Code 0 shares the default branch, so a player's fleet with code 0 gets nothing.
            case 0:
            default:
                if (NprRaceHelper.IsNprRace(world, fleet.RaceEntityId))
                {
                    GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
                }
                break;
        }
    }

    /// <summary>
    /// If the race owns no colony, nothing is created. The fleet stays without waypoints and is
    /// tried again on the next run.
    /// </summary>
    private void GenerateHomeGuardWaypoint(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        var colonyBodyId = FindHomeColonyBody(world, fleet.RaceEntityId);
        if (colonyBodyId == EntityId.Invalid)
        {
            return;
        }

        // A target without a PositionComponent gets a waypoint at (0, 0).
        var (bx, by) = GetBodyPosition(world, colonyBodyId);
        var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, colonyBodyId.Id, bx, by);
        // Guarding holds the fleet at the colony; the waypoint carries no action of its own.
        WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.None);
    }

    /// <summary>
    /// Makes one waypoint per unsurveyed non-star body, in the order FindSystemBodies returns them.
    /// For example, three unsurveyed bodies become waypoints 0, 1 and 2, each carrying
    /// GeologicalSurvey. Unlike the default branch, the home guard fallback here applies to fleets
    /// of any race.
    /// </summary>
    private void GenerateGeoSurveyWaypoints(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        var systemId = NormalizeEntityId(fleet.SystemEntityId);
        var raceId = NormalizeEntityId(fleet.RaceEntityId);

        var bodies = FindUnsurveyedBodies(world, systemId, raceId);
        if (bodies.Count == 0)
        {
            if (TryDispatchCrossSystemSurvey(world, fleetId, ref fleet, isGrav: false))
            {
                return;
            }

            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        var index = 0;
        foreach (var bodyId in bodies)
        {
            var (bx, by) = GetBodyPosition(world, bodyId);
            var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, index, bodyId.Id, bx, by);
            WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.GeologicalSurvey);
            index++;
        }
    }

    /// <summary>
    /// A location that has vanished or lost its SurveyLocationComponent is skipped without using up
    /// an index. This keeps the waypoint indexes contiguous from 0.
    /// </summary>
    private void GenerateGravSurveyWaypoints(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        var systemId = NormalizeEntityId(fleet.SystemEntityId);
        var raceId = NormalizeEntityId(fleet.RaceEntityId);

        var locations = FindUnsurveyedSurveyLocations(world, systemId, raceId);
        if (locations.Count == 0)
        {
            if (TryDispatchCrossSystemSurvey(world, fleetId, ref fleet, isGrav: true))
            {
                return;
            }

            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        var index = 0;
        foreach (var locId in locations)
        {
            var loc = world.GetEntity(locId);
            if (loc != null && loc.Has<SurveyLocationComponent>())
            {
                var slComp = loc.Get<SurveyLocationComponent>();
                var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, index, locId.Id, slComp.X, slComp.Y);
                WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.GravitationalSurvey);
                index++;
            }
        }
    }

    /// <summary>
    /// Only a single transit waypoint is made here. Survey waypoints for the destination system are
    /// not created by this method. It returns false so that the caller can fall back to guarding
    /// home.
    /// </summary>
    private bool TryDispatchCrossSystemSurvey(IWorld world, EntityId fleetId, ref FleetComponent fleet, bool isGrav)
    {
        if (!AutorouteService.FleetHasJumpCapability(world, fleetId))
        {
            return false;
        }

        var raceId = NormalizeEntityId(fleet.RaceEntityId);
        var knownSystems = NpcExplorationSystem.GetExploredSystemIds(world, raceId);
        if (knownSystems.Count == 0)
        {
            return false;
        }

        // A ref parameter cannot be captured by a lambda, so the fleet fields are copied into
        // locals first. The distance here uses FleetComponent's X and Y, not a PositionComponent.
        var systemEntityId = fleet.SystemEntityId;
        var fleetX = fleet.X;
        var fleetY = fleet.Y;

        // Each tuple holds the jump point id, its X and Y, the raw id of the linked system, and
        // the squared distance to the fleet.
        var candidates = new List<(EntityId, double, double, long, double)>();
        world.ForEach((EntityId jpId, ref JumpPointComponent jp) =>
        {
            if (jp.SystemEntityId != systemEntityId)
            {
                return;
            }

            // A jump point whose linked system id is zero has no destination to check, so it
            // cannot be a candidate.
            if (jp.LinkedSystemEntityId == 0)
            {
                return;
            }

            if (!knownSystems.Contains(jp.LinkedSystemEntityId))
            {
                return;
            }

            // Squared distance is enough because the values are only compared, so no square root
            // is taken.
            var dist = (jp.X - fleetX) * (jp.X - fleetX) + (jp.Y - fleetY) * (jp.Y - fleetY);
            candidates.Add((jpId, jp.X, jp.Y, jp.LinkedSystemEntityId, dist));
        });

        if (candidates.Count == 0)
        {
            return false;
        }

        var bestJpId = EntityId.Invalid;
        double bestX = 0;
        double bestY = 0;
        var bestDist = double.MaxValue;

        // The winner is the closest jump point whose destination has targets of the needed kind.
        // For example, take candidates at squared distances 25 and 100 where only the 100 one
        // leads to unsurveyed bodies: the 100 one is chosen. Strict less-than means ties go to the
        // earlier candidate.
        foreach (var (jpId, jx, jy, linkedSysId, dist) in candidates)
        {
            var destSysId = NormalizeEntityId(linkedSysId);
            var hasTargets = isGrav
                ? FindUnsurveyedSurveyLocations(world, destSysId, raceId).Count > 0
                : FindUnsurveyedBodies(world, destSysId, raceId).Count > 0;

            if (hasTargets && dist < bestDist)
            {
                bestDist = dist;
                bestJpId = jpId;
                bestX = jx;
                bestY = jy;
            }
        }

        if (bestJpId == EntityId.Invalid)
        {
            return false;
        }

        var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, bestJpId.Id, bestX, bestY);
        WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.StandardTransit);

        return true;
    }

    /// <summary>
    /// This falls back to the home guard for fleets of any race, whether they lack the capability
    /// or find nothing to stabilise.
    /// </summary>
    private void GenerateStabiliseWaypoint(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        // Requires jump point stabilisation capability
        if (!JumpPointStabilizationSystem.FleetHasStabilizationCapability(world, fleetId))
        {
            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        var systemId = NormalizeEntityId(fleet.SystemEntityId);
        var unstabilisedJps = FindUnstabilisedJumpPoints(world, systemId);
        if (unstabilisedJps.Count == 0)
        {
            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        // Find nearest unstabilised jump point
        var fleetEntity = world.GetEntity(fleetId);
        // If the fleet has no PositionComponent, distances are measured from the origin.
        double fx = 0, fy = 0;
        if (fleetEntity != null && fleetEntity.Has<PositionComponent>())
        {
            var pos = fleetEntity.Get<PositionComponent>();
            fx = pos.X;
            fy = pos.Y;
        }

        var nearestJpId = EntityId.Invalid;
        var nearestDist = double.MaxValue;
        foreach (var jpId in unstabilisedJps)
        {
            var jpEntity = world.GetEntity(jpId);
            if (jpEntity != null && jpEntity.Has<JumpPointComponent>())
            {
                var jp = jpEntity.Get<JumpPointComponent>();
                var dist = (jp.X - fx) * (jp.X - fx) + (jp.Y - fy) * (jp.Y - fy);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestJpId = jpId;
                }
            }
        }

        // This case arises only if every listed jump point disappeared or lost its
        // JumpPointComponent between the scan and this loop.
        if (nearestJpId == EntityId.Invalid)
        {
            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        // Create waypoint at jump point position
        var jpEnt = world.GetEntity(nearestJpId);
        // nearestJpId is only ever set for an entity that was found with a JumpPointComponent, so
        // this lookup relies on that earlier check.
        var jpComp = jpEnt.Get<JumpPointComponent>();
        var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, nearestJpId.Id, jpComp.X, jpComp.Y);
        WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.None);
    }

    /// <summary>
    /// The waypoint sits at the wreck's PositionComponent and carries no action. If the system
    /// holds no wreck, the fleet is sent to guard home.
    /// </summary>
    private void GenerateSalvageWaypoint(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        var systemId = NormalizeEntityId(fleet.SystemEntityId);
        var wreckId = FindNearestWreck(world, systemId, fleetId);
        if (wreckId == EntityId.Invalid)
        {
            GenerateHomeGuardWaypoint(world, fleetId, ref fleet);
            return;
        }

        var (bx, by) = GetBodyPosition(world, wreckId);
        var wpId = WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, wreckId.Id, bx, by);
        WaypointCreationSupport.AttachAction(world, wpId, FleetWaypointActionType.None);
    }

    /// <summary>
    /// Only wrecks that also have a PositionComponent are visited. A wreck matches when its raw
    /// SystemEntityId equals systemId.Id, and the nearest one is chosen by squared distance from
    /// the fleet, or from the origin if the fleet has no position.
    /// </summary>
    internal static EntityId FindNearestWreck(IWorld world, EntityId systemId, EntityId fleetId)
    {
        double fx = 0, fy = 0;
        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity != null && fleetEntity.Has<PositionComponent>())
        {
            var pos = fleetEntity.Get<PositionComponent>();
            fx = pos.X;
            fy = pos.Y;
        }

        var nearest = EntityId.Invalid;
        var nearestDist = double.MaxValue;

        world.ForEach((EntityId wreckId, ref WreckComponent wreck, ref PositionComponent pos) =>
        {
            if (wreck.SystemEntityId != systemId.Id)
            {
                return;
            }

            var dist = (pos.X - fx) * (pos.X - fx) + (pos.Y - fy) * (pos.Y - fy);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = wreckId;
            }
        });

        return nearest;
    }

    /// <summary>
    /// Returns the normalised id of the colony entity itself, taken from the first colony in
    /// iteration order that this race owns. ForEach cannot break, so once a match is found, the
    /// check below turns the rest of the iteration into no-ops.
    /// </summary>
    internal static EntityId FindHomeColonyBody(IWorld world, long raceEntityId)
    {
        var raceId = NormalizeEntityId(raceEntityId);
        var colonyBodyId = EntityId.Invalid;

        world.ForEach((EntityId colonyId, ref ColonyComponent colony) =>
        {
            if (colonyBodyId != EntityId.Invalid)
            {
                return;
            }

            if (colony.OwnerRaceId != raceId)
            {
                return;
            }

            colonyBodyId = NormalizeEntityId(colonyId);
        });

        return colonyBodyId;
    }

    /// <summary>
    /// Gives the system's non-star bodies minus those with a completed geological survey by this
    /// race. Duplicate progress records collapse into the HashSet, and incomplete ones leave the
    /// body listed.
    /// </summary>
    private static List<EntityId> FindUnsurveyedBodies(IWorld world, EntityId systemId, EntityId raceId)
    {
        var systemBodies = FindSystemBodies(world, systemId);
        var surveyedBodies = new HashSet<long>();

        world.ForEach((EntityId progressId, ref GeoSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId == raceId.Id && progress.Completed)
            {
                surveyedBodies.Add(progress.BodyEntityId);
            }
        });

        var result = new List<EntityId>();
        foreach (var bodyId in systemBodies)
        {
            if (!surveyedBodies.Contains(bodyId.Id))
            {
                result.Add(bodyId);
            }
        }

        return result;
    }

    /// <summary>
    /// Gives the survey locations in the system minus those with a completed gravitational survey
    /// by this race. Both id sets are compared using their raw Id values.
    /// </summary>
    private static List<EntityId> FindUnsurveyedSurveyLocations(IWorld world, EntityId systemId, EntityId raceId)
    {
        var locations = new List<(EntityId Id, double X, double Y)>();

        world.ForEach((EntityId locId, ref SurveyLocationComponent loc) =>
        {
            if (NormalizeEntityId(loc.SystemEntityId) != systemId)
            {
                return;
            }

            locations.Add((NormalizeEntityId(locId), loc.X, loc.Y));
        });

        var surveyedLocations = new HashSet<long>();

        world.ForEach((EntityId progressId, ref GravSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId == raceId.Id && progress.Completed)
            {
                surveyedLocations.Add(progress.LocationEntityId);
            }
        });

        var result = new List<EntityId>();
        foreach (var (locId, _, _) in locations)
        {
            if (!surveyedLocations.Contains(locId.Id))
            {
                result.Add(locId);
            }
        }

        return result;
    }

    /// <summary>
    /// A jump point counts as unstabilised when its JumpGateStrength is zero or negative.
    /// </summary>
    private static List<EntityId> FindUnstabilisedJumpPoints(IWorld world, EntityId systemId)
    {
        var unstabilised = new List<EntityId>();

        world.ForEach((EntityId jpId, ref JumpPointComponent jp) =>
        {
            if (jp.SystemEntityId == systemId.Id && jp.JumpGateStrength <= 0)
            {
                unstabilised.Add(NormalizeEntityId(jpId));
            }
        });

        return unstabilised;
    }

    /// <summary>
    /// Considers only entities that have both an orbit and a celestial body component. A body
    /// belongs to the system when its chain of orbit parents reaches the system id.
    /// </summary>
    internal static List<EntityId> FindSystemBodies(IWorld world, EntityId systemId)
    {
        var bodies = new List<EntityId>();
        world.ForEach((EntityId bodyId, ref OrbitComponent orbit, ref CelestialBodyComponent body) =>
        {
            // Skip stars — only surveyable bodies
            if (body.Type == CelestialType.Star)
            {
                return;
            }

            if (IsChildOf(world, bodyId, systemId))
            {
                bodies.Add(NormalizeEntityId(bodyId));
            }
        });
        return bodies;
    }

    /// <summary>
    /// Follows orbit parents upward for at most 16 steps, which stops cycles or very deep chains
    /// from looping forever. For example, a body whose parent's parent is the ancestor returns true
    /// on the second step. The walk stops with false at any entity that lacks an orbit or has an
    /// Invalid parent.
    /// </summary>
    private static bool IsChildOf(IWorld world, EntityId entityId, EntityId ancestorId)
    {
        var current = entityId;
        for (var depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null || !entity.Has<OrbitComponent>())
            {
                return false;
            }

            var orbit = entity.Get<OrbitComponent>();
            var rawParent = orbit.Parent;
            if (rawParent == EntityId.Invalid)
            {
                return false;
            }

            // The parent is normalised before comparison, so it matches the ancestor id even if
            // the raw parent has a nonzero second field.
            var parentId = NormalizeEntityId(rawParent);
            if (parentId == ancestorId)
            {
                return true;
            }

            current = parentId;
        }

        return false;
    }

    /// <summary>
    /// Falls back to (0, 0) when the entity is missing or has no PositionComponent.
    /// </summary>
    private static (double X, double Y) GetBodyPosition(IWorld world, EntityId bodyId)
    {
        var bodyEntity = world.GetEntity(bodyId);
        if (bodyEntity != null && bodyEntity.Has<PositionComponent>())
        {
            var pos = bodyEntity.Get<PositionComponent>();
            return (pos.X, pos.Y);
        }
        return (0, 0);
    }

    /// <summary>
    /// Keeps the Id and zeroes the second field, so two ids that differ only in that field compare
    /// equal. Invalid passes through unchanged.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        return new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// A raw id of 42 becomes EntityId(42, 0), while 0 or any negative value becomes Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        return rawEntityId > 0 ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
    }
}
