/*
 * Starts and cancels a shipyard's upgrade activity in two steps: request methods check the
 * incoming payload, and apply methods change the shipyard component. Setting an activity on an
 * idle shipyard goes straight to ApplySetActivity. If an activity is already running, the request
 * queues an overwrite confirmation and opens the cancel modal instead. Cancelling always queues a
 * confirmation first and changes nothing. The apply methods take only an entity id and look up the
 * shipyard again, and ApplySetActivity validates again, so they still work when called separately
 * from the request. Each successful change publishes the shipyard state and then refreshes the
 * colony management session.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard;

internal sealed class ShipyardUpgradeWorkflow
{
    /// <summary>
    /// Checks run in a fixed order: shipyard selection, then activity type, then the full upgrade
    /// validation. The first failure sends one notification and ends the request.
    /// </summary>
    public void RequestSetActivity(IFeatureContext featureContext, string connectionId, object payload, ShipyardConfirmationService confirmations)
    {
        var world = featureContext.World;
        var shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(world, payload, out var shipyardEntityId);
        if (shipyard is null)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError(
                "SHIPYARD_NOT_SELECTED",
                "Please select a shipyard",
                "shipyardId"));
            return;
        }

        // None means idle, so it is refused together with payloads that fail to parse, and both
        // get the same toast.
        if (!ShipyardCommandPayloads.TryParseUpgradeType(payload, out var upgradeType) || upgradeType == ShipyardUpgradeType.None)
        {
            ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "Please select a valid shipyard activity.");
            return;
        }

        var retoolClassId = ShipyardCommandPayloads.ResolveEntityIdProperty(payload, "retoolClassId");
        // Custom capacity reads the amount to add, and every other type reads the continual
        // target, so the two property names carry different meanings.
        int? targetCapacity = upgradeType == ShipyardUpgradeType.CustomCapacity
            ? ShipyardCommandPayloads.TryGetIntProperty(payload, "capacityAmount")
            : ShipyardCommandPayloads.TryGetIntProperty(payload, "continualTargetCapacity");

        // targetCapacity is null when the payload lacks the property, so validation receives no
        // capacity at all rather than zero.
        var validation = ShipyardValidation.ValidateUpgrade(world, shipyard, upgradeType, retoolClassId, targetCapacity);
        if (!validation.IsValid)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, validation.Error!.Value);
            return;
        }

        var current = shipyard.Get<Components.Shipyard>();
        // A non-None type means a task is running. The new request is stored in the overwrite
        // confirmation instead of replacing the task, and a missing capacity is stored as 0.
        if (current.UpgradeType != ShipyardUpgradeType.None)
        {
            var shipyardName = ShipyardCommandSupport.ResolveEntityName(shipyard);
            var currentActivity = ShipyardUiController.DescribeActivity(featureContext.World, current);
            confirmations.Queue(
                featureContext,
                connectionId,
                PendingShipyardConfirmation.CreateOverwrite(
                    connectionId,
                    current.ColonyId,
                    shipyardEntityId,
                    upgradeType,
                    ShipyardCommandPayloads.NormalizeEntityId(retoolClassId),
                    targetCapacity ?? 0,
                    $"{shipyardName} already has a task in progress. Cancel the existing shipyard activity?"));
            // EnsureState returns a reference, so these writes land in the world's UI state. The
            // modal body names the running activity, not the requested one.
            ref var overwriteState = ref ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
            overwriteState.ShipyardCancelUpgradeConfirmVisible = true;
            overwriteState.ShipyardCancelActivityModalBody = (FixedString128)$"Cancel \"{currentActivity}\" for {shipyardName}?";
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
            return;
        }

        // An idle shipyard needs no confirmation. A null capacity becomes 0, which
        // ApplySetActivity reads as "no capacity given".
        ApplySetActivity(featureContext, connectionId, shipyardEntityId, upgradeType, ShipyardCommandPayloads.NormalizeEntityId(retoolClassId), targetCapacity ?? 0);
    }

    /// <summary>
    /// Only queues a cancel confirmation and shows the modal. The shipyard component is not touched
    /// here.
    /// </summary>
    public void RequestCancelActivity(IFeatureContext featureContext, string connectionId, object payload, ShipyardConfirmationService confirmations)
    {
        var shipyard = ShipyardCommandPayloads.ResolveShipyardEntity(featureContext.World, payload, out var shipyardEntityId);
        if (shipyard is null)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError(
                "SHIPYARD_NOT_SELECTED",
                "Please select a shipyard",
                "shipyardId"));
            return;
        }

        var state = shipyard.Get<Components.Shipyard>();
        if (state.UpgradeType == ShipyardUpgradeType.None)
        {
            ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "There is no shipyard activity to cancel.");
            return;
        }

        var name = ShipyardCommandSupport.ResolveEntityName(shipyard);
        var activity = ShipyardUiController.DescribeActivity(featureContext.World, state);
        confirmations.Queue(featureContext, connectionId, PendingShipyardConfirmation.CreateCancel(connectionId, state.ColonyId, shipyardEntityId, $"Are you sure you want to cancel the shipyard activity for {name}?"));
        ref var ui = ref ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
        ui.ShipyardCancelUpgradeConfirmVisible = true;
        ui.ShipyardCancelActivityModalBody = (FixedString128)$"Cancel {activity} for {name}?";
        ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
    }

    /// <summary>
    /// Resets the shipyard to idle after giving back any partial capacity the cancelled work has
    /// earned.
    /// </summary>
    public void ApplyCancelActivity(IFeatureContext featureContext, string connectionId, EntityId shipyardId)
    {
        var shipyard = ShipyardCommandPayloads.GetShipyardEntity(featureContext.World, shipyardId);
        if (shipyard is null)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError(
                "SHIPYARD_NOT_SELECTED",
                "Please select a shipyard",
                nameof(shipyardId)));
            return;
        }

        // Taken by reference so that the reset below changes the stored component, not a copy.
        ref var state = ref shipyard.Get<Components.Shipyard>();
        if (state.UpgradeType == ShipyardUpgradeType.None)
        {
            ShipyardCommandNotifications.SendErrorToast(featureContext, connectionId, "Shipyard", "There is no shipyard activity to cancel.");
            return;
        }

        // This call receives the state by reference and must run before the reset below, which
        // clears the progress fields. A result of zero or less adds nothing.
        var partialCredit = ShipyardCommandSupport.ResolvePartialCapacityCredit(ref state);
        if (partialCredit > 0)
        {
            state.Capacity += partialCredit;
        }

        // Only the activity fields are cleared. TooledClassId and the base Capacity stay as they
        // are, apart from the credit added above.
        state.UpgradeType = ShipyardUpgradeType.None;
        state.RequiredBP = 0;
        state.CompletedBP = 0;
        state.RetoolClassId = EntityId.Invalid;
        state.CapacityTarget = 0;
        ShipyardCommandNotifications.PublishShipyardState(featureContext, connectionId, "cancel_activity", shipyardId);
        ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
    }

    /// <summary>
    /// targetCapacity uses 0 for "not given". The validation call below turns 0 back into null to
    /// match what the request path passes.
    /// </summary>
    public void ApplySetActivity(
        IFeatureContext featureContext,
        string connectionId,
        EntityId shipyardId,
        ShipyardUpgradeType upgradeType,
        EntityId retoolClassId,
        int targetCapacity)
    {
        var shipyard = ShipyardCommandPayloads.GetShipyardEntity(featureContext.World, shipyardId);
        if (shipyard is null)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, new ValidationError(
                "SHIPYARD_NOT_SELECTED",
                "Please select a shipyard",
                nameof(shipyardId)));
            return;
        }

        ref var state = ref shipyard.Get<Components.Shipyard>();

        // The shipyard is validated again because this method can be reached by id alone, and the
        // world may have changed since the request was checked.
        var finalValidation = ShipyardValidation.ValidateUpgrade(
            featureContext.World,
            shipyard,
            upgradeType,
            retoolClassId,
            targetCapacity > 0 ? targetCapacity : null);
        if (!finalValidation.IsValid)
        {
            ShipyardCommandNotifications.SendValidationError(featureContext, connectionId, finalValidation.Error!.Value);
            return;
        }

        // A shipyard with no tooled class is retooled at once at no cost. The activity fields and
        // the UI selection are cleared as if the work had finished.
        if (upgradeType == ShipyardUpgradeType.Retool && state.TooledClassId == EntityId.Invalid)
        {
            state.TooledClassId = retoolClassId;
            state.RetoolClassId = EntityId.Invalid;
            state.UpgradeType = ShipyardUpgradeType.None;
            state.RequiredBP = 0;
            state.CompletedBP = 0;
            state.CapacityTarget = 0;
            ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
            uiState.SelectedUpgradeType = (int)ShipyardUpgradeType.None;
            uiState.SelectedRetoolClassId = EntityId.Invalid;
            uiState.ContinualTargetCapacity = 0;
            ShipyardCommandNotifications.PublishShipyardState(featureContext, connectionId, "set_activity", shipyardId);
            ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
            return;
        }

        // The colony's operations rate feeds both the retool cost and the general upgrade cost
        // below.
        var operationsRate = ShipyardCommandSupport.GetShipyardOperationsRate(featureContext.World, state.ColonyId);
        double requiredBP;

        if (upgradeType == ShipyardUpgradeType.Retool)
        {
            requiredBP = ShipyardCommandSupport.ComputeRetoolCost(featureContext.World, ref state, retoolClassId, operationsRate);
            // A cost of zero or less also counts as an instant retool, handled the same way as the
            // untooled branch above.
            if (requiredBP <= 0)
            {
                state.TooledClassId = retoolClassId;
                state.RetoolClassId = EntityId.Invalid;
                state.UpgradeType = ShipyardUpgradeType.None;
                state.RequiredBP = 0;
                state.CompletedBP = 0;
                state.CapacityTarget = 0;
                ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
                uiState.SelectedUpgradeType = (int)ShipyardUpgradeType.None;
                uiState.SelectedRetoolClassId = EntityId.Invalid;
                uiState.ContinualTargetCapacity = 0;
                ShipyardCommandNotifications.PublishShipyardState(featureContext, connectionId, "set_activity", shipyardId);
                ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
                return;
            }
        }
        else
        {
            // The last argument is true only for Commercial and Naval shipyards.
            requiredBP = ShipyardUpgradeCost.Compute(upgradeType, state.Capacity, state.Slipways, operationsRate, state.Type is ShipyardType.Commercial or ShipyardType.Naval);
            if (upgradeType == ShipyardUpgradeType.CustomCapacity && targetCapacity > 0)
            {
                // Custom capacity scales the base cost linearly by the amount added. For example,
                // a base of 1000 BP with 250 added gives 1000 × 250 / 500.0 = 500 BP. The double
                // literal avoids integer division, which would make 250 / 500 equal 0.
                requiredBP *= targetCapacity / 500.0;
            }
        }

        // CompletedBP starts at zero, so any earlier progress is thrown away.
        state.UpgradeType = upgradeType;
        state.RequiredBP = requiredBP;
        state.CompletedBP = 0;
        state.RetoolClassId = upgradeType == ShipyardUpgradeType.Retool ? retoolClassId : EntityId.Invalid;
        // CustomCapacity stores an absolute target: capacity 1000 plus an amount of 250 gives
        // 1250. Continual already receives an absolute target, and every other type stores 0.
        state.CapacityTarget = upgradeType switch
        {
            ShipyardUpgradeType.CustomCapacity => state.Capacity + targetCapacity,
            ShipyardUpgradeType.Continual => targetCapacity,
            _ => 0
        };
        // The state is published before the session refresh, matching the order used in the other
        // branches.
        ShipyardCommandNotifications.PublishShipyardState(featureContext, connectionId, "set_activity", shipyardId);
        ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
    }
}
