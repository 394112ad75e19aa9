using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Input;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.ModManager;
using Torlavan4X.Core.Features.Multiplayer;
using Torlavan4X.Core.Features.NamingPolicy;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.Settings;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.TurretDesigner;

namespace Torlavan4X.Core.Features.Shared.UI;

/// <summary>
/// Moves a connection between the full-screen static screens (designers, settings, leaders, ...)
/// and the world view. Only one static screen is open per connection: a screen clears the others'
/// open state before it opens, and closing one leads back to the world view or, with no game
/// running, to the main menu.
/// </summary>
internal static class StaticScreenNavigator
{
    private const string FallbackWorldViewId = "system_view";

    /// <summary>
    /// Marks every static screen closed for the connection and drops its per-connection screen
    /// state, so the next toggle of any of them opens it afresh.
    /// </summary>
    internal static void ClearState(string connectionId)
    {
        SystemViewerFeature.MarkClosed(connectionId);
        NavalOrganizationUiFeature.MarkClosed(connectionId);
        MineralSurveyFeature.MarkClosed(connectionId);
        ColonyManagementSessionCoordinator.MarkClosed(connectionId);
        ClassDesignUiFeature.MarkClosed(connectionId);
        ComponentDesignerUiFeature.MarkClosed(connectionId);
        OrdnanceDesignerUiFeature.MarkClosed(connectionId);
        TurretDesignerUiFeature.MarkClosed(connectionId);
        LeadersUiFeature.MarkClosed(connectionId);
        NamingPolicyUiFeature.MarkClosed(connectionId);
        EventLogFeature.MarkClosed(connectionId);
        GameInfoUiController.MarkClosed(connectionId);
        SettingsFeature.MarkClosed(connectionId);
        InputSettingsFeature.MarkClosed(connectionId);
        ModManagerFeature.MarkClosed(connectionId);
        ServerConsoleFeature.MarkClosed(connectionId);
        CombatFeature.MarkCombatLogClosed(connectionId);
        GroundCombat.GroundCombatFeature.MarkGroundForcesClosed(connectionId);
    }

    /// <summary>
    /// Leaves a static screen for the world view of the command's connection.
    /// </summary>
    internal static void NavigateToDefaultWorldView(IFeatureContext featureContext, CommandContext ctx)
        => EnterWorldView(featureContext, ctx.ConnectionId);

    /// <summary>
    /// Opens the configured world view (Core/DefaultViewId, "system_view" when blank) as the
    /// connection's root view.
    /// </summary>
    internal static void EnterWorldView(IFeatureContext featureContext, string connectionId)
    {
        var viewId = featureContext.Config.Get<string>("Core", "DefaultViewId");
        if (string.IsNullOrWhiteSpace(viewId))
            viewId = FallbackWorldViewId;

        featureContext.Navigation.NavigateTo(connectionId, viewId, ViewType.World, null, NavMode.Root);
    }

    /// <summary>
    /// Goes back to what the connection stands on: the world view while a game session is active,
    /// otherwise the main menu.
    /// </summary>
    internal static void ReturnToConnectionRoot(IFeatureContext featureContext, CommandContext ctx)
    {
        if (SessionLifecycleAuthority.HasActiveSession(featureContext.World))
        {
            NavigateToDefaultWorldView(featureContext, ctx);
            return;
        }

        MainMenuUiController.ShowAsRoot(featureContext, ctx);
    }
}
