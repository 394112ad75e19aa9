/*
 * Holds the world, network and event-bus services from the feature context between enable and
 * disable, and exposes a Space Master console command that turns typed arguments into a published
 * GameEventOccurred. The command validates mode and services, parses the event type, message and
 * optional coordinates and entity IDs, then fills the event from the registered event type
 * definition. Helpers resolve the category name and fill placeholders in the toast action
 * template. Two mod commands store per-connection UI text in a concurrent dictionary keyed by
 * connection ID. TriggerEvent returns an error string until OnEnable has supplied the services.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.EventLog.Data;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.SpaceMasterEvent;

[Feature("torlavan4x.core.spacemaster.event")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterEventFeature : IFeature
{
    /// <summary>
    /// Set in OnEnable and cleared in OnDisable; TriggerEvent refuses to run while any of the three
    /// is null.
    /// </summary>
    private IWorld? _world;
    private INetworkService? _network;
    private IEventBus? _eventBus;
    public void OnEnable(IFeatureContext context)
    {
        _world = context.World;
        _network = context.Network;
        _eventBus = context.Events;
    }

    public void OnDisable()
    {
        _world = null;
        _network = null;
        _eventBus = null;
    }

    [ConsoleCommand("core.trigger_event", "Publishes a Space Master event-log event", "core.trigger_event <eventTypeId> <message> [x] [y] [raceEntityId] [systemEntityId]", PlayerRole.SpaceMaster)]
    public string TriggerEvent(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // The mode check runs before the service and argument checks, so a call outside Space
        // Master mode reports that error even when its arguments are also bad.
        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out var error))
            return error;

        if (_world == null || _network == null || _eventBus == null)
            return "Error: Event services not available.";

        // Two required arguments plus up to four optional ones; for example "5 Hello 10 20" gives
        // x=10 and y=20 and leaves both entity IDs Invalid.
        if (args.Count is < 2 or > 6)
            return "Error: Usage: core.trigger_event <eventTypeId> <message> [x] [y] [raceEntityId] [systemEntityId]";

        if (!int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var eventTypeId))
            return "Error: eventTypeId must be a valid integer.";

        // Only event types registered in EventLogFeature's definition table can be published,
        // since the definition supplies the description, colours, persistence, notification level
        // and toast template.
        if (!EventLogFeature.EventTypeDefinitions.TryGetValue(eventTypeId, out var definition))
            return $"Error: Event type {eventTypeId} is not registered.";

        if (string.IsNullOrWhiteSpace(args[1]))
            return "Error: message must not be empty.";

        // Each optional parser returns true with a default when its index is past the end, so
        // missing trailing arguments are not errors; error is non-null whenever a parser returns
        // false, per its NotNullWhen contract.
        if (!TryParseOptionalCoordinate(args, 2, "x", out var x, out error))
            return error!;
        if (!TryParseOptionalCoordinate(args, 3, "y", out var y, out error))
            return error!;
        if (!TryParseOptionalEntityId(args, 4, "raceEntityId", out var raceId, out error))
            return error!;
        if (!TryParseOptionalEntityId(args, 5, "systemEntityId", out var systemId, out error))
            return error!;

        // Population and commander are never taken from arguments, so toast templates using
        // {PopulationId} or {CommanderId} receive the Id of EntityId.Invalid.
        var populationId = EntityId.Invalid;
        var commanderId = EntityId.Invalid;

        var timestamp = SpaceMasterCommandSupport.GetCurrentSimulationTime(_world);
        var category = ResolveCategory(definition);
        var message = args[1].Trim();

        // Events from this command always have IsSmOnly set and FleetId Invalid.
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = populationId,
            CommanderId = commanderId,
            FleetId = EntityId.Invalid,
            Category = category,
            X = x,
            Y = y,
            IsSmOnly = true,
            Timestamp = timestamp,
            ToastAction = InterpolateToastAction(definition.ToastAction, x, y, populationId, commanderId),
            Persistent = definition.Persistent,
            NotificationLevel = definition.NotificationLevel,
            EventDescription = definition.Description,
            DefaultBgColor = definition.DefaultBgColor,
            DefaultFgColor = definition.DefaultFgColor
        });

        ctx.Logger.Info("SpaceMasterEvent", $"Triggered SM event {eventTypeId} ({definition.Description}) for player {ctx.PlayerId}.");
        return $"Triggered SM event {eventTypeId} ({definition.Description}).";
    }

    private static bool TryParseOptionalCoordinate(
        IReadOnlyList<string> args,
        int index,
        string name,
        out double value,
        [NotNullWhen(false)] out string? error)
    {
        value = 0;
        error = null;

        if (args.Count <= index)
            return true;

        // Invariant culture with thousands separators allowed, so "1,234.5" parses as 1234.5;
        // "NaN" and "Infinity" parse but are rejected by IsFinite.
        if (!double.TryParse(args[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ||
            !double.IsFinite(value))
        {
            error = $"Error: {name} must be a finite number.";
            return false;
        }

        return true;
    }

    private static bool TryParseOptionalEntityId(
        IReadOnlyList<string> args,
        int index,
        string name,
        out EntityId entityId,
        [NotNullWhen(false)] out string? error)
    {
        entityId = EntityId.Invalid;
        error = null;

        if (args.Count <= index)
            return true;

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[index], out entityId))
        {
            error = $"Error: {name} must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        // Both the "id,generation" and the bare forms pass through NormalizeEntityId before being
        // returned.
        entityId = SpaceMasterCommandSupport.NormalizeEntityId(entityId);
        return true;
    }

    private static EventCategory ResolveCategory(EventTypeDefinition definition)
    {
        // Matching ignores case; an unknown or empty category string falls back to
        // EventCategory.All.
        return Enum.TryParse<EventCategory>(definition.Category, true, out var category)
            ? category
            : EventCategory.All;
    }

    [ModCommand("core.sm_event_type_changed", PlayerRole.SpaceMaster)]
    private void OnEventTypeChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // GetOrAdd creates an empty state the first time a connection sends input.
        var state = _uiState.GetOrAdd(ctx.ConnectionId, _ => new EventUiState());
        // A null payload or input that cannot be read is stored as an empty string.
        state.EventTypeId = (payload.TryParseInputValue() ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_event_params_changed", PlayerRole.SpaceMaster)]
    private void OnEventParamsChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = _uiState.GetOrAdd(ctx.ConnectionId, _ => new EventUiState());
        state.Params = (payload.TryParseInputValue() ?? string.Empty).Trim();
    }

    private static string? InterpolateToastAction(string? template, double x, double y, EntityId populationId, EntityId commanderId)
    {
        // A blank template yields no toast action at all rather than an empty string.
        if (string.IsNullOrWhiteSpace(template))
            return null;

        // Placeholders are replaced by exact ordinal match; coordinates use two decimals, so
        // x=3.14159 becomes "3.14", and only the Id part of each entity ID is inserted.
        return template
            .Replace("{X}", x.ToString("F2", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{Y}", y.ToString("F2", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{PopulationId}", populationId.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{CommanderId}", commanderId.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// Last raw text a connection entered for the event type and parameters; both start empty.
    /// </summary>
    private sealed class EventUiState
    {
        public string EventTypeId { get; set; } = string.Empty;
        public string Params { get; set; } = string.Empty;
    }

    /// <summary>
    /// A concurrent dictionary lets GetOrAdd run from several callers without extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, EventUiState> _uiState = new();
}
