/*
 * Keeps per-connection open and selection state for the combat log screen, and renders it in two
 * ways: by writing the state into a copy of the layout asset when the screen opens, and by sending
 * UI.Patch messages to every connection that has it open. The commands registered through
 * RegisterCommands drive Toggle and SelectRow. Entries come from a provider function given to
 * SetEntriesProvider. When no valid row is selected, the last entry in the list is shown.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Combat.UI;

internal sealed class CombatLogController
{
    internal const string AssetId = "combat_log";
    internal const string OpenCommandId = "core.toggle_combat_log";
    internal const string SelectRowCommandId = "core.combat_log.select_row";

    /// <summary>
    /// Static, so every controller instance shares this state, and it persists until Reset clears
    /// it. Keys are connection ids, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, CombatLogConnectionState> ConnectionStates = new(StringComparer.Ordinal);

    /// <summary>
    /// The default provider returns an empty array, so Open and refresh work before
    /// SetEntriesProvider is called and then show the empty-log texts.
    /// </summary>
    private Func<IReadOnlyList<CombatLogEntryDto>> _entriesProvider = static () => Array.Empty<CombatLogEntryDto>();

    internal void SetEntriesProvider(Func<IReadOnlyList<CombatLogEntryDto>> entriesProvider)
    {
        _entriesProvider = entriesProvider;
    }

    internal void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register(OpenCommandId, (ctx, _) => Toggle(context, ctx));
        context.CommandDispatcher.Register(SelectRowCommandId, (ctx, payload) => SelectRow(context, ctx.ConnectionId, payload));
    }

    internal void Toggle(IFeatureContext context, CommandContext ctx)
    {
        // An unknown connection gets a fresh, closed state, so its first toggle opens the screen.
        // Closing navigates back to the default world view before the state is marked closed.
        if (GetOrCreateState(ctx.ConnectionId).IsOpen)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        Open(context, ctx.ConnectionId);
    }

    internal void MarkClosed(string connectionId)
    {
        GetOrCreateState(connectionId).IsOpen = false;
    }

    internal void Open(IFeatureContext context, string connectionId)
    {
        var layout = context.Assets.Get<WidgetDefinition>(AssetId);
        if (layout == null)
        {
            context.Logger.Warn("Combat", $"Missing UI asset: {AssetId}");
            return;
        }

        // Rows and labels are written into the copy returned by CloneWidget, not into the asset
        // fetched from context.Assets.
        var layoutWithState = WidgetUtils.CloneWidget(layout);
        var state = GetOrCreateState(connectionId);
        state.IsOpen = true;
        ApplyState(layoutWithState, state.SelectedRowId);
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Screen, layoutWithState, NavMode.Replace);
    }

    internal IReadOnlyList<string> GetOpenConnectionsSnapshot()
    {
        // Copied to an array so that callers iterate a fixed list of ids even if the dictionary
        // changes while they refresh.
        return ConnectionStates
            .Where(static pair => pair.Value.IsOpen)
            .Select(static pair => pair.Key)
            .ToArray();
    }

    internal void RefreshOpenConnections(IFeatureContext context)
    {
        foreach (var connectionId in GetOpenConnectionsSnapshot())
            RefreshConnection(context, connectionId);
    }

    internal void Reset()
    {
        ConnectionStates.Clear();
    }

    private void RefreshConnection(IFeatureContext context, string connectionId)
    {
        var state = GetOrCreateState(connectionId);
        if (!state.IsOpen)
            return;

        var entries = _entriesProvider();
        var selected = ResolveSelectedEntry(entries, state.SelectedRowId);
        // A stored id that no longer matches any entry makes ResolveSelectedEntry return null. The
        // selection then falls back to the last entry and its id is stored, so the grid highlight
        // follows. Example: stored "e3", entries e4 and e5 → e5 is shown and SelectedRowId becomes
        // "e5".
        if (selected is null && entries.Count > 0)
        {
            selected = entries[^1];
            state.SelectedRowId = selected.Id;
        }

        // Each refresh resends the full row list along with the footer and detail texts. The
        // widget ids in these patches must match those in the combat_log asset, the same ones
        // ApplyState looks up.
        context.Network.SendToConnection(
            connectionId,
            "UI.Patch",
            new
            {
                patches = new object[]
                {
                    new
                    {
                        id = "combat_log_grid",
                        prop = "Rows",
                        value = BuildRows(entries, state.SelectedRowId)
                    },
                    new
                    {
                        id = "combat_log_grid",
                        prop = "FooterLeftText",
                        value = FormatCount(entries.Count)
                    },
                    new
                    {
                        id = "combat_log_detail_title",
                        prop = "Text",
                        value = selected?.Summary ?? "No combat events yet."
                    },
                    new
                    {
                        id = "combat_log_detail_body",
                        prop = "Text",
                        value = selected?.Details ?? "Combat events will appear here when ships exchange fire."
                    }
                }
            });
    }

    private void SelectRow(IFeatureContext context, string connectionId, object payload)
    {
        var selectedRowId = ResolveSelectedRowId(payload);
        // A payload with no recognised string id is ignored, so the previous selection stays in
        // place.
        if (string.IsNullOrWhiteSpace(selectedRowId))
            return;

        // The state is updated even if the screen is closed. RefreshConnection sends nothing in
        // that case, but Open uses the stored selection later.
        GetOrCreateState(connectionId).SelectedRowId = selectedRowId;
        RefreshConnection(context, connectionId);
    }

    private void ApplyState(WidgetDefinition layout, string selectedRowId)
    {
        if (WidgetUtils.FindById(layout, "combat_log_grid") is DataGridDefinition grid)
        {
            var rows = _entriesProvider();
            grid.Rows = BuildRows(rows, selectedRowId);
            grid.FooterLeftText = FormatCount(rows.Count);
        }

        var selected = ResolveSelectedEntry(_entriesProvider(), selectedRowId);
        if (WidgetUtils.FindById(layout, "combat_log_detail_title") is LabelDefinition title)
            title.Text = selected?.Summary ?? "No combat events yet.";

        if (WidgetUtils.FindById(layout, "combat_log_detail_body") is LabelDefinition body)
            body.Text = selected?.Details ?? "Combat events will appear here when ships exchange fire.";
    }

    private static List<Dictionary<string, object?>> BuildRows(IReadOnlyList<CombatLogEntryDto> entries, string selectedRowId)
    {
        var rows = new List<Dictionary<string, object?>>(entries.Count);
        foreach (var entry in entries)
        {
            // One dictionary per entry, keyed by the grid's column names. isSelected is true only
            // for an exact, case-sensitive match with selectedRowId.
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["tick"] = entry.TickLabel,
                ["type"] = entry.EventType,
                ["attacker"] = entry.Attacker,
                ["target"] = entry.Target,
                ["summary"] = entry.Summary,
                ["isSelected"] = string.Equals(entry.Id, selectedRowId, StringComparison.Ordinal)
            });
        }

        return rows;
    }

    private static CombatLogEntryDto? ResolveSelectedEntry(
        IReadOnlyList<CombatLogEntryDto> entries,
        string selectedRowId)
    {
        // With no entries, returns null. A non-blank id returns its exact match, or null if it is
        // absent. A blank id returns the last entry.
        if (entries.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(selectedRowId))
            return entries.FirstOrDefault(entry => string.Equals(entry.Id, selectedRowId, StringComparison.Ordinal));

        return entries[^1];
    }

    private static string ResolveSelectedRowId(object? payload)
    {
        // Three payload shapes are accepted, in this order: selectedKey (the grid's selection),
        // id, then selectedRow.id. Each must be a JSON string; anything else gives an empty string.
        if (payload is not System.Text.Json.JsonElement json || json.ValueKind != System.Text.Json.JsonValueKind.Object)
            return string.Empty;

        // The checks run in order, so a string selectedKey wins even if id or selectedRow are also
        // present.
        if (json.TryGetProperty("selectedKey", out var selectedRowIdElement)
            && selectedRowIdElement.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return selectedRowIdElement.GetString() ?? string.Empty;
        }

        if (json.TryGetProperty("id", out var directIdElement)
            && directIdElement.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return directIdElement.GetString() ?? string.Empty;
        }

        if (json.TryGetProperty("selectedRow", out var rowElement)
            && rowElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && rowElement.TryGetProperty("id", out var rowIdElement)
            && rowIdElement.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return rowIdElement.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Only a count of exactly 1 uses the singular form: 0 gives "0 combat events", 1 gives "1
    /// combat event", 2 gives "2 combat events".
    /// </summary>
    private static string FormatCount(int count)
        => count == 1 ? "1 combat event" : $"{count} combat events";

    /// <summary>
    /// Creates the entry on first lookup, closed and with an empty selection. Every read path goes
    /// through here, so lookups never fail on unknown ids.
    /// </summary>
    private static CombatLogConnectionState GetOrCreateState(string connectionId)
    {
        if (!ConnectionStates.TryGetValue(connectionId, out var state))
        {
            state = new CombatLogConnectionState();
            ConnectionStates[connectionId] = state;
        }

        return state;
    }

    /// <summary>
    /// Mutable state for one connection, held by reference in ConnectionStates, so changes made
    /// through GetOrCreateState persist.
    /// </summary>
    private sealed class CombatLogConnectionState
    {
        public bool IsOpen { get; set; }

        public string SelectedRowId { get; set; } = string.Empty;
    }
}

/// <summary>
/// One combat log line. All fields except Details become grid columns; Summary also titles the
/// detail pane and Details fills its body. Id is the key matched against the stored selection.
/// </summary>
internal sealed class CombatLogEntryDto
{
    public required string Id { get; init; }

    public required string TickLabel { get; init; }

    public required string EventType { get; init; }

    public required string Attacker { get; init; }

    public required string Target { get; init; }

    public required string Summary { get; init; }

    public required string Details { get; init; }
}
