/*
 * Gives the SpaceMaster role console commands and matching UI commands that instantly complete or
 * reset a faction's geological and gravitational survey state in the world. UI input handlers
 * store each connection's form values in a shared static map. The button handlers combine those
 * stored values with the button payload into console-style arguments and call the same console
 * methods, so both paths share one validation chain. Each command collects the faction's existing
 * progress and record entities once, then creates, updates or destroys entities and gathers every
 * touched id. It then broadcasts those ids and refreshes views. OnEnable must run first, because
 * every command reports an error while the world is null.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;

namespace Torlavan4X.Core.Features.SpaceMasterSurvey;

[Feature("torlavan4x.core.spacemaster.survey")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterSurveyFeature : IFeature
{
    /// <summary>
    /// Static, so every instance and every enable cycle shares it; keys are connection ids compared
    /// ordinally. Entries appear lazily through GetOrAdd in the change handlers, and this private
    /// map is emptied only by OnDisable.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SurveyUiState> UiStateByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// The two survey type tokens; NormalizeSurveyType maps every other value to the geo token.
    /// </summary>
    private const string SurveyTypeGeo = "geo";
    private const string SurveyTypeGrav = "grav";
    /// <summary>
    /// The last values one connection typed into the survey form. The button handlers read them
    /// only to fill ids or a type missing from the button payload. Ids default to empty, which
    /// counts as missing, and the type defaults to geo.
    /// </summary>
    private sealed class SurveyUiState
    {
        public string SingleFactionEntityId { get; set; } = string.Empty;
        public string SingleTargetEntityId { get; set; } = string.Empty;
        public string SingleSurveyType { get; set; } = SurveyTypeGeo;
        public string BatchFactionEntityId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable; TryValidateFactionOnly rejects a null world, which
    /// is what lets the command bodies use _world! afterwards.
    /// </summary>
    private IWorld? _world;
    /// <summary>
    /// Passed as is to BroadcastMutation, including when it is null after OnDisable.
    /// </summary>
    private Torlavan.Api.Network.INetworkService? _network;

    public void OnEnable(IFeatureContext context)
    {
        _world = context.World;
        _network = context.Network;
    }

    public void OnDisable()
    {
        _world = null;
        _network = null;
        // The map is static, so without this clear the form values of old connections would
        // survive into the next enable cycle.
        UiStateByConnection.Clear();
    }

    [ModCommand("core.sm_survey_single_faction_changed", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void OnSingleFactionChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Creates the connection's state on its first input; a missing or unparsable input value
        // is stored as an empty string, which the button handlers treat as not set.
        var state = UiStateByConnection.GetOrAdd(ctx.ConnectionId, static _ => new SurveyUiState());
        state.SingleFactionEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_survey_single_target_changed", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void OnSingleTargetChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = UiStateByConnection.GetOrAdd(ctx.ConnectionId, static _ => new SurveyUiState());
        state.SingleTargetEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.sm_survey_type_changed", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void OnSurveyTypeChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = UiStateByConnection.GetOrAdd(ctx.ConnectionId, static _ => new SurveyUiState());
        // Only the normalized token is stored, so a later route check sees exactly "geo" or
        // "grav".
        state.SingleSurveyType = NormalizeSurveyType(UiPayloadParser.TryParseInputValue(payload));

        // The patch goes only to the connection that changed the type, so it swaps which complete
        // button is visible and the target field's placeholder on that client alone.
        featureContext.Network.SendToConnection(
            ctx.ConnectionId,
            "UI.Patch",
            new { patches = BuildSurveyTypePatches(state.SingleSurveyType) });
    }

    [ModCommand("core.sm_survey_batch_faction_changed", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void OnBatchFactionChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = UiStateByConnection.GetOrAdd(ctx.ConnectionId, static _ => new SurveyUiState());
        state.BatchFactionEntityId = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
    }

    [ModCommand("core.complete_geo_survey", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void CompleteGeoSurveyFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // The geo and grav buttons can hand off to each other, but never back and forth: a request
        // routed here to grav makes ShouldRouteSingleSurveyToGeo return false, whether the type
        // came from the payload or from stored state. A request therefore makes at most one hop.
        if (ShouldRouteSingleSurveyToGrav(ctx.ConnectionId, payload))
        {
            CompleteGravSurveyFromUi(featureContext, ctx, payload);
            return;
        }

        // Payload ids win, and stored form values fill only the blanks; null means the faction or
        // target is still missing after both sources.
        var args = ResolveSingleSurveyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI geo-survey request without faction/target ids.");
            return;
        }

        // The arguments go through the console command so the UI path gets the same mode, world,
        // parse and existence checks as a typed command.
        CompleteGeoSurvey(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ModCommand("core.complete_grav_survey", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void CompleteGravSurveyFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Mirror of the check in CompleteGeoSurveyFromUi. With no explicit type and no stored
        // state, this returns true, so the default is geo.
        if (ShouldRouteSingleSurveyToGeo(ctx.ConnectionId, payload))
        {
            CompleteGeoSurveyFromUi(featureContext, ctx, payload);
            return;
        }

        var args = ResolveSingleSurveyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI grav-survey request without faction/target ids.");
            return;
        }

        CompleteGravSurvey(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ModCommand("core.complete_all_geo", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void CompleteAllGeoFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Batch buttons fall back to BatchFactionEntityId, which is kept apart from the
        // single-survey faction field.
        var args = ResolveFactionOnlyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI complete-all-geo request without a faction id.");
            return;
        }

        CompleteAllGeo(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ModCommand("core.complete_all_grav", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void CompleteAllGravFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var args = ResolveFactionOnlyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI complete-all-grav request without a faction id.");
            return;
        }

        CompleteAllGrav(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ModCommand("core.reset_all_geo", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void ResetAllGeoFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var args = ResolveFactionOnlyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI reset-all-geo request without a faction id.");
            return;
        }

        ResetAllGeo(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ModCommand("core.reset_all_grav", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    private void ResetAllGravFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var args = ResolveFactionOnlyArgs(ctx.ConnectionId, payload);
        if (args is null)
        {
            ctx.Logger.Log("SpaceMasterSurvey", LogLevel.Warn, "Ignored UI reset-all-grav request without a faction id.");
            return;
        }

        ResetAllGrav(ConsoleCommandContext.FromUiCommand(ctx), args);
    }

    [ConsoleCommand("core.complete_geo_survey", "Instantly completes geo survey progress for a faction and body", "core.complete_geo_survey <factionEntityId> <bodyEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string CompleteGeoSurvey(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateSurveyTarget(ctx, args, "core.complete_geo_survey <factionEntityId> <bodyEntityId>", out var factionId, out var bodyId, out var error))
        {
            return error!;
        }

        var target = ResolveGeoTarget(_world!, bodyId);
        if (!target.IsValid)
        {
            return $"Error: Body {bodyId} is not a valid geological survey target.";
        }

        // Looked up once and passed by reference, so EnsureGeoSurveyCompleted can both read and
        // extend them.
        var progressByBody = CollectGeoProgressEntities(_world!, factionId.Id);
        var surveyedBodies = CollectSurveyedBodyTargets(_world!, factionId.Id);
        var affectedEntityIds = new List<EntityId>();
        if (!EnsureGeoSurveyCompleted(_world!, factionId.Id, target.BodyId, target.RequiredPoints, progressByBody, surveyedBodies, affectedEntityIds))
        {
            return $"Geological survey for faction {factionId} and body {target.BodyId} was already complete.";
        }

        // Only reached after a change, so the broadcast always carries at least one entity id.
        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.complete_geo_survey", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Completed geo survey for faction {factionId} and body {target.BodyId}.");

        var message = $"Completed geological survey for body {target.BodyId} and faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    [ConsoleCommand("core.complete_grav_survey", "Instantly completes grav survey progress for a faction and location", "core.complete_grav_survey <factionEntityId> <locationEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string CompleteGravSurvey(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateSurveyTarget(ctx, args, "core.complete_grav_survey <factionEntityId> <locationEntityId>", out var factionId, out var locationId, out var error))
        {
            return error!;
        }

        var location = ResolveGravTarget(_world!, locationId, out var normalizedLocationId);
        if (location is null)
        {
            return $"Error: Location {locationId} is not a valid gravitational survey target.";
        }

        var progressByLocation = CollectGravProgressEntities(_world!, factionId.Id);
        var surveyedLocations = CollectSurveyedLocationTargets(_world!, factionId.Id);
        var revealedJumpPoints = CollectRevealedJumpPoints(_world!, factionId.Id);
        var affectedEntityIds = new List<EntityId>();
        if (!EnsureGravSurveyCompleted(_world!, factionId.Id, normalizedLocationId, location.Value, progressByLocation, surveyedLocations, revealedJumpPoints, affectedEntityIds))
        {
            return $"Gravitational survey for faction {factionId} and location {normalizedLocationId} was already complete.";
        }

        // Runs before the broadcast so that the destroyed and recreated per-system state ids are
        // part of the same mutation; the returned system count is not needed here.
        _ = RebuildGravSystemStates(_world!, factionId.Id, affectedEntityIds);

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.complete_grav_survey", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Completed grav survey for faction {factionId} and location {normalizedLocationId}.");

        var message = $"Completed gravitational survey for location {normalizedLocationId} and faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    [ConsoleCommand("core.complete_all_geo", "Instantly completes all geo surveys for a faction", "core.complete_all_geo <factionEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string CompleteAllGeo(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateFactionOnly(ctx, args, "core.complete_all_geo <factionEntityId>", out var factionId, out var error))
        {
            return error!;
        }

        var progressByBody = CollectGeoProgressEntities(_world!, factionId.Id);
        var surveyedBodies = CollectSurveyedBodyTargets(_world!, factionId.Id);
        var targets = CollectGeoTargets(_world!);
        var affectedEntityIds = new List<EntityId>();
        var changedCount = 0;
        foreach (var target in targets)
        {
            if (EnsureGeoSurveyCompleted(_world!, factionId.Id, target.BodyId, target.RequiredPoints, progressByBody, surveyedBodies, affectedEntityIds))
            {
                changedCount++;
            }
        }

        if (changedCount == 0)
        {
            return $"No geological survey targets changed for faction {factionId}.";
        }

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.complete_all_geo", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Completed all geo surveys for faction {factionId}: {changedCount} target(s).");

        var message = $"Completed {changedCount} geological survey target(s) for faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    [ConsoleCommand("core.complete_all_grav", "Instantly completes all grav surveys for a faction", "core.complete_all_grav <factionEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string CompleteAllGrav(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateFactionOnly(ctx, args, "core.complete_all_grav <factionEntityId>", out var factionId, out var error))
        {
            return error!;
        }

        var progressByLocation = CollectGravProgressEntities(_world!, factionId.Id);
        var surveyedLocations = CollectSurveyedLocationTargets(_world!, factionId.Id);
        var revealedJumpPoints = CollectRevealedJumpPoints(_world!, factionId.Id);
        var targets = CollectGravTargets(_world!);
        var affectedEntityIds = new List<EntityId>();
        var changedCount = 0;
        foreach (var target in targets)
        {
            if (EnsureGravSurveyCompleted(_world!, factionId.Id, target.LocationId, target.Location, progressByLocation, surveyedLocations, revealedJumpPoints, affectedEntityIds))
            {
                changedCount++;
            }
        }

        if (changedCount == 0)
        {
            return $"No gravitational survey targets changed for faction {factionId}.";
        }

        _ = RebuildGravSystemStates(_world!, factionId.Id, affectedEntityIds);

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.complete_all_grav", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Completed all grav surveys for faction {factionId}: {changedCount} target(s).");

        var message = $"Completed {changedCount} gravitational survey target(s) for faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    [ConsoleCommand("core.reset_all_geo", "Resets all geo survey progress for a faction", "core.reset_all_geo <factionEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string ResetAllGeo(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateFactionOnly(ctx, args, "core.reset_all_geo <factionEntityId>", out var factionId, out var error))
        {
            return error!;
        }

        var affectedEntityIds = new List<EntityId>();
        var resetCount = 0;
        _world!.ForEach((EntityId progressId, ref GeoSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId != factionId.Id)
            {
                return;
            }

            // Skips entries already at the reset state, not completed with zero points, so they
            // are neither counted nor broadcast.
            if (!progress.Completed && Math.Abs(progress.PointsAccumulated) <= double.Epsilon)
            {
                return;
            }

            progress.Completed = false;
            progress.PointsAccumulated = 0;
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(progressId));
            resetCount++;
        });

        resetCount += DestroyFactionEntities<SurveyedBodyRecordComponent>(_world!, factionId.Id, static component => component.FactionEntityId, affectedEntityIds);

        if (resetCount == 0)
        {
            return $"No geological survey progress existed for faction {factionId}.";
        }

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.reset_all_geo", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Reset all geo surveys for faction {factionId}: {resetCount} change(s).");

        var message = $"Reset geological survey progress for faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    [ConsoleCommand("core.reset_all_grav", "Resets all grav survey progress for a faction", "core.reset_all_grav <factionEntityId>", Torlavan.Api.Network.PlayerRole.SpaceMaster)]
    public string ResetAllGrav(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!TryValidateFactionOnly(ctx, args, "core.reset_all_grav <factionEntityId>", out var factionId, out var error))
        {
            return error!;
        }

        var affectedEntityIds = new List<EntityId>();
        var resetCount = 0;
        _world!.ForEach((EntityId progressId, ref GravSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId != factionId.Id)
            {
                return;
            }

            if (!progress.Completed && Math.Abs(progress.PointsAccumulated) <= double.Epsilon)
            {
                return;
            }

            progress.Completed = false;
            progress.PointsAccumulated = 0;
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(progressId));
            resetCount++;
        });

        resetCount += DestroyFactionEntities<SurveyedLocationRecordComponent>(_world!, factionId.Id, static component => component.FactionEntityId, affectedEntityIds);
        resetCount += DestroyFactionEntities<JumpPointSurveyState>(_world!, factionId.Id, static component => component.FactionEntityId, affectedEntityIds);
        resetCount += DestroyFactionEntities<GravSurveySystemStateComponent>(_world!, factionId.Id, static component => component.FactionEntityId, affectedEntityIds);

        if (resetCount == 0)
        {
            return $"No gravitational survey progress existed for faction {factionId}.";
        }

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.reset_all_grav", affectedEntityIds);
        var refreshedViews = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterSurvey", $"Reset all grav surveys for faction {factionId}: {resetCount} change(s).");

        var message = $"Reset gravitational survey progress for faction {factionId}.";
        if (refreshedViews > 0)
        {
            message += $" Refreshed {refreshedViews} active view(s).";
        }

        return message;
    }

    private bool TryValidateSurveyTarget(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId factionId,
        out EntityId targetId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        targetId = EntityId.Invalid;
        if (!TryValidateFactionOnly(ctx, args, usage, out factionId, out error))
        {
            return false;
        }

        if (args.Count < 2)
        {
            error = "Error: Usage: " + usage;
            return false;
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[1], out targetId))
        {
            error = "Error: Target entity ID must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        targetId = SpaceMasterCommandSupport.NormalizeEntityId(targetId);
        return true;
    }

    private bool TryValidateFactionOnly(
        ConsoleCommandContext ctx,
        IReadOnlyList<string> args,
        string usage,
        out EntityId factionId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        factionId = EntityId.Invalid;
        error = null;

        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out error))
        {
            return false;
        }

        if (_world is null)
        {
            error = "Error: World not available.";
            return false;
        }

        if (args.Count < 1)
        {
            error = "Error: Usage: " + usage;
            return false;
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[0], out factionId))
        {
            error = "Error: factionEntityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
            return false;
        }

        factionId = SpaceMasterCommandSupport.NormalizeEntityId(factionId);
        if (_world.GetEntity(factionId) is null)
        {
            error = $"Error: Faction entity {factionId} was not found.";
            return false;
        }

        return true;
    }

    private static GeoTarget ResolveGeoTarget(IWorld world, EntityId bodyId)
    {
        var body = world.GetEntity(bodyId);
        if (body is null || !body.Has<GeoSurveyStateComponent>())
        {
            return GeoTarget.Invalid;
        }

        var requiredPoints = Math.Max(1d, body.Get<GeoSurveyStateComponent>().PointsRequired);
        return new GeoTarget(bodyId, requiredPoints);
    }

    private static SurveyLocationComponent? ResolveGravTarget(IWorld world, EntityId locationId, out EntityId normalizedLocationId)
    {
        normalizedLocationId = SpaceMasterCommandSupport.NormalizeEntityId(locationId);
        var location = world.GetEntity(normalizedLocationId);
        if (location is null || !location.Has<SurveyLocationComponent>())
        {
            return null;
        }

        return location.Get<SurveyLocationComponent>();
    }

    private static List<GeoTarget> CollectGeoTargets(IWorld world)
    {
        var targets = new List<GeoTarget>();
        world.ForEach((EntityId bodyId, ref GeoSurveyStateComponent state) =>
        {
            var normalizedBodyId = SpaceMasterCommandSupport.NormalizeEntityId(bodyId);
            targets.Add(new GeoTarget(normalizedBodyId, Math.Max(1d, state.PointsRequired)));
        });

        return targets;
    }

    private static List<GravTarget> CollectGravTargets(IWorld world)
    {
        var targets = new List<GravTarget>();
        world.ForEach((EntityId locationId, ref SurveyLocationComponent location) =>
        {
            targets.Add(new GravTarget(SpaceMasterCommandSupport.NormalizeEntityId(locationId), location));
        });

        return targets;
    }

    private static Dictionary<long, EntityId> CollectGeoProgressEntities(IWorld world, long factionId)
    {
        var entitiesByBody = new Dictionary<long, EntityId>();
        world.ForEach((EntityId progressId, ref GeoSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId == factionId)
            {
                entitiesByBody[progress.BodyEntityId] = SpaceMasterCommandSupport.NormalizeEntityId(progressId);
            }
        });

        return entitiesByBody;
    }

    private static Dictionary<long, EntityId> CollectGravProgressEntities(IWorld world, long factionId)
    {
        var entitiesByLocation = new Dictionary<long, EntityId>();
        world.ForEach((EntityId progressId, ref GravSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId == factionId)
            {
                entitiesByLocation[progress.LocationEntityId] = SpaceMasterCommandSupport.NormalizeEntityId(progressId);
            }
        });

        return entitiesByLocation;
    }

    private static string[]? ResolveSingleSurveyArgs(string connectionId, object? payload)
    {
        var factionId = (TryGetStringProperty(payload, "factionEntityId") ?? string.Empty).Trim();
        var targetId = (TryGetStringProperty(payload, "targetEntityId") ?? string.Empty).Trim();

        if (UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            if (string.IsNullOrWhiteSpace(factionId))
            {
                factionId = state.SingleFactionEntityId;
            }

            if (string.IsNullOrWhiteSpace(targetId))
            {
                targetId = state.SingleTargetEntityId;
            }
        }

        if (string.IsNullOrWhiteSpace(factionId) || string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        return [factionId, targetId];
    }

    private static string[]? ResolveFactionOnlyArgs(string connectionId, object? payload)
    {
        var factionId = (TryGetStringProperty(payload, "factionEntityId") ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(factionId) && UiStateByConnection.TryGetValue(connectionId, out var state))
        {
            factionId = state.BatchFactionEntityId;
        }

        return string.IsNullOrWhiteSpace(factionId) ? null : [factionId];
    }

    private static string? ResolveSingleSurveyType(object? payload)
    {
        var rawValue = (TryGetStringProperty(payload, "surveyType") ?? UiPayloadParser.TryParseInputValue(payload))?.Trim();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        return NormalizeSurveyType(rawValue);
    }

    private static bool ShouldRouteSingleSurveyToGrav(string connectionId, object? payload)
    {
        var requestedSurveyType = ResolveSingleSurveyType(payload);
        if (requestedSurveyType is not null)
        {
            return string.Equals(requestedSurveyType, SurveyTypeGrav, StringComparison.OrdinalIgnoreCase);
        }

        return UiStateByConnection.TryGetValue(connectionId, out var state)
               && string.Equals(state.SingleSurveyType, SurveyTypeGrav, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldRouteSingleSurveyToGeo(string connectionId, object? payload)
    {
        var requestedSurveyType = ResolveSingleSurveyType(payload);
        if (requestedSurveyType is not null)
        {
            return string.Equals(requestedSurveyType, SurveyTypeGeo, StringComparison.OrdinalIgnoreCase);
        }

        return !UiStateByConnection.TryGetValue(connectionId, out var state)
               || string.Equals(state.SingleSurveyType, SurveyTypeGeo, StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetStringProperty(object? payload, string propertyName)
    {
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!element.TryGetProperty(propertyName, out var propertyElement)
            && !element.TryGetProperty($"{char.ToUpperInvariant(propertyName[0])}{propertyName[1..]}", out propertyElement))
        {
            return null;
        }

        return UiPayloadParser.TryParseString(propertyElement);
    }

    private static HashSet<long> CollectSurveyedBodyTargets(IWorld world, long factionId)
    {
        var bodyTargets = new HashSet<long>();
        world.ForEach((EntityId _, ref SurveyedBodyRecordComponent record) =>
        {
            if (record.FactionEntityId == factionId)
            {
                bodyTargets.Add(record.BodyEntityId);
            }
        });

        return bodyTargets;
    }

    private static HashSet<long> CollectSurveyedLocationTargets(IWorld world, long factionId)
    {
        var locationTargets = new HashSet<long>();
        world.ForEach((EntityId _, ref SurveyedLocationRecordComponent record) =>
        {
            if (record.FactionEntityId == factionId)
            {
                locationTargets.Add(record.LocationEntityId);
            }
        });

        return locationTargets;
    }

    private static HashSet<JumpPointRevealKey> CollectRevealedJumpPoints(IWorld world, long factionId)
    {
        var revealKeys = new HashSet<JumpPointRevealKey>();
        world.ForEach((EntityId _, ref JumpPointSurveyState reveal) =>
        {
            if (reveal.FactionEntityId == factionId && (reveal.Charted || reveal.Explored))
            {
                revealKeys.Add(new JumpPointRevealKey(reveal.FactionEntityId, reveal.JumpPointEntityId));
            }
        });

        return revealKeys;
    }

    private static bool EnsureGeoSurveyCompleted(
        IWorld world,
        long factionId,
        EntityId bodyId,
        double requiredPoints,
        Dictionary<long, EntityId> progressEntities,
        HashSet<long> surveyedBodies,
        List<EntityId> affectedEntityIds)
    {
        var changed = false;
        if (progressEntities.TryGetValue(bodyId.Id, out var progressId))
        {
            var progressEntity = world.GetEntity(progressId);
            if (progressEntity is not null && progressEntity.Has<GeoSurveyProgressComponent>())
            {
                ref var progress = ref progressEntity.Get<GeoSurveyProgressComponent>();
                // Reaching the requirement alone is not enough, and the flag alone is not enough;
                // both must hold for the entry to count as done.
                if (!progress.Completed || progress.PointsAccumulated < requiredPoints)
                {
                    // Math.Max keeps any surplus points instead of lowering them to the
                    // requirement.
                    progress.PointsAccumulated = Math.Max(requiredPoints, progress.PointsAccumulated);
                    progress.Completed = true;
                    affectedEntityIds.Add(progressId);
                    changed = true;
                }
            }
        }
        else
        {
            var createdProgress = world.CreateEntity();
            createdProgress.Set(new GeoSurveyProgressComponent
            {
                FactionEntityId = factionId,
                BodyEntityId = bodyId.Id,
                PointsAccumulated = Math.Max(1, requiredPoints),
                Completed = true
            });

            var normalizedProgressId = SpaceMasterCommandSupport.NormalizeEntityId(createdProgress.Id);
            progressEntities[bodyId.Id] = normalizedProgressId;
            affectedEntityIds.Add(normalizedProgressId);
            changed = true;
        }

        // Add returns true only for a body not yet recorded, which is the only case that creates a
        // record entity.
        if (surveyedBodies.Add(bodyId.Id))
        {
            var createdRecord = world.CreateEntity();
            createdRecord.Set(new SurveyedBodyRecordComponent
            {
                FactionEntityId = factionId,
                BodyEntityId = bodyId.Id
            });

            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(createdRecord.Id));
            changed = true;
        }

        return changed;
    }

    private static bool EnsureGravSurveyCompleted(
        IWorld world,
        long factionId,
        EntityId locationId,
        SurveyLocationComponent location,
        Dictionary<long, EntityId> progressEntities,
        HashSet<long> surveyedLocations,
        HashSet<JumpPointRevealKey> revealedJumpPoints,
        List<EntityId> affectedEntityIds)
    {
        var changed = false;
        // The system id is rebuilt from the stored plain id with generation 0, so the lookup
        // relies on that form resolving the system entity.
        var requiredPoints = ResolveGravPointsRequired(world, new EntityId(location.SystemEntityId, 0));

        if (progressEntities.TryGetValue(locationId.Id, out var progressId))
        {
            var progressEntity = world.GetEntity(progressId);
            if (progressEntity is not null && progressEntity.Has<GravSurveyProgressComponent>())
            {
                ref var progress = ref progressEntity.Get<GravSurveyProgressComponent>();
                if (!progress.Completed || progress.PointsAccumulated < requiredPoints)
                {
                    progress.PointsAccumulated = Math.Max(requiredPoints, progress.PointsAccumulated);
                    progress.Completed = true;
                    affectedEntityIds.Add(progressId);
                    changed = true;
                }
            }
        }
        else
        {
            var createdProgress = world.CreateEntity();
            createdProgress.Set(new GravSurveyProgressComponent
            {
                FactionEntityId = factionId,
                LocationEntityId = locationId.Id,
                PointsAccumulated = requiredPoints,
                Completed = true
            });

            var normalizedProgressId = SpaceMasterCommandSupport.NormalizeEntityId(createdProgress.Id);
            progressEntities[locationId.Id] = normalizedProgressId;
            affectedEntityIds.Add(normalizedProgressId);
            changed = true;
        }

        if (surveyedLocations.Add(locationId.Id))
        {
            var createdRecord = world.CreateEntity();
            createdRecord.Set(new SurveyedLocationRecordComponent
            {
                FactionEntityId = factionId,
                LocationEntityId = locationId.Id
            });

            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(createdRecord.Id));
            changed = true;
        }

        // Reveals can still be missing when progress was already complete, for example after they
        // were destroyed by core.reset_all_grav while progress had been set again, so this runs
        // unconditionally.
        var revealedCount = EnsureJumpPointRevealsForLocation(world, factionId, locationId, location, revealedJumpPoints, affectedEntityIds);
        return changed || revealedCount > 0;
    }

    private static int EnsureJumpPointRevealsForLocation(
        IWorld world,
        long factionId,
        EntityId surveyedLocationId,
        SurveyLocationComponent surveyedLocation,
        HashSet<JumpPointRevealKey> revealedJumpPoints,
        List<EntityId> affectedEntityIds)
    {
        var systemId = new EntityId(surveyedLocation.SystemEntityId, 0);
        var systemEntity = world.GetEntity(systemId);
        if (systemEntity is null
            || !TryResolvePosition(systemEntity, out var systemX, out var systemY))
        {
            return 0;
        }

        // Radius here means distance from the system's position, used to decide which locations
        // lie outside a jump point.
        var surveyedLocationRadius = GetDistance(surveyedLocation.X, surveyedLocation.Y, systemX, systemY);
        var pendingJumpPointIds = new List<EntityId>();
        world.ForEach((EntityId jumpPointId, ref JumpPointComponent jumpPoint) =>
        {
            if (jumpPoint.SystemEntityId != systemId.Id)
            {
                return;
            }

            var normalizedJumpPointId = SpaceMasterCommandSupport.NormalizeEntityId(jumpPointId);
            var revealKey = new JumpPointRevealKey(factionId, normalizedJumpPointId.Id);
            if (revealedJumpPoints.Contains(revealKey))
            {
                return;
            }

            var jumpPointRadius = GetDistance(jumpPoint.X, jumpPoint.Y, systemX, systemY);
            // A location at the same radius or closer in never charts the jump point.
            if (surveyedLocationRadius <= jumpPointRadius)
            {
                return;
            }

            // Example: system at (0,0), jump point at (30,40) with radius 50. Location A at
            // (60,80) has radius 100 and squared distance 2500 to the jump point; B at (0,70) has
            // radius 70 and squared distance 1800. B is chosen, so only surveying B charts this
            // jump point.
            var closestLocation = FindClosestFartherLocation(world, systemId, systemX, systemY, jumpPoint, jumpPointRadius);
            if (closestLocation != surveyedLocationId)
            {
                return;
            }

            // Entities are created only after the ForEach ends, so the world is not changed while
            // it is being iterated.
            pendingJumpPointIds.Add(normalizedJumpPointId);
        });

        foreach (var jumpPointId in pendingJumpPointIds)
        {
            var surveyState = world.CreateEntity();
            surveyState.Set(new JumpPointSurveyState
            {
                FactionEntityId = factionId,
                JumpPointEntityId = jumpPointId.Id,
                Charted = true,
                Explored = false
            });

            // Added to the shared set so that, within a batch, later locations skip this jump
            // point.
            revealedJumpPoints.Add(new JumpPointRevealKey(factionId, jumpPointId.Id));
            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(surveyState.Id));
        }

        return pendingJumpPointIds.Count;
    }

    private static EntityId FindClosestFartherLocation(
        IWorld world,
        EntityId systemId,
        double systemX,
        double systemY,
        JumpPointComponent jumpPoint,
        double jumpPointRadius)
    {
        var closestLocationId = EntityId.Invalid;
        var closestDistanceSquared = double.MaxValue;

        world.ForEach((EntityId locationId, ref SurveyLocationComponent location) =>
        {
            if (location.SystemEntityId != systemId.Id)
            {
                return;
            }

            var locationRadius = GetDistance(location.X, location.Y, systemX, systemY);
            if (locationRadius <= jumpPointRadius)
            {
                return;
            }

            var distanceToJumpPointSquared = GetDistanceSquared(location.X, location.Y, jumpPoint.X, jumpPoint.Y);
            if (distanceToJumpPointSquared < closestDistanceSquared)
            {
                closestDistanceSquared = distanceToJumpPointSquared;
                closestLocationId = SpaceMasterCommandSupport.NormalizeEntityId(locationId);
            }
        });

        return closestLocationId;
    }

    private static int RebuildGravSystemStates(IWorld world, long factionId, List<EntityId> affectedEntityIds)
    {
        // Old states are destroyed first so that each system ends with a single state built from
        // the current counts; the destroyed ids also go into the broadcast.
        DestroyFactionEntities<GravSurveySystemStateComponent>(world, factionId, static component => component.FactionEntityId, affectedEntityIds);

        var totalLocationsBySystem = new Dictionary<long, int>();
        // Counts every survey location in the world per system, regardless of faction.
        world.ForEach((EntityId _, ref SurveyLocationComponent location) =>
        {
            if (totalLocationsBySystem.TryGetValue(location.SystemEntityId, out var count))
            {
                totalLocationsBySystem[location.SystemEntityId] = count + 1;
                return;
            }

            totalLocationsBySystem[location.SystemEntityId] = 1;
        });

        var completedLocationsBySystem = new Dictionary<long, int>();
        world.ForEach((EntityId _, ref GravSurveyProgressComponent progress) =>
        {
            if (progress.FactionEntityId != factionId || !progress.Completed)
            {
                return;
            }

            // The progress stores only a plain location id, so the location is looked up with
            // generation 0; progress whose location is gone or lacks the component is not counted.
            var locationEntity = world.GetEntity(new EntityId(progress.LocationEntityId, 0));
            if (locationEntity is null || !locationEntity.Has<SurveyLocationComponent>())
            {
                return;
            }

            var systemEntityId = locationEntity.Get<SurveyLocationComponent>().SystemEntityId;
            if (completedLocationsBySystem.TryGetValue(systemEntityId, out var count))
            {
                completedLocationsBySystem[systemEntityId] = count + 1;
                return;
            }

            completedLocationsBySystem[systemEntityId] = 1;
        });

        foreach (var (systemEntityId, completedCount) in completedLocationsBySystem)
        {
            // A system with no counted locations falls back to a total of 1, so any completed
            // location there marks the survey complete.
            var totalLocations = totalLocationsBySystem.TryGetValue(systemEntityId, out var totalCount)
                ? Math.Max(1, totalCount)
                : 1;

            var stateEntity = world.CreateEntity();
            stateEntity.Set(new GravSurveySystemStateComponent
            {
                FactionEntityId = factionId,
                SystemEntityId = systemEntityId,
                LocationsSurveyed = completedCount,
                SurveyComplete = completedCount >= totalLocations
            });

            affectedEntityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(stateEntity.Id));
        }

        return completedLocationsBySystem.Count;
    }

    private static int DestroyFactionEntities<TComponent>(
        IWorld world,
        long factionId,
        Func<TComponent, long> factionResolver,
        List<EntityId> affectedEntityIds)
        where TComponent : unmanaged, Torlavan.Api.IComponent
    {
        var entityIds = new List<EntityId>();
        world.ForEach((EntityId entityId, ref TComponent component) =>
        {
            if (factionResolver(component) == factionId)
            {
                entityIds.Add(SpaceMasterCommandSupport.NormalizeEntityId(entityId));
            }
        });

        for (var index = 0; index < entityIds.Count; index++)
        {
            var entityId = entityIds[index];
            world.DestroyEntity(entityId);
            affectedEntityIds.Add(entityId);
        }

        return entityIds.Count;
    }

    private static double ResolveGravPointsRequired(IWorld world, EntityId systemId)
    {
        var systemEntity = world.GetEntity(systemId);
        if (systemEntity is null || !systemEntity.Has<CelestialBodyComponent>())
        {
            return 400d;
        }

        var massFunction = SurveyLocationGenerationSystem.MassFunction(
            SurveyLocationGenerationSystem.NormalizeStarMass(systemEntity.Get<CelestialBodyComponent>().Mass));
        return Math.Max(1d, Math.Truncate(massFunction * 400d));
    }

    private static bool TryResolvePosition(IEntityRef entity, out double x, out double y)
    {
        if (entity.Has<PositionComponent>())
        {
            var position = entity.Get<PositionComponent>();
            x = position.X;
            y = position.Y;
            return true;
        }

        x = 0;
        y = 0;
        return false;
    }

    /// <summary>
    /// Straight-line distance in the X/Y plane.
    /// </summary>
    private static double GetDistance(double ax, double ay, double bx, double by)
        => Math.Sqrt(GetDistanceSquared(ax, ay, bx, by));

    private static double GetDistanceSquared(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Invalid pairs EntityId.Invalid with 0 points; IsValid checks only the id.
    /// </summary>
    private readonly record struct GeoTarget(EntityId BodyId, double RequiredPoints)
    {
        public static GeoTarget Invalid => new(EntityId.Invalid, 0);
        public bool IsValid => BodyId != EntityId.Invalid;
    }

    private readonly record struct GravTarget(EntityId LocationId, SurveyLocationComponent Location);

    /// <summary>
    /// A record struct compares by value, so two keys with the same faction and jump point ids
    /// match in the HashSet.
    /// </summary>
    private readonly record struct JumpPointRevealKey(long FactionId, long JumpPointId);

    /// <summary>
    /// The element ids must match those of the survey form on the client. Grav shows only the grav
    /// button and asks for a location id; every other value shows the geo button and asks for a
    /// body id.
    /// </summary>
    private static object[] BuildSurveyTypePatches(string surveyType)
    {
        var isGrav = string.Equals(surveyType, SurveyTypeGrav, StringComparison.OrdinalIgnoreCase);
        return
        [
            new { id = "btn_sm_complete_geo_survey", key = "IsVisible", value = !isGrav },
            new { id = "btn_sm_complete_grav_survey", key = "IsVisible", value = isGrav },
            new
            {
                id = "sm_survey_single_target",
                key = "Placeholder",
                value = isGrav
                    ? "Location ID"
                    : "Body ID"
            },
        ];
    }

    /// <summary>
    /// Trims and compares case-insensitively: " GRAV " gives "grav", while null, empty or any other
    /// text gives "geo".
    /// </summary>
    private static string NormalizeSurveyType(string? surveyType)
        => string.Equals(surveyType?.Trim(), SurveyTypeGrav, StringComparison.OrdinalIgnoreCase)
            ? SurveyTypeGrav
            : SurveyTypeGeo;
}
