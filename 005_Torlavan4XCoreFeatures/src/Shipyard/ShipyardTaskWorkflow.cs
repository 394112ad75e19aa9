/*
 * Handles a client connection's shipyard task commands: creating a construction, refit,
 * auto-refit, repair or scrap task, asking to delete one, renaming it, listing name choices,
 * toggling pause and carrying out a confirmed delete. Most handlers follow one path: they resolve
 * entities and ids from the loosely typed payload, validate them, send the first validation error
 * back to the caller and stop, then change the world and publish the new task state. A successful
 * change is usually followed by a colony management refresh. All creation paths end in
 * FinalizeCreatedTask, which sets the task's build points and minerals. Deleting takes two calls:
 * RequestDeleteTask only queues a confirmation, and ApplyDeleteTask later destroys the task by id.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Shipyard
{
    /// <summary>
    /// Holds no fields; every value it reads or writes lives in the feature context's world or is
    /// sent over its network, so one instance can serve every connection.
    /// </summary>
    internal sealed class ShipyardTaskWorkflow
    {
        /// <summary>
        /// Validates the shipyard for the colony, then parses the task type and hands off to the
        /// matching private creator, which does its own validation for that type.
        /// </summary>
        public void CreateTask(IFeatureContext featureContext, string connectionId, object? payload)
        {
            var world = featureContext.World;
            var shipyardEntity = ShipyardCommandPayloads.ResolveShipyardEntity(world, payload, out var shipyardId);
            var colonyId = ShipyardCommandPayloads.ResolveColonyId(world, payload);
            // When the payload names no colony, the colony stored on the shipyard component is
            // used, so a request that only identifies a shipyard still validates against its
            // owning colony.
            if (colonyId == EntityId.Invalid && shipyardEntity is not null)
            {
                colonyId = shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>().ColonyId;
            }

            var validation = ShipyardValidation.ValidateShipyardAction(
                world,
                colonyId,
                shipyardId,
                blockShipBased: false);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            // A missing shipyard that still passes validation ends here without any message to the
            // client.
            if (shipyardEntity is null)
            {
                return;
            }

            // A type that cannot be parsed and a parsed value with no case below both get the same
            // toast, so the client sees one error for every unusable type.
            if (!ShipyardCommandPayloads.TryParseTaskType(world, payload, out var taskType))
            {
                ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "Please select a valid shipyard task type.");
                return;
            }

            switch (taskType)
            {
                case ShipyardTaskType.Construction:
                    CreateConstructionTask(featureContext, connectionId, shipyardEntity, payload);
                    return;
                // Refit and auto-refit share one creator, and the parsed type is passed on so the
                // new task records which of the two was asked for.
                case ShipyardTaskType.Refit:
                case ShipyardTaskType.AutoRefit:
                    CreateRefitTask(featureContext, connectionId, shipyardEntity, payload, taskType);
                    return;
                case ShipyardTaskType.Repair:
                    CreateRepairTask(featureContext, connectionId, shipyardEntity, payload);
                    return;
                case ShipyardTaskType.Scrap:
                    CreateScrapTask(featureContext, connectionId, shipyardEntity, payload);
                    return;
                default:
                    ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "Please select a valid shipyard task type.");
                    return;
            }
        }

        /// <summary>
        /// Deletes nothing itself. It validates the task, queues a pending confirmation that
        /// carries the colony, shipyard and task ids and a prompt, then raises the dialog flag.
        /// ApplyDeleteTask does the removal once the confirmation comes back.
        /// </summary>
        public void RequestDeleteTask(
            IFeatureContext featureContext,
            string connectionId,
            object? payload,
            ShipyardConfirmationService confirmations)
        {
            var world = featureContext.World;
            var task = ShipyardCommandPayloads.ResolveTaskEntity(world, payload, out var taskId);
            // When the task exists and has a ShipyardTask component, its own colony and shipyard
            // ids are used. Otherwise they come from the payload and the selected shipyard, so
            // validation still gets ids and can report the right error for a missing task. Rename,
            // name selection and pause resolve their ids the same way.
            var colonyId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ColonyId
                : ShipyardCommandPayloads.ResolveColonyId(world, payload);
            var shipyardId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ShipyardId
                : ShipyardCommandPayloads.ResolveSelectedShipyardId(world);

            var validation = ShipyardValidation.ValidateTaskAction(world, colonyId, shipyardId, taskId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            if (task is null)
            {
                return;
            }

            // The task description is built here and inserted into the prompt text, so the dialog
            // names the task being deleted.
            string description = ShipyardCommandSupport.DescribeTask(world, task);
            confirmations.Queue(featureContext, connectionId, PendingShipyardConfirmation.CreateDeleteTask(
                connectionId,
                colonyId,
                shipyardId,
                taskId,
                $"Are you sure you want to delete the shipyard task: {description}?"));
            // The visibility flag is set before the refresh, so the refreshed session shows the
            // confirm dialog for the item just queued.
            ColonyManagementUiStateAccessor.EnsureState(world).ShipyardDeleteTaskConfirmVisible = true;
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
        }

        /// <summary>
        /// Renames the ship that a task will produce or act on, once the task passes validation and
        /// the new name is non-blank.
        /// </summary>
        public void RenameTaskShip(IFeatureContext featureContext, string connectionId, object? payload)
        {
            var world = featureContext.World;
            var task = ShipyardCommandPayloads.ResolveTaskEntity(world, payload, out var taskId);
            var colonyId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ColonyId
                : ShipyardCommandPayloads.ResolveColonyId(world, payload);
            var shipyardId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ShipyardId
                : ShipyardCommandPayloads.ResolveSelectedShipyardId(world);

            var validation = ShipyardValidation.ValidateTaskAction(world, colonyId, shipyardId, taskId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            if (task is null)
            {
                return;
            }

            // The name is taken from the "name" property, then "value", then the generic input
            // value, and otherwise is empty, and it is trimmed. For example, "  Vanguard  "
            // becomes "Vanguard", while a name of only spaces becomes empty and gets the toast
            // below.
            var name = (
                ShipyardCommandPayloads.TryGetStringProperty(payload, "name")
                ?? ShipyardCommandPayloads.TryGetStringProperty(payload, "value")
                ?? UiPayloadParser.TryParseInputValue(payload)
                ?? string.Empty
            ).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "Please enter a ship name.");
                return;
            }

            // The trimmed name is written onto the task entity, and the "rename" state event and
            // the refresh then show it to the client.
            ShipyardCommandSupport.ApplyEntityName(task, name);
            ShipyardCommandNotifications.PublishTaskState(featureContext, connectionId, "rename", taskId);
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
        }

        /// <summary>
        /// Sends the task's current name and its available name choices only to the requesting
        /// connection, as a "Shipyard.TaskNameOptions" message. It changes no state and does not
        /// refresh the session.
        /// </summary>
        public void SelectTaskName(IFeatureContext featureContext, string connectionId, object? payload)
        {
            var world = featureContext.World;
            var task = ShipyardCommandPayloads.ResolveTaskEntity(world, payload, out var taskId);
            var colonyId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ColonyId
                : ShipyardCommandPayloads.ResolveColonyId(world, payload);
            var shipyardId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ShipyardId
                : ShipyardCommandPayloads.ResolveSelectedShipyardId(world);

            var validation = ShipyardValidation.ValidateTaskAction(world, colonyId, shipyardId, taskId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            if (task is null)
            {
                return;
            }

            var options = ShipyardCommandSupport.BuildAvailableTaskNames(featureContext, task);
            featureContext.Network.SendToConnection(
                connectionId,
                "Shipyard.TaskNameOptions",
                new
                {
                    entityId = ShipyardCommandSupport.CreateEntityPayload(taskId),
                    currentName = ShipyardCommandSupport.ResolveEntityName(task),
                    options
                });
        }

        /// <summary>
        /// Flips the paused flag of a validated task, then publishes a "pause" state event and
        /// refreshes.
        /// </summary>
        public void TogglePause(IFeatureContext featureContext, string connectionId, object? payload)
        {
            var world = featureContext.World;
            var task = ShipyardCommandPayloads.ResolveTaskEntity(world, payload, out var taskId);
            var colonyId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ColonyId
                : ShipyardCommandPayloads.ResolveColonyId(world, payload);
            var shipyardId = task is not null && task.Has<ShipyardTask>()
                ? task.Get<ShipyardTask>().ShipyardId
                : ShipyardCommandPayloads.ResolveSelectedShipyardId(world);

            var validation = ShipyardValidation.ValidateTaskAction(world, colonyId, shipyardId, taskId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            if (task is null)
            {
                return;
            }

            // The component is taken by reference so the flip writes into the entity's stored
            // component; a plain copy would be changed and then lost.
            ref var state = ref task.Get<ShipyardTask>();
            state.Paused = !state.Paused;
            ShipyardCommandNotifications.PublishTaskState(featureContext, connectionId, "pause", taskId);
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
        }

        /// <summary>
        /// Receives the task id from a confirmed delete and looks the task up again; if no task
        /// entity is found, the client gets TASK_NOT_SELECTED and nothing is destroyed.
        /// </summary>
        public void ApplyDeleteTask(IFeatureContext featureContext, string connectionId, EntityId taskId)
        {
            var task = ShipyardCommandPayloads.GetTaskEntity(featureContext.World, taskId);
            if (task is null)
            {
                ShipyardCommandNotifications.SendValidationError(
                    featureContext,
                    connectionId,
                    new ValidationError("TASK_NOT_SELECTED", "Please select a shipyard task", "taskId"));
                return;
            }

            // The component is copied before the entity is destroyed, because its shipyard and
            // colony ids are still needed for the message sent after the task is gone.
            var state = task.Get<ShipyardTask>();
            featureContext.World.DestroyEntity(taskId);
            featureContext.Network.SendToConnection(
                connectionId,
                "Shipyard.TaskStateChanged",
                new
                {
                    action = "delete",
                    entityId = ShipyardCommandSupport.CreateEntityPayload(taskId),
                    shipyardId = ShipyardCommandSupport.CreateEntityPayload(state.ShipyardId),
                    colonyId = ShipyardCommandSupport.CreateEntityPayload(state.ColonyId),
                    removed = true
                });
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
        }

        /// <summary>
        /// Builds a construction task. It works out the class, the requested name and whether the
        /// new ship goes to a fleet, to an admin command or to neither, validates all of it, then
        /// creates the task with the class's build cost.
        /// </summary>
        private void CreateConstructionTask(IFeatureContext featureContext, string connectionId, IEntityRef shipyardEntity, object? payload)
        {
            var world = featureContext.World;
            var shipyardState = shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>();
            var classId = ShipyardCommandPayloads.ResolveTaskClassId(world, payload);
            var requestedName = ShipyardCommandPayloads.ResolveTaskShipName(world, payload);
            // A "fleetId" property in the payload wins over the fleet the payload resolver finds,
            // and the result is normalized before it is compared with EntityId.Invalid. Admin ids
            // are resolved the same way just below.
            var fleetId = ShipyardCommandPayloads.NormalizeEntityId(
                ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "fleetId")
                ?? ShipyardCommandPayloads.ResolveTaskFleetId(world, payload));
            var adminId = ShipyardCommandPayloads.NormalizeEntityId(
                ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "adminId")
                ?? ShipyardCommandPayloads.ResolveTaskAdminId(world, payload));
            // With no fleet in the request, the shipyard's default fleet is used, and the admin id
            // falls back to the shipyard's default admin in the same way.
            var defaultFleetId = fleetId != EntityId.Invalid
                ? fleetId
                : ShipyardCommandPayloads.NormalizeEntityId(shipyardState.DefaultFleetId);
            var defaultAdminId = adminId != EntityId.Invalid
                ? adminId
                : ShipyardCommandPayloads.NormalizeEntityId(shipyardState.DefaultAdminId);
            // Explicit boolean flags in the payload override the derived modes. Without them,
            // fleet mode is on whenever a fleet id is known, and admin mode only when fleet mode
            // is off and an admin id is known. For example, with no flags and both shipyard
            // defaults set, fleet mode is true, admin mode is false and the admin id is cleared
            // below.
            var useFleetMode = ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useFleetMode")
                ?? defaultFleetId != EntityId.Invalid;
            var useAdminMode = ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useAdminMode")
                ?? (!useFleetMode && defaultAdminId != EntityId.Invalid);
            // Only one destination id is kept. If the payload sets both flags true, fleet wins and
            // the admin id is cleared. useAdminMode stays true, but the factory call below then
            // receives EntityId.Invalid as the admin id.
            if (useFleetMode)
            {
                defaultAdminId = EntityId.Invalid;
            }
            else if (useAdminMode)
            {
                defaultFleetId = EntityId.Invalid;
            }
            else
            {
                defaultFleetId = EntityId.Invalid;
                defaultAdminId = EntityId.Invalid;
            }
            // The final name, either the requested one or a generated one, is settled before
            // validation so that validation checks the exact name the task will carry.
            var taskName = ShipyardCommandSupport.ResolveRequestedOrGeneratedTaskName(featureContext, shipyardState.RaceId, classId, requestedName);

            // Invalid ids are passed as null, so validation sees an absent destination rather than
            // the Invalid sentinel.
            var validation = ShipyardValidation.ValidateConstruction(
                world,
                classId,
                shipyardEntity,
                shipyardState.RaceId,
                taskName,
                defaultFleetId != EntityId.Invalid ? defaultFleetId : null,
                defaultAdminId != EntityId.Invalid ? defaultAdminId : null,
                useFleetMode,
                useAdminMode);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            // The class is looked up after validation because its Commercial flag is needed to
            // create the task; if the lookup fails, the client gets CLASS_NOT_SELECTED.
            if (!ShipyardCommandSupport.TryGetClassEntity(world, classId, out var classEntity, out var shipClass))
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError("CLASS_NOT_SELECTED", "Please select a class to construct", "classId"));
                return;
            }

            // Each destination id is passed only when its mode is on. "useComponents" defaults to
            // true and "isFreighter" to false when the payload does not give them.
            var taskEntityId = ShipyardEntityFactory.CreateTask(
                world,
                shipyardEntity,
                ShipyardTaskType.Construction,
                shipClassId: classId,
                fleetId: useFleetMode ? defaultFleetId : EntityId.Invalid,
                adminId: useAdminMode ? defaultAdminId : EntityId.Invalid,
                useExistingComponents: ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useComponents") ?? true,
                isCommercial: shipClass.Commercial,
                isFreighter: ShipyardCommandPayloads.TryGetBooleanProperty(payload, "isFreighter") ?? false,
                requestedName: taskName);

            // Build points come from the class entity's ShipClassStats.TotalBuildCost when it has
            // that component, and otherwise from the class's TotalSize.
            var classState = world.GetEntity(classId);
            var totalBp = classState is not null && classState.Has<ShipClassStats>()
                ? classState.Get<ShipClassStats>().TotalBuildCost
                : shipClass.TotalSize;
            FinalizeCreatedTask(featureContext, connectionId, taskEntityId, totalBp);
        }

        /// <summary>
        /// Builds a refit or auto-refit task that moves an existing ship from its current class to
        /// a target class. The ship's fleet, admin command and display name are carried over to the
        /// task.
        /// </summary>
        private void CreateRefitTask(
            IFeatureContext featureContext,
            string connectionId,
            IEntityRef shipyardEntity,
            object? payload,
            ShipyardTaskType taskType)
        {
            var world = featureContext.World;
            var shipId = ShipyardCommandPayloads.ResolveTaskShipId(world, payload);
            var shipEntity = world.GetEntity(shipId);
            // The ship's current class must resolve; otherwise the client gets SHIP_NOT_SELECTED
            // and no further checks run.
            if (!ShipyardCommandSupport.TryResolveShipClassId(world, shipId, out var currentClassId))
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError("SHIP_NOT_SELECTED", "No Ship Selected", "shipId"));
                return;
            }

            // The target class comes from a "refitClassId" property first and from the general
            // task class id otherwise, and it is normalized like the other ids.
            var refitClassId = ShipyardCommandPayloads.NormalizeEntityId(
                ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "refitClassId")
                ?? ShipyardCommandPayloads.ResolveTaskClassId(world, payload));
            var validation = ShipyardValidation.ValidateRefit(world, shipId, currentClassId, refitClassId, shipyardEntity);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            if (!ShipyardCommandSupport.TryGetClassEntity(world, refitClassId, out var refitClassEntity, out var refitClass))
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError("RETOOL_CLASS_NOT_SELECTED", "Please select a refit class", "refitClassId"));
                return;
            }

            // Positional arguments follow the factory's order: ship, current class, target class,
            // fleet, admin, use-components, commercial, freighter, name. The commercial flag comes
            // from the target class, not the current one.
            var taskEntityId = ShipyardEntityFactory.CreateTask(
                world,
                shipyardEntity,
                taskType,
                shipId,
                currentClassId,
                refitClassId,
                ShipyardCommandSupport.GetShipFleetId(shipEntity),
                ShipyardCommandSupport.GetShipAdminCommandId(world, shipEntity),
                ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useComponents") ?? true,
                refitClass.Commercial,
                ShipyardCommandPayloads.TryGetBooleanProperty(payload, "isFreighter") ?? false,
                ShipyardCommandSupport.ResolveShipDisplayName(shipEntity));

            // The task's build points are the refit cost worked out from the current class and the
            // target class.
            FinalizeCreatedTask(
                featureContext,
                connectionId,
                taskEntityId,
                ShipyardCommandSupport.ComputeRefitCost(world, currentClassId, refitClassId));
        }

        /// <summary>
        /// Builds a repair task for a validated ship, priced by the damage it has taken and keeping
        /// the ship's fleet, admin command and name.
        /// </summary>
        private void CreateRepairTask(IFeatureContext featureContext, string connectionId, IEntityRef shipyardEntity, object? payload)
        {
            var world = featureContext.World;
            var shipId = ShipyardCommandPayloads.ResolveTaskShipId(world, payload);
            var validation = ShipyardValidation.ValidateRepairScrap(world, shipId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            var shipEntity = world.GetEntity(shipId);
            var shipClassId = ShipyardCommandSupport.ResolveShipClassId(shipEntity);
            // Build points are the ship's DamageCost, floored at zero; a ship with no
            // ShipMaintenanceState costs 0. For example, a DamageCost of -5 becomes 0 and a
            // DamageCost of 30 stays 30.
            var totalBp = shipEntity.Has<ShipMaintenanceState>() ? Math.Max(0d, shipEntity.Get<ShipMaintenanceState>().DamageCost) : 0d;
            var taskEntityId = ShipyardEntityFactory.CreateTask(
                world,
                shipyardEntity,
                ShipyardTaskType.Repair,
                shipId,
                shipClassId,
                fleetId: ShipyardCommandSupport.GetShipFleetId(shipEntity),
                adminId: ShipyardCommandSupport.GetShipAdminCommandId(world, shipEntity),
                useExistingComponents: ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useComponents") ?? true,
                requestedName: ShipyardCommandSupport.ResolveShipDisplayName(shipEntity));

            FinalizeCreatedTask(featureContext, connectionId, taskEntityId, totalBp);
        }

        /// <summary>
        /// Builds a scrap task for a validated ship, priced from its class size. A ship whose class
        /// cannot be found gets SHIP_NOT_SELECTED.
        /// </summary>
        private void CreateScrapTask(IFeatureContext featureContext, string connectionId, IEntityRef shipyardEntity, object? payload)
        {
            var world = featureContext.World;
            var shipId = ShipyardCommandPayloads.ResolveTaskShipId(world, payload);
            var validation = ShipyardValidation.ValidateRepairScrap(world, shipId);
            if (!validation.IsValid)
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
                return;
            }

            var shipEntity = world.GetEntity(shipId);
            var shipClassId = ShipyardCommandSupport.ResolveShipClassId(shipEntity);
            if (!ShipyardCommandSupport.TryGetClassEntity(world, shipClassId, out var shipClassEntity, out var shipClass))
            {
                ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError("SHIP_NOT_SELECTED", "No Ship Selected", "shipId"));
                return;
            }

            var taskEntityId = ShipyardEntityFactory.CreateTask(
                world,
                shipyardEntity,
                ShipyardTaskType.Scrap,
                shipId,
                shipClassId,
                fleetId: ShipyardCommandSupport.GetShipFleetId(shipEntity),
                adminId: ShipyardCommandSupport.GetShipAdminCommandId(world, shipEntity),
                useExistingComponents: ShipyardCommandPayloads.TryGetBooleanProperty(payload, "useComponents") ?? true,
                isCommercial: shipClass.Commercial,
                requestedName: ShipyardCommandSupport.ResolveShipDisplayName(shipEntity));

            // Scrapping costs a quarter of the class TotalSize, taken as an absolute value: a size
            // of 40 gives 10 BP, and so does a size of -40.
            FinalizeCreatedTask(featureContext, connectionId, taskEntityId, Math.Abs(shipClass.TotalSize * .25));
        }

        /// <summary>
        /// This is the last step shared by every creator. It finds the new task again and resets
        /// its progress so the build points start from zero and the task is unpaused. It then fills
        /// in the minerals, publishes a "create" event and refreshes the session.
        /// </summary>
        private void FinalizeCreatedTask(
            IFeatureContext featureContext,
            string connectionId,
            EntityId taskId,
            double totalBp)
        {
            var task = ShipyardCommandPayloads.GetTaskEntity(featureContext.World, taskId);
            // If the id from the factory does not resolve to a task, the method returns without
            // notifying the client or refreshing.
            if (task is null)
            {
                return;
            }

            ref var taskState = ref task.Get<ShipyardTask>();
            // The total is floored at zero, which also covers a negative refit cost returned by
            // the helper. The reference write stores the values on the entity's component.
            taskState.TotalBP = Math.Max(0d, totalBp);
            taskState.CompletedBP = 0d;
            taskState.Paused = false;
            // Minerals are filled in after the build-point fields are set and before the create
            // event is published.
            ShipyardCommandSupport.PopulateTaskMinerals(featureContext.World, task);
            ShipyardCommandNotifications.PublishTaskState(featureContext, connectionId, "create", taskId);
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
        }
    }
}
