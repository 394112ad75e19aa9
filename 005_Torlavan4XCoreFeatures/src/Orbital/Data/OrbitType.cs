namespace Torlavan4X.Core.Features.Orbital.Data;

/// <summary>
/// What a movement order heads for: a body (or any entity it names), a wreck, a nebula, a point
/// in space, or another fleet. FleetWaypoint stores it as an int.
/// </summary>
public enum OrbitType
{
    Body,
    Wreck,
    Nebula,
    PointOfInterest,
    Fleet
}
