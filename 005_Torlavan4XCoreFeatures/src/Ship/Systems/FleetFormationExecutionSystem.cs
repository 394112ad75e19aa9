using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Executes FormationOrders when a fleet has no active waypoints.
/// Supports: GuardNearestHostileWarship, GuardNearestHostileContact,
/// SpecificThreat, AnchorFleetEntityId + FormationDistance/BearingOffset.
/// </summary>
[ModSystem(SystemGroup.MovementReal)]
[RunPhase(SystemRunPhase.Movement)]
[RunOrder(1)]
public sealed class FleetFormationExecutionSystem : ISystem
{
    private const double PositionEpsilon = 0.01;

    public void Update(IWorld world, GameTime time)
    {
        // A paused or zero-length tick moves nothing and skips the per-fleet waypoint and contact
        // scans.
        if (time.DeltaTime <= 0) return;

        world.ForEach<FormationOrdersComponent>((fleetId, ref orders) =>
        {
            var entity = world.GetEntity(fleetId);
            if (entity is null || !entity.Has<FleetComponent>()) return;

            ref var fleet = ref entity.Get<FleetComponent>();
            // Fleets that are not placed in a system are left untouched.
            if (fleet.SystemEntityId <= 0) return;

            // Skip if this fleet has real active waypoints
            if (HasActiveWaypoint(world, fleetId)) return;

            // Determine movement target based on formation type
            double targetX = 0;
            double targetY = 0;
            var hasTarget = false;

            // Priority order is warship, then any contact, then the named threat, then the anchor;
            // the first one that yields a position is used and later orders are ignored.
            if (orders.GuardNearestHostileWarship)
            {
                var pos = FindNearestHostileContact(world, fleet, fleetId, ContactType.Ship);
                if (pos is not null)
                {
                    targetX = pos.Value.PosX;
                    targetY = pos.Value.PosY;
                    hasTarget = true;
                }
            }

            if (!hasTarget && orders.GuardNearestHostileContact)
            {
                var pos = FindNearestHostileContact(world, fleet, fleetId, null);
                if (pos is not null)
                {
                    targetX = pos.Value.PosX;
                    targetY = pos.Value.PosY;
                    hasTarget = true;
                }
            }

            if (!hasTarget && orders.SpecificThreatEntityId != 0)
            {
                var threatPos = ResolveEntityPosition(world, orders.SpecificThreatEntityId);
                if (threatPos is not null)
                {
                    targetX = threatPos.Value.PosX;
                    targetY = threatPos.Value.PosY;
                    hasTarget = true;
                }
            }

            if (!hasTarget && orders.AnchorFleetEntityId != 0)
            {
                var anchorPos = ResolveEntityPosition(world, orders.AnchorFleetEntityId);
                if (anchorPos is not null)
                {
                    // Same-system guard: only escort anchors in the same star system
                    var anchorSystemId = ResolveFleetSystemId(world, orders.AnchorFleetEntityId);
                    // An anchor id that does not resolve to a fleet gives 0, so a contact or plain
                    // positioned entity used as anchor is escorted without any system check.
                    if (anchorSystemId == 0 || anchorSystemId == fleet.SystemEntityId)
                    {
                        // Bearing is in degrees, measured from +X toward +Y. Example: distance 10,
                        // bearing 90 gives a target 10 units along +Y from the anchor.
                        var angle = orders.FormationBearingOffset * Math.PI / 180.0;
                        targetX = anchorPos.Value.PosX + orders.FormationDistance * Math.Cos(angle);
                        targetY = anchorPos.Value.PosY + orders.FormationDistance * Math.Sin(angle);
                        hasTarget = true;
                    }
                }
            }

            if (!hasTarget) return;

            // A fleet at rest has speed 0, as FleetMovementSystem leaves it on arrival; like a
            // queued waypoint, a formation target gives it its maximum speed. A fleet that cannot
            // move stays where it is.
            if (fleet.Speed <= 0)
                NavalOrganizationService.RestoreFleetSpeedIfStopped(world, entity, fleet);
            if (fleet.Speed <= 0) return;

            // Move fleet toward target
            var speed = (double)fleet.Speed;
            MoveTowardPosition(ref fleet, targetX, targetY, speed, time.DeltaTime);

            // Keep PositionComponent in sync
            if (entity.Has<PositionComponent>())
            {
                ref var pos = ref entity.Get<PositionComponent>();
                pos.X = (float)fleet.X;
                pos.Y = (float)fleet.Y;
            }
        });
    }

