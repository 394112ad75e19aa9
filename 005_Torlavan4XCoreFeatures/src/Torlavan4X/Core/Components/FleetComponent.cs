using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// A fleet: its owner, place, speed and order flags. Ships point at their fleet through
/// ShipFleetRef; ids are stored as the raw numeric EntityId.Id.
/// </summary>
[ModComponent("core.fleet")]
public struct FleetComponent : IComponent
{
    public FixedString128 Name;
    public long RaceEntityId;
    public long AdminCommandEntityId;
    public long SystemEntityId;
    /// <summary>
    /// The body the fleet is in orbit of, or 0 when it is not in orbit.
    /// </summary>
    public long OrbitBodyId;
    public double X;
    public double Y;
    /// <summary>
    /// Current speed in km/s; 0 when the fleet is not moving.
    /// </summary>
    public int Speed;
    public int ShipCount;

    // Position and time of the last movement step, used to derive heading and velocity.
    public double LastMoveX;
    public double LastMoveY;
    public double LastMoveTime;

    public long EntryJumpPointEntityId;
    public double LastTransitTime;

    public bool IgnoreStandingOrders;
    public bool IgnoreConditionalOrders;
    public bool CopyStandingOnDetach;
    public bool CopyConditionalOnDetach;

    /// <summary>
    /// Counter bumped whenever the fleet's waypoints change, so views know to redraw the path.
    /// </summary>
    public int OrderRevision;
}
