using System.Text.Json;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Stagecraft;
using Torlavan.Api;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Stagecraft resolver verb — the non-mutating front door for stages that
/// need to act on resolved entities. Give it <c>names</c> (a list of human
/// names) and/or a <c>query</c> (an <see cref="EntityQuery"/>); each name
/// resolves through the kind-lookup cascade (fleet → colony → body →
/// ship_class → race). A name that resolves nowhere is skipped silently.
/// Optional <c>limit</c> caps total results (default 256, at most 1024).
/// </summary>
public sealed class LookupVerb : IStageAction
{
    /// <summary>
    /// Kinds eligible for the substring fallback; race is absent, so a race matches only by exact
    /// name through the cascade.
    /// </summary>
    private static readonly string[] SubstringKinds = { "fleet", "colony", "body", "ship_class" };

    /// <inheritdoc />
    public string Verb => "lookup";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "properties": {
            "names": { "type": "array", "items": { "type": "string" }, "description": "Names to resolve (kind cascade)." },
            "query": { "type": "object", "description": "EntityQuery (kind/owner/name-substring/position-box)." },
            "limit": { "type": "integer", "minimum": 1, "description": "Caps total results (default 256)." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Absent limit means 256; a larger request is held to 1024.
        int limit = StageJson.GetInt(args, "limit", fallback: 256, max: 1024);

        // Order: direct name hits first (in request order), then query hits.
        var deduped = new List<EntitySummary>();

        foreach (string name in StageJson.GetStringList(args, "names"))
        {
            // Checked before resolving, so names beyond the cap are never looked up.
            if (deduped.Count >= limit)
            {
                break;
            }
            // A name that resolves nowhere yields null and is dropped without an error.
            if (ResolveNameToSummary(ctx, name) is { } ok)
            {
                deduped.Add(ok);
            }
        }

        // A query that is absent or not a JSON object is ignored rather than rejected.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("query", out JsonElement queryEl)
            && queryEl.ValueKind == JsonValueKind.Object)
        {
            EntityQuery query;
            try
            {
                // Query parsing is shared with the destroy verb, so both verbs accept the same
                // query shape.
                query = DestroyVerb.ParseQuery(queryEl);
            }
            catch (StageLookupException parseEx)
            {
                // A malformed query fails the whole call, discarding any name hits already
                // collected.
                return StageResult.Failure(parseEx.Message);
            }
            // The query gets only the slots the names left over; with limit 10 and 7 name hits it
            // asks for 3, and with 10 name hits it is skipped.
            query.Limit = Math.Max(0, limit - deduped.Count);
            if (query.Limit > 0)
            {
                foreach (EntitySummary summary in ctx.Lookup.Query(query))
                {
                    // Guards against a query that returns more rows than its Limit asked for.
                    if (deduped.Count >= limit)
                    {
                        break;
                    }
                    // Query hits are not checked against name hits, so an entity found both ways
                    // appears twice.
                    deduped.Add(summary);
                }
            }
        }

        return StageResult.Success(null, null, deduped);
    }

    /// <summary>
    /// Kind-lookup cascade for one human name (fleet→colony→body→ship_class→race),
    /// returning the live summary on first hit, null if the name resolves
    /// nowhere. Resolver failures are caught: a miss here means "no entity of
    /// that kind has that name", not "abort the whole request".
    /// </summary>
    private static EntitySummary? ResolveNameToSummary(StageContext ctx, string name)
    {
        // Turns a resolver's lookup exception into Invalid so the cascade moves on to the next
        // kind.
        EntityId Try(Func<string, EntityId> resolver)
        {
            try
            {
                return resolver(name);
            }
            catch (StageLookupException)
            {
                return EntityId.Invalid;
            }
        }

        // Cascade order decides ties: a fleet and a colony with the same name resolve to the
        // fleet.
        EntityId id = Try(ctx.Lookup.GetFleetByName);
        if (id == EntityId.Invalid)
        {
            id = Try(ctx.Lookup.GetColonyByName);
        }
        if (id == EntityId.Invalid)
        {
            id = Try(ctx.Lookup.GetBodyByName);
        }
        if (id == EntityId.Invalid)
        {
            id = Try(ctx.Lookup.GetShipClassByName);
        }
        if (id == EntityId.Invalid)
        {
            id = Try(ctx.Lookup.GetRaceByName);
        }
        if (id == EntityId.Invalid)
        {
            // The kind-named resolvers above are exact-name lookups. Before
            // falling back to a ship query, try a substring match restricted
            // to fleet/colony/body/ship_class — a single hit resolves in place;
            // ambiguity or no match falls through to the ship query below.
            EntityId substringId = TryResolveBySubstring(ctx, name);
            if (substringId != EntityId.Invalid)
            {
                return ToSummary(ctx, substringId);
            }

            // Last resort: a ship query by substring.
            IReadOnlyList<EntitySummary> matches = ctx.Lookup.Query(new EntityQuery { Kind = "ship", NameSubstring = name, Limit = 1 });
            // Limit 1 keeps only the first ship match, so an ambiguous ship name still resolves to
            // one ship.
            return matches.Count > 0 ? matches[0] : null;
        }
        return ToSummary(ctx, id);
    }

