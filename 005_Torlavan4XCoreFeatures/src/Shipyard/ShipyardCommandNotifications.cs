/*
 * Sends shipyard-related messages to a single client connection through
 * `featureContext.Network.SendToConnection`. It covers warning and success toasts, a structured
 * command error, and snapshots of a shipyard or build-task entity after an action. A validation
 * error produces two messages: a toast and a `Shipyard.CommandError` carrying code, message and
 * field. The state publishers look the entity up in the world. If the lookup returns null, they
 * send a reduced message holding only the action and the id. Otherwise they flatten the component
 * into an anonymous object, converting entity ids with `CreateEntityPayload` and enums to their
 * names.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard;

internal static class ShipyardCommandNotifications
{
    /// <summary>
    /// The toast goes out first, with the fixed title "Shipyard". The separate `CommandError`
    /// message then gives the client the code and the offending field, which the toast alone does
    /// not carry.
    /// </summary>
    internal static void SendValidationError(IFeatureContext featureContext, string connectionId, ValidationError error)
    {
        SendErrorToast(featureContext, connectionId, "Shipyard", error.Message);
        featureContext.Network.SendToConnection(connectionId, "Shipyard.CommandError", new
        {
            code = error.Code,
            message = error.Message,
            field = error.Field,
        });
    }

    internal static void SendErrorToast(IFeatureContext featureContext, string connectionId, string title, string message)
    {
        // The id is "shipyard_" followed by the GUID in "N" format (32 hex digits, no hyphens), so
        // every toast gets a distinct id. The timestamp is in Unix milliseconds, UTC.
        featureContext.Network.SendToConnection(connectionId, "Toast.Show", new ToastDto
        {
            Id = $"shipyard_{Guid.NewGuid():N}",
            Severity = "warning",
            Title = title,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
    }

    /// <summary>
    /// Identical in shape to `SendErrorToast` except for the "success" severity.
    /// </summary>
    internal static void SendSuccessToast(IFeatureContext featureContext, string connectionId, string title, string message)
    {
        featureContext.Network.SendToConnection(connectionId, "Toast.Show", new ToastDto
        {
            Id = $"shipyard_{Guid.NewGuid():N}",
            Severity = "success",
            Title = title,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
    }

    internal static void PublishShipyardState(IFeatureContext featureContext, string connectionId, string action, EntityId shipyardId)
    {
        var entity = ShipyardCommandPayloads.GetShipyardEntity(featureContext.World, shipyardId);
        // When no shipyard entity is found, the message omits `state` entirely. Unlike the task
        // case, no deleted flag is added, so clients must treat a missing `state` as "not
        // available".
        if (entity is null)
        {
            featureContext.Network.SendToConnection(connectionId, "Shipyard.StateChanged", new
            {
                action,
                shipyardId = ShipyardCommandSupport.CreateEntityPayload(shipyardId),
            });
            return;
        }

        // The component is written as `Components.Shipyard` because inside this namespace a bare
        // `Shipyard` would resolve to the namespace itself.
        var shipyard = entity.Get<Components.Shipyard>();
        // Both `shipyardId` (the requested id) and `state.id` (the found entity's id) are sent.
        // `Type` and `UpgradeType` go out as enum names rather than numbers, and upgrade progress
        // is `requiredBP` against `completedBP`.
        featureContext.Network.SendToConnection(connectionId, "Shipyard.StateChanged", new
        {
            action,
            shipyardId = ShipyardCommandSupport.CreateEntityPayload(shipyardId),
            state = new
            {
                id = ShipyardCommandSupport.CreateEntityPayload(entity.Id),
                colonyId = ShipyardCommandSupport.CreateEntityPayload(shipyard.ColonyId),
                raceId = ShipyardCommandSupport.CreateEntityPayload(shipyard.RaceId),
                name = ShipyardCommandSupport.ResolveEntityName(entity),
                type = shipyard.Type.ToString(),
                capacity = shipyard.Capacity,
                slipways = shipyard.Slipways,
                tooledClassId = ShipyardCommandSupport.CreateEntityPayload(shipyard.TooledClassId),
                retoolClassId = ShipyardCommandSupport.CreateEntityPayload(shipyard.RetoolClassId),
                upgradeType = shipyard.UpgradeType.ToString(),
                requiredBP = shipyard.RequiredBP,
                completedBP = shipyard.CompletedBP,
                paused = shipyard.Paused,
                capacityTarget = shipyard.CapacityTarget,
                defaultFleetId = ShipyardCommandSupport.CreateEntityPayload(shipyard.DefaultFleetId),
                defaultAdminId = ShipyardCommandSupport.CreateEntityPayload(shipyard.DefaultAdminId),
                parentShipId = ShipyardCommandSupport.CreateEntityPayload(shipyard.ParentShipId),
            },
        });
    }

    internal static void PublishTaskState(IFeatureContext featureContext, string connectionId, string action, EntityId taskId)
    {
        var entity = ShipyardCommandPayloads.GetTaskEntity(featureContext.World, taskId);
        // A task that cannot be found is reported with `deleted = true` and no task object, so
        // clients can drop it from their lists.
        if (entity is null)
        {
            featureContext.Network.SendToConnection(connectionId, "Shipyard.TaskStateChanged", new
            {
                action,
                taskId = ShipyardCommandSupport.CreateEntityPayload(taskId),
                deleted = true,
            });
            return;
        }

        // Reads the `ShipyardTask` component. Build progress is `completedBP` out of `totalBP`,
        // and `taskType` is sent as the enum name.
        var task = entity.Get<ShipyardTask>();
        featureContext.Network.SendToConnection(connectionId, "Shipyard.TaskStateChanged", new
        {
            action,
            taskId = ShipyardCommandSupport.CreateEntityPayload(taskId),
            task = new
            {
                id = ShipyardCommandSupport.CreateEntityPayload(entity.Id),
                shipyardId = ShipyardCommandSupport.CreateEntityPayload(task.ShipyardId),
                colonyId = ShipyardCommandSupport.CreateEntityPayload(task.ColonyId),
                raceId = ShipyardCommandSupport.CreateEntityPayload(task.RaceId),
                taskType = task.TaskType.ToString(),
                shipId = ShipyardCommandSupport.CreateEntityPayload(task.ShipId),
                classId = ShipyardCommandSupport.CreateEntityPayload(task.ClassId),
                refitClassId = ShipyardCommandSupport.CreateEntityPayload(task.RefitClassId),
                fleetId = ShipyardCommandSupport.CreateEntityPayload(task.FleetId),
                adminId = ShipyardCommandSupport.CreateEntityPayload(task.AdminId),
                totalBP = task.TotalBP,
                completedBP = task.CompletedBP,
                paused = task.Paused,
                useComponents = task.UseComponents,
                isCommercial = task.IsCommercial,
                isFreighter = task.IsFreighter,
                name = ShipyardCommandSupport.ResolveEntityName(entity),
            },
        });
    }
}
