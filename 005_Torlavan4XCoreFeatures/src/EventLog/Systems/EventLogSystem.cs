/*
 * Turns an event write into a GameEventOccurred published on the event bus, enriched from the
 * event type's definition, and records each GameEventOccurred it receives from the bus into the
 * shared EventLogState. Because the log is filled from the subscription rather than inside
 * WriteEvent, events published on the bus by other code also reach the log, and other subscribers
 * see the same event. The subscription is taken in the constructor and released in Dispose.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.EventLog.Data;

namespace Torlavan4X.Core.Features.EventLog.Systems;

/// <summary>
/// System that handles event processing.
/// Subscribes to game events and updates the event log.
/// </summary>
public sealed class EventLogSystem : IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IGameLogger _logger;
    private readonly Dictionary<int, EventTypeDefinition> _definitions;
    private readonly EventLogState _state;

    public EventLogSystem(
        IEventBus eventBus,
        IGameLogger logger,
        Dictionary<int, EventTypeDefinition> definitions,
        EventLogState state)
    {
        _eventBus = eventBus;
        _logger = logger;
        _definitions = definitions;
        _state = state;

        // Logging begins as soon as the system is built; until Dispose runs, the handler stays
        // subscribed.
        _eventBus.Subscribe<GameEventOccurred>(OnGameEventOccurred);
    }

    public EventLogState State => _state;

    /// <summary>
    /// An unknown eventTypeId is not an error: the definition stays null, so the event goes out
    /// with no toast action, Persistent false, level "none", description "Unknown Event" and null
    /// default colors.
    /// </summary>
    public void WriteEvent(
        int eventTypeId,
        string message,
        EntityId raceId,
        EntityId systemId,
        EntityId populationId,
        EntityId commanderId,
        double x,
        double y,
        EventCategory category,
        bool isSmOnly,
        double gameTime,
        EntityId fleetId = default)
    {
        // Look up event definition
        _definitions.TryGetValue(eventTypeId, out var definition);

        // Interpolate toast_action if present
        var toastAction = InterpolateToastAction(definition?.ToastAction, x, y, populationId, commanderId, fleetId);

        // Create and publish typed event
        var evt = new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = populationId,
            CommanderId = commanderId,
            FleetId = fleetId,
            Category = category,
            X = x,
            Y = y,
            IsSmOnly = isSmOnly,
            Timestamp = gameTime,
            ToastAction = toastAction,
            Persistent = definition?.Persistent ?? false,
            NotificationLevel = definition?.NotificationLevel ?? "none",
            EventDescription = definition?.Description ?? "Unknown Event",
            DefaultBgColor = definition?.DefaultBgColor,
            DefaultFgColor = definition?.DefaultFgColor
        };

        // Publishing is the only path into the log here: this system's own handler picks the event
        // up and calls AddEntry.
        _eventBus.Publish(evt);
    }

    public void Dispose()
    {
        _eventBus.Unsubscribe<GameEventOccurred>(OnGameEventOccurred);
    }

    /// <summary>
    /// Copies only the fields the log keeps; toast action, notification level, description,
    /// persistence and colors are not stored in the entry.
    /// </summary>
    private void OnGameEventOccurred(GameEventOccurred evt)
    {
        // Add to game event log state
        var entry = new EventEntry
        {
            EventTypeId = evt.EventTypeId,
            Message = evt.Message,
            RaceId = evt.RaceId,
            SystemId = evt.SystemId,
            PopulationId = evt.PopulationId,
            CommanderId = evt.CommanderId,
            FleetId = evt.FleetId,
            X = evt.X,
            Y = evt.Y,
            Category = evt.Category,
            Timestamp = evt.Timestamp,
            IsSmOnly = evt.IsSmOnly
        };

        // The event's Timestamp becomes the GameTime of a newly created bucket; entries joining an
        // existing bucket leave that bucket's earlier time unchanged.
        _state.AddEntry(entry, evt.Timestamp);
    }

    /// <summary>
    /// Replaces placeholders with values, e.g. "{X},{Y}" with x=1.5, y=2 becomes "1.50,2.00";
    /// coordinates always use the invariant culture's decimal separator.
    /// </summary>
    private static string? InterpolateToastAction(string? template, double x, double y, EntityId populationId, EntityId commanderId, EntityId fleetId)
    {
        // Both null and an empty template yield null, so consumers see no toast action rather than
        // an empty string.
        if (string.IsNullOrEmpty(template))
        {
            return null;
        }

        // Replacement is literal and case-sensitive, so "{x}" is left untouched; a placeholder
        // appearing several times is replaced at every occurrence.
        return template
            .Replace("{X}", x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{Y}", y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{PopulationId}", populationId.Id.ToString())
            .Replace("{CommanderId}", commanderId.Id.ToString())
            .Replace("{FleetId}", fleetId.Id.ToString());
    }
}
