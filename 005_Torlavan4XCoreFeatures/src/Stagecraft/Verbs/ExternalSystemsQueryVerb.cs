/*
 * Lists every primary star as one system by scanning all CelestialBodyComponent entities and
 * keeping stars that JumpPointGenerationSystem.IsPrimaryStar accepts. Each entry carries the
 * entity id, the generated system index and stellar class when present, a galactic position, and a
 * display name.
 */
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Features.SystemGeneration.Systems;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

public sealed class ExternalSystemsQueryVerb : IStageAction
{
    public string Verb => "systems.query";

    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "playerId": { "type": "string", "description": "Injected by the external dispatcher." },
            "omniscient": { "type": "boolean", "description": "Injected by the external dispatcher." },
            "requestId": { "type": "string", "description": "Correlation id (Stagecraft)." }
          }
        }
        """);

    /// <summary>
    /// No arguments are read. The result lists every system, one per primary star, a scenario's
    /// and the generated ones alike, regardless of playerId or omniscient. Only generated systems
    /// have a system index and star class.
    /// </summary>
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var systems = new List<object>();
        // The order of entries follows ForEach iteration order; no sorting is applied.
        ctx.World.ForEach<CelestialBodyComponent>((id, ref body) =>
        {
            if (body.Type != CelestialType.Star || !JumpPointGenerationSystem.IsPrimaryStar(ctx.World, id))
                return;
            var entity = ctx.World.GetEntity(id);
            // sys is null when the entity cannot be fetched or has no GeneratedSystemComponent.
            GeneratedSystemComponent? sys = entity?.Has<GeneratedSystemComponent>() == true ? entity.Get<GeneratedSystemComponent>() : null;
            // Position stays at (0, 0) and name stays null when the entity lookup returns null.
            double x = 0, y = 0;
            string? name = null;
            if (entity is not null)
            {
                // The position is read through GalacticPosition.Get rather than directly from
                // PositionComponent.
                var pos = GalacticPosition.Get(entity);
                x = pos.X;
                y = pos.Y;
                // Uses the same name precedence as systems.detail: custom name first, then
                // metadata name.
                if (entity.Has<CustomNameComponent>())
                    name = entity.Get<CustomNameComponent>().CustomName.ToString();
                else if (entity.Has<MetadataComponent>())
                    name = entity.Get<MetadataComponent>().Name.ToString();
            }
            systems.Add(new
            {
                id = id.Id,
                systemIndex = sys?.SystemIndex,
                starClassId = sys?.StellarClassId.ToString(),
                posX = x,
                posY = y,
                name
            });
        });
        // The data is a bare list, so an empty world produces a successful empty array.
        return StageResult.Success(data: systems);
    }
}
