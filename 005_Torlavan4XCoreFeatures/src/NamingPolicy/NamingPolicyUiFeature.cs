/*
 * Registers the naming-policy overlay and handles its commands. It keeps per-connection state in
 * static dictionaries: whether the screen is open, the chosen race, and the draft policy being
 * edited. Each command updates that state and then calls the controller's Reload to rebuild the
 * screen from it. Changing a theme or the sequential flag persists at once through AutoApply; Save
 * persists explicitly, and Cancel restores the draft from persisted settings before toggling. A
 * hot reload that reports no error rebuilds the screen for every connection marked open.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan4X.Core.Configuration;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.NamingPolicy;

[Feature("torlavan4x.core.naming_policy_ui")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class NamingPolicyUiFeature : IFeature
{
    /// <summary>
    /// All four dictionaries are keyed by connection id and shared with the controller. OnDisable
    /// does not clear them, and MarkClosed sets the open flag to false rather than removing the
    /// entry.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new();
    internal static readonly Dictionary<string, ReturnView> ReturnViewByConnection = new();
    internal static readonly Dictionary<string, string> SelectedRaceByConnection = new();
    internal static readonly Dictionary<string, CoreNamingPolicySettings> DraftPolicyByConnection = new();

    internal sealed record ReturnView(string ViewId, ViewType Type);

    /// <summary>
    /// Null while the feature is disabled, so every Ui?.Reload call becomes a no-op.
    /// </summary>
    internal static NamingPolicyUiController? Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        Ui = new NamingPolicyUiController();

        // The OpenCommandId ties this shell entry to ToggleNamingPolicy.
        context.Shell.Register(new ShellEntry(
            Id: "naming_policy",
            Surface: ShellSurface.Overlay,
            Title: "Naming Policy",
            Icon: Icon.Font("🏷️"),
            OpenCommandId: "core.toggle_naming_policy",
            SortOrder: 1200));

        // The lambda captures this enable's context, which OnHotReload then passes to Reload.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    public void OnDisable()
    {
        Ui = null;
    }

    internal static void MarkClosed(string connectionId)
    {
        ReturnViewByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Opens unconditionally, whatever the open flag says. Navigator state is cleared before the
    /// screen is rebuilt.
    /// </summary>
    internal static void OpenNamingPolicy(IFeatureContext context, string connectionId)
    {
        StaticScreenNavigator.ClearState(connectionId);
        Ui?.Reload(context, connectionId, NavMode.Exclusive);
        OpenByConnection[connectionId] = true;
    }

    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        // A failed reload leaves screens as they were instead of rebuilding them from possibly
        // broken assets.
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            return;
        }

        // Only connections whose flag is true are rebuilt; closed ones keep their entries but are
        // not shown.
        foreach (KeyValuePair<string, bool> kv in OpenByConnection)
        {
            if (kv.Value)
            {
                Ui?.Reload(context, kv.Key);
            }
        }
    }

    internal static CoreNamingPolicySettings LoadPersistedPolicy(IFeatureContext context, string raceName)
    {
        CoreModSettings settings = context.ModSettings.GetSettings<CoreModSettings>("torlavan4x.core");
        // When the race has no stored entry, including the empty name used when the world has no
        // races, a fresh default policy is returned.
        if (!settings.NamingPolicyByRaceName.TryGetValue(raceName, out CoreNamingPolicySettings? stored))
        {
            return new CoreNamingPolicySettings();
        }

        return stored;
    }

    [ModCommand("core.toggle_naming_policy")]
    private void ToggleNamingPolicy(IFeatureContext context, CommandContext ctx, object _)
    {
        // When the screen is open, this goes back to the default world view and marks it closed;
        // otherwise it opens the screen.
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out bool open) && open)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        Ui?.Reload(context, ctx.ConnectionId, NavMode.Exclusive);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    [ModCommand("core.naming_policy_select_race")]
    private void SelectRace(IFeatureContext context, CommandContext ctx, object payload)
    {
        // An unparseable or blank selection changes nothing and just redraws with the current
        // state.
        string? raceName = TryParseSelectValue(payload);
        if (string.IsNullOrWhiteSpace(raceName))
        {
            Ui?.Reload(context, ctx.ConnectionId);
            return;
        }

        SelectedRaceByConnection[ctx.ConnectionId] = raceName;
        // Switching race discards the previous race's draft and loads the new race's persisted
        // policy.
        DraftPolicyByConnection[ctx.ConnectionId] = LoadPersistedPolicy(context, raceName);
        Ui?.Reload(context, ctx.ConnectionId);
    }

    [ModCommand("core.naming_policy_set")]
    private void SetPolicy(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!TryParseSelectPayload(payload, out string controlId, out string value))
        {
            Ui?.Reload(context, ctx.ConnectionId);
            return;
        }

        // Without a draft, edits start from default settings.
        if (!DraftPolicyByConnection.TryGetValue(ctx.ConnectionId, out CoreNamingPolicySettings? draft))
        {
            draft = new CoreNamingPolicySettings();
        }

        // An unknown control id changes no field, but the draft is still persisted and the screen
        // reloaded.
        switch (controlId)
        {
            case "policy_ship_class":
                draft.ShipClassThemeId = value;
                break;
            case "policy_ship_name":
                draft.ShipNameThemeId = value;
                break;
            case "policy_colony_name":
                draft.ColonyNameThemeId = value;
                break;
            case "policy_race_name":
                draft.RaceNameThemeId = value;
                break;
            case "policy_leader_first":
                draft.LeaderFirstNameThemeId = value;
                break;
            case "policy_leader_last":
                draft.LeaderLastNameThemeId = value;
                break;
            case "policy_rank_theme":
                draft.RankThemeId = value;
                break;
        }

        DraftPolicyByConnection[ctx.ConnectionId] = draft;
        // Each change is persisted immediately, so the draft rarely differs from what is stored.
        AutoApply(context, ctx.ConnectionId, draft);
        Ui?.Reload(context, ctx.ConnectionId);
    }

    [ModCommand("core.naming_policy_toggle_leader_sequential")]
    private void ToggleLeaderSequential(IFeatureContext context, CommandContext ctx, object _)
    {
        if (!DraftPolicyByConnection.TryGetValue(ctx.ConnectionId, out CoreNamingPolicySettings? draft))
        {
            draft = new CoreNamingPolicySettings();
        }

        // Flips the current value; a missing draft starts from the default value before flipping.
        draft.LeaderUseSequential = !draft.LeaderUseSequential;
        DraftPolicyByConnection[ctx.ConnectionId] = draft;
        AutoApply(context, ctx.ConnectionId, draft);

        Ui?.Reload(context, ctx.ConnectionId);
    }

    private static void AutoApply(IFeatureContext context, string connectionId, CoreNamingPolicySettings draft)
    {
        // With no selected race nothing is persisted, and the edit stays only in the in-memory
        // draft.
        string raceName = SelectedRaceByConnection.GetValueOrDefault(connectionId, string.Empty);
        if (string.IsNullOrWhiteSpace(raceName))
        {
            return;
        }

        DefaultNamingPolicyService.PersistAndApplyForRace(context, raceName, draft);
        // Reloads from settings so the draft matches what was actually stored.
        DraftPolicyByConnection[connectionId] = LoadPersistedPolicy(context, raceName);
    }

    [ModCommand("core.naming_policy_save")]
    private void Save(IFeatureContext context, CommandContext ctx, object _)
    {
        string raceName = SelectedRaceByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty);
        if (string.IsNullOrWhiteSpace(raceName))
        {
            Ui?.Reload(context, ctx.ConnectionId);
            return;
        }

        // With no draft, a default policy is what gets saved for the race.
        CoreNamingPolicySettings draft = DraftPolicyByConnection.GetValueOrDefault(ctx.ConnectionId, new CoreNamingPolicySettings());
        DefaultNamingPolicyService.PersistAndApplyForRace(context, raceName, draft);
        DraftPolicyByConnection[ctx.ConnectionId] = LoadPersistedPolicy(context, raceName);
        Ui?.Reload(context, ctx.ConnectionId);
    }

    [ModCommand("core.naming_policy_cancel")]
    private void Cancel(IFeatureContext context, CommandContext ctx, object _)
    {
        string raceName = SelectedRaceByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty);
        if (!string.IsNullOrWhiteSpace(raceName))
        {
            // Discards in-memory edits. Since AutoApply already persists every change, this
            // matters mainly when no race was selected at edit time.
            DraftPolicyByConnection[ctx.ConnectionId] = LoadPersistedPolicy(context, raceName);
        }

        // The toggle closes the screen if it is marked open and reopens it otherwise; its payload
        // argument is ignored.
        ToggleNamingPolicy(context, ctx, null!);
    }

    private static string? TryParseSelectValue(object payload)
    {
        return UiPayloadParser.TryParseSelectValue(payload);
    }

    private static bool TryParseSelectPayload(object payload, out string controlId, out string value)
    {
        controlId = string.Empty;
        value = string.Empty;

        // Expects an object such as {"id":"policy_ship_name","value":"nordic"}; anything else is
        // rejected.
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!element.TryGetProperty("id", out JsonElement idEl) || idEl.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        if (!element.TryGetProperty("value", out JsonElement valueEl))
        {
            return false;
        }

        controlId = idEl.GetString() ?? string.Empty;
        if (valueEl.ValueKind == JsonValueKind.String)
        {
            value = valueEl.GetString() ?? string.Empty;
            return true;
        }

        // A JSON null value becomes "", the same value as the "(none)" option.
        if (valueEl.ValueKind == JsonValueKind.Null)
        {
            value = string.Empty;
            return true;
        }

        // Numbers, booleans and other kinds are rejected, and SetPolicy then only reloads the
        // screen.
        return false;
    }
}
