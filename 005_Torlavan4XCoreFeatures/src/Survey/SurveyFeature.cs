/*
 * Registers the survey systems and component types with the feature context, and handles player
 * commands for ordering, cancelling and viewing surveys. Order commands resolve a fleet from the
 * payload or, failing that, from the connection's selected fleet, and then parse the target id.
 * They hand the work to SurveyOrderUiSupport, show a warning toast if the result asks for one, and
 * refresh the naval organization view. The goto command tries entity ids before falling back to x
 * and y coordinates. Report commands pass straight through to one static report controller, with
 * the connection id identifying the caller; that controller is reset on disable.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Features.SystemGeneration.Systems;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// Registers survey-location generation, geological surveys, and minimal report UI.
/// </summary>
[Feature(FeatureId)]
[FeatureDependency(typeof(CoreFeature))]
public sealed class SurveyFeature : IFeature
{
    public const string FeatureId = "torlavan4x.core.survey";
    private static readonly GeologicalSurveyReportController GeologicalSurveyReport = new();

    /// <summary>
    /// Enables the feature and registers its first-class systems and components.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        // Six systems are registered, covering survey location and jump point generation, order
        // execution, the two survey kinds and the record projection; the geo, grav and projection
        // systems also receive the event bus.
        context.RegisterSystem(new SurveyLocationGenerationSystem());
        context.RegisterSystem(new JumpPointGenerationSystem());
        context.RegisterSystem(new SurveyOrderExecutionSystem(context.Logger));
        context.RegisterSystem(new GeoSurveySystem(context.Events, context.Logger));
        context.RegisterSystem(new GravSurveySystem(context.Events, context.Logger));
        context.RegisterSystem(new SurveyRecordProjectionSystem(context.Registry, context.Events));
        // Each component type is registered under its own string key, and every key in this list
        // is distinct.
        context.RegisterComponent<GeoSurveyStateComponent>("torlavan4x.core.geo_survey_state");
        context.RegisterComponent<GeoSurveyProgressComponent>("torlavan4x.core.geo_survey_progress");
        context.RegisterComponent<GravSurveyProgressComponent>("torlavan4x.core.grav_survey_progress");
        context.RegisterComponent<GravSurveySystemStateComponent>("torlavan4x.core.grav_survey_system_state");
        context.RegisterComponent<SurveyLocationComponent>("torlavan4x.core.survey_location");
        context.RegisterComponent<SurveyLocationsGeneratedComponent>("torlavan4x.core.survey_locations_generated");
        context.RegisterComponent<JumpPointsGeneratedComponent>("torlavan4x.core.jump_points_generated");
        context.RegisterComponent<SurveyedBodyRecordComponent>("torlavan4x.core.surveyed_body_record");
        context.RegisterComponent<SurveyedLocationRecordComponent>("torlavan4x.core.surveyed_location_record");
        context.RegisterComponent<JumpPointComponent>("torlavan4x.core.jump_point");
        context.RegisterComponent<JumpPointSurveyState>("torlavan4x.core.jump_point_survey_state");
        context.RegisterComponent<ActiveSurveyOrderComponent>("torlavan4x.core.active_survey_order");
        context.RegisterComponent<MineralHiddenComponent>("torlavan4x.core.mineral_hidden");
    }

    public void OnDisable()
    {
        // Only the report controller's state is cleared; the static instance itself is reused if
        // the feature is enabled again.
        GeologicalSurveyReport.Reset();
    }

    [ModCommand("torlavan4x.core.survey.order_geo", PlayerRole.Player)]
    private void HandleOrderGeo(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The fleet is resolved before the body; if either is invalid, the command ends silently,
        // with no toast and no view refresh.
        var fleetId = ResolveFleetId(ctx.ConnectionId, payload);
        var bodyEntityId = ParseEntityId(payload, "bodyEntityId");
        if (fleetId == EntityId.Invalid || bodyEntityId == EntityId.Invalid)
        {
            return;
        }

        var result = SurveyOrderUiSupport.TryStartGeoSurvey(context.World, fleetId, bodyEntityId);
        HandleCommandResult(context, ctx, result);
    }

    [ModCommand("torlavan4x.core.survey.order_grav", PlayerRole.Player)]
    private void HandleOrderGrav(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Same flow as the geological order, except that the target is a survey location id.
        var fleetId = ResolveFleetId(ctx.ConnectionId, payload);
        var locationEntityId = ParseEntityId(payload, "locationEntityId");
        if (fleetId == EntityId.Invalid || locationEntityId == EntityId.Invalid)
        {
            return;
        }

        var result = SurveyOrderUiSupport.TryStartGravSurvey(context.World, fleetId, locationEntityId);
        HandleCommandResult(context, ctx, result);
    }

    [ModCommand("torlavan4x.core.survey.cancel", PlayerRole.Player)]
    private void HandleCancelSurvey(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Cancelling needs only a fleet; the selected fleet is used when the payload names none.
        var fleetId = ResolveFleetId(ctx.ConnectionId, payload);
        if (fleetId == EntityId.Invalid)
        {
            return;
        }

        var result = SurveyOrderUiSupport.TryCancelSurvey(context.World, fleetId);
        HandleCommandResult(context, ctx, result);
    }

    /// <summary>
    /// Navigate to a system and center on a body or fleet.
    /// Payload is a JSON object with body_id, fleet_id or Id; otherwise x and y
    /// coordinates are sent as SystemView.CenterOn.
    /// </summary>
    [ModCommand("core.goto_system", PlayerRole.Player)]
    private void HandleGotoSystem(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The helper also falls back to an "Id" property, so any payload with a positive Id is
        // treated as a body here, even if it also carries fleet_id.
        var bodyId = TryGetEntityIdFromPayload(payload, "body_id");
        if (bodyId != EntityId.Invalid)
        {
            SurveyToastNavigation.GotoBody(context, ctx, bodyId);
            return;
        }

        var fleetId = TryGetEntityIdFromPayload(payload, "fleet_id");
        if (fleetId != EntityId.Invalid)
        {
            SystemViewFleetNavigation.GotoFleet(context, ctx, fleetId);
            return;
        }

        // Event log: an "Id" property is treated as a body id.
        var bareId = TryGetEntityIdFromPayload(payload);
        if (bareId != EntityId.Invalid)
        {
            SurveyToastNavigation.GotoBody(context, ctx, bareId);
            return;
        }

        // Fallback: payload might be a JSON object with center coordinates
        if (payload is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            // Both coordinates must be JSON numbers; if either is missing, nothing is sent and the
            // command has no effect.
            var cx = TryGetDouble(json, "x");
            var cy = TryGetDouble(json, "y");
            if (cx.HasValue && cy.HasValue)
            {
                context.Network.SendToConnection(ctx.ConnectionId, "SystemView.CenterOn", new
                {
                    x = cx.Value,
                    y = cy.Value
                });
            }
        }
    }

    /// <summary>
    /// Tries to extract an EntityId from a JSON object payload.
    /// Supports: JsonElement with the given key, JsonElement with "Id" key.
    /// </summary>
    private static EntityId TryGetEntityIdFromPayload(object payload, string? key = null)
    {
        // Non-object payloads, such as strings or null, yield Invalid. Only positive JSON numbers
        // that fit in a long are accepted, and string ids are rejected, unlike in ParseEntityId.
        // The named key is tried first and then Id, so {"body_id":0,"Id":7} yields 7, because 0
        // fails the positivity test.
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
        {
            return EntityId.Invalid;
        }

        if (key != null && json.TryGetProperty(key, out var keyElement)
            && keyElement.ValueKind == JsonValueKind.Number
            && keyElement.TryGetInt64(out var idFromKey)
            && idFromKey > 0)
        {
            return new EntityId(idFromKey);
        }

        if (json.TryGetProperty("Id", out var idElement)
            && idElement.ValueKind == JsonValueKind.Number
            && idElement.TryGetInt64(out var idFromIdKey)
            && idFromIdKey > 0)
        {
            return new EntityId(idFromIdKey);
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Tries to get a double value from a JSON element by key.
    /// </summary>
    private static double? TryGetDouble(JsonElement json, string key)
    {
        // The number-kind check comes first because JsonElement.TryGetDouble throws on elements
        // that are not numbers.
        if (json.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var value))
        {
            return value;
        }
        return null;
    }

    [ModCommand("torlavan4x.core.survey.report.open", PlayerRole.Player)]
    private void HandleOpenGeologicalReport(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The navigation mode depends on the current view, so reopening while the report is
        // already shown replaces it instead of stacking another copy.
        GeologicalSurveyReport.Open(context, ctx.ConnectionId, ResolveReportNavigationMode(ctx));
    }

    [ModCommand("torlavan4x.core.survey.report.set_search", PlayerRole.Player)]
    private void HandleSetReportSearch(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The raw payload is passed on unparsed; the controller reads it.
        GeologicalSurveyReport.SetSearch(context, ctx.ConnectionId, payload);
    }

    [ModCommand("torlavan4x.core.survey.report.set_min_amount", PlayerRole.Player)]
    private void HandleSetReportMinimumAmount(IFeatureContext context, CommandContext ctx, object payload)
    {
        GeologicalSurveyReport.SetMinimumAmount(context, ctx.ConnectionId, payload);
    }

    [ModCommand("torlavan4x.core.survey.report.set_min_accessibility", PlayerRole.Player)]
    private void HandleSetReportMinimumAccessibility(IFeatureContext context, CommandContext ctx, object payload)
    {
        GeologicalSurveyReport.SetMinimumAccessibility(context, ctx.ConnectionId, payload);
    }

    private static void HandleCommandResult(IFeatureContext context, CommandContext ctx, SurveyOrderCommandResult result)
    {
        // The toast id takes a fresh GUID in "N" format (32 hex digits, no hyphens) so repeated
        // warnings stay distinct; the timestamp is Unix milliseconds in UTC.
        if (result.WarningToast)
        {
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"survey_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Survey Order",
                Message = result.Message,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        // The view is refreshed whether or not a toast was sent.
        NavalOrganizationController.RefreshView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// An explicit fleetEntityId in the payload overrides the selection; the selected fleet is the
    /// fallback, and the result is Invalid when neither exists.
    /// </summary>
    private static EntityId ResolveFleetId(string connectionId, object payload)
    {
        var parsed = ParseEntityId(payload, "fleetEntityId");
        if (parsed != EntityId.Invalid)
        {
            return parsed;
        }

        return NavalOrganizationController.TryGetSelectedFleet(connectionId, out var fleetEntityId)
            ? fleetEntityId
            : EntityId.Invalid;
    }

    /// <summary>
    /// Accepts the id either as a JSON number or as a numeric string, so both 42 and "42" give
    /// entity 42; zero, negatives, non-numeric text, other value kinds and absent keys all give
    /// Invalid. There is no fallback to Id here.
    /// </summary>
    private static EntityId ParseEntityId(object payload, string propertyName)
    {
        if (payload is JsonElement json && json.ValueKind == JsonValueKind.Object && json.TryGetProperty(propertyName, out var element))
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value))
            {
                return value > 0 ? new EntityId(value) : EntityId.Invalid;
            }

            if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), out var parsedValue))
            {
                return parsedValue > 0 ? new EntityId(parsedValue) : EntityId.Invalid;
            }
        }

        return EntityId.Invalid;
    }

    private static NavMode ResolveReportNavigationMode(CommandContext ctx)
    {
        // Push is the default; ReplaceCurrent is chosen only when the navigation service is
        // available, holds a snapshot for this connection, and that snapshot's view id equals
        // geological_survey_report, ignoring case.
        return ctx.Services.GetService(typeof(INavigationState)) is INavigationState navigationState
            && navigationState.GetSnapshots().TryGetValue(ctx.ConnectionId, out var snapshot)
            && string.Equals(snapshot.ViewId, "geological_survey_report", StringComparison.OrdinalIgnoreCase)
            ? NavMode.ReplaceCurrent
            : NavMode.Push;
    }
}