    /// <summary>
    /// Substring lookup over <c>fleet</c>/<c>colony</c>/<c>body</c>/
    /// <c>ship_class</c>. Exactly one DISTINCT entity across those kinds →
    /// that entity's id; 0 or 2+ → <see cref="EntityId.Invalid"/>.
    /// </summary>
    private static EntityId TryResolveBySubstring(StageContext ctx, string name)
    {
        // Blank names are rejected here because an empty substring would match every entity of a
        // kind.
        if (string.IsNullOrWhiteSpace(name))
        {
            return EntityId.Invalid;
        }

        EntityId found = EntityId.Invalid;
        foreach (string kind in SubstringKinds)
        {
            // Limit 2 is enough to detect ambiguity; a third hit would change nothing.
            foreach (EntitySummary hit in ctx.Lookup.Query(new EntityQuery { Kind = kind, NameSubstring = name, Limit = 2 }))
            {
                if (found == EntityId.Invalid)
                {
                    // The same entity turning up under two kinds still counts as one match.
                    found = hit.Id;
                }
                else if (hit.Id != found)
                {
                    return EntityId.Invalid; // ambiguous across kinds/entities
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Builds a summary by kind classification (a fleet-bearing entity is a
    /// fleet even if it also has MetadataComponent).
    /// </summary>
    private static EntitySummary ToSummary(StageContext ctx, EntityId id)
    {
        IEntityRef? entity = ctx.World.GetEntity(id);
        string displayName = string.Empty;
        string kind = "entity";
        EntityId owner = EntityId.Invalid;
        double x = 0;
        double y = 0;

        if (entity != null)
        {
            // MetadataComponent name wins over the fleet's own name when both exist.
            if (entity.Has<MetadataComponent>())
            {
                displayName = entity.Get<MetadataComponent>().Name.ToString();
            }
            else if (entity.Has<FleetComponent>())
            {
                displayName = entity.Get<FleetComponent>().Name.ToString();
            }

            // The kind checks run in priority order, so an entity carrying several components is
            // classed by the first match.
            if (entity.Has<FleetComponent>())
            {
                FleetComponent fleet = entity.Get<FleetComponent>();
                kind = "fleet";
                // A fleet stores its owner as a raw race id, so it is wrapped here; a race is
                // treated as owning itself.
                owner = new EntityId(fleet.RaceEntityId);
                x = fleet.X;
                y = fleet.Y;
            }
            else if (entity.Has<ColonyComponent>())
            {
                kind = "colony";
                owner = entity.Get<ColonyComponent>().OwnerRaceId;
            }
            else if (entity.Has<CelestialBodyComponent>())
            {
                kind = "body";
            }
            else if (entity.Has<ShipClass>())
            {
                ShipClass shipClass = entity.Get<ShipClass>();
                kind = "ship_class";
                owner = shipClass.OwnerRaceId;
                if (displayName.Length == 0)
                {
                    displayName = shipClass.ClassName.ToString();
                }
            }
            else if (entity.Has<RaceComponent>())
            {
                kind = "race";
                owner = id;
            }

            // A PositionComponent overrides the fleet coordinates. Entities with neither keep 0,0.
            if (entity.Has<PositionComponent>())
            {
                PositionComponent pos = entity.Get<PositionComponent>();
                x = pos.X;
                y = pos.Y;
            }
        }

        // A missing entity still yields a summary: kind "entity", empty name, no owner.
        return new EntitySummary(id, kind, displayName, owner, x, y);
    }
}
