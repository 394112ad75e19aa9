namespace Torlavan4X.Core.Features.EventLog.Components;

/// <summary>
/// Event type ids that systems raise by name. Each value is the id of an event type definition in
/// the game registry.
/// </summary>
public enum EventType
{
    ResearchCompleted = 60,
    FleetCombatStarted = 280,
}
