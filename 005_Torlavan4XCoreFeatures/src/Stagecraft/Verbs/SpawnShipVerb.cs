/*
 * Implements the spawn_ship stage verb. It resolves the player, ship class, colony and an optional
 * fleet name to entity ids, ensures the race's root admin command at that colony, and creates one
 * ship through ShipFactory. No world change happens until every lookup has succeeded. After
 * creation, the ship's ShipFleetRef is read back. The result lists the ship as a created ref, plus
 * the fleet when that ref names one.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// spawn_ship — create a single ship by class, optionally attaching it to an existing fleet.
/// Mirrors <see cref="SpawnFleetVerb"/>'s root admin-command seeding, and reports the fleet the
/// ship ended up in alongside the ship itself.
/// </summary>
public sealed class SpawnShipVerb : IStageAction
{
    public string Verb => "spawn_ship";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""required"": [""player"", ""class"", ""at""],
  ""properties"": {
    ""player"": { ""type"": ""string"", ""description"": ""Player name / player id / race name."" },
    ""class"": { ""type"": ""string"", ""description"": ""Ship class/design name."" },
    ""at"": { ""type"": ""string"", ""description"": ""Colony name (system + position context)."" },
    ""fleet"": { ""type"": ""string"", ""description"": ""Optional existing fleet name to add the ship to."" },
    ""name"": { ""type"": ""string"", ""description"": ""Optional ship name; auto-generated when omitted."" },
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var playerArg = StageJson.GetString(args, "player");
        var classArg = StageJson.GetString(args, "class");
        var atName = StageJson.GetString(args, "at");
        var fleetArg = StageJson.GetString(args, "fleet");
        var shipName = StageJson.GetString(args, "name");

        if (string.IsNullOrWhiteSpace(playerArg)) return StageResult.Failure("Missing required arg 'player'.");
        if (string.IsNullOrWhiteSpace(classArg)) return StageResult.Failure("Missing required arg 'class' (ship class name).");
        if (string.IsNullOrWhiteSpace(atName)) return StageResult.Failure("Missing required arg 'at' (colony name).");

        EntityId raceId, classId, colonyId;
        // This stays Invalid when no fleet is named, and Invalid is what CreateShip then receives
        // as fleetEntityId.
        var fleetId = EntityId.Invalid;
        try
        {
            raceId = ctx.Lookup.GetPlayerRace(playerArg);
            classId = ctx.Lookup.GetShipClassByName(classArg);
            colonyId = ctx.Lookup.GetColonyByName(atName);
            if (!string.IsNullOrWhiteSpace(fleetArg))
                fleetId = ctx.Lookup.GetFleetByName(fleetArg);
        }
        catch (StageLookupException ex)
        {
            // A lookup error carries its own message, and that message becomes the failure text
            // unchanged.
            return StageResult.Failure(ex.Message);
        }

        if (raceId == EntityId.Invalid) return StageResult.Failure($"No race found for '{playerArg}'.");
        if (classId == EntityId.Invalid) return StageResult.Failure($"No ship class found for '{classArg}'.");
        if (colonyId == EntityId.Invalid) return StageResult.Failure($"No colony found for '{atName}'.");
        // A named fleet that resolves to Invalid is an error, whereas with no fleet named, Invalid
        // is allowed through.
        if (!string.IsNullOrWhiteSpace(fleetArg) && fleetId == EntityId.Invalid) return StageResult.Failure($"No fleet found for '{fleetArg}'.");

        var adminCommand = AdminCommandSeedingSystem.EnsureRootAdminCommand(ctx.World, raceId, colonyId);
        // The default name is built from the race and class ids; for example, race 7 and class 42
        // give 'Ship-7-42', so repeated default spawns share a name.
        var name = string.IsNullOrWhiteSpace(shipName) ? $"Ship-{raceId.Id}-{classId.Id}" : shipName;

        var shipId = ShipFactory.CreateShip(ctx.World, ctx.Registry, raceId, classId, colonyId, name,
            ctx.GameTime.TotalTime, fleetEntityId: fleetId, adminCommandEntityId: adminCommand);

        // The fleet is read from the created ship rather than taken from fleetId, so the result
        // reflects the fleet recorded on the ship even when none was named.
        var assignedFleetId = ResolveShipFleetId(ctx.World, shipId);
        // The ship ref comes first, and the list holds at most two entries.
        var refs = new List<StageEntityRef>(2) { new(shipId, "ship") };
        if (assignedFleetId != EntityId.Invalid) refs.Add(new StageEntityRef(assignedFleetId, "fleet"));

        ctx.Logger?.Info("Stagecraft", $"spawn_ship: created ship {shipId.Id} (fleet {assignedFleetId.Id}).");

        return StageResult.Success(createdRefs: refs);
    }

    /// <summary>
    /// Returns Invalid when the ship entity is missing, has no ShipFleetRef, or records a fleet id
    /// of 0 or less; a stored id of 15 becomes EntityId(15, 0).
    /// </summary>
    private static EntityId ResolveShipFleetId(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipFleetRef>()) return EntityId.Invalid;
        var fleetEntityId = shipEntity.Get<ShipFleetRef>().FleetEntityId;
        return fleetEntityId > 0 ? new EntityId(fleetEntityId, 0) : EntityId.Invalid;
    }
}
