/*
 * Validates colony waypoint orders for fleets and converts their action payloads to and from JSON.
 * Both order validators first run the shared fleet preflight check, which confirms the fleet
 * exists, carries FleetComponent and the action is load or unload. They then defer to
 * ColonistTransferCommand and rewrap its outcome as a ColonyValidationResult.
 */
using System.Text.Json;
using Torlavan4X.Core.Features.Colony;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static class ColonyWaypointSupport
{
    public const string EstablishColonyActionId = "establish_colony";
    public const string LoadColonistsActionId = "load_colonists";
    public const string UnloadColonistsActionId = "unload_colonists";
    public const string AbandonColonyActionId = "abandon_colony";

    /// <summary>
    /// Only load and unload action types pass; any other value makes the preflight check fail.
    /// </summary>
    public static bool IsColonyAction(int actionType) =>
        actionType == FleetWaypointActionType.LoadColonists
            || actionType == FleetWaypointActionType.UnloadColonists;

    public static string SerializePayload(in ColonyWaypointActionPayload payload)
    {
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Yields false and a default result for null, empty or whitespace text and for malformed JSON;
    /// only JsonException is caught.
    /// </summary>
    public static bool TryDeserializePayload(string? payload, out ColonyWaypointActionPayload result)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            result = default;
            return false;
        }

        try
        {
            result = JsonSerializer.Deserialize<ColonyWaypointActionPayload>(payload);
            return true;
        }
        catch (JsonException)
        {
            result = default;
            return false;
        }
    }

    public static ColonyValidationResult ValidateFleetCanPerformAction(IWorld world, EntityId fleetId, int actionType)
    {
        // The lookup keeps only Id and zeroes the second field, so EntityId(7, 3) is looked up as
        // EntityId(7, 0).
        var normalizedFleetId = fleetId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(fleetId.Id, 0);

        var fleet = normalizedFleetId != EntityId.Invalid
            ? world.GetEntity(normalizedFleetId)
            : null;
        // Messages quote the caller's Id, not the normalized one.
        if (fleet is null)
            return ColonyValidationResult.Fail($"Fleet {fleetId.Id} was not found.");
        if (!fleet.Has<FleetComponent>())
            return ColonyValidationResult.Fail($"Entity {fleetId.Id} is not a fleet.");
        // The checks run in order and the first failure is returned: a missing fleet is reported
        // before a non-fleet entity, and that before a wrong action type.
        if (!IsColonyAction(actionType))
            return ColonyValidationResult.Fail($"Action type {actionType} is not a colony waypoint action.");

        return ColonyValidationResult.Ok();
    }

    public static ColonyValidationResult ValidateLoadColonistsOrder(
        IWorld world,
        EntityId fleetId,
        EntityId bodyId,
        long? requestedIndividuals = null)
    {
        var preflight = ValidateFleetCanPerformAction(world, fleetId, FleetWaypointActionType.LoadColonists);
        if (!preflight.Success)
            return preflight;

        // A null requestedIndividuals is passed through unchanged.
        var validation = ColonistTransferCommand.ValidateLoadColonists(
            world,
            fleetId,
            bodyId,
            requestedIndividuals);

        // Only the message is carried over from the transfer validation result.
        return validation.Success
            ? ColonyValidationResult.Ok()
            : ColonyValidationResult.Fail(validation.Message);
    }

    public static ColonyValidationResult ValidateUnloadColonistsOrder(
        IWorld world,
        EntityId fleetId,
        EntityId bodyId)
    {
        var preflight = ValidateFleetCanPerformAction(world, fleetId, FleetWaypointActionType.UnloadColonists);
        if (!preflight.Success)
            return preflight;

        // Unload takes no count, unlike load.
        var validation = ColonistTransferCommand.ValidateUnloadColonists(world, fleetId, bodyId);
        return validation.Success
            ? ColonyValidationResult.Ok()
            : ColonyValidationResult.Fail(validation.Message);
    }
}
