/*
 * Takes a snapshot of the current world and gives it to the fixture store under the name the
 * caller chooses, then returns the entity count and creation time so the caller can confirm what
 * was stored. When the name is `__scenario_start`, this is the fixture that the reset verb loads.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Snapshots the <see cref="IWorld"/> and persists it under a caller-chosen
/// name via the fixture store. Probe-affecting (reads the world).
/// </summary>
public sealed class SaveFixtureVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "save_fixture";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["name"],
          "properties": {
            "name": { "type": "string", "minLength": 1, "description": "Fixture name (persisted to the fixtures/ directory). Overwrites an existing fixture of the same name." },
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

        // A name made only of whitespace is rejected here, even though the schema asks only for a
        // non-empty string.
        string name = StageJson.GetString(args, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return StageResult.Failure("Missing required argument 'name'.");
        }

        // The snapshot is taken once and reused, so the saved fixture, the log line and the
        // returned count all describe the same capture.
        WorldSnapshot snapshot = ctx.World.CreateSnapshot();
        store.Save(name, snapshot);
        ctx.Logger?.Info("Stagecraft", $"save_fixture: saved '{name}' ({snapshot.EntityCount} entities).");

        return StageResult.Success(data: new { name, entityCount = snapshot.EntityCount, createdAt = snapshot.CreatedAt });
    }
}
