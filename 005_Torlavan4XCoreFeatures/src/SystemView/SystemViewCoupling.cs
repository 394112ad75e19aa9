using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Sensors.Systems;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Shared navigation helpers for system-view entity accordion FleetScreens.
/// </summary>
internal static class SystemViewBodyNavigation
{
    /// <summary>
    /// Switches the system view to the body's star system, navigates to the default world view, then centers and tracks the body.
    /// </summary>
    internal static void GotoBody(IFeatureContext context, CommandContext ctx, EntityId bodyId)
    {
        IEntityRef? body = context.World.GetEntity(bodyId);
        if (body is null) return;

        // Resolve to the star system root ID (StarComponent.SystemId or StarSystemMemberComponent.SystemId)
        // before writing to SystemViewContext — body EntityIds must never be stored there.
        long targetScopeId = Torlavan4X.Core.Features.Sensors.Systems.DetectionSupport.ResolveBodySystemId(context.World, bodyId);
        // A non-positive result means no owning system was resolved, so the current view is kept;
        // re-sending for the already viewed system is skipped to avoid a needless switch.
        SystemViewContext.SwitchViewedSystem(context, ctx.ConnectionId, targetScopeId);

        // Screen state is cleared before navigating so the default world view opens fresh for this
        // connection.
        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);

        // Falls back to the origin when the body has neither visuals nor a position.
        double cx = 0.0, cy = 0.0;
        // System-view visual coordinates in AU take precedence over the raw position component.
        if (body.Has<SystemViewVisualsComponent>())
        {
            SystemViewVisualsComponent vis = body.Get<SystemViewVisualsComponent>();
            cx = vis.WorldXAu;
            cy = vis.WorldYAu;
        }
        else if (body.Has<PositionComponent>())
        {
            PositionComponent pos = body.Get<PositionComponent>();
            cx = pos.X;
            cy = pos.Y;
        }

        // Centering is sent before tracking begins, so the camera starts on the body and then
        // follows it.
        context.Network.SendToConnection(
            ctx.ConnectionId,
            "SystemView.CenterOn",
            new { x = cx, y = cy, entityId = bodyId.Id, kind = "body" });

        context.Network.SendToConnection(
            ctx.ConnectionId,
            "SystemView.StartTracking",
            new { entityId = bodyId.Id });
    }
}

/// <summary>Global system-view coupling state.</summary>
public static class SystemViewContext
{
    /// <summary>Currently viewed system id; 0 means none is selected.</summary>
    public static long CurrentViewedSystemId;

    /// <summary>Currently viewing race wallet id; 0 means none is selected.</summary>
    public static long CurrentViewerRaceId;

    /// <summary>
    /// System ID used for cross-race replication filtering. Mirrors
    /// StateReplicationSystem.ViewedSystemId; 0 disables filtering. Updated
    /// whenever CurrentViewedSystemId changes (system view open, system change,
    /// disable/close).
    /// </summary>
    public static long ReplicationSystemFilterId
    {
        get => global::Torlavan.Api.State.ReplicationFilter.ViewedSystemId;
        set => global::Torlavan.Api.State.ReplicationFilter.ViewedSystemId = value;
    }

    /// <summary>
    /// Makes the given system the viewed one and tells the connection. A non-positive id (no owning
    /// system resolved) keeps the current view, and the already viewed system is not sent again.
    /// </summary>
    internal static void SwitchViewedSystem(IFeatureContext context, string connectionId, long systemId)
    {
        if (systemId <= 0 || systemId == CurrentViewedSystemId)
            return;

        CurrentViewedSystemId = systemId;
        // The replication filter must stay equal to the viewed system so cross-race
        // replication follows the same system the client is shown.
        ReplicationSystemFilterId = systemId;
        context.Network.SendToConnection(connectionId, "SystemView.SystemChanged", new { systemId });
    }

    /// <summary>Resets all coupling state to defaults.</summary>
    public static void Reset()
    {
        CurrentViewedSystemId = 0;
        CurrentViewerRaceId = 0;
        // Writes the replication filter directly, which equals setting ReplicationSystemFilterId
        // to 0 and turns filtering off.
        global::Torlavan.Api.State.ReplicationFilter.ViewedSystemId = 0;
    }
}
