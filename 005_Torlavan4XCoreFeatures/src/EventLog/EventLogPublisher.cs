/*
 * Builds UI.Patch messages for the event log screen and sends them to one connection through the
 * runtime's network service. RefreshConnection loads the connection's filtered entries and passes
 * them to SendRowsToConnection. That method colours each of the last 500 entries with the player's
 * preference, turns it into a grid row via EventLogRowProjector, marks the selected row and
 * appends the filter and colour-picker patches. SendUiStateToConnection sends only those
 * screen-state patches. ClearConnectionState drops the runtime state and can empty the grid. All
 * per-connection and per-player state is read from EventLogRuntime.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.EventLog.Systems;

namespace Torlavan4X.Core.Features.EventLog;

/// <summary>
/// Encodes and sends UI patches to connected clients.
/// Holds no MVU state and has no frame-cadence dependencies.
/// </summary>
internal sealed class EventLogPublisher
{
    private readonly EventLogRuntime _runtime;
    private readonly EventLogRowProjector _rowProjector;

    internal EventLogPublisher(EventLogRuntime runtime, EventLogRowProjector rowProjector)
    {
        _runtime      = runtime;
        _rowProjector = rowProjector;
    }

    internal void RefreshConnection(string connectionId)
        => SendRowsToConnection(connectionId, _runtime.LoadFilteredEntries(connectionId));

    /// <summary>
    /// Returns without sending when the connection is not open. Preferences are loaded before any
    /// row colour is looked up.
    /// </summary>
    internal void SendRowsToConnection(string connectionId, List<EventLogEntryDto> entries)
    {
        if (!_runtime.IsConnectionOpen(connectionId))
            return;

        var playerId = _runtime.GetPlayerId(connectionId);
        if (!string.IsNullOrWhiteSpace(playerId))
            _runtime.EnsurePlayerPreferencesLoaded(playerId);

        var filterSnapshot    = _runtime.CloneFilterState(connectionId);
        var colorPickerSnapshot = _runtime.CloneColorPickerState(connectionId);
        var selectedRowId     = _runtime.GetSelectedRowId(connectionId);
        var hiddenTypes       = _runtime.GetHiddenTypesSnapshot(playerId);

        // Cap the published grid at the most recent 500 rows.
        const int MaxRows = 500;
        // With 620 entries, Skip(120) keeps the last 500, indices 120 to 619. Lists of 500 or
        // fewer are used as they are.
        var rows = entries.Count <= MaxRows
            ? entries
            : entries.Skip(entries.Count - MaxRows).ToList();

        var rowDicts   = new List<Dictionary<string, object?>>(rows.Count);
        var rowIds     = new List<string>(rows.Count);
        var hasSelectedRow = false;

        for (var index = 0; index < rows.Count; index++)
        {
            // Without a player id no preference is looked up, so rows keep their type's default
            // colours.
            var preference = string.IsNullOrWhiteSpace(playerId)
                ? (EventColorPreference?)null
                : _runtime.GetColorPreference(playerId, rows[index].EventTypeId);
            var decorated = _rowProjector.ApplyColorPreference(rows[index], preference);
            // The index is the position in the trimmed list and drives both the alternating class
            // and the row id suffix. When the 500-row window shifts, the ids of remaining rows
            // change too.
            var rowDict   = _rowProjector.BuildEventRowDictionary(decorated, index, hiddenTypes, _runtime.World);
            // A missing id becomes the empty string, which never matches a non-blank selection.
            var rowId     = rowDict["id"] as string ?? string.Empty;

            // Each id ends with its own index, so at most one row in a batch can match the
            // selection.
            if (!string.IsNullOrWhiteSpace(selectedRowId) &&
                string.Equals(selectedRowId, rowId, StringComparison.Ordinal))
            {
                rowDict["IsSelected"] = true;
                hasSelectedRow = true;
            }

            rowDicts.Add(rowDict);
            rowIds.Add(rowId);
        }

        // Rows and footer go first, then the screen-state patches. The footer counts published
        // rows, so it never exceeds "500 events".
        var statePatches = new List<object>
        {
            new
            {
                on_id    = "event_log_grid",
                setter   = "Rows",
                value    = rowDicts,
            },
            new
            {
                on_id   = "event_log_grid",
                setter  = "FooterLeftText",
                value   = FormatEventCount(rowIds.Count),
            },
        };

        statePatches.AddRange(BuildScreenStatePatches(filterSnapshot, colorPickerSnapshot));

        // Records the published ids and whether the selection is still among them before the patch
        // is sent.
        _runtime.UpdatePublishedRows(connectionId, rowIds, selectedRowId, hasSelectedRow);
        _runtime.NetworkService.SendToConnection(connectionId, "UI.Patch", new { patches = statePatches.ToArray() });
    }

    /// <summary>
    /// Beyond checking for an empty list, the passed entries are not used. Any new entry triggers a
    /// full reload of the filtered entries from the runtime.
    /// </summary>
    internal void AppendRowsToConnection(string connectionId, IReadOnlyList<EventLogEntryDto> entries)
    {
        if (entries.Count == 0)
            return;

        // Simple strategy: full refresh on new events.
        RefreshConnection(connectionId);
    }

    internal bool MatchesConnectionFilters(string connectionId, EventLogEntryDto entry)
        => _runtime.MatchesConnectionFilters(connectionId, entry);

    internal IReadOnlyList<string> GetOpenConnectionsSnapshot()
        => _runtime.GetOpenConnectionsSnapshot();

    internal void SendUiStateToConnection(string connectionId)
    {
        if (!_runtime.IsConnectionOpen(connectionId))
            return;

        var filterState  = _runtime.CloneFilterState(connectionId);
        var pickerState  = _runtime.CloneColorPickerState(connectionId);
        var patches      = BuildScreenStatePatches(filterState, pickerState);

        _runtime.NetworkService.SendToConnection(connectionId, "UI.Patch", new { patches = patches.ToArray() });
    }

    /// <summary>
    /// Runtime state is removed first, whatever the flag. The clear patch empties the grid and sets
    /// the footer to "0 events", but leaves the filter and picker controls untouched.
    /// </summary>
    internal void ClearConnectionState(string connectionId, bool sendUiPatch = true)
    {
        _runtime.RemoveConnectionState(connectionId);
        if (!sendUiPatch)
            return;

        var clearPatches = new object[]
        {
            new
            {
                on_id   = "event_log_grid",
                setter  = "Rows",
                value   = Array.Empty<Dictionary<string, object?>>(),
            },
            new
            {
                on_id   = "event_log_grid",
                setter  = "FooterLeftText",
                value   = FormatEventCount(0),
            },
        };
        _runtime.NetworkService.SendToConnection(connectionId, "UI.Patch", new { patches = clearPatches });
    }

    /// <summary>
    /// Returns the lowest acceptable timestamp for a time-range selector string
    /// (e.g. "5m", "1h", "24h"). Null means no lower bound.
    /// </summary>
    internal static double? GetMinimumTimestamp(string timeRange, IWorld world)
    {
        // Any string not listed gives null, meaning no lower bound.
        var seconds = timeRange switch
        {
            "5m"  => 300d,
            "15m" => 900d,
            "1h"  => 3_600d,
            "6h"  => 21_600d,
            "24h" => 86_400d,
            "7d"  => 604_800d,
            "30d" => 2_592_000d,
            _     => (double?)null,
        };

        if (seconds == null)
            return null;

        // The last GameTimeComponent visited wins. With none, gameTime stays 0. Example: at total
        // time 10000, "1h" gives 6400; with no component it gives -3600.
        double gameTime = 0d;
        world.ForEach(
            (EntityId _, ref Torlavan.Api.GameTimeComponent component) => gameTime = component.TotalTime);
        return gameTime - seconds.Value;
    }

    // ---------------------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------------------

    private static List<object> BuildScreenStatePatches(
        EventLogFilterState filterState,
        EventLogColorPickerState? colorPickerState)
    {
        // Always emits these eight base patches. With no picker state, the modal is hidden and the
        // reset button disabled.
        var patches = new List<object>
        {
            new { on_id = "event_log_category_filter", setter = "Value",      value = filterState.Category.ToString() },
            new { on_id = "event_log_time_filter",     setter = "Value",      value = filterState.TimeRange },
            new { on_id = "event_log_search",          setter = "Value",      value = filterState.SearchQuery },
            new { on_id = "event_log_show_hidden",     setter = "IsChecked",  value = filterState.ShowHidden },
            new { on_id = "event_log_auto_scroll",     setter = "IsChecked",  value = filterState.AutoScroll },
            new { on_id = "event_log_grid",            setter = "AutoScrollToEnd", value = filterState.AutoScroll },
            new { on_id = "event_log_color_modal",     setter = "IsVisible",  value = colorPickerState?.IsVisible == true },
            new { on_id = "event_log_color_reset_btn", setter = "IsEnabled",  value = colorPickerState?.HasCustomColors == true },
        };

        // The title and colour inputs are sent only while the picker is visible.
        if (colorPickerState?.IsVisible == true)
        {
            patches.Add(new { on_id = "event_log_color_modal_event_type", setter = "Text",  value = colorPickerState.EventTypeName });
            patches.Add(new { on_id = "event_log_color_bg_input",         setter = "Value", value = colorPickerState.BackgroundColor });
            patches.Add(new { on_id = "event_log_color_fg_input",         setter = "Value", value = colorPickerState.TextColor });
        }

        return patches;
    }

    /// <summary>
    /// 1 gives "1 event"; 0 and 2 give "0 events" and "2 events".
    /// </summary>
    private static string FormatEventCount(int count)
        => $"{count} event{(count == 1 ? string.Empty : "s")}";
}
