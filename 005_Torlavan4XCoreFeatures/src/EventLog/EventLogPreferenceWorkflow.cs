/*
 * Handles the event log's colour-picker and hide/show-type commands for one connection. It reads
 * payloads with EventLogPayloadReader, changes per-connection and per-player state in
 * EventLogRuntime, and pushes the results through EventLogPublisher. Picker state is kept per
 * connection: OpenColorPicker fills it from the player's current colours, and SetColorDraft edits
 * it as the inputs change. ApplyColorPicker stores the player preference and clears the picker,
 * and ResetColor removes the preference and clears it. Commands that change how rows look resend
 * the whole grid with RefreshConnection, while opening and closing the picker resend only the
 * screen-state patches.
 */
using System.Text.Json;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.EventLog;

/// <summary>
/// Color-picker and type-filter workflows.
/// Operates on EventLogRuntime + EventLogPublisher; has no MVU or frame-cadence dependencies.
/// </summary>
internal sealed class EventLogPreferenceWorkflow
{
    private readonly EventLogRuntime _runtime;
    private readonly EventLogPublisher _publisher;

    internal EventLogPreferenceWorkflow(EventLogRuntime runtime, EventLogPublisher publisher)
    {
        _runtime   = runtime;
        _publisher = publisher;
    }

    /// <summary>
    /// The event type comes from the payload or the selected row. With neither, the user gets a
    /// toast and the picker stays closed.
    /// </summary>
    internal void OpenColorPicker(CommandContext ctx, object payload)
    {
        _runtime.EnsurePlayerPersistence(ctx);

        var eventTypeId = EventLogPayloadReader.ResolveSelectedEventTypeId(_runtime, ctx.ConnectionId, payload);
        if (!eventTypeId.HasValue)
        {
            _runtime.SendInfoToast(ctx.ConnectionId, "Select an event row first");
            return;
        }

        // A missing player id returns silently, unlike a missing type, which produced a toast
        // above.
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        // Preferences are loaded before the display colours are read. GetDisplayColorsForEventType
        // also reports whether custom colours exist, and that flag enables the reset button in the
        // published patches.
        _runtime.EnsurePlayerPreferencesLoaded(ctx.PlayerId);
        var (bgColor, textColor, hasCustomColors) = _runtime.GetDisplayColorsForEventType(ctx.PlayerId, eventTypeId.Value);

        _runtime.SetColorPickerState(ctx.ConnectionId, new EventLogColorPickerState
        {
            EventTypeId        = eventTypeId.Value,
            EventTypeName      = _runtime.ResolveEventTypeName(eventTypeId.Value),
            BackgroundColor    = bgColor,
            TextColor          = textColor,
            HasCustomColors    = hasCustomColors,
            IsVisible          = true,
        });

        // Sends only the screen-state patches, which open the modal and fill its title and colour
        // inputs; the grid rows are not resent.
        _publisher.SendUiStateToConnection(ctx.ConnectionId);
    }

    internal void CloseColorPicker(CommandContext ctx)
    {
        _runtime.SetColorPickerState(ctx.ConnectionId, null);
        _publisher.SendUiStateToConnection(ctx.ConnectionId);
    }

    /// <summary>
    /// Edits only the per-connection draft. The input id selects background or text, and invalid
    /// colours or unknown ids are dropped. Nothing is stored for the player or sent to the client
    /// until ApplyColorPicker.
    /// </summary>
    internal void SetColorDraft(CommandContext ctx, object payload)
    {
        if (!EventLogPayloadReader.TryParseIdAndValue(payload, out var id, out var value))
            return;

        var normalized = EventLogPayloadReader.NormalizeColorValue(value);
        if (normalized is null)
            return;

        // The state is written back through SetColorPickerState only after every check below has
        // passed.
        var state = _runtime.CloneColorPickerState(ctx.ConnectionId);
        if (state is null || !state.IsVisible)
            return;

        if (string.Equals(id, "event_log_color_bg_input", StringComparison.OrdinalIgnoreCase))
            state.BackgroundColor = normalized;
        else if (string.Equals(id, "event_log_color_fg_input", StringComparison.OrdinalIgnoreCase))
            state.TextColor = normalized;
        else
            return;

        _runtime.SetColorPickerState(ctx.ConnectionId, state);
    }

    /// <summary>
    /// When SetColorPreference returns false, the picker stays open and a toast asks for both
    /// colours. On success the picker state is cleared, and the full refresh carries the modal's
    /// hidden state along with the recoloured rows.
    /// </summary>
    internal void ApplyColorPicker(CommandContext ctx)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        var state = _runtime.CloneColorPickerState(ctx.ConnectionId);
        if (state is null || !state.IsVisible)
            return;

        if (!_runtime.SetColorPreference(ctx.PlayerId, state.EventTypeId, state.BackgroundColor, state.TextColor))
        {
            _runtime.SendInfoToast(ctx.ConnectionId, "Choose both a background and text color");
            return;
        }

        _runtime.SetColorPickerState(ctx.ConnectionId, null);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    /// <summary>
    /// Does nothing without a type id or player id. After the refresh, rows of this type offer Show
    /// Event in their context menu.
    /// </summary>
    internal void HideType(CommandContext ctx, object payload)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        var eventTypeId = EventLogPayloadReader.ResolveSelectedEventTypeId(_runtime, ctx.ConnectionId, payload);
        if (!eventTypeId.HasValue || string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        _runtime.HideType(ctx.PlayerId, eventTypeId.Value);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    /// <summary>
    /// Mirror of HideType: it un-hides the type for the player and resends the grid.
    /// </summary>
    internal void ShowType(CommandContext ctx, object payload)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        var eventTypeId = EventLogPayloadReader.ResolveSelectedEventTypeId(_runtime, ctx.ConnectionId, payload);
        if (!eventTypeId.HasValue || string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        _runtime.ShowType(ctx.PlayerId, eventTypeId.Value);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    /// <summary>
    /// Direct variant that needs both background_color and text_color in the payload as valid
    /// #RRGGBB values. Unlike ApplyColorPicker, it ignores SetColorPreference's result and leaves
    /// the picker state alone.
    /// </summary>
    internal void SetColor(CommandContext ctx, object payload)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object ||
            string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        var eventTypeId = EventLogPayloadReader.ResolveSelectedEventTypeId(_runtime, ctx.ConnectionId, payload);
        var background  = EventLogPayloadReader.NormalizeColorValue(EventLogPayloadReader.TryGetString(element, "background_color"));
        var text        = EventLogPayloadReader.NormalizeColorValue(EventLogPayloadReader.TryGetString(element, "text_color"));

        if (!eventTypeId.HasValue || background == null || text == null)
            return;

        _runtime.SetColorPreference(ctx.PlayerId, eventTypeId.Value, background, text);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void ResetColor(CommandContext ctx, object payload)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return;

        // An open picker's event type takes priority over the payload and the selected row, so a
        // reset from the modal affects the type shown there.
        var eventTypeId = _runtime.GetActiveColorPickerEventTypeId(ctx.ConnectionId)
                          ?? EventLogPayloadReader.ResolveSelectedEventTypeId(_runtime, ctx.ConnectionId, payload);
        if (!eventTypeId.HasValue)
            return;

        _runtime.RemoveColorPreference(ctx.PlayerId, eventTypeId.Value);
        // The picker is cleared on every successful reset, whichever source supplied the type.
        _runtime.SetColorPickerState(ctx.ConnectionId, null);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }
}
