/*
 * Implements the destroy stage verb. Execute picks one of three paths, by id, by name or by query,
 * checked in that order. The id path first confirms the entity exists through GetEntity. The name
 * path uses ResolveAnyByName, which walks the lookup service across several entity kinds. The
 * query path builds an EntityQuery with ParseQuery and destroys each match the lookup returns.
 * Every path reports the removed entities as touched refs in a StageResult; ResolveAnyByName and
 * ParseQuery are internal so other verbs in the assembly can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>destroy</c> — remove one or more entities from the shared <c>TheWorld</c>.
///
/// Arguments:
/// - <c>id</c> (int, optional): destroy a specific entity by id.
/// - <c>name</c> (string, optional): resolve and destroy an entity by name.
/// - <c>query</c> (object, optional): destroy all entities matching a <see cref="EntityQuery"/>.
///
/// The first present of <c>id</c>/<c>name</c>/<c>query</c> is used. When <c>query</c>
/// is used, up to <see cref="QueryDestroyCap"/> entities are destroyed per call.
///
/// Uses <see cref="IWorld.DestroyEntity"/>.
/// </summary>
public sealed class DestroyVerb : IStageAction
{
    /// <summary>Safety limit for query-based destruction.</summary>
    public const int QueryDestroyCap = 1000;

    /// <inheritdoc />
    public string Verb => "destroy";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema(
        """
        {
          "type": "object",
          "additionalProperties": false,
          "properties": {
            "id": { "type": "integer", "description": "Numeric entity id to destroy." },
            "name": { "type": "string", "description": "Entity name to resolve and destroy (kind cascade)." },
            "query": { "type": "object", "description": "EntityQuery (kind/owner/name-substring/position-box) — all matches destroyed." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Prioritize explicit id over name over query.
        int? id = StageJson.GetInt(args, "id");
        // Only a positive id selects this path; a missing, zero or negative id falls through to
        // the name check, so { id: 0, name: "X" } destroys by name.
        if (id is > 0)
            return DestroyById(ctx, id.Value);

        string? name = StageJson.GetString(args, "name");
        if (!string.IsNullOrWhiteSpace(name))
            return DestroyByName(ctx, name);

        // query must be a JSON object; a query given as a string or array does not raise an error
        // here but falls through to the failure below.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("query", out JsonElement queryParam) &&
            queryParam.ValueKind == JsonValueKind.Object)
        {
            return DestroyByQuery(ctx, queryParam);
        }

        // Reached when none of the three selectors is usable. When several are usable, the extra
        // ones are ignored rather than rejected.
        return StageResult.Failure("Provide exactly one of: 'id', 'name', or 'query'.");
    }

    // ---------------------------------------------------- by id

    private static StageResult DestroyById(StageContext ctx, long id)
    {
        // Builds the id with 0 as its second component; callers supply only the numeric part.
        var entityId = new EntityId(id, 0);

        IEntityRef? entity;
        // GetEntity throwing ArgumentException or InvalidOperationException is handled like a null
        // result, so such an id yields the 'does not exist' failure rather than an exception.
        try
        {
            entity = ctx.World.GetEntity(entityId);
        }
        catch (ArgumentException)
        {
            entity = null;
        }
        catch (InvalidOperationException)
        {
            entity = null;
        }

        if (entity is null)
            return StageResult.Failure($"Entity {id} does not exist.");

        ctx.World.DestroyEntity(entityId);
        ctx.Logger?.Info("Stagecraft", $"destroy: removed entity {id}.");

        return StageResult.Success(
            createdRefs: null,
            touchedRefs: new[] { new StageEntityRef(entityId, "entity") });
    }

    // ------------------------------------------------------ by name

    private static StageResult DestroyByName(StageContext ctx, string name)
    {
        // The resolved id may be a fleet, colony, body, ship class, race or ship; whatever kind it
        // is gets destroyed.
        EntityId entityId = ResolveAnyByName(ctx, name);
        if (entityId == EntityId.Invalid)
            return StageResult.Failure($"No entity found for name '{name}'.");

        // Any exception from DestroyEntity becomes a failure result carrying its message, so a
        // failed destroy comes back as a result.
        try
        {
            ctx.World.DestroyEntity(entityId);
        }
        catch (Exception ex)
        {
            return StageResult.Failure($"Failed to destroy '{name}' ({entityId.Id}): {ex.Message}");
        }

        ctx.Logger?.Info("Stagecraft", $"destroy: removed '{name}' (entity {entityId.Id}).");

        return StageResult.Success(
            createdRefs: null,
            touchedRefs: new[] { new StageEntityRef(entityId, "entity") });
    }

    /// <summary>
    /// Resolve a name to an entity id, trying fleet → colony → body → ship class → race,
    /// then falling back to a ship name-substring query.
    /// </summary>
    internal static EntityId ResolveAnyByName(StageContext ctx, string name)
    {
        // Try each kind in deterministic precedence order; swallow not-found where appropriate.
        EntityId TryGet(Func<string, EntityId> resolver)
        {
            // Only StageLookupException is mapped to Invalid; any other exception from a resolver
            // propagates to the caller.
            try { return resolver(name); }
            catch (StageLookupException) { return EntityId.Invalid; }
        }

        // Kinds are tried in a fixed order and the first hit wins, so a name shared by a fleet and
        // a colony resolves to the fleet.
        EntityId id = TryGet(ctx.Lookup.GetFleetByName);
        if (id != EntityId.Invalid) return id;

        id = TryGet(ctx.Lookup.GetColonyByName);
        if (id != EntityId.Invalid) return id;

        id = TryGet(ctx.Lookup.GetBodyByName);
        if (id != EntityId.Invalid) return id;

        id = TryGet(ctx.Lookup.GetShipClassByName);
        if (id != EntityId.Invalid) return id;

        id = TryGet(ctx.Lookup.GetRaceByName);
        if (id != EntityId.Invalid) return id;

        // Fall back to a name-substring ship query.
        var summaries = ctx.Lookup.Query(new EntityQuery { Kind = "ship", NameSubstring = name, Limit = 1 });
        // With Limit 1 only the first ship the lookup returns whose name contains the text is
        // used; for example "Alpha", matching none of the earlier kinds, could select a ship named
        // "Alpha Two".
        return summaries.Count > 0 ? summaries[0].Id : EntityId.Invalid;
    }

    // -------------------------------------------------- by query

    private static StageResult DestroyByQuery(StageContext ctx, JsonElement queryProp)
    {
        EntityQuery query;
        try
        {
            // A StageLookupException thrown while parsing becomes a failure result with its
            // message.
            query = ParseQuery(queryProp);
        }
        catch (StageLookupException ex)
        {
            return StageResult.Failure(ex.Message);
        }

        // Overwrites any 'limit' parsed from the query, so each call asks the lookup for up to
        // QueryDestroyCap matches; further matches need another call.
        query.Limit = QueryDestroyCap;

        IReadOnlyList<EntitySummary> summaries = ctx.Lookup.Query(query);
        // No matches counts as success, and only this case sets data, with a destroyed count of 0.
        if (summaries.Count == 0)
            return StageResult.Success(touchedRefs: null, data: new { destroyed = 0 });

        var touched = new List<StageEntityRef>(summaries.Count);
        foreach (var summary in summaries)
        {
            // Each match is recorded with the kind its summary reports, not the generic "entity"
            // used by the id and name paths.
            ctx.World.DestroyEntity(summary.Id);
            touched.Add(new StageEntityRef(summary.Id, summary.Kind));
        }

        ctx.Logger?.Info("Stagecraft", $"destroy: removed {touched.Count} entity/entities from query.");

        return StageResult.Success(touchedRefs: touched);
    }

    // ------------------------------------------------- query parse

    internal static EntityQuery ParseQuery(JsonElement queryProp)
    {
        var q = new EntityQuery();

        // Fields of the wrong JSON type are skipped silently, leaving that filter unset.
        if (queryProp.TryGetProperty("kind", out JsonElement k) && k.ValueKind == JsonValueKind.String)
            q.Kind = k.GetString();
        if (queryProp.TryGetProperty("name", out JsonElement nm) && nm.ValueKind == JsonValueKind.String)
            q.NameSubstring = nm.GetString();
        if (queryProp.TryGetProperty("owner", out JsonElement ow))
        {
            // owner must be a positive whole number that fits in a long; 0, negatives, fractions
            // and strings leave OwnerRaceId unset.
            if (ow.ValueKind == JsonValueKind.Number && ow.TryGetInt64(out long ownerId) && ownerId > 0)
                q.OwnerRaceId = new EntityId(ownerId, 0);
        }
        if (queryProp.TryGetProperty("limit", out JsonElement lm))
        {
            // limit is kept only when it is a positive int32; DestroyByQuery replaces it
            // afterwards with QueryDestroyCap.
            if (lm.ValueKind == JsonValueKind.Number && lm.TryGetInt32(out int lim) && lim > 0)
                q.Limit = lim;
        }
        return q;
    }
}
