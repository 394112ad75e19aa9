using System.Text.Json;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// teleport — move a fleet and keep <b>all</b> motion-driving components coherent.
///
/// <para>
/// <b>Why this verb exists rather than a raw <c>set_component</c> on <c>PositionComponent</c>:</b>
/// the fleet's live position is carried by several components:
/// </para>
/// <list type="bullet">
///   <item><c>FleetComponent.X/Y/SystemEntityId/OrbitBodyId</c> — the fleet's own position, system and the body it orbits.</item>
///   <item><c>PositionComponent.X/Y</c> (floats) — if present on the fleet, kept in step with FleetComponent.</item>
///   <item><c>OrbitComponent.Parent</c> — defines the system root; walked from the destination body
///         to find the system the fleet is placed in.</item>
/// </list>
/// A live teleport that wrote only one of these would leave the rest stale. This verb sets them
/// together so the result stays coherent.
/// </summary>
// DEPENDENCIES: Torlavan4X.Core.Components.FleetComponent; Torlavan4X.Core.Components.PositionComponent; Torlavan4X.Core.Components.OrbitComponent; Torlavan4X.Core.Features.Ship.Components.ShipFleetRef; Torlavan.Api.IWorld; Torlavan.Api.World.StageContext.
public sealed class TeleportVerb : IStageAction
{
    public string Verb => "teleport";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""properties"": {
    ""fleet"": { ""type"": ""string"", ""description"": ""Fleet name to teleport."" },
    ""ship"": { ""type"": ""string"", ""description"": ""Ship name/id — its owning fleet is teleported."" },
    ""id"": { ""type"": ""integer"", ""description"": ""Numeric fleet entity id to teleport."" },
    ""at"": { ""type"": ""object"", ""additionalProperties"": false, ""properties"": { ""x"": { ""type"": ""number"" }, ""y"": { ""type"": ""number"" } }, ""description"": ""Literal destination coordinates (intra-system; SystemEntityId unchanged)."" },
    ""body"": { ""type"": ""string"", ""description"": ""Destination body/colony name — fleet placed at its position + system."" },
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Target precedence is id, then fleet name, then ship; the first that resolves is used.
        var fleetId = ResolveTarget(ctx, args);
        if (fleetId == EntityId.Invalid)
            return StageResult.Failure("Provide exactly one target: 'fleet' (name), 'ship' (name/id), or 'id' (fleet entity id).");

        // The 'id' path skips any lookup, so this check is what rejects ids that are not fleets.
        var entity = ctx.World.GetEntity(fleetId);
        if (entity is null || !entity.Has<FleetComponent>())
            return StageResult.Failure($"Target entity {fleetId.Id} is not a fleet (or its fleet could not be resolved).");

        // Resolve the destination. Two forms:
        //   at:{x,y}            → literal coordinates, intra-system; SystemEntityId left as-is.
        //   body:<name>         → read that body's PositionComponent + walk OrbitComponent.Parent
        //                          to the root so the fleet's SystemEntityId points at the right
        //                          system.
        double targetX, targetY;
        // This stays false for the 'at' form, so SystemEntityId is left untouched there.
        var hasSystem = false;
        long systemEntityId = 0;
        // The body the fleet is left orbiting: the destination body, none for literal coordinates.
        long orbitBodyId = 0;

        // 'at' takes precedence over 'body' when both are present.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("at", out var atEl) && atEl.ValueKind == JsonValueKind.Object)
        {
            // Both coordinates must be present and finite; NaN or infinity fails.
            if (!TryReadCoord(atEl, "x", out targetX) || !TryReadCoord(atEl, "y", out targetY))
                return StageResult.Failure("'at' must be an object with numeric 'x' and 'y'.");
        }
        else
        {
            var bodyName = StageJson.GetString(args, "body");
            if (string.IsNullOrWhiteSpace(bodyName))
                return StageResult.Failure("Provide a destination: 'at' {x,y} or 'body' (name).");

            EntityId bodyId;
            try { bodyId = ctx.Lookup.GetBodyByName(bodyName); }
            catch (StageLookupException ex) { return StageResult.Failure(ex.Message); }
            if (bodyId == EntityId.Invalid) return StageResult.Failure($"No body found for '{bodyName}'.");

            var bodyEntity = ctx.World.GetEntity(bodyId);
            if (bodyEntity is null || !bodyEntity.Has<PositionComponent>())
                return StageResult.Failure($"Body '{bodyName}' has no position to teleport to.");

            var bodyPos = bodyEntity.Get<PositionComponent>();
            targetX = bodyPos.X;
            targetY = bodyPos.Y;
            orbitBodyId = bodyId.Id;

            // Walk the orbit-parent chain to find the root (system) entity.
            systemEntityId = FindSystemRoot(ctx.World, bodyId);
            // A root id of 0 or less leaves the fleet's system unchanged.
            hasSystem = systemEntityId > 0;
        }

        // Update the motion-bearing components together so they stay in step.
        ref var fleet = ref entity.Get<FleetComponent>();
        // The fleet is written back with Set after editing, together with PositionComponent below.
        fleet.X = targetX;
        fleet.Y = targetY;
        // Fleet movement keeps an orbiting fleet on its body, so the old body would pull it back.
        fleet.OrbitBodyId = orbitBodyId;
        if (hasSystem) fleet.SystemEntityId = systemEntityId;
        entity.Set(fleet);

        // PositionComponent is updated only when the fleet already has one; the teleport never
        // adds it.
        if (entity.Has<PositionComponent>())
        {
            var pos = entity.Get<PositionComponent>();
            // Values are narrowed to float, so large coordinates lose precision; for example,
            // 123456789.0 is stored as 123456792.
            pos.X = (float)targetX;
            pos.Y = (float)targetY;
            entity.Set(pos);
        }

        ctx.Logger?.Info("Stagecraft", $"teleport: fleet {fleetId.Id} → ({targetX}, {targetY})" + (hasSystem ? $" system {systemEntityId}." : "."));

        return StageResult.Success(
            touchedRefs: new[] { new StageEntityRef(fleetId, "fleet") },
            data: new { fleetId = fleetId.Id, x = targetX, y = targetY, systemEntityId = hasSystem ? systemEntityId : (long?)null });
    }

