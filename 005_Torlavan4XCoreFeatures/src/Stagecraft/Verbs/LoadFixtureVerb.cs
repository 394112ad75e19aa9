using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Restores the <see cref="IWorld"/> from a fixture persisted by <see cref="SaveFixtureVerb"/>
/// under a caller-chosen name. Probe-affecting (the World is mutated).
/// </summary>
public sealed class LoadFixtureVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "load_fixture";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["name"],
          "properties": {
            "name": { "type": "string", "minLength": 1, "description": "Name of a fixture saved with 'save_fixture' (see 'list_fixtures')." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        IFixtureStore? store = ctx.Fixtures;
        if (store is null)
        {
            return StageResult.Failure("No fixture store is configured.");
        }

        string name = StageJson.GetString(args, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return StageResult.Failure("Missing required argument 'name'.");
        }

        WorldSnapshot? snapshot = store.Load(name);
        if (snapshot is null)
        {
            return StageResult.Failure($"No fixture named '{name}'. Use 'list_fixtures' to see the saved ones.");
        }

        // Every existing entity is replaced by the fixture's contents.
        ctx.World.RestoreSnapshot(snapshot);
        // The clock follows the restored world, as a console load does.
        Torlavan4X.Core.Features.Driver.CoreDriverFeature.TryRestoreSimulationClock(ctx.Services, ctx.World);
        ctx.Logger?.Info("Stagecraft", $"load_fixture: restored '{name}' ({snapshot.EntityCount} entities).");

        return StageResult.Success(data: new { name, entityCount = snapshot.EntityCount, createdAt = snapshot.CreatedAt });
    }
}
