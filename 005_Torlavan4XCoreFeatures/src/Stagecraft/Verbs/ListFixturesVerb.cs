/*
 * Answers list_fixtures by asking the context's fixture store for its names and returning them
 * with their count.
 */
using System.Text.Json;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Lists the names of the fixtures persisted by <see cref="SaveFixtureVerb"/>, in name order.
/// Read-only.
/// </summary>
public sealed class ListFixturesVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "list_fixtures";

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
        // Without a store the verb fails instead of returning an empty list.
        if (store is null)
        {
            return StageResult.Failure("No fixture store is configured.");
        }

        // Contents and order come from the store's List. The verb adds only the count.
        IReadOnlyList<string> names = store.List();
        return StageResult.Success(data: new { fixtures = names, count = names.Count });
    }
}
