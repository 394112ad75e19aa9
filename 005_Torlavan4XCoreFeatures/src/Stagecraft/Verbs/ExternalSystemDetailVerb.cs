/*
 * Answers systems.detail for one id taken from systems.query, accepting it only if it is a star
 * that JumpPointGenerationSystem counts as primary. Generated systems list their bodies by
 * matching GeneratedBodyComponent.SystemIndex. For a scenario system with no
 * GeneratedSystemComponent, the bodies whose orbit root, found through
 * TeleportVerb.FindSystemRoot, is this star are listed instead. The result carries the star name,
 * the system index and class when they exist, and one entry per body with its position.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Features.SystemGeneration.Systems;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

public sealed class ExternalSystemDetailVerb : IStageAction
{
    public string Verb => "systems.detail";

    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "id": { "type": "integer", "description": "System (star) entity id from systems.query." },
            "playerId": { "type": "string" },
            "omniscient": { "type": "boolean" },
            "requestId": { "type": "string" }
          },
          "required": ["id"]
        }
        """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // id must be a JSON number; strings such as "42" are rejected here.
        if (!args.TryGetProperty("id", out var idEl)
            || idEl.ValueKind != JsonValueKind.Number)
            return StageResult.Failure("Missing required 'id' (system entity id from systems.query).");
        var id = new EntityId(idEl.GetInt64());
        var sysEntity = ctx.World.GetEntity(id);
        // A system is a primary star, as systems.query lists them; a scenario's has no generated data.
        if (sysEntity is null || !sysEntity.Has<CelestialBodyComponent>()
            || sysEntity.Get<CelestialBodyComponent>().Type != CelestialType.Star
            || !JumpPointGenerationSystem.IsPrimaryStar(ctx.World, id))
            return StageResult.Failure($"System entity {id.Id} not found.");
        // Null for a scenario system, which makes systemIndex and starClassId null in the result.
        GeneratedSystemComponent? sys = sysEntity.Has<GeneratedSystemComponent>() ? sysEntity.Get<GeneratedSystemComponent>() : null;

        var bodies = new List<object>();
        if (sys is null)
        {
            // A scenario's bodies are those whose orbits lead to its star.
            ctx.World.ForEach<CelestialBodyComponent>((bid, ref _) =>
            {
                // Excludes the star itself and any body whose root star is a different entity.
                if (bid.Id == id.Id || TeleportVerb.FindSystemRoot(ctx.World, bid) != id.Id) return;
                // A body without a PositionComponent is reported at (0, 0).
                var pos = ctx.World.GetEntity(bid) is { } e && e.Has<PositionComponent>() ? e.Get<PositionComponent>() : default;
                // Scenario bodies have no generation data, so bodyIndex, parentBodyIndex and
                // family are null.
                bodies.Add(new { id = bid.Id, bodyIndex = (int?)null, parentBodyIndex = (int?)null, family = (string?)null, posX = (double)pos.X, posY = (double)pos.Y });
            });
        }

        var targetIndex = sys?.SystemIndex;
        // Generated bodies belong to this system when their SystemIndex equals the star's
        // SystemIndex.
        ctx.World.ForEach<GeneratedBodyComponent>((bid, ref body) =>
        {
            if (body.SystemIndex != targetIndex) return;
            var posEntity = ctx.World.GetEntity(bid);
            double x = 0, y = 0;
            if (posEntity is not null && posEntity.Has<PositionComponent>())
            {
                var pos = posEntity.Get<PositionComponent>();
                x = pos.X;
                y = pos.Y;
            }
            bodies.Add(new
            {
                id = bid.Id,
                bodyIndex = body.BodyIndex,
                parentBodyIndex = body.ParentBodyIndex,
                family = body.Family.ToString(),
                posX = x,
                posY = y
            });
        });

        // A custom name takes precedence over the metadata name; with neither, name is null.
        var starName = sysEntity.Has<CustomNameComponent>()
            ? sysEntity.Get<CustomNameComponent>().CustomName.ToString()
            : sysEntity.Has<MetadataComponent>() ? sysEntity.Get<MetadataComponent>().Name.ToString() : null;

        return StageResult.Success(data: new
        {
            systemId = id.Id,
            systemIndex = sys?.SystemIndex,
            starClassId = sys?.StellarClassId.ToString(),
            name = starName,
            bodyCount = bodies.Count,
            bodies
        });
    }
}
