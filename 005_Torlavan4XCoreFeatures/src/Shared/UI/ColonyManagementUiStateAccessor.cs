/*
 * Keeps a single colony-management UI state entity in the world and gives access to its
 * ColonyManagementUiStateComponent. EnsureEntityId scans for entities carrying that component. It
 * keeps the first one that ForEach visits, destroys the others, and adds replication group 0 to
 * the kept entity if it lacks one. If none exist, it builds a fresh entity with default values and
 * replication group 0, then passes it to TerraformUiController.EnsureUiState. EnsureEntity,
 * EnsureState and TryGetState all start with EnsureEntityId, so even a read can remove duplicates
 * or create the entity.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.UI;

namespace Torlavan4X.Core.Features.Shared.UI;

internal static class ColonyManagementUiStateAccessor
{
    /// <summary>
    /// Returns the id of the one state entity. Repeated calls return the same id until that entity
    /// is destroyed elsewhere, because the first match found is always the one kept.
    /// </summary>
    internal static EntityId EnsureEntityId(IWorld world)
    {
        // Invalid serves as a "nothing seen yet" marker, so the first id visited becomes the
        // primary and every later id is treated as extra.
        EntityId primaryId = EntityId.Invalid;
        // Extra ids are collected and destroyed after ForEach returns, not inside the callback, so
        // the world is not changed while it is being iterated.
        var extras = new List<EntityId>();
        world.ForEach<ColonyManagementUiStateComponent>((id, ref _) =>
        {
            // Example: if ForEach visits ids A, B and C in that order, A becomes the primary,
            // while B and C go into extras and are destroyed below.
            if (primaryId == EntityId.Invalid)
            {
                primaryId = id;
                return;
            }

            extras.Add(id);
        });

        if (primaryId != EntityId.Invalid)
        {
            var entity = world.GetEntity(primaryId);
            // An existing entity may have been made without a ReplicationGroup, so group 0 is
            // added here to match what a newly created entity receives. If GetEntity returns null,
            // this step is skipped but the id is still returned.
            if (entity != null && !entity.Has<ReplicationGroup>())
            {
                entity.Set(new ReplicationGroup { GroupId = 0 });
            }

            foreach (var extraId in extras)
            {
                world.DestroyEntity(extraId);
            }

            return primaryId;
        }

        // This point is reached only when no entity has the component.
        var created = world.CreateEntity();
        // In the defaults, no colony is selected and every tab is hidden; only the summary tab's
        // button style is non-empty. Id fields use EntityId.Invalid to mean "none". Amounts and
        // caps start at 1 and 100, ColonyImportance starts at 5, and abandoned colonies are shown.
        created.Set(new ColonyManagementUiStateComponent
        {
            Research = ResearchColonyManagementUiState.CreateDefault(),
            SelectedColonyId = EntityId.Invalid,
            ColonyTreeFilterText = string.Empty,
            IndustryTreeFilterText = string.Empty,
            HasSelectedColony = false,
            NoColonySelected = true,
            SelectedTabIndex = 0,
            SummaryTabVisible = false,
            IndustryTabVisible = false,
            MiningTabVisible = false,
            ShipyardTabVisible = false,
            ShipyardTasksTabVisible = false,
            ResearchTabVisible = false,
            WealthTabVisible = false,
            TerraformTabVisible = false,
            SummaryTabButtonStyle = "Primary",
            IndustryTabButtonStyle = string.Empty,
            MiningTabButtonStyle = string.Empty,
            ShipyardTabButtonStyle = string.Empty,
            ShipyardTasksTabButtonStyle = string.Empty,
            ResearchTabButtonStyle = string.Empty,
            WealthTabButtonStyle = string.Empty,
            TerraformTabButtonStyle = string.Empty,
            SelectedColonyName = string.Empty,
            SelectedColonyPopulation = string.Empty,
            SelectedColonyIsAbandoned = false,
            SelectedColonyIsHomeworld = false,
            ShowAbandonedColonies = true,
            SelectedGroundTrainingTemplateId = EntityId.Invalid,
            SelectedGroundTrainingTaskId = EntityId.Invalid,
            GroundTrainingTaskSelected = false,
            GroundTrainingRenameModalVisible = false,
            PendingGroundTrainingRenameTaskId = EntityId.Invalid,
            PendingGroundTrainingRenameName = string.Empty,
            GroundTrainingClearQueueConfirmVisible = false,
            GroundTrainingDeleteConfirmVisible = false,
            PendingGroundTrainingDeleteTaskId = EntityId.Invalid,
            PendingGroundTrainingTaskPercentage = 100,
            PendingGroundTrainingFormationName = string.Empty,
            GroundTrainingUseRoman = false,
            SelectedIndustryTemplateId = string.Empty,
            SelectedIndustryOrdnanceDesignId = EntityId.Invalid,
            SelectedIndustryComponentDesignId = EntityId.Invalid,
            SelectedIndustryShipClassId = EntityId.Invalid,
            IndustryTemplateSelected = false,
            IndustryAddAmount = 1,
            IndustryAddCapPercent = 100f,
            IndustryAddAmountDirty = false,
            IndustryAddCapDirty = false,
            IndustryAddModalVisible = false,
            IndustryAddModalTemplateId = string.Empty,
            IndustryAddModalAmount = 0,
            IndustryAddModalCapPercent = 0f,
            IndustryAddModalAmountDirty = false,
            IndustryAddModalCapDirty = false,
            SelectedIndustryQueueItemId = EntityId.Invalid,
            IndustryQueueItemSelected = false,
            IndustryCancelModalVisible = false,
            IndustryModifyModalVisible = false,
            IndustryModifyAmount = 1,
            IndustryModifyCapPercent = 100f,
            WealthTimeRange = "1m",
            WealthCreationRateModalVisible = false,
            WealthCreationRateInput = string.Empty,
            WealthBalanceModalVisible = false,
            WealthBalanceInput = string.Empty,
            SelectedShipyardId = EntityId.Invalid,
            ShipyardSelected = false,
            SelectedShipyardTaskId = EntityId.Invalid,
            ShipyardTaskSelected = false,
            SelectedRetoolClassId = EntityId.Invalid,
            ContinualTargetCapacity = 0,
            ShipyardUpgradeCost = 0,
            ShipyardUpgradeCompletionDate = 0,
            ShowShipyardRetoolClassSelect = false,
            ShowShipyardContinualTargetInput = false,
            SelectedTaskType = 0,
            SelectedTaskClassId = EntityId.Invalid,
            SelectedTaskShipId = EntityId.Invalid,
            TaskShipName = string.Empty,
            SelectedTaskFleetId = EntityId.Invalid,
            ShipyardTaskCost = 0,
            ShipyardTaskCompletionDate = 0,
            ShowShipyardTaskShipSelect = false,
            ShowShipyardTaskShipNameInput = true,
            ShowShipyardTaskFleetSelect = true,
            ShipyardTaskSortBySize = true,
            ShipyardTaskSortMode = "size",
            AbandonColonyConfirmVisible = false,
            AbandonColonyInstallationsConfirmVisible = false,
            PendingAbandonmentColonyId = EntityId.Invalid,
            PendingAbandonmentInstallationCount = 0,
            RenameColonyModalVisible = false,
            PendingRenameColonyId = EntityId.Invalid,
            PendingRenameColonyName = string.Empty,
            ShipyardDeleteConfirmVisible = false,
            ShipyardCancelUpgradeConfirmVisible = false,
            ShipyardDeleteTaskConfirmVisible = false,
            GovernorTabVisible = false,
            GovernorTabButtonStyle = string.Empty,
            SelectedGovernorCandidateId = EntityId.Invalid,
            GovernorCandidateSelected = false,
            SelectedCommandantCandidateId = EntityId.Invalid,
            CommandantCandidateSelected = false,
            ColonyImportance = 5,
            GovernorAssignmentMode = "manual"
        });
        created.Set(new ReplicationGroup { GroupId = 0 });
        // Terraform UI state is set up only on this creation path; an entity found by the scan
        // above does not go through this call.
        TerraformUiController.EnsureUiState(created);
        return created.Id;
    }

    /// <summary>
    /// Throws InvalidOperationException when the world returns no entity for the ensured id, so
    /// callers never receive null.
    /// </summary>
    internal static IEntityRef EnsureEntity(IWorld world)
    {
        var entity = world.GetEntity(EnsureEntityId(world));
        return entity ?? throw new InvalidOperationException("Colony management UI state entity was not available.");
    }

    /// <summary>
    /// Returns the component by reference, so callers that write through it change the component
    /// stored on the entity. Because it goes through EnsureEntity, it throws when the entity cannot
    /// be fetched.
    /// </summary>
    internal static ref ColonyManagementUiStateComponent EnsureState(IWorld world) =>
        ref EnsureEntity(world).Get<ColonyManagementUiStateComponent>();

    /// <summary>
    /// Reports false instead of throwing when the entity cannot be fetched or lacks the component.
    /// It still calls EnsureEntityId, so it may create or deduplicate the entity.
    /// </summary>
    internal static bool TryGetState(IWorld world, out ColonyManagementUiStateComponent state)
    {
        var entity = world.GetEntity(EnsureEntityId(world));
        if (entity != null && entity.Has<ColonyManagementUiStateComponent>())
        {
            state = entity.Get<ColonyManagementUiStateComponent>();
            return true;
        }

        // On failure, state is set to the component type's default value, because an out parameter
        // must be assigned.
        state = default;
        return false;
    }
}
