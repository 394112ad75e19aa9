/*
 * Implements the spawn_fleet stage verb. It reads the player, colony, ship class, ship count and
 * an optional name from the JSON args and resolves them to entity ids through the lookup service.
 * It then creates one fleet and the requested ships directly in the world. Validation runs in two
 * passes: blank arguments first, then lookups that either throw StageLookupException or return
 * EntityId.Invalid. Every failure returns before anything is written to the world. The root admin
 * command is ensured first because its id is handed to the fleet and to each ship, and the result
 * lists the fleet and then every ship as created refs.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// spawn_fleet — create a fleet entity at a colony + N ships of a given class. Bypasses the natural
/// fleet-generation tick by calling <see cref="AdminCommandSeedingSystem.EnsureRootAdminCommand"/>
/// and <see cref="FleetFactory.CreateFleet"/> directly.
/// </summary>
// DEPENDENCIES: Torlavan4X.Core.Features.Ship.FleetFactory; Torlavan4X.Core.Features.Ship.ShipFactory; Torlavan4X.Core.Features.Ship.Systems.AdminCommandSeedingSystem; Torlavan.Api.EntityId; Torlavan.Api.IWorld
public sealed class SpawnFleetVerb : IStageAction
{
    public string Verb => "spawn_fleet";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""required"": [""player"", ""at"", ""ships"", ""class""],
  ""properties"": {
    ""player"": { ""type"": ""string"", ""description"": ""Player name, player entity id, or race name."" },
    ""at"": { ""type"": ""string"", ""description"": ""Colony name (e.g. \""Earth\"")."" },
    ""ships"": { ""type"": ""integer"", ""minimum"": 1 },
    ""class"": { ""type"": ""string"", ""description"": ""Ship class/design name."" },
    ""name"": { ""type"": ""string"", ""description"": ""Optional fleet display name."" },
    ""requestId"": { ""type"": ""string"", ""description"": ""Optional correlation id for the stage.result event."" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var playerArg = StageJson.GetString(args, "player");
        var atName = StageJson.GetString(args, "at");
        var classArg = StageJson.GetString(args, "class");
        var name = StageJson.GetString(args, "name");
        var shipCount = StageJson.GetInt(args, "ships", 0, int.MaxValue);

        // Blank strings and a count under 1 are rejected before any lookup runs, so bad input
        // never reaches the world.
        if (string.IsNullOrWhiteSpace(playerArg)) return StageResult.Failure("Missing required arg 'player'.");
        if (string.IsNullOrWhiteSpace(atName)) return StageResult.Failure("Missing required arg 'at' (colony name).");
        if (shipCount < 1) return StageResult.Failure("'ships' must be an integer ≥ 1.");
        if (string.IsNullOrWhiteSpace(classArg)) return StageResult.Failure("Missing required arg 'class' (ship class name).");

        EntityId raceId, colonyId, classId;
        try
        {
            raceId = ctx.Lookup.GetPlayerRace(playerArg);
            colonyId = ctx.Lookup.GetColonyByName(atName);
            classId = ctx.Lookup.GetShipClassByName(classArg);
        }
        catch (StageLookupException ex)
        {
            // A lookup error carries its own message, and that message becomes the failure text
            // unchanged.
            return StageResult.Failure(ex.Message);
        }

        if (raceId == EntityId.Invalid) return StageResult.Failure($"No race found for '{playerArg}'.");
        if (colonyId == EntityId.Invalid) return StageResult.Failure($"No colony found for '{atName}'.");
        if (classId == EntityId.Invalid) return StageResult.Failure($"No ship class found for '{classArg}'.");

        var adminCommand = AdminCommandSeedingSystem.EnsureRootAdminCommand(ctx.World, raceId, colonyId);
        // Without a name, the fleet is called 'TF' plus the race id; for example, race 7 gives 'TF
        // 7'.
        var fleetName = string.IsNullOrWhiteSpace(name) ? $"TF {raceId.Id}" : name;
        var fleetId = FleetFactory.CreateFleet(ctx.World, fleetName, raceId, adminCommand, colonyId);

        // The fleet ref goes first, followed by one ref per ship in creation order, and the
        // capacity matches that count.
        var refs = new List<StageEntityRef>(shipCount + 1) { new(fleetId, "fleet") };
        // All ships share one creation time, which is read once before the loop.
        var now = ctx.GameTime.TotalTime;
        for (var i = 0; i < shipCount; i++)
        {
            // D3 pads the one-based index to at least three digits, so the first ship of 'TF 7' is
            // 'TF 7-001' and the twelfth is 'TF 7-012'.
            var shipName = $"{fleetName}-{i + 1:D3}";
            var shipId = ShipFactory.CreateShip(ctx.World, ctx.Registry, raceId, classId, colonyId,
                shipName, now, fleetEntityId: fleetId, adminCommandEntityId: adminCommand);
            refs.Add(new StageEntityRef(shipId, "ship"));
        }

        ctx.Logger?.Info("Stagecraft", $"spawn_fleet: created fleet {fleetId.Id} + {shipCount} ship(s) for race {raceId.Id} at '{atName}'.");

        return StageResult.Success(createdRefs: refs);
    }
}
