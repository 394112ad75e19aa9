using System.Text.Json;
using Torlavan.Api.Serialization;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Probe verb: restores the world from the persisted scenario-start fixture
/// stored under the fixed name <c>__scenario_start</c>. Persisted, not
/// transient, so the capture survives a server restart and every scenario
/// starts from a known-good World regardless of what the previous scenario
/// probe left behind.
/// </summary>
public sealed class ResetVerb : IStageAction
{
    /// <summary>The fixed fixture name restored by this verb.</summary>
    public const string ScenarioStartFixture = "__scenario_start";

    /// <inheritdoc />
    public string Verb => "reset";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "properties": {
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        IFixtureStore? store = ctx.Fixtures;
        // A fixture store is optional in the context, so a missing one fails the call rather than
        // throwing.
        if (store is null)
        {
            return StageResult.Failure("No fixture store is configured.");
        }

        // Loads from persisted storage, unlike restore's transient handles, so this fixture
        // survives a restart.
        WorldSnapshot? snapshot = store.Load(ScenarioStartFixture);
        if (snapshot is null)
        {
            // A game start captures the fixture; before any start there is none. The error also
            // tells the caller how to capture one by hand.
            return StageResult.Failure(
                "No '__scenario_start' fixture captured. Start a game, or capture one with " +
                "save_fixture { name: \"__scenario_start\" }, then reset will restore it.");
        }

        // This replaces the whole world state, so anything done since the capture is lost.
        ctx.World.RestoreSnapshot(snapshot);
        // The clock follows the restored world, as a console load does.
        Torlavan4X.Core.Features.Driver.CoreDriverFeature.TryRestoreSimulationClock(ctx.Services, ctx.World);
        ctx.Logger?.Info("Stagecraft", $"reset: restored '{ScenarioStartFixture}' ({snapshot.EntityCount} entities).");

        // CreatedAt lets a caller see how old the restored state is.
        return StageResult.Success(data: new { fixture = ScenarioStartFixture, entityCount = snapshot.EntityCount, createdAt = snapshot.CreatedAt });
    }
}
