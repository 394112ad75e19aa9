/*
 * Handles a connection's filter, search, selection and toggle commands for the event log. Each
 * command parses its payload, changes that connection's state through
 * EventLogRuntime.MutateFilterState or the selection accessors, then asks EventLogPublisher to
 * refresh that one connection. Payloads that do not parse are ignored with no refresh. The
 * auto-scroll toggle sends only UI state, and the clipboard copy rebuilds rows to find the
 * requested one.
 */
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.EventLog.Systems;
using System;
using System.Linq;

namespace Torlavan4X.Core.Features.EventLog;

internal sealed class EventLogFilterWorkflow
{
    private readonly EventLogRuntime _runtime;
    private readonly EventLogPublisher _publisher;

    internal EventLogFilterWorkflow(EventLogRuntime runtime, EventLogPublisher publisher)
    {
        _runtime = runtime;
        _publisher = publisher;
    }

    internal void SetFilter(CommandContext ctx, object? payload)
    {
        if (!EventLogPayloadReader.TryParseIdAndValue(payload, out var controlId, out var value))
            return;

        // A control id that matches neither filter still causes a refresh with the state
        // unchanged. Category text that cannot be parsed resets to All, and blank time text resets
        // to "all"; any other time text is stored as given.
        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
        {
            if (string.Equals(controlId, "event_log_category_filter", StringComparison.OrdinalIgnoreCase))
            {
                filterState.Category = Enum.TryParse<Features.EventLog.Components.EventCategory>(value, true, out var category)
                    ? category
                    : Features.EventLog.Components.EventCategory.All;
            }
            else if (string.Equals(controlId, "event_log_time_filter", StringComparison.OrdinalIgnoreCase))
            {
                filterState.TimeRange = string.IsNullOrWhiteSpace(value) ? "all" : value;
            }
        });

        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void SearchInput(CommandContext ctx, object? payload)
    {
        if (!EventLogPayloadReader.TryParseIdAndValue(payload, out _, out var value))
            return;

        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
        {
            // Trimmed, so "  fleet " is stored as "fleet"; a null value clears the query.
            filterState.SearchQuery = value?.Trim() ?? string.Empty;
        });

        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void SelectRow(CommandContext ctx, object? payload)
    {
        var requestedRowId = EventLogPayloadReader.ResolveSelectedRowId(payload);
        var rowIds = _runtime.GetRowIdsSnapshot(ctx.ConnectionId);
        // With no published rows, nothing is selected or cleared.
        if (rowIds.Count == 0)
            return;

        if (string.IsNullOrWhiteSpace(requestedRowId))
        {
            // A blank request clears the selection, but returning here when nothing is selected
            // avoids a refresh that would change nothing.
            if (string.IsNullOrWhiteSpace(_runtime.GetSelectedRowId(ctx.ConnectionId)))
                return;

            _runtime.SetSelectedRowId(ctx.ConnectionId, null);
            _publisher.RefreshConnection(ctx.ConnectionId);
            return;
        }

        // An id that is not among the connection's current rows is ignored, and the old selection
        // stays.
        if (!rowIds.Contains(requestedRowId))
            return;

        _runtime.SetSelectedRowId(ctx.ConnectionId, requestedRowId);
        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    /// <summary>
    /// Sends the text of the row the menu item names (else the selected row) to the connection as
    /// "Clipboard.Copy", for the client to put on the clipboard: time, race, type, system and
    /// message, tab-separated, as the grid shows them.
    /// </summary>
    internal void CopyRowToClipboard(CommandContext ctx, object? payload)
    {
        // A null payload, or one that yields no row id, falls back to the connection's selected
        // row.
        var rowId = (payload is null ? null : EventLogPayloadReader.ResolveSelectedRowId(payload))
            ?? _runtime.GetSelectedRowId(ctx.ConnectionId);
        if (string.IsNullOrWhiteSpace(rowId))
            return;

        // Row ids count from the first published row: the last MaxRowsPerConnection entries.
        var entries = _runtime.LoadFilteredEntries(ctx.ConnectionId);
        // Example: with 620 filtered entries the first 120 are skipped, so row index 0 is entry
        // 120 and index 499 is entry 619. The projector derives each id from that index.
        var rows = entries.Skip(Math.Max(0, entries.Count - EventLogFeature.MaxRowsPerConnection)).ToList();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = _runtime.RowProjector.BuildEventRowDictionary(rows[index], index, null, _runtime.World);
            if (!string.Equals(row["id"] as string, rowId, StringComparison.Ordinal))
                continue;

            var text = string.Join("\t", row["time"], row["race"], row["type"], row["system"], row["message"]);
            // Nothing is sent when no row matches, for example after the filter changed and the id
            // is no longer among the rows.
            _runtime.NetworkService.SendToConnection(ctx.ConnectionId, "Clipboard.Copy", new { text });
            _runtime.SendInfoToast(ctx.ConnectionId, "Event copied to the clipboard.");
            return;
        }
    }

    internal void SearchEvents(CommandContext ctx, object? payload)
    {
        // Only JSON object payloads are handled.
        if (payload is not System.Text.Json.JsonElement json || json.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        // A missing query clears the search. A missing or unknown category leaves the current one
        // in place, whereas SetFilter resets it to All.
        var query = EventLogPayloadReader.TryGetString(json, "query")?.Trim() ?? string.Empty;
        var categoryText = EventLogPayloadReader.TryGetString(json, "category");
        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
        {
            filterState.SearchQuery = query;
            if (!string.IsNullOrWhiteSpace(categoryText) &&
                Enum.TryParse<Features.EventLog.Components.EventCategory>(categoryText, true, out var category))
            {
                filterState.Category = category;
            }
        });

        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void ClearSearch(CommandContext ctx)
    {
        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
        {
            filterState.SearchQuery = string.Empty;
        });

        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void ToggleShowHidden(CommandContext ctx, object? payload)
    {
        // An explicit checked value in the payload is applied as given; without one, the flag
        // flips.
        var requestedState = EventLogPayloadReader.ResolveCheckedValue(payload);
        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
            filterState.ShowHidden = requestedState ?? !filterState.ShowHidden);

        _publisher.RefreshConnection(ctx.ConnectionId);
    }

    internal void ToggleAutoScroll(CommandContext ctx, object? payload)
    {
        var requestedState = EventLogPayloadReader.ResolveCheckedValue(payload);
        _runtime.MutateFilterState(ctx.ConnectionId, filterState =>
            filterState.AutoScroll = requestedState ?? !filterState.AutoScroll);
        // Auto-scroll changes no rows, so only UI state is sent instead of a full refresh.
        _publisher.SendUiStateToConnection(ctx.ConnectionId);
    }
}
