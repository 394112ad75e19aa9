using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Restores the <see cref="IWorld"/> from a transient snapshot (registered via
/// <see cref="SnapshotVerb"/>) identified by an opaque handle.
/// Probe-affecting (the World is mutated).
/// Transient handles are process-scoped: after a server restart they all fail
/// explicitly, so callers fall back to <c>save_fixture</c>-persisted fixtures.
/// </summary>
public sealed class RestoreVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "restore";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["handle"],
          "properties": {
            "handle": { "type": "string", "description": "Opaque handle returned by a prior 'snapshot' call." },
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

        string handle = StageJson.GetString(args, "handle");
        // A blank handle is rejected before the store is touched.
        if (string.IsNullOrWhiteSpace(handle))
        {
            return StageResult.Failure("Missing required argument 'handle' (the opaque id returned by a prior 'snapshot' call).");
        }

        // Transient snapshots live only in this process, so a handle from before a restart always
        // misses here.
        WorldSnapshot? snapshot = store.LoadTransient(handle);
        if (snapshot is null)
        {
            // The message points to save_fixture, because a restart loses every handle.
            return StageResult.Failure(
                $"No transient snapshot for handle '{handle}'. Handles are process-scoped and lost on restart; use 'save_fixture' for durability.");
        }

        // This mutates the live world in place; every existing entity is replaced by the snapshot
        // contents.
        ctx.World.RestoreSnapshot(snapshot);
        // The clock follows the restored world, as a console load does.
        Torlavan4X.Core.Features.Driver.CoreDriverFeature.TryRestoreSimulationClock(ctx.Services, ctx.World);
        ctx.Logger?.Info("Stagecraft", $"restore: restored handle '{handle}' ({snapshot.EntityCount} entities).");

        // The handle is echoed back and stays usable, so the same snapshot can be restored more
        // than once.
        return StageResult.Success(data: new { handle, entityCount = snapshot.EntityCount, createdAt = snapshot.CreatedAt });
    }
}
