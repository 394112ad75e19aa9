/*
 * Moves a connection's view to the place an event log row refers to. After checking the payload,
 * it switches the viewed system, resets the static screen and opens the default world view. It
 * then centres on the target entity's current visuals position when it has one, otherwise on the
 * row's world coordinates, and starts tracking the target.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Shared.UI;
using System;

namespace Torlavan4X.Core.Features.EventLog;

internal sealed class EventLogNavigationWorkflow
{
    internal void Navigate(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not System.Text.Json.JsonElement json || json.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        var eventTypeId = EventLogPayloadReader.TryGetInt32(json, "event_type_id");
        // Only event types the survey feature allows navigation for are handled. A missing type or
        // coordinate ends the command before the view changes.
        if (!eventTypeId.HasValue || !SurveyEventTypes.SupportsEventLogNavigation(eventTypeId.Value))
            return;

        var worldX = EventLogPayloadReader.TryGetDouble(json, "world_x");
        var worldY = EventLogPayloadReader.TryGetDouble(json, "world_y");
        if (!worldX.HasValue || !worldY.HasValue)
            return;

        var systemEntityId = EventLogPayloadReader.TryGetInt64(json, "system_entity_id");
        var targetEntityId = EventLogPayloadReader.TryGetInt64(json, "target_entity_id");

        // A missing system id is passed as 0.
        SystemViewContext.SwitchViewedSystem(context, ctx.ConnectionId, systemEntityId ?? 0);

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);

        var centerX = worldX.Value;
        var centerY = worldY.Value;
        // Only positive target ids are looked up. A found entity with visuals replaces the
        // recorded coordinates with its current position.
        if (targetEntityId is > 0)
        {
            var targetRef = context.World.GetEntity(new Torlavan.Api.EntityId(targetEntityId.Value, 0));
            if (targetRef != null && targetRef.Has<SystemViewVisualsComponent>())
            {
                var visuals = targetRef.Get<SystemViewVisualsComponent>();
                centerX = visuals.WorldXAu;
                centerY = visuals.WorldYAu;
            }
        }

        context.Network.SendToConnection(ctx.ConnectionId, "SystemView.CenterOn", new { x = centerX, y = centerY });

        // Tracking is requested for any positive target id, even when the lookup above found no
        // entity or no visuals.
        if (targetEntityId is > 0)
        {
            context.Network.SendToConnection(ctx.ConnectionId, "SystemView.StartTracking", new { entityId = targetEntityId.Value });
        }
    }
}
