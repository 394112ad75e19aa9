namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Optional payload for colony waypoint actions.
/// </summary>
/// <param name="Notes">Optional colony notes.</param>
/// <param name="PopulationUnits">Optional population units override.</param>
internal readonly record struct ColonyWaypointActionPayload(
    string? Notes = null,
    long PopulationUnits = 0);
