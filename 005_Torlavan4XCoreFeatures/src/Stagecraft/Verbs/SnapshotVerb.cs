using System.Text.Json;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// snapshot — capture the <b>current world state</b> under a transient in-memory handle.
/// Purely additive: freezes the live state without mutating it, so the same world can then
/// branch into many perturbed futures (this verb + <c>load</c> = counterfactual simulation).
///
/// Fixture store may be <c>null</c> in standalone harnesses that don't wire one up.
/// </summary>
public sealed class SnapshotVerb : IStageAction
{
    public string Verb => "snapshot";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""properties"": {
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // A null store fails before the snapshot is taken, so nothing is captured that could not
        // be saved.
        var store = ctx.Fixtures;
        if (store is null)
            return StageResult.Failure("No fixture store is configured.");

        var snapshot = ctx.World.CreateSnapshot();
        var handle = store.SaveTransient(snapshot);

        // Logger may be null; the null-conditional call skips logging instead of failing the verb.
        ctx.Logger?.Info("Stagecraft", $"snapshot: captured handle '{handle}' ({snapshot.EntityCount} entities).");

        // The handle is what a later load needs. Entity count and creation time are echoed so
        // callers can confirm they captured the world they expected.
        return StageResult.Success(data: new
        {
            handle,
            entityCount = snapshot.EntityCount,
            createdAt = snapshot.CreatedAt,
        });
    }
}