    // ── helpers ──────────────────────────────────────────────────────────

    private static bool HasActiveWaypoint(IWorld world, EntityId fleetId)
    {
        var found = false;
        var fleetEntityId = fleetId.Id;
        world.ForEach<FleetWaypoint>((_, ref wp) =>
        {
            // A waypoint with negative OrderIndex does not count as active, so formation orders
            // still run for that fleet.
            if (!found && wp.FleetEntityId == fleetEntityId && wp.OrderIndex >= 0)
                found = true;
        });
        return found;
    }

    private static (double PosX, double PosY)? FindNearestHostileContact(
        IWorld world, FleetComponent fleet, EntityId fleetId, ContactType? filterType)
    {
        (double PosX, double PosY)? result = null;
        var bestDist = double.MaxValue;
        var fleetRaceId = fleet.RaceEntityId;
        var fleetSystemId = fleet.SystemEntityId;

        world.ForEach<SensorContact>((_, ref contact) =>
        {
            // Filter out own faction
            if (contact.ContactFactionId == fleetRaceId) return;

            // Filter by system
            if (fleetSystemId > 0 && contact.SystemId != fleetSystemId) return;

            // Filter by type
            if (filterType.HasValue && contact.ContactType != filterType.Value) return;

            // Only squared distance is compared, so no square root is taken; the nearest contact
            // wins and a tie keeps whichever was seen first.
            var dx = contact.PositionX - fleet.X;
            var dy = contact.PositionY - fleet.Y;
            var dist = dx * dx + dy * dy;
            if (dist < bestDist)
            {
                bestDist = dist;
                result = (contact.PositionX, contact.PositionY);
            }
        });

        return result;
    }

    private static (double PosX, double PosY)? ResolveEntityPosition(IWorld world, long entityId)
    {
        // Ids are resolved with generation 0 here.
        var entity = world.GetEntity(new EntityId(entityId, 0));
        if (entity is null) return null;

        // Fleet position is checked before contact and plain position, so an entity holding
        // several of these resolves to its fleet coordinates.
        if (entity.Has<FleetComponent>())
        {
            var f = entity.Get<FleetComponent>();
            return (f.X, f.Y);
        }

        if (entity.Has<SensorContact>())
        {
            var c = entity.Get<SensorContact>();
            return (c.PositionX, c.PositionY);
        }

        if (entity.Has<PositionComponent>())
        {
            var p = entity.Get<PositionComponent>();
            return (p.X, p.Y);
        }

        return null;
    }

    private static long ResolveFleetSystemId(IWorld world, long fleetEntityId)
    {
        var entity = world.GetEntity(new EntityId(fleetEntityId, 0));
        if (entity is null || !entity.Has<FleetComponent>()) return 0;
        return entity.Get<FleetComponent>().SystemEntityId;
    }

    private static void MoveTowardPosition(
        ref FleetComponent fleet, double targetX, double targetY,
        double speed, double deltaTime)
    {
        var dx = targetX - fleet.X;
        var dy = targetY - fleet.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Within this distance the fleet counts as arrived and comes to rest, which also avoids
        // dividing by a zero distance below.
        if (dist <= PositionEpsilon)
        {
            fleet.Speed = 0;
            return;
        }

        // Moving leaves orbit, as any leg of FleetMovementSystem does, so its orbit snap does not
        // pull the fleet back onto the body.
        fleet.OrbitBodyId = 0;

        var moveDist = speed * deltaTime;
        // Snapping to the target when the step would reach or pass it prevents overshoot and
        // oscillation around the target.
        if (moveDist >= dist)
        {
            fleet.X = targetX;
            fleet.Y = targetY;
        }
        else
        {
            // Example: dist 50, speed 20, deltaTime 0.5 gives moveDist 10 and fraction 0.2, so the
            // fleet covers a fifth of the remaining offset.
            var fraction = moveDist / dist;
            fleet.X += dx * fraction;
            fleet.Y += dy * fraction;
        }
    }
}
