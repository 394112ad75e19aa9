namespace Torlavan4X.Core.Features.Orbital.Data;

/// <summary>
/// Orbital orders are the fleet's queued movement orders, which the fleet carries out in turn; a
/// free waypoint only marks a place on the map and never moves the fleet.
/// </summary>
public enum MovementOrderCategory
{
    Orbital,
    Free
}
