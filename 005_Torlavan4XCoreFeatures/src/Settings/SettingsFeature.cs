/*
 * Wires the settings pane into the shell and routes every settings command to one shared
 * SettingsUiController. OnEnable creates that controller from the feature context, registers a
 * floating shell pane opened by "core.settings", and registers the auto-pause toggle with the
 * command dispatcher; OnDisable drops the controller. Each mod command forwards to the matching
 * controller method through a null-conditional, so before enabling or after disabling they do
 * nothing.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Input;

namespace Torlavan4X.Core.Features.Settings;

[Feature(id: "torlavan4x.core.settings")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(InputSettingsFeature))]
public sealed class SettingsFeature : IFeature
{
    /// <summary>
    /// Static, so the internal helpers can reach it without an instance; null until OnEnable runs
    /// and again after OnDisable, which is why every caller uses ?. here.
    /// </summary>
    internal static SettingsUiController Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        // Assigned before the shell entry and the dispatcher command are registered, so commands
        // arriving through them find a controller instead of being silently skipped.
        Ui = new SettingsUiController(context);

        context.Shell.Register(new ShellEntry(
            Id: "settings",
            Surface: ShellSurface.FloatingPane,
            Title: "Settings",
            Icon: Icon.Font("\uD83D\uDD27"),
            OpenCommandId: "core.settings",
            SortOrder: 1400));

        // Registered on the dispatcher rather than with ModCommand; the lambda passes the feature
        // context captured here along with the dispatcher's context and payload, and reads Ui at
        // call time, so it stops acting after OnDisable.
        context.CommandDispatcher.Register("core.toggle_autopause", (ctx, payload) =>
        {
            Ui?.HandleAutoPauseToggle(context, ctx, payload);
        });
    }

    public void OnDisable()
    {
        Ui = null;
    }

    /// <summary>
    /// Calls a static method on the controller type, so unlike the other helpers it still runs
    /// while Ui is null.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        SettingsUiController.MarkClosed(connectionId);
    }

    internal static void OpenSettingsScreen(IFeatureContext featureContext, CommandContext ctx)
    {
        Ui?.OpenSettings(featureContext, ctx);
    }

    /// <summary>
    /// Same id as the shell entry's OpenCommandId above, so opening the pane from the shell goes
    /// through this handler.
    /// </summary>
    [ModCommand(
        id: "core.settings",
        requiredRole: PlayerRole.Player)]
    private void ToggleSettings(IFeatureContext featureContext, CommandContext ctx, object _)
    {
        Ui?.ToggleSettings(featureContext, ctx);
    }

    [ModCommand(
        id: "core.settings.close",
        requiredRole: PlayerRole.Player)]
    private void CloseSettings(IFeatureContext featureContext, CommandContext ctx, object _)
    {
        Ui?.CloseSettings(featureContext, ctx);
    }

    [ModCommand(id: "core.settings.set_audio", requiredRole: PlayerRole.Player)]
    private void SetAudioSetting(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleAudioCommand(featureContext, ctx, payload);
    }

    [ModCommand(id: "core.settings.set_interface", requiredRole: PlayerRole.Player)]
    private void SetInterfaceSetting(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleInterfaceCommand(featureContext, ctx, payload);
    }

    [ModCommand(id: "core.settings.set_network", requiredRole: PlayerRole.Player)]
    private void SetNetworkSetting(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleNetworkCommand(featureContext, ctx, payload);
    }

    [ModCommand(id: "core.settings.tab_changed", requiredRole: PlayerRole.Player)]
    private void OnSettingsTabChanged(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleTabChanged(featureContext, ctx, payload);
    }

    [ModCommand(id: "core.settings.search", requiredRole: PlayerRole.Player)]
    private void SearchSettings(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleSearch(featureContext, ctx, payload);
    }

    [ModCommand(id: "core.settings.open_reset_all", requiredRole: PlayerRole.Player)]
    private void OpenResetAll(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleOpenResetAll(featureContext, ctx);
    }

    [ModCommand(id: "core.settings.cancel_reset_all", requiredRole: PlayerRole.Player)]
    private void CancelResetAll(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleCancelResetAll(featureContext, ctx);
    }

    [ModCommand(id: "core.settings.reset_all", requiredRole: PlayerRole.Player)]
    private void ResetAllSettings(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleResetAll(featureContext, ctx);
    }

    [ModCommand(id: "core.settings.reset_field", requiredRole: PlayerRole.Player)]
    private void ResetOneSetting(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        Ui?.HandleResetField(featureContext, ctx, payload);
    }
}
