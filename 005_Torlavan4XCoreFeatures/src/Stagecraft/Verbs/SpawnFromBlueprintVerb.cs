/*
 * Implements the spawn_from_blueprint stage verb. An optional JSON overrides object becomes a map
 * from component id to raw JSON text. The catalog then spawns the named blueprint into the world
 * with those overrides, and the new entity is returned tagged with a kind read from its
 * components. A catalog miss surfaces as KeyNotFoundException or FileNotFoundException and becomes
 * a not-found failure; other exceptions are not caught here.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// spawn_from_blueprint — instantiate a catalog blueprint, optionally with per-component JSON
/// overrides, and report the spawned entity together with its inferred kind. Routes through the
/// engine's catalog rather than building the entity by hand. A blueprint the catalog doesn't know
/// yields a Failure, as does a blueprint that produces no entity.
/// </summary>
public sealed class SpawnFromBlueprintVerb : IStageAction
{
    public string Verb => "spawn_from_blueprint";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""required"": [""blueprintId""],
  ""properties"": {
    ""blueprintId"": { ""type"": ""string"", ""description"": ""Catalog blueprint id (e.g. \""sol.mars\"")."" },
    ""overrides"": { ""type"": ""object"", ""description"": ""Optional component-id → component-JSON overrides."" },
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var blueprintId = StageJson.GetString(args, "blueprintId");
        if (string.IsNullOrWhiteSpace(blueprintId))
            return StageResult.Failure("Missing required arg 'blueprintId'.");

        Dictionary<string, string>? overrides = null;
        // The object check comes first because JsonElement.TryGetProperty throws on elements that
        // are not objects. An 'overrides' value that is not an object is ignored, and null is
        // passed to the catalog.
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("overrides", out var overridesEl)
            && overridesEl.ValueKind == JsonValueKind.Object)
        {
            overrides = new Dictionary<string, string>();
            // Each value is kept as its raw JSON text, so {"a":{"b":5}} maps "a" to {"b":5}.
            foreach (var prop in overridesEl.EnumerateObject())
                overrides[prop.Name] = prop.Value.GetRawText();
        }

        IEntityRef entity;
        try
        {
            entity = ctx.Catalog.SpawnWithOverrides(blueprintId, ctx.World, overrides);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException)
        {
            return StageResult.Failure($"Blueprint '{blueprintId}' not found in the catalog.");
        }

        if (entity is null)
            return StageResult.Failure($"Blueprint '{blueprintId}' did not produce an entity.");

        var kind = InferKind(entity);
        ctx.Logger?.Info("Stagecraft", $"spawn_from_blueprint: spawned {entity.Id.Id} from '{blueprintId}'.");

        // The ref is rebuilt from the entity's numeric id with generation 0.
        return StageResult.Success(new[] { new StageEntityRef(new EntityId(entity.Id.Id, 0), kind) });
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so an entity with both FleetComponent
    /// and ShipInstance reports 'fleet'.
    /// </summary>
    private static string InferKind(IEntityRef entity)
    {
        if (entity.Has<FleetComponent>()) return "fleet";
        if (entity.Has<ShipInstance>()) return "ship";
        if (entity.Has<ColonyComponent>()) return "colony";
        if (entity.Has<CelestialBodyComponent>()) return "body";
        if (entity.Has<RaceComponent>()) return "race";
        return "entity";
    }
}
