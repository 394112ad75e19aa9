namespace Torlavan4X.Core.Features.Orbital.Data;

/// <summary>
/// What a fleet is doing besides moving: nothing, or heading through a jump point.
/// </summary>
public enum FleetSecondaryState
{
    None,
    Jumping
}
