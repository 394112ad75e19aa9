using Torlavan.Api;
using Torlavan.Api.Modding;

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
    public int OrderDelayRemaining; // Countdown remaining; 0 = ready to execute
}
