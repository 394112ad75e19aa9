/*
 * Registers the shipyard feature's systems and components and handles the shipyard mod commands,
 * refreshing the colony management session after changes. Most UI handlers follow one path: find
 * the shared colony-management UI state entity through ColonyManagementUiStateAccessor, change its
 * fields through a ref, let ShipyardUiStateSystem.UpdateDerivedState recompute dependent fields,
 * then refresh the caller's session. Destructive or overwriting actions run in two steps. A
 * request queues a PendingShipyardConfirmation in the static Confirmations service and shows a
 * dialog, and the later confirm command resolves it and dispatches by kind. Task and activity work
 * goes to static workflow objects that share that same confirmation service.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;
using System;
using System.Collections;
using System.Collections.Generic;
using Torlavan.Api.Network;
using System.Text.Json;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.Shipyard;

[Feature("torlavan4x.core.shipyard")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(MiningFeature))]
public sealed class ShipyardFeature : IFeature
{
	/// <summary>
	/// Pending confirmations live here between commands: a request handler queues one and
	/// ConfirmShipyardAction resolves it later. Being static, it is shared by every instance of
	/// this class and by both workflows it is passed to; OnDisable clears it.
	/// </summary>
	private static readonly ShipyardConfirmationService Confirmations = new ShipyardConfirmationService();
	/// <summary>
	/// Static, so the same workflow object serves task creation, renaming, name selection, pausing
	/// and deletion requests across commands; deletion requests also receive Confirmations.
	/// </summary>
	private static readonly ShipyardTaskWorkflow TaskWorkflow = new ShipyardTaskWorkflow();
	/// <summary>
	/// Handles activity set and cancel requests. Both receive Confirmations, and the matching apply
	/// steps run from ConfirmShipyardAction for the CancelActivity and OverwriteActivity kinds.
	/// </summary>
	private static readonly ShipyardUpgradeWorkflow UpgradeWorkflow = new ShipyardUpgradeWorkflow();

	/// <summary>
	/// Set in OnEnable and cleared in OnDisable, so readers must handle null while the feature is
	/// disabled.
	/// </summary>
	internal static ShipyardUiController? Ui { get; private set; }

	public void OnEnable(IFeatureContext context)
	{
		Ui = new ShipyardUiController();
		// One template provider is built from the registry and catalog and handed to both the
		// upgrade and construction systems, so they share the same instance.
		IndustryTemplateProvider industryTemplateProvider = new IndustryTemplateProvider(context.Registry, context.Catalog);
		context.RegisterSystem(new ShipyardUiStateSystem());
		context.RegisterSystem(new ShipyardUpgradeSystem(industryTemplateProvider, context.Events));
		context.RegisterSystem(new ShipyardConstructionSystem(industryTemplateProvider, context.Events, null));
		// Components.Shipyard is written qualified because inside this namespace the bare name
		// Shipyard refers to the namespace itself. The string ids are the keys these component
		// types are registered under.
		context.RegisterComponent<Components.Shipyard>("torlavan4x.core.shipyard");
		context.RegisterComponent<ShipyardTask>("torlavan4x.core.shipyard_task");
		context.RegisterComponent<ShipyardTaskMinerals>("torlavan4x.core.shipyard_task_minerals");
	}

	public void OnDisable()
	{
		// Only the UI controller and the queued confirmations are reset; the static workflow
		// objects keep their instances for the next OnEnable.
		Ui = null;
		Confirmations.Clear();
	}

	[ModCommand("core.shipyard.create", PlayerRole.PlayerAdmin)]
	private void CreateShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// The colony comes from the payload. Population is checked before the shipyard type is
		// parsed, so a missing population is reported first even when the type is also bad.
		EntityId colonyId = ShipyardCommandPayloads.ResolveColonyId(featureContext.World, payload);
		IEntityRef? colony = ShipyardCommandPayloads.GetColonyEntity(featureContext.World, colonyId);
		// A colony counts only if it exists, has a PopulationComponent and
		// PopulationStatus.HasPopulation accepts it; any of the three failures gives the same
		// POPULATION_NOT_SELECTED error on the colonyId field.
		if (colony == null
		    || !colony.Has<global::Torlavan4X.Core.Components.PopulationComponent>()
		    || !PopulationStatus.HasPopulation(in colony.Get<global::Torlavan4X.Core.Components.PopulationComponent>()))
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("POPULATION_NOT_SELECTED", "Please select a population", "colonyId"));
			return;
		}

		if (!ShipyardCommandPayloads.TryParseShipyardType(payload, out ShipyardType shipyardType))
		{
			ShipyardCommandNotifications.SendErrorToast(
				featureContext,
				ctx.ConnectionId,
				"Shipyard",
				"Please select a valid shipyard type.");
			return;
		}

		// The owner race is read from the colony, so the new shipyard is created for the colony's
		// race.
		ref readonly ColonyComponent colonyComponent = ref colony.Get<ColonyComponent>();
		EntityId shipyardId = ShipyardEntityFactory.CreateShipyard(
			featureContext.World,
			colony.Id,
			colonyComponent.OwnerRaceId,
			shipyardType);

		IEntityRef? createdShipyard = featureContext.World.GetEntity(shipyardId);
		// The generated name is applied only when the new id resolves to an entity; the state
		// notification and refresh still go out either way.
		if (createdShipyard != null)
		{
			ShipyardCommandSupport.ApplyEntityName(
				createdShipyard,
				ShipyardCommandSupport.GenerateShipyardName(colony, shipyardType));
		}

		// The client gets a shipyard state notification tagged "create" before the session
		// refresh.
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "create", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.sm_show_create_modal", PlayerRole.PlayerAdmin)]
	private void SmShowCreateModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// Only connections in Space Master mode can open the modal; other connections are ignored
		// with no error and no refresh.
		if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
		{
			return;
		}

		IWorld world = featureContext.World;
		// EnsureEntityId supplies the id of the shared UI state entity; the lookup and Has check
		// still guard against an entity that is missing or lacks the component.
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		entity.Get<ColonyManagementUiStateComponent>().SmShipyardCreateModalVisible = true;
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.sm_cancel_create", PlayerRole.PlayerAdmin)]
	private void SmCancelCreate(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// Hides the Space Master create modal; the flag is cleared without a mode check.
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		entity.Get<ColonyManagementUiStateComponent>().SmShipyardCreateModalVisible = false;
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.sm_create", PlayerRole.PlayerAdmin)]
	private void SmCreateShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
		{
			return;
		}

		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// The modal is hidden before any validation, so every exit below, errors included, leaves
		// it closed; that is why each error path also refreshes.
		uiState.SmShipyardCreateModalVisible = false;
		// The colony comes from the current UI selection, not the payload; the payload here
		// carries only the shipyard type.
		EntityId colonyId = uiState.SelectedColonyId;
		if (colonyId == EntityId.Invalid)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("POPULATION_NOT_SELECTED", "Please select a population", "colonyId"));
			ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
			return;
		}

		IEntityRef? colony = ShipyardCommandPayloads.GetColonyEntity(world, colonyId);
		if (colony == null
		    || !colony.Has<global::Torlavan4X.Core.Components.PopulationComponent>()
		    || !PopulationStatus.HasPopulation(in colony.Get<global::Torlavan4X.Core.Components.PopulationComponent>()))
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("POPULATION_NOT_SELECTED", "Please select a population", "colonyId"));
			ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
			return;
		}

		// A missing or unparsable value becomes 0, the enum's default. Zero, Commercial and Repair
		// are kept; any other number falls back to Naval, e.g. 7 becomes Naval.
		ShipyardType shipyardType = (ShipyardType)(ShipyardCommandPayloads.TryParseIntValuePayload(payload) ?? 0);
		if (shipyardType != default
		    && shipyardType != ShipyardType.Commercial
		    && shipyardType != ShipyardType.Repair)
		{
			shipyardType = ShipyardType.Naval;
		}

		ref readonly ColonyComponent colonyComponent = ref colony.Get<ColonyComponent>();
		EntityId shipyardId = ShipyardEntityFactory.CreateShipyard(
			world,
			colony.Id,
			colonyComponent.OwnerRaceId,
			shipyardType);

		IEntityRef? createdShipyard = world.GetEntity(shipyardId);
		if (createdShipyard != null)
		{
			ShipyardCommandSupport.ApplyEntityName(
				createdShipyard,
				ShipyardCommandSupport.GenerateShipyardName(colony, shipyardType));
		}

		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "create", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.delete", PlayerRole.PlayerAdmin)]
	private void DeleteShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// ResolveShipyardEntity also returns the id, which is stored in the confirmation so the
		// later apply step can look the shipyard up again.
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		string shipyardName = ShipyardCommandSupport.ResolveEntityName(shipyard);
		// Nothing is deleted here: the request is queued with the owning colony id and a prompt
		// naming the shipyard, and ApplyDeleteShipyard runs only after an accepted confirm.
		Confirmations.Queue(
			featureContext,
			ctx.ConnectionId,
			PendingShipyardConfirmation.CreateDelete(
				ctx.ConnectionId,
				shipyard.Get<Components.Shipyard>().ColonyId,
				shipyardId,
				$"Are you sure you want to delete {shipyardName}?"));

		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			// This flag shows the delete dialog; ConfirmShipyardAction clears it again after any
			// valid response, accepted or declined.
			uiStateEntity.Get<ColonyManagementUiStateComponent>().ShipyardDeleteConfirmVisible = true;
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.open_rename", PlayerRole.PlayerAdmin)]
	private void OpenRenameShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			ref ColonyManagementUiStateComponent uiState = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
			uiState.ShipyardRenameVisible = true;
			// The shipyard id is stored next to the visibility flag so the rename dialog knows
			// which shipyard it edits.
			uiState.ShipyardRenameShipyardId = shipyardId;
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.rename", PlayerRole.PlayerAdmin)]
	private void RenameShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		// The name is tried from a "name" property, then a "value" property, then a plain input
		// value, so each of these payload shapes is accepted.
		string? name = ShipyardCommandPayloads.TryGetStringProperty(payload, "name")
		               ?? ShipyardCommandPayloads.TryGetStringProperty(payload, "value")
		               ?? UiPayloadParser.TryParseInputValue(payload);

		// Empty or whitespace-only names are refused with a toast, and the rename dialog stays
		// open because its flag is cleared only after a successful rename.
		if (string.IsNullOrWhiteSpace(name))
		{
			ShipyardCommandNotifications.SendErrorToast(
				featureContext,
				ctx.ConnectionId,
				"Shipyard",
				"Please enter a shipyard name.");
			return;
		}

		// Surrounding spaces are trimmed before storing, e.g. "  Dock 1 " is saved as "Dock 1".
		ShipyardCommandSupport.ApplyEntityName(shipyard, name.Trim());
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "rename", shipyardId);

		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			uiStateEntity.Get<ColonyManagementUiStateComponent>().ShipyardRenameVisible = false;
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.cancel_rename", PlayerRole.PlayerAdmin)]
	private void CancelRenameShipyard(IFeatureContext featureContext, CommandContext ctx)
	{
		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			uiStateEntity.Get<ColonyManagementUiStateComponent>().ShipyardRenameVisible = false;
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.auto_rename", PlayerRole.PlayerAdmin)]
	private void AutoRenameShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		ref readonly Components.Shipyard shipyardComponent = ref shipyard.Get<Components.Shipyard>();
		// The colony lookup result is nullable and is passed to GenerateShipyardName as is.
		IEntityRef? colony = ShipyardCommandPayloads.GetColonyEntity(featureContext.World, shipyardComponent.ColonyId);
		ShipyardCommandSupport.ApplyEntityName(
			shipyard,
			ShipyardCommandSupport.GenerateShipyardName(colony, shipyardComponent.Type));
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "auto_rename", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.confirm_auto_rename", PlayerRole.PlayerAdmin)]
	private void ConfirmAutoRename(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		// The current name goes into the prompt before anything changes, so the dialog shows the
		// name that would be replaced.
		string currentName = ShipyardCommandSupport.ResolveEntityName(shipyard);
		EntityId colonyId = shipyard.Get<Components.Shipyard>().ColonyId;
		Confirmations.Queue(
			featureContext,
			ctx.ConnectionId,
			PendingShipyardConfirmation.CreateAutoRename(
				ctx.ConnectionId,
				colonyId,
				shipyardId,
				$"Are you sure you want to auto-rename {currentName}?"));

		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			uiStateEntity.Get<ColonyManagementUiStateComponent>().ShipyardAutoRenameConfirmVisible = true;
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.set_activity", PlayerRole.PlayerAdmin)]
	private void SetShipyardActivity(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// Activity changes are handed to the upgrade workflow together with Confirmations; an
		// overwrite that needs confirming comes back through ConfirmShipyardAction as
		// OverwriteActivity.
		UpgradeWorkflow.RequestSetActivity(featureContext, ctx.ConnectionId, payload, Confirmations);
	}

	[ModCommand("core.shipyard.cancel_activity", PlayerRole.PlayerAdmin)]
	private void CancelShipyardActivity(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		UpgradeWorkflow.RequestCancelActivity(featureContext, ctx.ConnectionId, payload, Confirmations);
	}

	[ModCommand("core.shipyard.pause", PlayerRole.PlayerAdmin)]
	private void PauseShipyard(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		ref Components.Shipyard shipyardComponent = ref shipyard.Get<Components.Shipyard>();
		// Toggles rather than sets: each call flips Paused, so two calls in a row restore the
		// original state.
		shipyardComponent.Paused = !shipyardComponent.Paused;
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "pause", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_selection_changed", PlayerRole.PlayerAdmin)]
	private void OnShipyardSelectionChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// A payload without a selected row clears the selection instead of leaving the previous
		// shipyard selected.
		EntityId? selectedId = ShipyardCommandPayloads.TryParseSelectedEntityIdFromDataGridPayload(payload);
		if (!selectedId.HasValue)
		{
			uiState.SelectedShipyardId = EntityId.Invalid;
			uiState.ShipyardSelected = false;
			ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
			ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
			return;
		}

		IEntityRef? shipyard = ShipyardCommandPayloads.GetShipyardEntity(
			world,
			ShipyardCommandPayloads.NormalizeEntityId(selectedId.Value));
		if (shipyard == null)
		{
			uiState.SelectedShipyardId = EntityId.Invalid;
			uiState.ShipyardSelected = false;
			ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
			ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
			return;
		}

		ref readonly Components.Shipyard selectedShipyard = ref shipyard.Get<Components.Shipyard>();
		uiState.SelectedShipyardId = shipyard.Id;
		uiState.ShipyardSelected = true;
		// Choosing a shipyard resets the upgrade and task editors so values from the previous
		// shipyard do not carry over; only the retool class is preloaded from the shipyard.
		uiState.SelectedUpgradeType = 0;
		uiState.SelectedRetoolClassId = selectedShipyard.RetoolClassId;
		// The target capacity input starts at the larger of the shipyard's target and current
		// capacity, e.g. target 5000 with capacity 3000 gives 5000, and target 0 with capacity
		// 3000 gives 3000.
		uiState.ContinualTargetCapacity = selectedShipyard.CapacityTarget > selectedShipyard.Capacity
			? selectedShipyard.CapacityTarget
			: selectedShipyard.Capacity;
		uiState.SelectedCapacityAmount = 0;
		uiState.SelectedTaskType = -1;
		uiState.SelectedTaskClassId = EntityId.Invalid;
		uiState.SelectedTaskShipId = EntityId.Invalid;
		uiState.SelectedTaskFleetId = EntityId.Invalid;
		uiState.TaskShipName = string.Empty;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		// This success path calls ResendOverlay, while the two clearing paths above call Refresh.
		ColonyManagementSessionCoordinator.ResendOverlay(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_upgrade_type", PlayerRole.PlayerAdmin)]
	private void OnSelectUpgradeType(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// An unparsable upgrade type leaves the state unchanged and sends no refresh.
		if (!ShipyardCommandPayloads.TryParseUpgradeType(payload, out ShipyardUpgradeType upgradeType))
		{
			return;
		}

		// Picking an upgrade type clears the retool class, sets the task type to -1 and zeroes the
		// target capacity, so only the new upgrade's inputs remain set.
		uiState.SelectedUpgradeType = (int)upgradeType;
		uiState.SelectedRetoolClassId = EntityId.Invalid;
		uiState.SelectedTaskType = -1;
		uiState.ContinualTargetCapacity = 0;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_retool_class", PlayerRole.PlayerAdmin)]
	private void OnSelectRetoolClass(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		EntityId? selectedId = ShipyardCommandPayloads.TryParseSelectedEntityIdFromDataGridPayload(payload);
		// A missing selection becomes EntityId.Invalid, which clears the retool class.
		uiState.SelectedRetoolClassId = ShipyardCommandPayloads.NormalizeEntityId(selectedId ?? EntityId.Invalid);
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.open_class_in_designer", PlayerRole.PlayerAdmin)]
	private void OpenClassInDesigner(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// Without a usable class id nothing happens, not even opening the designer.
		EntityId? classId = ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "classId");
		if (!classId.HasValue || classId.Value == EntityId.Invalid)
		{
			return;
		}

		// The designer opens before the class is checked, so an id that is not a ShipClass still
		// opens it, only without changing the session's selection.
		ClassDesignUiFeature.OpenClassDesign(featureContext, ctx.ConnectionId);

		IEntityRef? classEntity = featureContext.World.GetEntity(classId.Value);
		if (classEntity != null && classEntity.Has<ShipClass>())
		{
			ClassDesignSessionState session = ClassDesignUiFeature.GetOrCreateSessionState(ctx.ConnectionId);
			session.SelectedClassId = classId.Value;
			// The hull id is copied from the class so the session's class and hull match; the
			// reload runs only while the class design UI exists.
			session.SelectedHullId = classEntity.Get<ShipClass>().HullDescriptionId;
			ClassDesignUiFeature.Ui?.ReloadClassDesign(featureContext, ctx.ConnectionId, NavMode.TorlaVan);
		}
	}

	[ModCommand("core.shipyard_set_target_capacity", PlayerRole.PlayerAdmin)]
	private void OnSetTargetCapacity(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// A missing or unparsable number stores 0.
		uiState.ContinualTargetCapacity = ShipyardCommandPayloads.TryParseIntValuePayload(payload) ?? 0;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_set_capacity_amount", PlayerRole.PlayerAdmin)]
	private void OnSetCapacityAmount(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// A missing or unparsable number stores 0 here as well.
		uiState.SelectedCapacityAmount = ShipyardCommandPayloads.TryParseIntValuePayload(payload) ?? 0;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_reset_task_state", PlayerRole.PlayerAdmin)]
	private void ResetTaskState(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// Resetting sets the task type to 0, whereas shipyard selection and upgrade-type selection
		// store -1, and it also zeroes the shown cost and completion date.
		uiState.SelectedTaskType = 0;
		uiState.SelectedTaskClassId = EntityId.Invalid;
		uiState.SelectedTaskShipId = EntityId.Invalid;
		uiState.SelectedTaskFleetId = EntityId.Invalid;
		uiState.TaskShipName = string.Empty;
		uiState.ShipyardTaskCost = 0d;
		uiState.ShipyardTaskCompletionDate = 0d;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_task_type", PlayerRole.PlayerAdmin)]
	private void OnSelectTaskType(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// An unparsable value gives task type 0. Setting a task type clears the upgrade type, the
		// reverse of OnSelectUpgradeType clearing the task type.
		uiState.SelectedTaskType = ShipyardCommandPayloads.TryParseIntValuePayload(payload) ?? 0;
		uiState.SelectedUpgradeType = 0;
		uiState.SelectedTaskClassId = EntityId.Invalid;
		uiState.SelectedTaskShipId = EntityId.Invalid;
		uiState.SelectedTaskFleetId = EntityId.Invalid;
		uiState.TaskShipName = string.Empty;

		// For task type 0 the class is preset to the selected shipyard's tooled class when it has
		// one; for other types it stays Invalid.
		if (uiState.SelectedTaskType == 0)
		{
			IEntityRef? shipyard = ShipyardUiController.ResolveSelectedShipyardEntity(world, uiState.SelectedShipyardId);
			if (shipyard != null && shipyard.Has<Components.Shipyard>())
			{
				EntityId toolClassId = shipyard.Get<Components.Shipyard>().TooledClassId;
				if (toolClassId != EntityId.Invalid)
				{
					uiState.SelectedTaskClassId = toolClassId;
				}
			}
		}

		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_task_class", PlayerRole.PlayerAdmin)]
	private void OnSelectTaskClass(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		EntityId? selectedClassId = ShipyardCommandPayloads.TryParseEntityIdFromValuePayload(payload);
		// A missing or unparsable value clears the task class to Invalid.
		uiState.SelectedTaskClassId = ShipyardCommandPayloads.NormalizeEntityId(selectedClassId ?? EntityId.Invalid);
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_task_ship", PlayerRole.PlayerAdmin)]
	private void OnSelectTaskShip(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		EntityId? selectedShipId = ShipyardCommandPayloads.TryParseEntityIdFromValuePayload(payload);
		// A missing or unparsable value clears the task ship to Invalid.
		uiState.SelectedTaskShipId = ShipyardCommandPayloads.NormalizeEntityId(selectedShipId ?? EntityId.Invalid);
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_input_task_name", PlayerRole.PlayerAdmin)]
	private void OnInputTaskName(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// ResolveTaskShipName receives the world as well as the payload, so the stored name is
		// whatever it derives, not the raw input.
		uiState.TaskShipName = ShipyardCommandPayloads.ResolveTaskShipName(world, payload);
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_select_task_fleet", PlayerRole.PlayerAdmin)]
	private void OnSelectTaskFleet(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		EntityId? selectedFleetId = ShipyardCommandPayloads.TryParseEntityIdFromValuePayload(payload);
		// A missing or unparsable value clears the task fleet to Invalid.
		uiState.SelectedTaskFleetId = ShipyardCommandPayloads.NormalizeEntityId(selectedFleetId ?? EntityId.Invalid);
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_task_selection_changed", PlayerRole.PlayerAdmin)]
	private void OnShipyardTaskSelectionChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		EntityId? selectedId = ShipyardCommandPayloads.TryParseSelectedEntityIdFromDataGridPayload(payload);
		uiState.SelectedShipyardTaskId = ShipyardCommandPayloads.NormalizeEntityId(selectedId ?? EntityId.Invalid);
		// The selected flag is derived from the id, so an empty selection clears both together.
		uiState.ShipyardTaskSelected = uiState.SelectedShipyardTaskId != EntityId.Invalid;
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard_toggle_task_sort", PlayerRole.PlayerAdmin)]
	private void OnToggleTaskSort(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IWorld world = featureContext.World;
		EntityId entityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? entity = world.GetEntity(entityId);
		if (entity == null || !entity.Has<ColonyManagementUiStateComponent>())
		{
			return;
		}

		ref ColonyManagementUiStateComponent uiState = ref entity.Get<ColonyManagementUiStateComponent>();
		// The input is trimmed and lowercased, so " Date " selects date; anything else, null
		// included, selects size.
		string? sortMode = UiPayloadParser.TryParseInputValue(payload)?.Trim().ToLowerInvariant();
		uiState.ShipyardTaskSortMode = sortMode == "date" ? "date" : "size";
		ShipyardUiStateSystem.UpdateDerivedState(world, ref uiState);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.create_task", PlayerRole.PlayerAdmin)]
	private void CreateShipyardTask(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// The handler only passes the connection and payload on to the task workflow.
		TaskWorkflow.CreateTask(featureContext, ctx.ConnectionId, payload);
	}

	[ModCommand("core.shipyard.delete_task", PlayerRole.PlayerAdmin)]
	private void DeleteShipyardTask(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// A delete request only; the workflow receives Confirmations, and the task is removed by
		// TaskWorkflow.ApplyDeleteTask after an accepted confirm.
		TaskWorkflow.RequestDeleteTask(featureContext, ctx.ConnectionId, payload, Confirmations);
	}

	[ModCommand("core.shipyard.rename_task_ship", PlayerRole.PlayerAdmin)]
	private void RenameShipyardTaskShip(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		TaskWorkflow.RenameTaskShip(featureContext, ctx.ConnectionId, payload);
	}

	[ModCommand("core.shipyard.select_name", PlayerRole.PlayerAdmin)]
	private void SelectShipyardTaskName(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		TaskWorkflow.SelectTaskName(featureContext, ctx.ConnectionId, payload);
	}

	[ModCommand("core.shipyard.pause_task", PlayerRole.PlayerAdmin)]
	private void PauseShipyardTask(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		TaskWorkflow.TogglePause(featureContext, ctx.ConnectionId, payload);
	}

	[ModCommand("core.shipyard.reorder_tasks", PlayerRole.PlayerAdmin)]
	private void ReorderShipyardTasks(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// The payload must be a JSON object with numeric sourceIndex and targetIndex; any other
		// shape is ignored without a message.
		if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
			return;

		if (!json.TryGetProperty("sourceIndex", out JsonElement srcEl) || srcEl.ValueKind != JsonValueKind.Number)
			return;
		if (!json.TryGetProperty("targetIndex", out JsonElement tgtEl) || tgtEl.ValueKind != JsonValueKind.Number)
			return;

		int sourceIndex = srcEl.GetInt32();
		int targetIndex = tgtEl.GetInt32();

		IWorld world = featureContext.World;
		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		IEntityRef? uiStateEntity = world.GetEntity(uiStateId);
		if (uiStateEntity == null || !uiStateEntity.Has<ColonyManagementUiStateComponent>())
			return;

		ref ColonyManagementUiStateComponent uiState = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
		if (uiState.SelectedColonyId == EntityId.Invalid)
			return;

		// Rows are built for the id normalized from the selected colony, ordered by
		// ShipyardTaskSortBySize, and the two indexes refer to positions in that list.
		EntityId shipyardId = ShipyardUiStateSystem.NormalizeEntityId(uiState.SelectedColonyId);
		List<ShipyardUiController.ShipyardTaskRow> rows = ShipyardUiController.BuildTaskRows(
			world, shipyardId, uiState.ShipyardTaskSortBySize);

		// Either index outside the list ends the reorder with no change and no refresh; e.g. with
		// 4 rows, index 4 is rejected.
		if (sourceIndex < 0 || sourceIndex >= rows.Count)
			return;
		if (targetIndex < 0 || targetIndex >= rows.Count)
			return;

		// Remove-then-insert moves a single row: with rows A, B, C, D, source 0 and target 2 give
		// B, C, A, D.
		ShipyardUiController.ShipyardTaskRow movedRow = rows[sourceIndex];
		rows.RemoveAt(sourceIndex);
		rows.Insert(targetIndex, movedRow);

		// Every row's Priority is rewritten to its new position, so after the move above A gets 2,
		// B 0, C 1 and D 3. Rows whose task entity is gone are skipped but still use up an index.
		for (int i = 0; i < rows.Count; i++)
		{
			IEntityRef? taskEntity = world.GetEntity(rows[i].TaskId);
			if (taskEntity != null && taskEntity.Has<ShipyardTask>())
			{
				ref ShipyardTask task = ref taskEntity.Get<ShipyardTask>();
				task.Priority = i;
			}
		}

		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.set_default_fleet", PlayerRole.PlayerAdmin)]
	private void SetShipyardDefaultFleet(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		ref Components.Shipyard shipyardComponent = ref shipyard.Get<Components.Shipyard>();
		// The fleet id is read from a "fleetId" property, else from a value payload; if neither
		// yields an id, null is passed to NormalizeEntityId.
		EntityId? rawFleetId = ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "fleetId")
		                       ?? ShipyardCommandPayloads.TryParseEntityIdFromValuePayload(payload);
		shipyardComponent.DefaultFleetId = ShipyardCommandPayloads.NormalizeEntityId(rawFleetId);
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "set_default_fleet", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.set_default_admin", PlayerRole.PlayerAdmin)]
	private void SetShipyardDefaultAdmin(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out EntityId shipyardId);
		if (shipyard == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				ctx.ConnectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		ref Components.Shipyard shipyardComponent = ref shipyard.Get<Components.Shipyard>();
		// The admin id follows the same order: an "adminId" property first, then a value payload.
		EntityId? rawAdminId = ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "adminId")
		                       ?? ShipyardCommandPayloads.TryParseEntityIdFromValuePayload(payload);
		shipyardComponent.DefaultAdminId = ShipyardCommandPayloads.NormalizeEntityId(rawAdminId);
		ShipyardCommandNotifications.PublishShipyardState(featureContext, ctx.ConnectionId, "set_default_admin", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
	}

	[ModCommand("core.shipyard.confirm", PlayerRole.PlayerAdmin)]
	private void ConfirmShipyardAction(IFeatureContext featureContext, CommandContext ctx, object? payload)
	{
		// Resolve matches the payload against the queued confirmation for this connection; an
		// invalid result shows its error message and leaves every dialog as it is.
		ShipyardConfirmationResolution resolution = Confirmations.Resolve(featureContext, ctx.ConnectionId, payload);
		if (!resolution.IsValid)
		{
			ShipyardCommandNotifications.SendErrorToast(
				featureContext,
				ctx.ConnectionId,
				"Shipyard",
				resolution.ErrorMessage);
			return;
		}

		EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
		IEntityRef? uiStateEntity = featureContext.World.GetEntity(uiStateId);
		if (uiStateEntity != null && uiStateEntity.Has<ColonyManagementUiStateComponent>())
		{
			ref ColonyManagementUiStateComponent uiState = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
			// All four confirm dialogs are hidden, since any valid response closes whichever one
			// was open.
			uiState.ShipyardDeleteConfirmVisible = false;
			uiState.ShipyardDeleteTaskConfirmVisible = false;
			uiState.ShipyardCancelUpgradeConfirmVisible = false;
			uiState.ShipyardAutoRenameConfirmVisible = false;
		}

		// A declined confirmation only refreshes; nothing is applied.
		if (!resolution.Accepted)
		{
			ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
			return;
		}

		PendingShipyardConfirmation pending = resolution.Pending;
		// Each kind maps to its apply step using the ids stored when the request was queued; a
		// kind without a case does nothing here.
		switch (pending.Kind)
		{
			case PendingConfirmationKind.DeleteShipyard:
				ApplyDeleteShipyard(featureContext, ctx.ConnectionId, pending.ShipyardId, pending.ColonyId);
				break;
			case PendingConfirmationKind.DeleteTask:
				TaskWorkflow.ApplyDeleteTask(featureContext, ctx.ConnectionId, pending.TaskId);
				break;
			case PendingConfirmationKind.CancelActivity:
				UpgradeWorkflow.ApplyCancelActivity(featureContext, ctx.ConnectionId, pending.ShipyardId);
				break;
			case PendingConfirmationKind.AutoRename:
				ApplyAutoRename(featureContext, ctx.ConnectionId, pending.ShipyardId);
				break;
			case PendingConfirmationKind.OverwriteActivity:
				// The upgrade type, retool class and target capacity saved at request time are
				// applied now, not values from the current UI state.
				UpgradeWorkflow.ApplySetActivity(
					featureContext,
					ctx.ConnectionId,
					pending.ShipyardId,
					pending.UpgradeType,
					pending.RetoolClassId,
					pending.TargetCapacity);
				break;
		}
	}

	/// <summary>
	/// Runs only after an accepted delete confirmation, and looks the shipyard up again first
	/// because the id was stored when the request was queued.
	/// </summary>
	private static void ApplyDeleteShipyard(
		IFeatureContext featureContext,
		string connectionId,
		EntityId shipyardId,
		EntityId colonyId)
	{
		if (ShipyardCommandPayloads.GetShipyardEntity(featureContext.World, shipyardId) == null)
		{
			ShipyardCommandNotifications.SendValidationError(
				featureContext,
				connectionId,
				new ValidationError("SHIPYARD_NOT_SELECTED", "Please select a shipyard", "shipyardId"));
			return;
		}

		// Task ids are collected first and destroyed after ForEach finishes, so no entity is
		// destroyed while the world is still iterating its tasks.
		List<EntityId> taskIds = new List<EntityId>();
		featureContext.World.ForEach<ShipyardTask>(
			(EntityId id, ref ShipyardTask task) =>
			{
				// Tasks match on the Id member of their stored ShipyardId rather than on whole
				// EntityId equality.
				if (task.ShipyardId.Id == shipyardId.Id)
				{
					taskIds.Add(id);
				}
			});

		foreach (EntityId taskId in taskIds)
		{
			featureContext.World.DestroyEntity(taskId);
		}

		// The shipyard's tasks are destroyed before the shipyard itself.
		featureContext.World.DestroyEntity(shipyardId);
		// The deletion is reported straight to the connection with colony, shipyard and the number
		// of destroyed tasks, e.g. 3 when three tasks belonged to the shipyard.
		featureContext.Network.SendToConnection(
			connectionId,
			"Shipyard.StateChanged",
			new
			{
				action = "delete",
				colonyId = ShipyardCommandSupport.CreateEntityPayload(colonyId),
				shipyardId = ShipyardCommandSupport.CreateEntityPayload(shipyardId),
				destroyedTaskCount = taskIds.Count
			});
		ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
	}

	/// <summary>
	/// Applies an accepted auto-rename; if the shipyard no longer exists it returns with no message
	/// and no refresh.
	/// </summary>
	private static void ApplyAutoRename(IFeatureContext featureContext, string connectionId, EntityId shipyardId)
	{
		IEntityRef? shipyard = ShipyardCommandPayloads.GetShipyardEntity(featureContext.World, shipyardId);
		if (shipyard == null)
		{
			return;
		}

		ref readonly Components.Shipyard shipyardComponent = ref shipyard.Get<Components.Shipyard>();
		IEntityRef? colony = ShipyardCommandPayloads.GetColonyEntity(featureContext.World, shipyardComponent.ColonyId);
		ShipyardCommandSupport.ApplyEntityName(
			shipyard,
			ShipyardCommandSupport.GenerateShipyardName(colony, shipyardComponent.Type));
		ShipyardCommandNotifications.PublishShipyardState(featureContext, connectionId, "auto_rename", shipyardId);
		ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
	}
}
