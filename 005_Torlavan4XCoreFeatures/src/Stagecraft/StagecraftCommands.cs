/*
 * Turns each admin-only "stage.*" client command into one run of a registered Stagecraft action
 * and answers the caller with a correlated result. Most handlers only pass a verb key to Dispatch,
 * which splits the payload with StageJson, runs Invoke and hands the StageResult to
 * StageResponder.SendResult. Invoke finds the verb in StagecraftFeature.Registry, builds a
 * per-call StageContext from the world's current game time, and turns thrown exceptions into
 * failure results. stage.start_game bypasses the registry: it reads scenario, NPR count and speed,
 * starts a new session, applies the speed and replies with counts of races, bodies and colonies.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Stagecraft;

/// <summary>
/// Client-callable Stagecraft commands, registered via the standard
/// <see cref="ModCommandAttribute"/> reflection scan. Each handler
/// resolves the live registry from <see cref="StagecraftFeature"/> on
/// invoke. Each verb is <b>admin-gated</b>, runs its handler and fires
/// the correlated <c>stage.result</c> event to the caller.
/// </summary>
[Feature(StagecraftFeature.FeatureId)]
public static class StagecraftCommands
{
    /// <summary>
    /// Shared path for every registry-backed command; the requestId is taken from the payload
    /// before the verb runs, so a failing verb still answers under the same id.
    /// </summary>
    private static void Dispatch(IFeatureContext featureContext, CommandContext ctx, string verb, object payload)
    {
        // When the payload is not a JsonElement, args stays default (ValueKind Undefined) and
        // every StageJson getter then yields its null, empty or fallback value.
        var (requestId, args) = StageJson.UnwrapPayload(payload);
        var result = Invoke(featureContext, ctx, verb, args);
        // The network service is resolved on each call; if it is missing, SendResult still
        // notifies in-process listeners but skips the network send, and a blank requestId sends
        // nothing at all.
        StageResponder.SendResult(ctx.Services.GetService(typeof(INetworkService)) as INetworkService, ctx.ConnectionId, requestId, result, ctx.Logger);
    }

    private static StageResult Invoke(IFeatureContext featureContext, CommandContext ctx, string verb, System.Text.Json.JsonElement args)
    {
        // Registry is null while the feature is disabled (OnDisable nulls it), so this check
        // reports an unknown verb instead of dereferencing null.
        var registry = StagecraftFeature.Registry;
        if (registry == null || !registry.TryGet(verb, out var action))
        {
            return StageResult.Failure("Unknown Stagecraft verb '" + verb + "'. Call stage.describe to list available verbs.");
        }

        StageContext stageContext;
        try
        {
            // CreateStageContext throws InvalidOperationException when Registry is null;
            // ReadGameTime gives a zero GameTime if no GameTimeComponent entity exists.
            stageContext = StagecraftFeature.CreateStageContext(featureContext, StagecraftFeature.ReadGameTime(featureContext.World), ctx.Services);
        }
        catch (InvalidOperationException ex)
        {
            return StageResult.Failure(ex.Message);
        }

        try
        {
            // The catch clauses are tried top-down: a StageLookupException returns its message
            // unchanged, an ArgumentException (ArgumentNullException included) gets the "Invalid
            // arguments" prefix, and anything else is logged and returned as a generic failure.
            return action.Execute(stageContext, args);
        }
        catch (StageLookupException ex)
        {
            return StageResult.Failure(ex.Message);
        }
        catch (ArgumentException ex)
        {
            return StageResult.Failure("Invalid arguments for '" + verb + "': " + ex.Message);
        }
        catch (Exception ex)
        {
            // The log gets the full exception text with stack trace, while the client only
            // receives ex.Message below.
            ctx.Logger?.Error("Stagecraft", $"Verb '{verb}' threw unexpectedly: {ex}");
            return StageResult.Failure("Verb '" + verb + "' failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The string handed to Dispatch is the registry key, so it must match the name the verb
    /// registers under; a mismatch surfaces as the unknown-verb failure rather than an error at
    /// startup.
    /// </summary>
    [ModCommand("stage.spawn_fleet", PlayerRole.Admin)]
    private static void SpawnFleet(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "spawn_fleet", payload);

    [ModCommand("stage.spawn_ship", PlayerRole.Admin)]
    private static void SpawnShip(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "spawn_ship", payload);

    [ModCommand("stage.spawn_from_blueprint", PlayerRole.Admin)]
    private static void SpawnFromBlueprint(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "spawn_from_blueprint", payload);

    [ModCommand("stage.destroy", PlayerRole.Admin)]
    private static void Destroy(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "destroy", payload);

    [ModCommand("stage.lookup", PlayerRole.Admin)]
    private static void Lookup(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "lookup", payload);

    [ModCommand("stage.describe", PlayerRole.Admin)]
    private static void Describe(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "describe", payload);

    [ModCommand("stage.advance_time", PlayerRole.Admin)]
    private static void AdvanceTime(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "advance_time", payload);

    [ModCommand("stage.set_stockpile", PlayerRole.Admin)]
    private static void SetStockpile(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "set_stockpile", payload);

    [ModCommand("stage.set_wealth", PlayerRole.Admin)]
    private static void SetWealth(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "set_wealth", payload);

    [ModCommand("stage.grant_technology", PlayerRole.Admin)]
    private static void GrantTechnology(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "grant_technology", payload);

    [ModCommand("stage.teleport", PlayerRole.Admin)]
    private static void Teleport(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "teleport", payload);

    [ModCommand("stage.set_relation", PlayerRole.Admin)]
    private static void SetRelation(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "set_relation", payload);

    [ModCommand("stage.save_fixture", PlayerRole.Admin)]
    private static void SaveFixture(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "save_fixture", payload);

    [ModCommand("stage.load_fixture", PlayerRole.Admin)]
    private static void LoadFixture(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "load_fixture", payload);

    [ModCommand("stage.list_fixtures", PlayerRole.Admin)]
    private static void ListFixtures(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "list_fixtures", payload);

    [ModCommand("stage.snapshot", PlayerRole.Admin)]
    private static void Snapshot(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "snapshot", payload);

    [ModCommand("stage.restore", PlayerRole.Admin)]
    private static void Restore(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "restore", payload);

    [ModCommand("stage.reset", PlayerRole.Admin)]
    private static void Reset(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "reset", payload);

    [ModCommand("stage.inspect_research", PlayerRole.Admin)]
    private static void InspectResearch(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "inspect_research", payload);

    [ModCommand("stage.inspect_npr", PlayerRole.Admin)]
    private static void InspectNpr(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "inspect_npr", payload);

    [ModCommand("stage.inspect_survey", PlayerRole.Admin)]
    private static void InspectSurvey(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "inspect_survey", payload);

    [ModCommand("stage.spawn_npr", PlayerRole.Admin)]
    private static void SpawnNpr(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "spawn_npr", payload);

    [ModCommand("stage.import_aurora", PlayerRole.Admin)]
    private static void ImportAurora(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "import_aurora", payload);

    [ModCommand("stage.export_aurora_ir", PlayerRole.Admin)]
    private static void ExportAuroraIr(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "export_aurora_ir", payload);

    /// <summary>
    /// Keys for the dotted commands keep their dots: the key is the command name with only the
    /// "stage." prefix removed.
    /// </summary>
    [ModCommand("stage.systems.query", PlayerRole.Admin)]
    private static void SystemsQuery(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "systems.query", payload);

    [ModCommand("stage.systems.detail", PlayerRole.Admin)]
    private static void SystemsDetail(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "systems.detail", payload);

    [ModCommand("stage.fleet.move", PlayerRole.Admin)]
    private static void FleetMove(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "fleet.move", payload);

    [ModCommand("stage.fleet.create_task", PlayerRole.Admin)]
    private static void FleetCreateTask(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "fleet.create_task", payload);

    [ModCommand("stage.production.queue", PlayerRole.Admin)]
    private static void ProductionQueue(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "production.queue", payload);

    [ModCommand("stage.research.set", PlayerRole.Admin)]
    private static void ResearchSet(IFeatureContext featureContext, CommandContext ctx, object payload) =>
        Dispatch(featureContext, ctx, "research.set", payload);

    /// <summary>
    /// <c>stage.start_game</c> — starts a fresh session from the named
    /// catalog scenario (default <c>p4x.sol_system</c>), sizes the NPR
    /// count (default 2, clamped to 12), applies the time-scale factor
    /// onto the world's <c>GameTimeComponent</c>, and replies with a
    /// payload <c>{scenario, npr, speed, races:[{id,name,isPlayer}],
    /// bodies, colonies}</c> on <c>stage.result</c>.
    /// </summary>
    [ModCommand("stage.start_game", PlayerRole.Admin)]
    private static void StartGame(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Same unwrap-run-reply sequence as Dispatch, but StartGameCore is called directly, so
        // this command does not depend on the action registry.
        var (requestId, args) = StageJson.UnwrapPayload(payload);
        var result = StartGameCore(featureContext, ctx, args);
        StageResponder.SendResult(ctx.Services.GetService(typeof(INetworkService)) as INetworkService, ctx.ConnectionId, requestId, result, ctx.Logger);
    }

    private static StageResult StartGameCore(IFeatureContext featureContext, CommandContext ctx, System.Text.Json.JsonElement args)
    {
        // Everything in the body sits in one try, so any failure, including from session start,
        // becomes a Failure result carrying the exception type name.
        try
        {
            // GetString also accepts a JSON number and keeps its raw text, so a numeric scenario
            // value is passed on as a string.
            string scenario = StageJson.GetString(args, "scenario") ?? "p4x.sol_system";
            // GetInt with a fallback returns 2 when the field is missing, negative or not an
            // Int32, and caps at 12; for example 40 gives 12, -3 gives 2 and 3.5 gives 2 because
            // TryGetInt32 rejects fractions.
            int npr = StageJson.GetInt(args, "npr_count", 2, max: 12);
            // Missing or invalid speed falls back to 0, which ApplySpeed then writes as TimeScale
            // 0 and SpeedFactor 0; a value such as 5000000 is capped to 2592000.
            int speed = StageJson.GetInt(args, "speed", 0, max: 2_592_000);

            // The NPR count travels with the session seed:
            // GameSettingsComponent.AuroraDefaults, overridden in place.
            var settings = GameSettingsComponent.AuroraDefaults;
            settings.NumberOfNonPlayerRaces = npr;

            // If no IWorldTransitionGate is registered the conditional call yields null and using
            // accepts null, so the session starts without a gate; otherwise the handle returned by
            // Begin is disposed when StartNewSession returns or throws.
            using ((ctx.Services.GetService(typeof(IWorldTransitionGate)) as IWorldTransitionGate)?.Begin("stage.start_game", null))
            {
                SessionLifecycleAuthority.StartNewSession(featureContext, scenario, settings, null);
            }
            // Speed is applied only after the session has started, so it lands on the clock
            // entities present in the new world.
            ApplySpeed(featureContext.World, ctx.Services, speed);

            // Counting after start and speed means the reply describes the freshly seeded world.
            var (races, bodyCount, colonyCount) = TallyWorld(featureContext.World);
            var result = new
            {
                scenario,
                npr,
                speed,
                races,
                bodies = bodyCount,
                colonies = colonyCount
            };
            return StageResult.Success(data: result);
        }
        catch (Exception ex)
        {
            featureContext.Logger?.Error("Stagecraft", $"stage.start_game threw: {ex}");
            // The type name is added because some exception messages are unclear without it.
            return StageResult.Failure("stage.start_game failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Applies the client <c>speed=</c> factor onto the
    /// world's <c>GameTimeComponent.SpeedFactor</c> and onto the
    /// <c>IGameLoop.TimeScale</c> when a game loop is
    /// available.</summary>
    private static void ApplySpeed(IWorld world, IServiceProvider services, int speed)
    {
        // TimeScale is only set when an IGameLoop service is registered; the world clocks below
        // are updated either way.
        if (services.GetService(typeof(IGameLoop)) is IGameLoop loop)
        {
            loop.TimeScale = speed;
        }

        // Every entity carrying a GameTimeComponent gets the same factor, not just the first one
        // found.
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent clock) => clock.SpeedFactor = speed);
    }

    /// <summary>Tallies the seeded world for the readiness payload:
    /// <c>races</c> ({id,name,isPlayer} with the engine entity id),
    /// plus body and colony counts.</summary>
    private static (List<object> races, int bodyCount, int colonyCount) TallyWorld(IWorld world)
    {
        var races = new List<object>();
        int bodyCount = 0;
        int colonyCount = 0;
        // Each race reports the raw engine id and counts as a player race when OwnerPlayerId
        // differs from EntityId.Invalid.
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
            races.Add(new
            {
                id = id.Id,
                name = race.Name.ToString(),
                isPlayer = race.OwnerPlayerId != EntityId.Invalid
            }));
        // Bodies and colonies are counted through the captured locals; the entity and component
        // arguments are discarded.
        world.ForEach<CelestialBodyComponent>((EntityId _, ref CelestialBodyComponent _) => bodyCount++);
        world.ForEach<ColonyComponent>((EntityId _, ref ColonyComponent _) => colonyCount++);
        return (races, bodyCount, colonyCount);
    }
}
