using Torlavan.Api;
using Torlavan4X.Core.Features.Orbital.Data;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Orbital.Systems;

/// <summary>
/// What a fleet's current order has it doing besides moving.
/// </summary>
internal static class ActionWaypointExecutionService
{
    /// <summary>
    /// Jumping while the order the fleet carries out now (its lowest non-negative OrderIndex, as
    /// FleetMovementSystem picks it) ends in a jump point transit.
    /// </summary>
    internal static FleetSecondaryState ResolveFleetSecondaryState(IWorld world, long fleetId)
        => FleetMovementSystem.TryFindCurrentWaypoint(world, new EntityId(fleetId, 0), out var currentId, out _)
            && WaypointActionQueries.HasDeferredTransitAction(world, currentId)
                ? FleetSecondaryState.Jumping
                : FleetSecondaryState.None;
}
