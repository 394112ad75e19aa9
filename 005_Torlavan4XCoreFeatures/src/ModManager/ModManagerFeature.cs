/*
 * Keeps the mod manager's per-connection UI state in static maps keyed by connection id, and turns
 * player and admin commands into changes to that state followed by a reload of the view through
 * the UI controller. Feature toggle payloads arrive in several JSON shapes. They are parsed into
 * requests, widened to cover a module's root and its dotted-id subfeatures, deduplicated, and
 * applied one at a time through the feature manager. Install, uninstall and settings commands
 * follow one pattern: clear the connection's message, do the work, set an Info, Success or Error
 * message, then reload. Hot reload events re-render every connection currently marked open. Until
 * OnEnable creates the controller, and after OnDisable clears it, commands only change state
 * because every reload goes through a null-conditional call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.ModManager;

[Feature("torlavan4x.core.mod_manager")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ModManagerFeature : IFeature
{
    /// <summary>
    /// True while the mod manager is shown for a connection. Closing sets the entry to false rather
    /// than removing it, and hot reload walks this map to decide which connections to re-render.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new();
    /// <summary>
    /// Removed both when the manager closes and when a connection's state is cleared.
    /// </summary>
    internal static readonly Dictionary<string, ReturnView> ReturnViewByConnection = new();
    /// <summary>
    /// Written only by ToggleModManagerMode, from the checkbox state.
    /// </summary>
    internal static readonly Dictionary<string, string> ModeByConnection = new(); // simple | advanced
    internal static readonly Dictionary<string, bool> AllExpandedByConnection = new();
    /// <summary>
    /// Last row picked in the grid. Install reads its Id to drop that mod's cached hub details, and
    /// settings reset acts only when its Kind is "installed".
    /// </summary>
    internal static readonly Dictionary<string, ModManagerSelection> SelectionByConnection = new();
    /// <summary>
    /// One banner message per connection. Most commands remove it before doing anything, so an old
    /// error does not stay visible after the next action.
    /// </summary>
    internal static readonly Dictionary<string, ModManagerMessage> MessageByConnection = new();
    /// <summary>
    /// Selecting a hub row sets 1 and an installed row sets 0. The tab_changed command stores
    /// whatever integer the client sends.
    /// </summary>
    internal static readonly Dictionary<string, int> ActiveTabIndexByConnection = new();
    /// <summary>
    /// Connection ids are compared case-insensitively here.
    /// </summary>
    internal static readonly Dictionary<string, string> SearchTermByConnection = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by mod id, not by connection, so all connections share it. Install and uninstall
    /// remove the affected mod's entry so the next render does not reuse it.
    /// </summary>
    internal static readonly Dictionary<string, HubModDetails> HubDetailsCacheById = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> HubDetailsLoading = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> HubDetailsUnavailable = new(StringComparer.OrdinalIgnoreCase);

    internal static List<HubModInfo>? HubBrowseCache = null;

    /// <summary>
    /// Created in OnEnable and cleared in OnDisable. Every call site uses ?. so commands that
    /// arrive while it is null still update the static maps but trigger no reload.
    /// </summary>
    internal static ModManagerUiController? Ui { get; private set; }


    internal sealed record ReturnView(string ViewId, ViewType Type);

    /// <summary>
    /// Kind is compared against "hub" and "installed", and Id is the mod id used by install,
    /// settings reset and cache removal. The remaining fields are optional display values copied
    /// from the selected row.
    /// </summary>
    internal sealed record ModManagerSelection(
        string Kind,
        string Id,
        string? Name = null,
        string? Author = null,
        string? Version = null);

    /// <summary>
    /// Severity values set in this class are "Error", "Info" and "Success", and Text is shown
    /// as-is. Several errors are joined with newlines.
    /// </summary>
    internal sealed record ModManagerMessage(string Severity, string Text);

    /// <summary>
    /// Builds the UI controller before anything else, so commands and hot reloads that follow can
    /// render.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        Ui = new ModManagerUiController();

        // The sidebar entry opens the view through the same command id that ToggleModManager
        // handles, so clicking it again closes the view.
        context.Shell.Register(
            new ShellEntry(
                Id: "mod_manager",
                Surface: ShellSurface.Sidebar,
                Title: "Mod Manager",
                Icon: Icon.Font("📦"),
                OpenCommandId: "core.toggle_mod_manager",
                SortOrder: 1300));

        // Hot reload subscription
        context.Events.Subscribe<HotReloadEvent>(evt =>
        {
            // The captured feature context is passed through so hot reload can log and reload with
            // it.
            OnHotReload(context, evt);
        });
    }

    /// <summary>
    /// Only the controller is dropped. The static per-connection maps and caches survive, so
    /// re-enabling restores each connection's mode, selection and search.
    /// </summary>
    public void OnDisable()
    {
        Ui = null;
    }

    /// <summary>
    /// Unlike ClearConnectionState, this leaves mode, expansion, selection, message, tab and search
    /// in place, so reopening shows the same view.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        ReturnViewByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Drops every per-connection entry except the open flag, which is kept and set to false. The
    /// hub caches are keyed by mod id, so they are left alone.
    /// </summary>
    internal static void ClearConnectionState(string connectionId)
    {
        ReturnViewByConnection.Remove(connectionId);
        ModeByConnection.Remove(connectionId);
        AllExpandedByConnection.Remove(connectionId);
        SelectionByConnection.Remove(connectionId);
        MessageByConnection.Remove(connectionId);
        ActiveTabIndexByConnection.Remove(connectionId);
        SearchTermByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Performs the same steps as the opening branch of ToggleModManager. Navigator state and the
    /// old message are cleared before the reload, and the open flag is set only after the view has
    /// been replaced.
    /// </summary>
    internal static void OpenModManager(IFeatureContext featureContext, string connectionId)
    {
        StaticScreenNavigator.ClearState(connectionId);
        MessageByConnection.Remove(connectionId);
        Ui?.ReloadModManager(featureContext, connectionId, NavMode.Replace);
        OpenByConnection[connectionId] = true;
    }
    /// <summary>
    /// A failed reload only logs a warning and leaves every view as it was. A successful one
    /// re-renders each open connection using the controller's default navigation mode.
    /// </summary>
    private static void OnHotReload(IFeatureContext featureContext, HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            featureContext.Logger.Warn("HotReload", evt.Error);
            return;
        }

        foreach (var kvp in OpenByConnection)
        {
            if (kvp.Value)
            {
                Ui?.ReloadModManager(featureContext, kvp.Key);
            }
        }
    }

    /// <summary>
    /// The payload is ignored. A connection with no entry counts as closed.
    /// </summary>
    [ModCommand("core.toggle_mod_manager", PlayerRole.Player)]
    private void ToggleModManager(IFeatureContext featureContext, CommandContext ctx, object? _)
    {
        var open = OpenByConnection.TryGetValue(ctx.ConnectionId, out var isOpen) && isOpen;
        // Closing clears the message and tab index but keeps mode, selection and search, then
        // navigates back to the connection root before marking the view closed.
        if (open)
        {
            MessageByConnection.Remove(ctx.ConnectionId);
            ActiveTabIndexByConnection.Remove(ctx.ConnectionId);
            StaticScreenNavigator.ReturnToConnectionRoot(featureContext, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        MessageByConnection.Remove(ctx.ConnectionId);
        Ui?.ReloadModManager(featureContext, ctx.ConnectionId, NavMode.Replace);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    /// <summary>
    /// Accepts a bare JSON boolean, an object with an isChecked property, or a CLR bool. Anything
    /// else leaves isChecked false, which selects "simple". For example, {"isChecked": true} stores
    /// "advanced".
    /// </summary>
    [ModCommand("core.toggle_mod_manager_mode", PlayerRole.Player)]
    private void ToggleModManagerMode(IFeatureContext context, CommandContext ctx, object? payload)
    {
        bool isChecked = false;
        if (payload is JsonElement json0)
        {
            if (json0.ValueKind == JsonValueKind.True) isChecked = true;
            else if (json0.ValueKind == JsonValueKind.False) isChecked = false;
            else if (json0.ValueKind == JsonValueKind.Object && json0.TryGetProperty("isChecked", out var checkedProp))
                isChecked = checkedProp.GetBoolean();
        }
        else if (payload is bool b) isChecked = b;

        ModeByConnection[ctx.ConnectionId] = isChecked ? "advanced" : "simple";
        MessageByConnection.Remove(ctx.ConnectionId);
        Ui?.ReloadModManager(context, ctx.ConnectionId);
    }

    [ModCommand("core.mod_manager_expand_all", PlayerRole.Player)]
    private void ExpandAll(IFeatureContext context, CommandContext ctx, object? _)
    {
        SetAllExpanded(context, ctx.ConnectionId, true);
    }

    [ModCommand("core.mod_manager_collapse_all", PlayerRole.Player)]
    private void CollapseAll(IFeatureContext context, CommandContext ctx, object? _)
    {
        SetAllExpanded(context, ctx.ConnectionId, false);
    }

    /// <summary>
    /// Stores one flag for the whole connection, not per row, and re-renders so the controller can
    /// apply it.
    /// </summary>
    private static void SetAllExpanded(IFeatureContext context, string connectionId, bool expanded)
    {
        AllExpandedByConnection[connectionId] = expanded;
        Ui?.ReloadModManager(context, connectionId);
    }

    /// <summary>
    /// The returned task is not awaited, so the command returns before any toggle finishes.
    /// ToggleFeatureAsync catches its own exceptions and reports them through the connection
    /// message.
    /// </summary>
    [ModCommand("core.toggle_feature", PlayerRole.Player)]
    private void ToggleFeature(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        ToggleFeatureAsync(featureContext, ctx, payload);
    }

    private static async Task ToggleFeatureAsync(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        MessageByConnection.Remove(ctx.ConnectionId);

        try
        {
            // TryAsJsonElement always sets an error text when it returns false, so a null or
            // unserializable payload produces a visible "Toggle failed" message.
            if (!TryAsJsonElement(payload, out var json, out var asJsonError))
            {
                if (!string.IsNullOrWhiteSpace(asJsonError))
                {
                    MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Toggle failed: {asJsonError}");
                    Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
                }
                return;
            }

            // An empty list means none of the recognised payload shapes matched, or an items array
            // held no usable ids.
            var requests = ExtractToggleRequests(json);
            if (requests.Count == 0)
            {
                MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", "Toggle failed: could not parse toggle request payload.");
                Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
                return;
            }

            var allManifests = featureContext.FeatureManager.GetAllAvailableManifests();
            // A copy of the active ids, so expansion can decide which subtree members actually
            // need a state change.
            var activeIds = new HashSet<string>(featureContext.FeatureManager.GetActiveIds());
            // For example, with manifests "a", "a.b" and "a.b.c" all active, disabling "a" becomes
            // a.b.c, a.b and a, each set to false.
            var expandedRequests = ExpandToggleRequests(allManifests, activeIds, requests);

            var errors = new List<string>();
            var anySucceeded = false;

            // Apply in order (e.g., disable dependents first then disable requested root)
            foreach (var req in expandedRequests)
            {
                // Each toggle is awaited before the next starts, so the order produced by
                // ExpandToggleRequests is kept. A failure does not stop the remaining requests.
                var validationResult = await featureContext.FeatureManager.ToggleFeatureAsync(req.FeatureId, req.Enabled);
                if (!validationResult.IsValid)
                {
                    errors.AddRange(validationResult.Errors);
                    featureContext.Logger.Warn("ModManager", $"Failed to toggle {req.FeatureId}: {string.Join(", ", validationResult.Errors)}");
                }
                else
                {
                    anySucceeded = true;
                    if (req.Enabled)
                        activeIds.Add(req.FeatureId);
                    else
                        activeIds.Remove(req.FeatureId);
                }
            }

            // Identical error strings from several toggles are shown only once.
            if (errors.Count > 0)
            {
                MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", string.Join("\n", errors.Distinct()));
            }

            // When expansion yields nothing, for example enabling a root whose whole subtree is
            // already active, nothing is reloaded.
            if (anySucceeded || errors.Count > 0)
            {
                Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
            }
        }
        catch (Exception ex)
        {
            featureContext.Logger.LogException("ModManager", ex);
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Toggle failed: {ex.Message}");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Takes either a row payload directly or a grid selection of the form {selectedKey, row}. In
    /// the grid case the row's commandPayload replaces the outer object before any field is read.
    /// </summary>
    [ModCommand("core.mod_manager_select", PlayerRole.Player)]
    private void SelectModManagerItem(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            return;
        // A grid's selection {selectedKey, row} carries the row's own commandPayload.
        if (json.TryGetProperty("row", out var row) && row.ValueKind == JsonValueKind.Object && row.TryGetProperty("commandPayload", out var rowPayload))
            json = rowPayload;

        var kind = json.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() : null;
        var id = json.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
        // Both kind and id are required. Without them the selection, message and view are left as
        // they were.
        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(id))
            return;

        var name = json.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
        var author = json.TryGetProperty("author", out var authorProp) ? authorProp.GetString() : null;
        var version = json.TryGetProperty("version", out var versionProp) ? versionProp.GetString() : null;
        MessageByConnection.Remove(ctx.ConnectionId);
        SelectionByConnection[ctx.ConnectionId] = new ModManagerSelection(kind, id, name, author, version);
        // Jumps to the tab that holds the selected item. Kinds other than "hub" or "installed"
        // keep the current tab.
        if (string.Equals(kind, "hub", StringComparison.OrdinalIgnoreCase))
        {
            ActiveTabIndexByConnection[ctx.ConnectionId] = 1;
        }
        else if (string.Equals(kind, "installed", StringComparison.OrdinalIgnoreCase))
        {
            ActiveTabIndexByConnection[ctx.ConnectionId] = 0;
        }
        Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Changes no state here and only re-renders the current view for the connection.
    /// </summary>
    [ModCommand("core.mod_manager_open_settings", PlayerRole.Player)]
    private void OpenSelectedModSettings(IFeatureContext featureContext, CommandContext ctx, object? _)
    {
        Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.mod_manager.search", PlayerRole.Player)]
    private void SearchMods(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // A payload with no parsable input value becomes an empty term. The empty string is stored
        // rather than removing the entry.
        var term = (UiPayloadParser.TryParseInputValue(payload) ?? "").Trim();
        SearchTermByConnection[ctx.ConnectionId] = term;
        MessageByConnection.Remove(ctx.ConnectionId);

        Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.mod_manager.tab_changed", PlayerRole.Player)]
    private void OnTabChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // The index is stored only when tabIndex is present and fits an Int32. The search term and
        // message are cleared either way, so each tab starts unfiltered.
        if (payload is JsonElement json
            && json.TryGetProperty("tabIndex", out var tabProp)
            && tabProp.TryGetInt32(out var tabIndex))
        {
            ActiveTabIndexByConnection[ctx.ConnectionId] = tabIndex;
        }
        SearchTermByConnection.Remove(ctx.ConnectionId);
        MessageByConnection.Remove(ctx.ConnectionId);
        Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Admin only. The selected id is read before any await, so if the selection changes during the
    /// download, the cache entry removed is still the one for the mod selected when the command
    /// arrived.
    /// </summary>
    [ModCommand("core.install_mod", PlayerRole.Admin)]
    private async void InstallMod(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedModId = SelectionByConnection.TryGetValue(ctx.ConnectionId, out var selection) ? selection.Id : null;
        MessageByConnection.Remove(ctx.ConnectionId);

        if (payload is not JsonElement json || !json.TryGetProperty("downloadUrl", out var downloadUrlProp))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Install failed: missing download URL.");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
            return;
        }

        var downloadUrl = downloadUrlProp.GetString();
        if (string.IsNullOrEmpty(downloadUrl))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Install failed: empty download URL.");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
            return;
        }

        try
        {
            // The Info message is rendered before the download starts, so the admin sees progress
            // while InstallModAsync runs.
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Info", $"Installing…");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);

            await featureContext.ModHub.InstallModAsync(downloadUrl);
            // Refreshing the available features after install lets the new mod's manifests appear
            // on the Installed tab, where the success message tells the user to enable it.
            await featureContext.FeatureManager.RefreshAvailableFeaturesAsync();

            if (!string.IsNullOrWhiteSpace(selectedModId))
            {
                HubDetailsCacheById.Remove(selectedModId);
            }

            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Success", "Mod installed. Enable it from the Installed tab.");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
        }
        catch (Exception ex)
        {
            featureContext.Logger.Error("ModManager", $"Failed to install mod: {ex.Message}");
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Install failed: {ex.Message}");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Admin only. The mod id comes from the payload, not from the current selection.
    /// </summary>
    [ModCommand("core.uninstall_mod", PlayerRole.Admin)]
    private async void UninstallMod(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        MessageByConnection.Remove(ctx.ConnectionId);

        var modId = payload is JsonElement json && json.TryGetProperty("modId", out var modIdProp)
            ? modIdProp.GetString()
            : null;

        if (string.IsNullOrWhiteSpace(modId))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", "Uninstall failed: missing mod id.");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
            return;
        }

        try
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Info", $"Uninstalling…");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);

            var ok = await featureContext.FeatureManager.UninstallFeatureAsync(modId);
            // The cached hub details are dropped whether or not the uninstall succeeded.
            HubDetailsCacheById.Remove(modId);
            if (ok)
            {
                MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Success", $"Uninstalled {modId}. Restart the game to fully unload it.");
            }
            else
            {
                MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Could not uninstall {modId} (not found or protected).");
            }

            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
        }
        catch (Exception ex)
        {
            featureContext.Logger.LogException("ModManager", ex);
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Uninstall failed: {ex.Message}");
            Ui?.ReloadModManager(featureContext, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Runs only when the selection's Kind equals "installed" exactly (ordinal, case-sensitive).
    /// Otherwise the command is ignored without a message.
    /// </summary>
    [ModCommand("core.mod_settings_reset", PlayerRole.Player)]
    private void ResetModSettingsToDefaults(IFeatureContext context, CommandContext ctx, object? _)
    {
        if (!SelectionByConnection.TryGetValue(ctx.ConnectionId, out var selection) || selection.Kind != "installed")
            return;

        MessageByConnection.Remove(ctx.ConnectionId);
        context.ModSettings.ResetToDefaults(selection.Id);
        Ui?.ReloadModManager(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The widget id names the mod and property. The value is taken from isChecked, value or
    /// selectedValues, in that order of precedence. Settings are saved only after TrySetFromUi
    /// accepts the value, and any exception is turned into an error message.
    /// </summary>
    [ModCommand("core.mod_settings_set", PlayerRole.Player)]
    private void SetModSetting(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MessageByConnection.Remove(ctx.ConnectionId);
        try
        {
        if (!TryAsJsonElement(payload, out var json, out var asJsonError))
        {
            if (!string.IsNullOrWhiteSpace(asJsonError))
            {
                MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Setting failed: {asJsonError}");
                Ui?.ReloadModManager(context, ctx.ConnectionId);
            }
            return;
        }

        if (!json.TryGetProperty("id", out var idProp))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", "Setting failed: missing widget id.");
            Ui?.ReloadModManager(context, ctx.ConnectionId);
            return;
        }

        var widgetId = idProp.GetString() ?? "";
        // A widget id such as "mod_settings__my.mod__Audio.Volume" gives mod "my.mod" and property
        // "Audio.Volume". See TryParseModSettingsWidgetId.
        if (!TryParseModSettingsWidgetId(widgetId, out var modId, out var propertyPath))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", "Setting failed: invalid widget id.");
            Ui?.ReloadModManager(context, ctx.ConnectionId);
            return;
        }

        if (!context.ModSettings.TryGetSettingsType(modId, out var settingsType))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", "Setting failed: unknown settings type for mod.");
            Ui?.ReloadModManager(context, ctx.ConnectionId);
            return;
        }

        object? rawValue = null;

        // A checkbox state wins even when value is also present. For example, {"isChecked": false,
        // "value": "x"} passes false.
        if (json.TryGetProperty("isChecked", out var isCheckedProp)
            && isCheckedProp.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            rawValue = isCheckedProp.GetBoolean();
        }
        else if (json.TryGetProperty("value", out var valueProp))
        {
            // Numbers are passed as double, strings and booleans as themselves, and arrays or
            // objects as their raw JSON text.
            rawValue = valueProp.ValueKind switch
            {
                JsonValueKind.String => valueProp.GetString(),
                JsonValueKind.Number => valueProp.TryGetDouble(out var dbl) ? dbl : null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => valueProp.ToString()
            };
        }
        else if (json.TryGetProperty("selectedValues", out var selectedValuesProp) && selectedValuesProp.ValueKind == JsonValueKind.Array)
        {
            // Only non-blank string items are kept. Other items are skipped, so the list may be
            // empty.
            var values = new List<string>();
            foreach (var item in selectedValuesProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    continue;

                var s = item.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    values.Add(s);
            }

            rawValue = values;
        }

        // When none of the three properties is present, rawValue stays null and TrySetFromUi
        // decides whether null is allowed.
        if (!context.ModSettings.TrySetFromUi(modId, settingsType, propertyPath, rawValue, out var error))
        {
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", error ?? "Invalid value");
            Ui?.ReloadModManager(context, ctx.ConnectionId);
            return;
        }

        context.ModSettings.SaveSettings(modId);
        Ui?.ReloadModManager(context, ctx.ConnectionId);
        }
        catch (Exception ex)
        {
            context.Logger.LogException("ModSettings", ex);
            MessageByConnection[ctx.ConnectionId] = new ModManagerMessage("Error", $"Setting failed: {ex.Message}");
            Ui?.ReloadModManager(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// A JsonElement is used directly, and any other object is serialized into one. A null payload
    /// and a serialization failure each return false with a readable error.
    /// </summary>
    private static bool TryAsJsonElement(object? payload, out JsonElement json, out string? error)
    {
        error = null;
        json = default;

        if (payload == null)
        {
            error = "missing payload";
            return false;
        }

        if (payload is JsonElement je)
        {
            json = je;
            return true;
        }

        try
        {
            json = JsonSerializer.SerializeToElement(payload);
            return true;
        }
        catch (Exception ex)
        {
            error = $"invalid payload type {payload.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// The id is split on "__". It must start with "mod_settings" (case-insensitive) and have
    /// non-blank second and third parts. Extra parts are ignored, so "mod_settings__m__a__b" gives
    /// property "a".
    /// </summary>
    private static bool TryParseModSettingsWidgetId(string widgetId, out string modId, out string propertyPath)
    {
        modId = "";
        propertyPath = "";

        var parts = widgetId.Split(new[] { "__" }, StringSplitOptions.None);
        if (parts.Length < 3)
            return false;

        if (!string.Equals(parts[0], "mod_settings", StringComparison.OrdinalIgnoreCase))
            return false;

        modId = parts[1];
        propertyPath = parts[2];

        return !string.IsNullOrWhiteSpace(modId) && !string.IsNullOrWhiteSpace(propertyPath);
    }

    private sealed record ToggleRequest(string FeatureId, bool Enabled);

    /// <summary>
    /// The shapes are tried in order and the first match wins. The enabled flag comes from
    /// "enabled", falling back to "isChecked". Either may be a JSON boolean or a "true"/"false"
    /// string.
    /// </summary>
    private static List<ToggleRequest> ExtractToggleRequests(JsonElement json)
    {
        // Common patterns across UI controllers:
        // { value: "featureId|true", isChecked: false }
        // { item: { featureId, ... }, isChecked: true }
        // { items: [{ featureId, ... }], isChecked: true }
        // { featureId, enabled|isChecked }
        var enabled = TryGetBool(json, "enabled") ?? TryGetBool(json, "isChecked");

        var valueStr = TryGetString(json, "value") ?? TryGetString(json, "Value");
        // The "id|bool" form carries its own state and ignores enabled/isChecked. For example,
        // "core.x|true" enables core.x. A value with more than one pipe, or a non-boolean suffix,
        // falls through to the later shapes.
        if (!string.IsNullOrWhiteSpace(valueStr) && valueStr.Contains('|'))
        {
            var parts = valueStr.Split('|');
            if (parts.Length == 2 && bool.TryParse(parts[1], out var enableFromValue))
            {
                return new List<ToggleRequest> { new(parts[0], enableFromValue) };
            }
        }

        if (json.TryGetProperty("item", out var itemProp) && enabled.HasValue)
        {
            var featureId = TryExtractFeatureId(itemProp);
            if (!string.IsNullOrWhiteSpace(featureId))
            {
                return new List<ToggleRequest> { new(featureId, enabled.Value) };
            }
        }

        // Returns whatever ids were found, even none, instead of trying the featureId shape.
        if (json.TryGetProperty("items", out var itemsProp) && itemsProp.ValueKind == JsonValueKind.Array && enabled.HasValue)
        {
            var requests = new List<ToggleRequest>();
            foreach (var item in itemsProp.EnumerateArray())
            {
                var featureId = TryExtractFeatureId(item);
                if (!string.IsNullOrWhiteSpace(featureId))
                {
                    requests.Add(new(featureId, enabled.Value));
                }
            }
            return requests;
        }

        var fallbackId = TryGetString(json, "featureId");
        if (!string.IsNullOrWhiteSpace(fallbackId) && enabled.HasValue)
        {
            return new List<ToggleRequest> { new(fallbackId, enabled.Value) };
        }

        return new List<ToggleRequest>();
    }

    /// <summary>
    /// Ids with no manifest pass through unchanged. Enabling a root adds every inactive subtree
    /// member, shortest id first. Enabling a subfeature first adds its root if that root is
    /// inactive. Disabling a root adds every active subtree member, longest id first. Disabling a
    /// subfeature adds only that feature.
    /// </summary>
    private static List<ToggleRequest> ExpandToggleRequests(
        List<FeatureManifest> allManifests,
        HashSet<string> activeIds,
        List<ToggleRequest> requests)
    {
        var manifestById = new Dictionary<string, FeatureManifest>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in allManifests)
            manifestById[m.Id] = m;

        var expanded = new List<ToggleRequest>();

        foreach (var req in requests)
        {
            if (!manifestById.ContainsKey(req.FeatureId))
            {
                expanded.Add(req);
                continue;
            }

            // The root is found by walking dotted-prefix parents among all manifests, and the
            // subtree is every manifest id under that root.
            var rootId = ResolveModuleRootId(allManifests, req.FeatureId);
            var subtree = ResolveSubtreeIds(allManifests, rootId);

            if (req.Enabled)
            {
                if (!string.IsNullOrWhiteSpace(rootId) && string.Equals(req.FeatureId, rootId, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var id in subtree.OrderBy(id => id.Length))
                    {
                        if (!activeIds.Contains(id))
                            expanded.Add(new ToggleRequest(id, true));
                    }
                    continue;
                }

                // Only the root is added, not any intermediate parents. For "a.b.c" with "a"
                // inactive, the requests become a then a.b.c.
                if (!string.IsNullOrWhiteSpace(rootId) && !activeIds.Contains(rootId))
                    expanded.Add(new ToggleRequest(rootId, true));

                expanded.Add(req);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(rootId) && string.Equals(req.FeatureId, rootId, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var id in subtree.OrderByDescending(x => x.Length))
                    {
                        if (activeIds.Contains(id))
                            expanded.Add(new ToggleRequest(id, false));
                    }
                    continue;
                }

                expanded.Add(req);
            }
        }

        // Deduplicate in final toggle order, preferring the last requested state for a feature.
        var deduped = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // When a feature appears more than once, the last requested state overwrites earlier ones.
        foreach (var req in expanded)
            deduped[req.FeatureId] = req.Enabled;

        return deduped.Select(kv => new ToggleRequest(kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// Each manifest's parent is the longest other manifest id that is a dotted prefix of it. The
    /// walk then climbs from the given id until no parent remains. With manifests "a" and "a.b.c"
    /// (no "a.b"), "a.b.c" resolves to "a". An id with no manifest resolves to itself.
    /// </summary>
    private static string ResolveModuleRootId(List<FeatureManifest> allManifests, string featureId)
    {
        var idToParent = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in allManifests)
        {
            string? bestParent = null;
            var bestLen = -1;

            foreach (var p in allManifests)
            {
                if (string.Equals(p.Id, m.Id, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Requiring a trailing "." keeps "ab" from being treated as a child of "a".
                if (!m.Id.StartsWith(p.Id + ".", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (p.Id.Length > bestLen)
                {
                    bestParent = p.Id;
                    bestLen = p.Id.Length;
                }
            }

            idToParent[m.Id] = bestParent;
        }

        var current = featureId;
        // The loop ends because each parent id is strictly shorter than its child.
        while (true)
        {
            if (!idToParent.TryGetValue(current, out var parent) || string.IsNullOrWhiteSpace(parent))
                break;

            current = parent;
        }

        return current;
    }

    /// <summary>
    /// Returns the root plus every id that starts with the root followed by ".", compared
    /// case-insensitively and sorted shortest first. Root "a" includes "a.b" but not "ab".
    /// </summary>
    private static List<string> ResolveSubtreeIds(List<FeatureManifest> allManifests, string rootId)
    {
        return allManifests
            .Select(m => m.Id)
            .Where(id =>
                string.Equals(id, rootId, StringComparison.OrdinalIgnoreCase)
                || id.StartsWith(rootId + ".", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id.Length)
            .ToList();
    }

    /// <summary>
    /// Accepts a bare string id or an object carrying featureId. Anything else yields null, and the
    /// caller skips that item.
    /// </summary>
    private static string? TryExtractFeatureId(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
            return element.GetString();

        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("featureId", out var featureIdProp))
            return featureIdProp.GetString();

        return null;
    }

    /// <summary>
    /// Returns null when the property is missing or holds anything other than a JSON boolean or a
    /// string that bool.TryParse accepts, such as "True".
    /// </summary>
    private static bool? TryGetBool(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var v))
            return null;

        if (v.ValueKind == JsonValueKind.True)
            return true;

        if (v.ValueKind == JsonValueKind.False)
            return false;

        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b))
            return b;

        return null;
    }

    /// <summary>
    /// Non-string values come back as their JSON text, so a number 5 becomes "5" rather than null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var v))
            return null;

        return v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : v.ToString();
    }
}