    private static EntityId ResolveTarget(StageContext ctx, JsonElement args)
    {
        var rawId = StageJson.GetInt(args, "id");
        // A missing or non-positive id falls through to name resolution.
        if (rawId is > 0) return new EntityId(rawId.Value, 0);

        var fleetArg = StageJson.GetString(args, "fleet");
        if (!string.IsNullOrWhiteSpace(fleetArg))
        {
            try
            {
                // Lookup errors are swallowed so a fleet name that fails still lets 'ship' be
                // tried.
                var id = ctx.Lookup.GetFleetByName(fleetArg);
                if (id != EntityId.Invalid) return id;
            }
            catch (StageLookupException) { /* fall through */ }
        }

        var shipArg = StageJson.GetString(args, "ship");
        if (!string.IsNullOrWhiteSpace(shipArg))
        {
            return ResolveFleetFromShip(ctx, shipArg!);
        }

        return EntityId.Invalid;
    }

    // A ship-targeted teleport actually moves the ship's owning fleet.
    // We teleport the FLEET, not the ship.
    private static EntityId ResolveFleetFromShip(StageContext ctx, string shipArg)
    {
        EntityId shipId;
        // A positive numeric string is taken as a ship id and anything else as a name substring,
        // so "12" never matches a ship named "12".
        if (long.TryParse(shipArg, out var rawId) && rawId > 0)
        {
            shipId = new EntityId(rawId, 0);
        }
        else
        {
            // With Limit 1, several partial matches resolve to whichever ship the query returns
            // first.
            var summaries = ctx.Lookup.Query(new EntityQuery { Kind = "ship", NameSubstring = shipArg, Limit = 1 });
            if (summaries.Count == 0) return EntityId.Invalid;
            shipId = summaries[0].Id;
        }

        var shipEntity = ctx.World.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>()) return EntityId.Invalid;
        var fleetEntityId = shipEntity.Get<ShipFleetRef>().FleetEntityId;
        return fleetEntityId > 0 ? new EntityId(fleetEntityId, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// This accepts a number or a numeric string in invariant culture; for example, "1,500.5"
    /// parses as 1500.5.
    /// </summary>
    private static bool TryReadCoord(JsonElement atProp, string name, out double value)
    {
        // The out value is 0 on every failure path.
        value = 0;
        if (!atProp.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetDouble(out value) && double.IsFinite(value);
        if (v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            return double.IsFinite(value);
        return false;
    }

    /// <summary>Walk the OrbitComponent.Parent chain until the root (no orbit / no parent).</summary>
    internal static long FindSystemRoot(IWorld world, EntityId entityId)
    {
        // 32 hops is comfortably more than any real star-system tree.
        var current = entityId;
        // The hop cap ends any orbit cycle; after 32 hops the entity reached is returned as the
        // root.
        for (var hops = 0; hops < 32; hops++)
        {
            var e = world.GetEntity(current);
            // A missing entity stops the walk, and the last id reached is returned.
            if (e is null) break;
            if (!e.Has<OrbitComponent>()) return current.Id;
            var parent = e.Get<OrbitComponent>().Parent;
            // Both a default and an Invalid parent mark the current entity as the root.
            if (parent == default || parent == EntityId.Invalid) return current.Id;
            current = parent;
        }
        return current.Id;
    }
}
