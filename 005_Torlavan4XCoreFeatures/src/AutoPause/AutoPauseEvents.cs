namespace Torlavan4X.Core.Features.AutoPause;

// The events AutoPauseTriggerSystem turns into pauses. Timestamps are in milliseconds, and player
// ids are the ids PlayerComponent.Name holds.

/// <summary>
/// Asks for a pause of <paramref name="AffectedPlayerId"/> because of the event
/// <paramref name="EventId"/> (one of AutoPauseEventIds).
/// </summary>
public readonly record struct AutoPauseTriggerEvent(string? EventId, string? AffectedPlayerId, long Timestamp);

public readonly record struct PlanetColonizedEvent(string PlayerId, long Timestamp);

public readonly record struct ResearchCompletedEvent(string PlayerId, long Timestamp);

public readonly record struct FleetArrivedEvent(string PlayerId, long Timestamp);

public readonly record struct ConstructionCompletedEvent(string PlayerId, long Timestamp);

public readonly record struct LeaderRecruitedEvent(string PlayerId, long Timestamp);

public readonly record struct LeaderDiedEvent(string PlayerId, long Timestamp);

/// <summary>
/// Pauses both sides of the combat.
/// </summary>
public readonly record struct FleetCombatStartedEvent(string AttackerPlayerId, string DefenderPlayerId, long Timestamp);
