/*
 * Registers the Naval Organization screen as a navigation-menu entry with two commands, and keeps
 * track in OpenByConnection of whether the screen is open for each connection. The toggle,
 * open-fleet, spec-display and hot-reload paths all check that map. Opening clears
 * StaticScreenNavigator state, reloads with NavMode.Clear and marks the connection open; closing
 * goes back to the default world view and marks it closed. One controller is created in OnEnable
 * and shared by all connections, and calls through Ui do nothing once OnDisable has cleared it.
 */
namespace Torlavan4X.Core.Features.SystemView;

using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

[Feature("torlavan4x.core.naval_organization_ui")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(SystemViewDisplayFeature))]
public sealed class NavalOrganizationUiFeature : IFeature
{
    internal static NavalOrganizationUiController? Ui { get; private set; }
    /// <summary>
    /// Closed connections are set to false rather than removed, so a missing key and false both
    /// mean closed.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = [];

    public void OnEnable(IFeatureContext context)
    {
        Ui = new NavalOrganizationUiController();

        context.Shell.Register(new ShellEntry(
            Id: "naval_organization",
            Surface: ShellSurface.NavigationMenu,
            Title: "Naval Organization",
            Icon: Icon.Font("⚑"),
            OpenCommandId: "core.toggle_naval_organization",
            SortOrder: 400));

        // The handlers capture the feature context from OnEnable and receive the per-call
        // CommandContext alongside it.
        context.CommandDispatcher.Register("core.toggle_naval_organization", (ctx, _) => ToggleNavalOrganization(context, ctx));
        context.CommandDispatcher.Register("core.open_fleet", (ctx, payload) => OpenFleetAt(context, ctx, payload));
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    public void OnDisable() { Ui = null; OpenByConnection.Clear(); }

    internal static void MarkClosed(string connectionId)
    {
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// A blank setting falls back to "card"; if the settings service is missing or anything throws,
    /// SpecDisplay stays as it was.
    /// </summary>
    internal static void RefreshSpecDisplay(NavalOrganizationSessionState session, CommandContext ctx)
    {
        try
        {
            if (ctx.Services.GetService(typeof(IUserSettingsService)) is not IUserSettingsService settingsService) return;
            var raw = settingsService.GetInterfaceSettings(ctx.PlayerId).SpecDisplay;
            session.SpecDisplay = string.IsNullOrWhiteSpace(raw) ? "card" : raw;
        }
        catch { }
    }

    internal static void RefreshOpenSpecDisplays(IFeatureContext context, CommandContext ctx)
    {
        // Does nothing unless this connection is marked open, so closed screens are not reopened
        // by a settings change.
        if (!OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) || !open) return;
        RefreshSpecDisplay(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId), ctx);
        Ui?.ReloadNavalOrganization(context, ctx.ConnectionId, NavMode.Push);
    }

    internal static void OpenNavalOrganization(IFeatureContext context, string connectionId)
    {
        // Same three steps, in the same order, as the open branch of ToggleNavalOrganization.
        StaticScreenNavigator.ClearState(connectionId);
        Ui?.ReloadNavalOrganization(context, connectionId, NavMode.Clear);
        OpenByConnection[connectionId] = true;
    }

    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        // A hot reload that reports an error is only logged, and no view is rebuilt.
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("HotReload", evt.Error);
            return;
        }

        // Every connection marked open is rebuilt, using the default Push mode.
        foreach (var (connectionId, open) in OpenByConnection)
        {
            if (!open)
            {
                continue;
            }

            Ui?.ReloadNavalOrganization(context, connectionId);
        }
    }

    private static void ToggleNavalOrganization(IFeatureContext context, CommandContext ctx)
    {
        // A second toggle while open closes the screen instead of reloading it.
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) && open)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        Ui?.ReloadNavalOrganization(context, ctx.ConnectionId, NavMode.Clear);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    private static void OpenFleetAt(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var id = Shared.UI.UiPayloadParser.TryParseEntityId(payload);
        if (id is null)
        {
            context.Logger.Warn("NavalOrganization", "core.open_fleet called with invalid payload");
            return;
        }

        // Only the parsed Id is kept, and the EntityId is rebuilt with a second value of 0.
        OpenFleetAtEntity(context, ctx.ConnectionId, new EntityId(id.Value.Id, 0));
    }

    internal static void OpenFleetAtEntity(IFeatureContext context, string connectionId, EntityId fleetEntityId)
    {
        // Passing EntityId.Invalid means no ship is preselected.
        OpenFleetAtEntity(context, connectionId, fleetEntityId, EntityId.Invalid);
    }

    internal static void OpenFleetAtEntity(IFeatureContext context, string connectionId, EntityId fleetEntityId, EntityId preSelectShipId)
    {
        // An invalid fleet id returns silently, without a warning or navigation.
        if (fleetEntityId == EntityId.Invalid)
        {
            return;
        }

        // The fleet selection is applied before either reload path runs.
        NavalOrganizationController.SelectFleetByEntityIdWithShip(context, connectionId, fleetEntityId, preSelectShipId);
        // A closed screen is opened fresh with NavMode.Clear; an open one is rebuilt in place with
        // the default mode.
        if (!OpenByConnection.TryGetValue(connectionId, out var open) || !open)
        {
            StaticScreenNavigator.ClearState(connectionId);
            Ui?.ReloadNavalOrganization(context, connectionId, NavMode.Clear);
            OpenByConnection[connectionId] = true;
            return;
        }

        Ui?.ReloadNavalOrganization(context, connectionId);
    }
}
