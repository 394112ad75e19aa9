/*
 * Implements fleet.move, which appends one movement waypoint to a fleet's route. Execute resolves
 * and validates the fleet and its owner the same way the other external verbs do. It then takes
 * the destination either from literal at coordinates or from the current position of a named body.
 * WaypointCreationSupport supplies the fleet's next order index and creates the waypoint entity,
 * so the new point follows the existing ones. systemBodyId stays 0 for literal coordinates, and
 * the result reports it as null in that case.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>fleet.move</c> (Stagecraft) — add a move waypoint for a fleet
/// (by name or id) to a literal position or a named body.
///
/// Arguments: <c>{ fleet|id, at? : {x,y}, body? }</c> — <c>at</c> is used when present,
/// otherwise <c>body</c>. Waypoint entity creation is delegated to
/// <see cref="WaypointCreationSupport"/>; the waypoint is appended after the fleet's
/// existing waypoints.
///
/// <para>This only reads its arguments and mutates the world through
/// <see cref="StageContext.World"/>.</para>
/// </summary>
public sealed class ExternalFleetMoveVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "fleet.move";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema(
        """
        {
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "fleet": { "type": "string", "description": "Fleet name to move." },
            "id": { "type": "integer", "description": "Fleet entity id." },
            "at": { "type": "object", "additionalProperties": false, "properties": { "x": { "type": "number" }, "y": { "type": "number" } }, "description": "Literal destination coordinates." },
            "body": { "type": "string", "description": "Destination body/colony name (position + system)." },
            "playerId": { "type": "string" },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        EntityId fleetId = ResolveFleet(ctx, args);
        if (fleetId == EntityId.Invalid)
            return StageResult.Failure("Provide exactly one fleet target: 'fleet' (name) or 'id' (fleet entity id).");

        IEntityRef? fleet = ctx.World.GetEntity(fleetId);
        if (fleet is null || !fleet.Has<FleetComponent>())
            return StageResult.Failure($"Target entity {fleetId.Id} is not a fleet.");

        // The fleet's race must appear in the human-owned set, which is recomputed from the world
        // on each call.
        if (!ExternalCommandOwnership.ResolveCommandRaceIds(ctx.World)
                .Contains(fleet.Get<FleetComponent>().RaceEntityId))
            return StageResult.Failure("forbidden: fleet is not owned by the bound player.");

        // 0 means no body; only the body branch sets it, and the result reports 0 as null.
        long systemBodyId = 0;
        double x, y;

        // When at is an object it takes precedence; a malformed at fails here and does not fall
        // back to body, even if body is given.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("at", out JsonElement atProp) &&
            atProp.ValueKind == JsonValueKind.Object)
        {
            // Both coordinates must be finite numbers; because of short-circuiting, a bad x is
            // reported before y is read.
            if (!TryReadCoord(atProp, "x", out x) || !TryReadCoord(atProp, "y", out y))
                return StageResult.Failure("'at' must be an object with numeric 'x' and 'y'.");
        }
        else
        {
            string? bodyName = StageJson.GetString(args, "body");
            if (string.IsNullOrWhiteSpace(bodyName))
                return StageResult.Failure("Provide a destination: 'at' {x,y} or 'body' (name).");

            EntityId bodyId;
            try
            {
                // A lookup exception becomes a failure with its message; an Invalid result gets
                // its own failure below.
                bodyId = ctx.Lookup.GetBodyByName(bodyName);
            }
            catch (StageLookupException ex)
            {
                return StageResult.Failure(ex.Message);
            }

            if (bodyId == EntityId.Invalid)
                return StageResult.Failure($"No body found for '{bodyName}'.");

            // The destination is the body's PositionComponent X and Y at the moment of the call,
            // passed to the waypoint as plain numbers along with the body id.
            IEntityRef? body = ctx.World.GetEntity(bodyId);
            if (body is null || !body.Has<PositionComponent>())
                return StageResult.Failure($"Body '{bodyName}' has no position.");

            PositionComponent pos = body.Get<PositionComponent>();
            x = pos.X;
            y = pos.Y;
            systemBodyId = bodyId.Id;
        }

        // The index is resolved before creation so the new waypoint comes after any the fleet
        // already has.
        int nextOrderIndex = WaypointCreationSupport.ResolveNextWaypointOrderIndex(ctx.World, fleetId);
        EntityId waypointId = WaypointCreationSupport.CreateWaypoint(ctx.World, fleetId, nextOrderIndex, systemBodyId, x, y);

        ctx.Logger?.Info("Stagecraft", $"fleet.move: fleet {fleetId.Id} → ({x}, {y}) waypoint {waypointId.Id}.");

        return StageResult.Success(
            createdRefs: new[] { new StageEntityRef(waypointId, "waypoint") },
            touchedRefs: new[] { new StageEntityRef(fleetId, "fleet") },
            data: new { fleet = fleetId.Id, waypoint = waypointId.Id, x, y, systemBodyId = systemBodyId == 0 ? (long?)null : systemBodyId });
    }

    private static EntityId ResolveFleet(StageContext ctx, JsonElement args)
    {
        int? id = StageJson.GetInt(args, "id");
        // A positive id takes precedence over the name and is built with second component 0
        // without any lookup.
        if (id is > 0)
            return new EntityId(id.Value, 0);

        string? fleetName = StageJson.GetString(args, "fleet");
        if (!string.IsNullOrWhiteSpace(fleetName))
        {
            try
            {
                // Lookup exceptions are swallowed, so an unknown name gets the generic
                // missing-target failure.
                EntityId resolved = ctx.Lookup.GetFleetByName(fleetName);
                if (resolved != EntityId.Invalid)
                    return resolved;
            }
            catch (StageLookupException)
            {
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Fails for a missing property, a non-number, or a non-finite double; callers ignore value
    /// whenever it returns false.
    /// </summary>
    private static bool TryReadCoord(JsonElement atProp, string name, out double value)
    {
        value = 0.0;
        if (!atProp.TryGetProperty(name, out JsonElement el))
            return false;
        return el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out value) && double.IsFinite(value);
    }
}
