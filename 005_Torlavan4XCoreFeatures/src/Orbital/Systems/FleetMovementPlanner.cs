using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Orbital.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Orbital.Systems;

/// <summary>
/// Travel time estimates for a fleet: straight-line distance over the speed it travels at.
/// </summary>
internal static class FleetMovementPlanner
{
    /// <summary>
    /// Seconds for the fleet to reach (x, y) at the speed it moves at; a fleet at rest (speed 0)
    /// is reckoned at its maximum speed, which it gets back when it sets off. 0 when the fleet is
    /// missing or cannot move.
    /// </summary>
    internal static double ResolveSecondsToPosition(IWorld world, long fleetId, double x, double y)
    {
        var fleetEntity = world.GetEntity(new EntityId(fleetId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return 0;

        var fleet = fleetEntity.Get<FleetComponent>();
        var speed = FleetMovementSystem.ResolveEffectiveSpeed(world, fleetEntity, in fleet);
        if (speed <= 0)
            speed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetEntity.Id);
        return SecondsAt(fleet, x, y, speed);
    }

    internal static double ResolveSecondsToPositionWithSpeed(IWorld world, long fleetId, double x, double y, DropoutSpeedMode speedMode)
    {
        var fleetEntity = world.GetEntity(new EntityId(fleetId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return 0;

        // The dropout speed is the maximum speed the transit gives the fleet back.
        var speed = speedMode == DropoutSpeedMode.DropoutSpeed
            ? NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetEntity.Id)
            : 0;
        return SecondsAt(fleetEntity.Get<FleetComponent>(), x, y, speed);
    }

    /// <summary>
    /// Seconds to the order's stored X/Y, for orders whose target gave no position.
    /// </summary>
    internal static double ResolveEstimatedFleetSecondsToWaypoint(IWorld world, EntityId fleetId, FleetWaypoint waypoint)
        => ResolveSecondsToPosition(world, fleetId.Id, waypoint.X, waypoint.Y);

    private static double SecondsAt(FleetComponent fleet, double x, double y, double speed)
    {
        if (speed <= 0)
            return 0;

        var dx = x - fleet.X;
        var dy = y - fleet.Y;
        return Math.Sqrt((dx * dx) + (dy * dy)) / speed;
    }
}
