/*
 * Tracks, per client connection, whether the mineral survey screen is open and what its search
 * settings are, and wires up the shell entry, toggle command and hot-reload handling that act on
 * that state. A static dictionary keyed by connection id holds one session object per connection;
 * GetOrCreateSessionState creates these lazily, and OnDisable empties the dictionary. Opening
 * clears the navigator state, asks the controller to reload the screen with ChangeView, and then
 * sets IsOpen. Toggling while open instead returns to the default world view and marks the session
 * closed. After a successful hot reload, every open session is redrawn in place with
 * ReplaceCurrent.
 */
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Survey;

[Feature("torlavan4x.core.mineral_survey")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(SurveyFeature))]
public sealed class MineralSurveyFeature : IFeature
{
    /// <summary>
    /// Null until OnEnable and again after OnDisable; callers reach it through null-conditional
    /// calls, so reloads do nothing while it is null.
    /// </summary>
    internal static MineralSurveyController? Ui { get; private set; }

    /// <summary>
    /// Ordinal comparison, so connection ids that differ only in case get separate sessions.
    /// </summary>
    internal static readonly Dictionary<string, MineralSurveySessionState> SessionStateByConnection = new(StringComparer.Ordinal);

    /// <summary>
    /// Never returns null: a missing entry is created with default values and stored, so even
    /// MarkClosed on an unknown connection leaves an entry behind.
    /// </summary>
    internal static MineralSurveySessionState GetOrCreateSessionState(string connectionId)
    {
        if (!SessionStateByConnection.TryGetValue(connectionId, out var sessionState))
        {
            sessionState = new MineralSurveySessionState();
            SessionStateByConnection[connectionId] = sessionState;
        }

        return sessionState;
    }

    public void OnEnable(IFeatureContext context)
    {
        // Ui is assigned before the command and event handlers are registered, because those
        // handlers reach the controller through this static property.
        Ui = new MineralSurveyController();

        context.Shell.Register(new ShellEntry(
            "mineral_survey",
            ShellSurface.RightSidebar,
            "Mineral Search",
            Icon.Font("⛏"),
            OpenCommandId: "core.toggle_mineral_survey",
            SortOrder: 800));

        context.CommandDispatcher.Register("core.toggle_mineral_survey", (ctx, _) => ToggleMineralSurvey(context, ctx));

        Ui.RegisterCommands(context);

        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    public void OnDisable()
    {
        Ui = null;
        SessionStateByConnection.Clear();
    }

    internal static void MarkClosed(string connectionId)
    {
        GetOrCreateSessionState(connectionId).IsOpen = false;
    }

    internal static void OpenMineralSurvey(IFeatureContext context, string connectionId)
    {
        var sessionState = GetOrCreateSessionState(connectionId);
        StaticScreenNavigator.ClearState(connectionId);
        Ui?.ReloadMineralSurvey(context, connectionId, NavMode.ChangeView);
        // IsOpen is set only after the reload has been requested.
        sessionState.IsOpen = true;
    }

    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        // A non-empty error means the reload failed, so it is only logged as a warning and no
        // screen is redrawn.
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("MineralSurvey", evt.Error);
            return;
        }

        foreach (var (connectionId, sessionState) in SessionStateByConnection)
        {
            if (sessionState.IsOpen)
            {
                Ui?.ReloadMineralSurvey(context, connectionId, NavMode.ReplaceCurrent);
            }
        }
    }

    private static void ToggleMineralSurvey(IFeatureContext context, CommandContext ctx)
    {
        var sessionState = GetOrCreateSessionState(ctx.ConnectionId);

        if (sessionState.IsOpen)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        Ui?.ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.ChangeView);
        sessionState.IsOpen = true;
    }
}
