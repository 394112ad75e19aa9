using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Orbital.Data;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Proposed movement target attached to a fleet entity.
/// </summary>
[ModComponent("torlavan4x.core.fleet_waypoint")]
public struct FleetWaypoint : IComponent
{
    public long FleetEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
    /// <summary>
    /// Position of this waypoint in the fleet's order list.
    /// </summary>
    public int OrderIndex;

    // Destination
    public long SystemBodyEntityId; // Entity raw ID of the target (0 = none).
    public double X;
    public double Y;
    public double MinDistance; // 0.01 min, stop when this close to target

    // Order type
    public long FollowTargetEntityId; // 0 = not a follow order

    // Delay
    public int OrderDelay; // Total delay in seconds (0 = no delay)
    /// <summary>
    /// Starts at OrderDelay and counts down. For example, an OrderDelay of 3600 waits one hour
    /// before executing.
    /// </summary>
    public double OrderDelayRemaining; // Countdown remaining in seconds, fractions included, so steps under a second count; 0 = ready to execute

    /// <summary>
    /// Queued orders (OrderIndex 0 and up) move the fleet in turn; a free waypoint (negative
    /// OrderIndex) only marks a place, and FleetMovementSystem never steers for it.
    /// </summary>
    public readonly MovementOrderCategory OrderCategory => OrderIndex >= 0 ? MovementOrderCategory.Orbital : MovementOrderCategory.Free;

    /// <summary>
    /// The entity the order heads for: the followed entity, else the body (0 = a point in space).
    /// </summary>
    public readonly long TargetEntityId => FollowTargetEntityId != 0 ? FollowTargetEntityId : SystemBodyEntityId;

    /// <summary>
    /// (int)OrbitType: an order naming an entity heads for it, one naming none for a point.
    /// </summary>
    public readonly int OrbitType => TargetEntityId == 0 ? (int)Orbital.Data.OrbitType.PointOfInterest : (int)Orbital.Data.OrbitType.Body;

    public readonly string OrderLabel => FollowTargetEntityId != 0 ? "Follow" : "Move To";

    /// <summary>
    /// How much of the order delay has passed, 0 to 1; 0 for an order without a delay.
    /// </summary>
    public readonly float GetProgress() => OrderDelay > 0 ? 1f - ((float)OrderDelayRemaining / OrderDelay) : 0f;
}
