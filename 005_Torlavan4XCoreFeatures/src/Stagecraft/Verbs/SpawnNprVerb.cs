/*
 * Implements the spawn_npr stage verb. It normalizes the optional philosophy, population, race
 * name and home-body arguments into an NpcCreationConfig, passes them to NprSpawner.Spawn and
 * reports the created race. Execute wraps the work so that any exception becomes a failure result
 * instead of escaping. An unknown philosophy id is rejected up front with the list of valid ids.
 * When no body id is given, a habitable uncolonized planet is picked automatically, and the call
 * fails if none exists.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.SpaceMasterSpawn;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// spawn_npr — create a <b>fully tickable</b> NPC race on an uncolonized body. Unlike
/// <c>spawn_from_blueprint race.npr</c>, this routes through <see cref="NprSpawner"/>, so the new
/// race gets <c>NpcDesignPhilosophyComponent</c> + a home colony and is picked up by the NPC systems.
/// </summary>
// DEPENDENCIES: Torlavan4X.Core.Features.SpaceMasterSpawn.NprSpawner; Torlavan4X.Core.Features.Npc.Data.NpcDesignPhilosophyRegistry; Torlavan4X.Core.Features.Npc.Data.NpcDesignPhilosophyDefinition; Torlavan4X.Core.Features.Npc.NpcCreationConfig; Torlavan.Api.World.IWorld.
public sealed class SpawnNprVerb : IStageAction
{
    public string Verb => "spawn_npr";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""properties"": {
    ""philosophy_id"": { ""type"": ""string"", ""description"": ""Optional NPR design philosophy id (see NpcDesignPhilosophyRegistry). Default: random."" },
    ""population_millions"": { ""type"": ""number"", ""description"": ""Starting population in millions (default 500, min 1)."" },
    ""race_name"": { ""type"": ""string"", ""description"": ""Optional race display name (default: generated)."" },
    ""body"": { ""type"": ""integer"", ""description"": ""Optional home body entity id. Default: auto-pick a habitable uncolonized planet."" },
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        try { return ExecuteCore(ctx, args); }
        catch (Exception ex)
        {
            // Log the full exception here; the verb failure only carries the message.
            ctx.Logger?.Warn("Stagecraft", $"spawn_npr threw: {ex}");
            // The failure text has the form 'spawn_npr failed: <exception type>: <message>'. This
            // also covers a throw from TryGetProperty when args is not a JSON object.
            return StageResult.Failure($"spawn_npr failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static StageResult ExecuteCore(StageContext ctx, JsonElement args)
    {
        var world = ctx.World;

        // Make sure the spawner's static registries are populated.
        if (ctx.Registry is not null)
            NprSpawner.Initialize(ctx.Registry);

        var philosophyId = StageJson.GetString(args, "philosophy_id");
        // An empty string counts as not given, so the philosophy is left to the spawner, which the
        // schema describes as random.
        if (philosophyId is "") philosophyId = null;

        // The default is 500 million. A numeric value is clamped to at least 1, so 0.2 or -50 both
        // become 1.0, while a non-numeric value keeps the default.
        var populationMillions = 500.0;
        if (args.TryGetProperty("population_millions", out var popEl) && popEl.ValueKind == JsonValueKind.Number)
            populationMillions = Math.Max(1.0, popEl.GetDouble());
        var raceName = StageJson.GetString(args, "race_name");
        if (raceName is "") raceName = null;

        if (philosophyId is not null)
        {
            // The registry is initialized before the id check so that both the lookup and the list
            // of available ids in the failure message have data.
            NpcDesignPhilosophyRegistry.Initialize();
            if (!NpcDesignPhilosophyRegistry.TryGetById(philosophyId, out _))
            {
                var ids = string.Join(", ", NpcDesignPhilosophyRegistry.GetAll().Select(p => p.Id));
                return StageResult.Failure($"Unknown philosophy_id '{philosophyId}'. Available: {ids}");
            }
        }

        EntityId body;
        // Only an integer that fits in a long is used as a body id, with generation 0. A string,
        // or a number such as 3.5, falls back to auto-picking.
        if (args.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.Number && bodyEl.TryGetInt64(out var bodyIdLong))
        {
            body = new EntityId(bodyIdLong, 0);
        }
        else
        {
            body = NprSpawner.FindUncolonizedPlanet(world);
            if (body == EntityId.Invalid)
                return StageResult.Failure("No uncolonized habitable planets found. Provide a body entity id, or run over a world with habitable bodies (start_game / import_aurora).");
        }

        var config = new NpcCreationConfig
        {
            PhilosophyId = philosophyId,
            PopulationMillions = populationMillions,
            RaceName = raceName,
        };

        // A new unseeded Random is created for each call, so repeated spawns with the same
        // arguments can differ.
        var result = NprSpawner.Spawn(world, GameSettingsComponent.AuroraDefaults, new Random(), config, body);

        ctx.Logger?.Info("Stagecraft",
            $"spawn_npr: created AI-active NPR race '{result.RaceName}' ({result.RaceEntityId.Id}) on body {body.Id} (philosophy={result.PhilosophyId}, pop={populationMillions}M).");

        // populationMillions in the data is the clamped request value.
        return StageResult.Success(
            createdRefs: new[] { new StageEntityRef(result.RaceEntityId, "race") },
            data: new
            {
                raceId = result.RaceEntityId.Id,
                raceName = result.RaceName,
                philosophyId = result.PhilosophyId,
                populationMillions,
                homeBodyId = body.Id,
                aiActive = true,
                messages = result.Messages,
                note = 
                    "NPR created with NpcDesignPhilosophyComponent + home colony — every NPC system (incl. Archon's director) now processes it. " +
                    "advance_time then inspect_npr to observe the stamped strategic directive.",
            });
    }
}
