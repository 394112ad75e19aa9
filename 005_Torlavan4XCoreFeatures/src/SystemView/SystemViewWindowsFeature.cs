/*
 * Registers the commands that switch, close or toggle the system view's side panel. The panel is
 * made of eight windows, and a switch leaves one of them visible. The new commands and the per-tab
 * legacy toggle commands all end in HandleSwitchTab or HandleClosePanel. Each of those sends one
 * UI.Patch message to the calling connection, setting IsVisible on every panel window. A switch
 * then fills in the chosen tab's content. Payloads may arrive as plain values or as
 * System.Text.Json elements, and ResolveTabId and ResolveVisible accept either form.
 */
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SystemView;

[Feature("torlavan4x.core.system_view_windows")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(SystemViewDisplayFeature))]
public sealed class SystemViewWindowsFeature : IFeature
{
    /// <summary>
    /// The full set of side-panel window ids. Every visibility patch covers each entry here, so a
    /// window missing from this list would keep whatever visibility it last had.
    /// </summary>
    private static readonly string[] SidePanelTabIds =
    [
        "sv_side_bodies",
        "sv_side_military",
        "sv_side_waypoints",
        "sv_side_contacts",
        "sv_side_minerals",
        "sv_side_artifacts",
        "sv_side_display",
        "sv_side_misc",
    ];

    /// <summary>
    /// Maps the short tab keys used in payloads and legacy toggles to window ids. A key not found
    /// here makes a switch do nothing at all.
    /// </summary>
    private static readonly Dictionary<string, string> TabIdToWindowId = new()
    {
        ["bodies"]     = "sv_side_bodies",
        ["military"]   = "sv_side_military",
        ["waypoints"]  = "sv_side_waypoints",
        ["contacts"]   = "sv_side_contacts",
        ["minerals"]   = "sv_side_minerals",
        ["artifacts"]  = "sv_side_artifacts",
        ["display"]    = "sv_side_display",
        ["misc"]       = "sv_side_misc",
    };

    public void OnEnable(IFeatureContext context)
    {
        // The payload names the tab, either as a bare string or as an object with a tabId
        // property.
        context.CommandDispatcher.Register("system_view.switch_side_tab", (ctx, payload) =>
        {
            HandleSwitchTab(context, ctx, payload);
        });

        context.CommandDispatcher.Register("system_view.close_side_panel", (ctx, _) =>
        {
            HandleClosePanel(context, ctx);
        });

        // Each of the eight legacy toggles passes a fixed tab key. Their payload only decides
        // between showing that tab and closing the whole panel.
        context.CommandDispatcher.Register("core.toggle_system_all_bodies", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "bodies");
        });

        context.CommandDispatcher.Register("core.toggle_system_military", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "military");
        });

        context.CommandDispatcher.Register("core.toggle_system_waypoints", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "waypoints");
        });

        context.CommandDispatcher.Register("core.toggle_system_contacts", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "contacts");
        });

        context.CommandDispatcher.Register("core.toggle_system_minerals", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "minerals");
        });

        context.CommandDispatcher.Register("core.toggle_system_artifacts", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "artifacts");
        });

        context.CommandDispatcher.Register("core.toggle_system_display", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "display");
        });

        context.CommandDispatcher.Register("core.toggle_system_misc", (ctx, payload) =>
        {
            HandleLegacyToggle(context, ctx, payload, "misc");
        });

        context.Events.Subscribe<HotReloadEvent>(evt =>
        {
            OnHotReload(context, evt);
        });
    }

    public void OnDisable()
    {
    }

    /// <summary>
    /// HandleClosePanel passes null here, so closing the panel always resets the bodies tree
    /// filter.
    /// </summary>
    private static void ResetSearchFilters(IFeatureContext context, CommandContext ctx, string? targetTabId)
    {
        // The bodies tree filter is kept while the bodies tab is the target.
        if (targetTabId != "sv_side_bodies")
            SystemViewDisplayFeature.ResetBodiesTreeFilter(ctx.ConnectionId);
    }

    private static void HandleSwitchTab(IFeatureContext context, CommandContext ctx, object payload)
    {
        var tabId = ResolveTabId(payload);
        // A null or unknown key returns before any patch is sent, so the panel's visibility stays
        // as it was.
        if (tabId is null || !TabIdToWindowId.TryGetValue(tabId, out var sidePanelId)) return;

        ResetSearchFilters(context, ctx, sidePanelId);

        var patches = new List<object>();
        // Example: switching to "minerals" builds eight patches, and only the one for
        // sv_side_minerals has value true.
        foreach (var winId in SidePanelTabIds)
            patches.Add(new { id = winId, patch = "IsVisible", value = winId == sidePanelId });
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });

        // Runs after the visibility patch has been sent to the same connection.
        PopulateTab(context, ctx, sidePanelId);
    }

    private static void HandleClosePanel(IFeatureContext context, CommandContext ctx)
    {
        ResetSearchFilters(context, ctx, null);

        var patches = new List<object>();
        foreach (var winId in SidePanelTabIds)
            patches.Add(new { id = winId, patch = "IsVisible", value = false });
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    private static void HandleLegacyToggle(IFeatureContext context, CommandContext ctx, object payload, string tabKey)
    {
        var visible = ResolveVisible(payload);
        if (visible)
            HandleSwitchTab(context, ctx, tabKey);
        else
            HandleClosePanel(context, ctx);
    }

    private static void PopulateTab(IFeatureContext context, CommandContext ctx, string sidePanelId)
    {
        // Only five tabs have a populator. Waypoints, artifacts and misc become visible, but no
        // content is sent for them here.
        switch (sidePanelId)
        {
            case "sv_side_bodies":
                SystemViewDisplayFeature.PopulateAllBodiesTab(context, ctx);
                break;
            case "sv_side_military":
                NavalOrganizationController.PopulateMilitarySidePanel(context, ctx);
                break;
            case "sv_side_contacts":
                SystemViewSensorContactsController.PopulateContactsTab(context, ctx);
                break;
            case "sv_side_minerals":
                SystemViewDisplayFeature.PopulateMineralsTab(context, ctx);
                break;
            case "sv_side_display":
                SystemViewDisplayFeature.PopulateDisplayTab(context, ctx);
                break;
        }
    }

    /// <summary>
    /// Accepts a raw string, a JSON string, or a JSON object's tabId property, and anything else
    /// yields null. A tabId that is neither a JSON string nor null makes GetString throw.
    /// </summary>
    private static string? ResolveTabId(object payload)
    {
        if (payload is string s) return s;
        if (payload is System.Text.Json.JsonElement je)
        {
            if (je.ValueKind == System.Text.Json.JsonValueKind.String)
                return je.GetString();
            if (je.ValueKind == System.Text.Json.JsonValueKind.Object &&
                je.TryGetProperty("tabId", out var prop))
                return prop.GetString();
        }
        return null;
    }

    /// <summary>
    /// Accepts a bool, a JSON true or false, or an object's boolean visible property.
    /// </summary>
    private static bool ResolveVisible(object payload)
    {
        if (payload is bool b) return b;
        if (payload is System.Text.Json.JsonElement je)
        {
            if (je.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            if (je.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            if (je.ValueKind == System.Text.Json.JsonValueKind.Object &&
                je.TryGetProperty("visible", out var prop))
            {
                if (prop.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                if (prop.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            }
        }
        // Everything else counts as show, including null, numbers and objects without a boolean
        // visible property. In that case a legacy toggle switches to its tab instead of closing
        // the panel.
        return true;
    }

    // --- Hot-Reload ---

    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
    }
}
