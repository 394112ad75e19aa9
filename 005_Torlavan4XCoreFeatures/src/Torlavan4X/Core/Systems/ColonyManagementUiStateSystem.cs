/*
 * Keeps one entity holding ColonyManagementUiStateComponent and, on each Update, refreshes that
 * component's selection flags and colony display fields from the world. Update first resolves the
 * state entity through EnsureStateEntity, which reuses the id cached in _stateEntityId, then
 * searches with ForEach, and only then creates the entity with full defaults. It then derives
 * HasSelectedColony and NoColonySelected and applies
 * ColonyManagementUiStateRules.ApplyDerivedState. After that, it either resets every
 * colony-specific field or reads name, population, tags and industry add-modal validity from the
 * selected colony entity. TerraformUiController.EnsureUiState runs on the state entity in every
 * Update, and also straight after creation.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.UI;
using Torlavan4X.Core.Features.Colony;

namespace Torlavan4X.Core.Systems;

/// <summary>
/// Updates the ColonyManagementUiStateComponent based on simple rules.
/// Ensures there's a dedicated UI state entity and keeps derived flags in sync.
/// </summary>
[ModSystem(SystemGroup.Presentation)]
public sealed class ColonyManagementUiStateSystem : Torlavan.Api.ISystem
{
    /// <summary>
    /// Cached id of the state entity, with Invalid meaning nothing is cached; EnsureStateEntity
    /// sets it from the ForEach search or from a new entity, and clears it when the entity is gone
    /// or lacks the component.
    /// </summary>
    private EntityId _stateEntityId = EntityId.Invalid;

    /// <summary>
    /// No setup is needed because the state entity is resolved lazily on the first Update.
    /// </summary>
    public ColonyManagementUiStateSystem()
    {
    }

    /// <summary>
    /// The order matters: the entity is resolved, the terraform UI state is ensured, the flags are
    /// derived, and only then is the selected colony read or the fields are reset.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // This is never null on the shown paths, because EnsureStateEntity falls back to creating
        // an entity when the cache and the search both come up empty.
        var stateEntity = EnsureStateEntity(world);
        // This runs every update before the component is read; on the update that creates the
        // entity it runs twice, once inside EnsureStateEntity and once here.
        TerraformUiController.EnsureUiState(stateEntity);

        // The ref local means every assignment below writes straight into the stored component
        // rather than into a discarded copy.
        ref var uiState = ref stateEntity.Get<ColonyManagementUiStateComponent>();

        // Update HasSelectedColony based on whether SelectedColonyId is valid.
        uiState.HasSelectedColony = uiState.SelectedColonyId != EntityId.Invalid;
        // NoColonySelected is kept as the exact complement of HasSelectedColony; the lost-colony
        // branch sets both by hand to keep that pairing.
        uiState.NoColonySelected = !uiState.HasSelectedColony;
        // This first pass sees the flags derived from the current id. If the branch below finds
        // the colony gone, it clears the flags and calls this again.
        ColonyManagementUiStateRules.ApplyDerivedState(ref uiState);

        // With no selection, the colony-specific fields are reset to the same values used when the
        // entity was created. Any new field must be added here, to the lost-colony reset and to
        // the creation initializer.
        if (uiState.SelectedColonyId == EntityId.Invalid)
        {
            uiState.SelectedColonyName = new FixedString32("");
            uiState.SelectedColonyPopulation = new FixedString32("");
            uiState.SelectedColonyIsAbandoned = false;
            uiState.SelectedColonyIsHomeworld = false;
            uiState.SelectedIndustryTemplateId = new FixedString128("");
            uiState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
            uiState.SelectedIndustryComponentDesignId = EntityId.Invalid;
            uiState.SelectedIndustryShipClassId = EntityId.Invalid;
            uiState.IndustryTemplateSelected = false;
            uiState.IndustryProjectSelected = false;
            uiState.IndustryAddAmountDirty = false;
            uiState.IndustryAddCapDirty = false;
            uiState.IndustryAddModalVisible = false;
            uiState.IndustryAddModalTemplateId = new FixedString128("");
            // The placeholder label and the amount and cap defaults below match the creation
            // initializer, so a reset modal looks the same as a fresh one.
            uiState.IndustryAddModalTemplateLabel = new FixedString128("Template: —");
            uiState.IndustryAddModalCanAdd = false;
            // Amount 1 and cap 100 both fall inside the ranges that the colony branch checks, so
            // reopening the modal starts from valid values.
            uiState.IndustryAddModalAmount = 1;
            uiState.IndustryAddModalCapPercent = 100f;
            uiState.IndustryAddModalAmountDirty = false;
            uiState.IndustryAddModalCapDirty = false;
            uiState.SelectedIndustryQueueItemId = EntityId.Invalid;
            uiState.IndustryQueueItemSelected = false;
            uiState.IndustryCancelModalVisible = false;
            uiState.WealthCreationRateModalVisible = false;
            uiState.WealthCreationRateInput = new FixedString32("");
            uiState.WealthBalanceModalVisible = false;
            uiState.WealthBalanceInput = new FixedString32("");
            uiState.SelectedShipyardId = EntityId.Invalid;
            uiState.ShipyardSelected = false;
            uiState.SelectedShipyardTaskId = EntityId.Invalid;
            uiState.ShipyardTaskSelected = false;
            uiState.SelectedRetoolClassId = EntityId.Invalid;
            uiState.SelectedTaskClassId = EntityId.Invalid;
            uiState.SelectedTaskShipId = EntityId.Invalid;
            uiState.SelectedTaskFleetId = EntityId.Invalid;
            uiState.TaskShipName = new FixedString128("");
            uiState.AbandonColonyConfirmVisible = false;
            uiState.AbandonColonyInstallationsConfirmVisible = false;
            uiState.PendingAbandonmentColonyId = EntityId.Invalid;
            // The pending abandonment target and its installation count are cleared together, so
            // no stale confirmation can point at an old colony.
            uiState.PendingAbandonmentInstallationCount = 0;
            uiState.RenameColonyModalVisible = false;
            uiState.PendingRenameColonyId = EntityId.Invalid;
            uiState.PendingRenameColonyName = new FixedString32("");
            // Cost and completion values are zeroed as doubles, matching their creation defaults.
            uiState.ShipyardUpgradeCost = 0d;
            uiState.ShipyardUpgradeCompletionDate = 0d;
            uiState.ShipyardTaskCost = 0d;
            uiState.ShipyardTaskCompletionDate = 0d;
            uiState.ShipyardDeleteConfirmVisible = false;
            uiState.ShipyardCancelUpgradeConfirmVisible = false;
            uiState.ShipyardDeleteTaskConfirmVisible = false;
            uiState.SmShipyardCreateModalVisible = false;
            uiState.SmFuelEditModalVisible = false;
            uiState.SmMspEditModalVisible = false;
        }
        else
        {
            // If selected colony no longer exists, clear the selection and all colony-specific state.
            var colonyEntity = world.GetEntity(uiState.SelectedColonyId);
            // A deleted entity (null) and an entity that exists but no longer has ColonyComponent
            // are both treated as a lost selection.
            if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
            {
                uiState.SelectedColonyName = new FixedString32("");
                uiState.SelectedColonyPopulation = new FixedString32("");
                uiState.SelectedColonyIsAbandoned = false;
                uiState.SelectedColonyIsHomeworld = false;
                // Clearing the id here makes the next update take the no-selection branch, which
                // resets the same fields again with no other effect.
                uiState.SelectedColonyId = EntityId.Invalid;
                // The flags are set by hand because the values derived earlier in this update came
                // from the now-invalid id.
                uiState.HasSelectedColony = false;
                uiState.NoColonySelected = true;
                uiState.SelectedIndustryTemplateId = new FixedString128("");
                uiState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
                uiState.SelectedIndustryComponentDesignId = EntityId.Invalid;
                uiState.SelectedIndustryShipClassId = EntityId.Invalid;
                uiState.IndustryTemplateSelected = false;
                uiState.IndustryProjectSelected = false;
                uiState.IndustryAddAmountDirty = false;
                uiState.IndustryAddCapDirty = false;
                uiState.IndustryAddModalVisible = false;
                uiState.IndustryAddModalTemplateId = new FixedString128("");
                uiState.IndustryAddModalTemplateLabel = new FixedString128("Template: —");
                uiState.IndustryAddModalCanAdd = false;
                uiState.IndustryAddModalAmount = 1;
                uiState.IndustryAddModalCapPercent = 100f;
                uiState.IndustryAddModalAmountDirty = false;
                uiState.IndustryAddModalCapDirty = false;
                uiState.SelectedIndustryQueueItemId = EntityId.Invalid;
                uiState.IndustryQueueItemSelected = false;
                uiState.IndustryCancelModalVisible = false;
                uiState.WealthCreationRateModalVisible = false;
                uiState.WealthCreationRateInput = new FixedString32("");
                uiState.WealthBalanceModalVisible = false;
                uiState.WealthBalanceInput = new FixedString32("");
                uiState.SelectedShipyardId = EntityId.Invalid;
                uiState.ShipyardSelected = false;
                uiState.SelectedShipyardTaskId = EntityId.Invalid;
                uiState.ShipyardTaskSelected = false;
                uiState.SelectedRetoolClassId = EntityId.Invalid;
                uiState.SelectedTaskClassId = EntityId.Invalid;
                uiState.SelectedTaskShipId = EntityId.Invalid;
                uiState.SelectedTaskFleetId = EntityId.Invalid;
                uiState.TaskShipName = new FixedString128("");
                uiState.AbandonColonyConfirmVisible = false;
                uiState.AbandonColonyInstallationsConfirmVisible = false;
                uiState.PendingAbandonmentColonyId = EntityId.Invalid;
                uiState.PendingAbandonmentInstallationCount = 0;
                uiState.RenameColonyModalVisible = false;
                uiState.PendingRenameColonyId = EntityId.Invalid;
                uiState.PendingRenameColonyName = new FixedString32("");
                uiState.ShipyardUpgradeCost = 0d;
                uiState.ShipyardUpgradeCompletionDate = 0d;
                uiState.ShipyardTaskCost = 0d;
                uiState.ShipyardTaskCompletionDate = 0d;
                uiState.ShipyardDeleteConfirmVisible = false;
                uiState.ShipyardCancelUpgradeConfirmVisible = false;
                uiState.ShipyardDeleteTaskConfirmVisible = false;
                uiState.SmShipyardCreateModalVisible = false;
                uiState.SmFuelEditModalVisible = false;
                uiState.SmMspEditModalVisible = false;

                // The derived state is recomputed because the selection flags changed after the
                // first ApplyDerivedState call in this update.
                ColonyManagementUiStateRules.ApplyDerivedState(ref uiState);
            }
            else
            {
                // Update SelectedColonyName.
                var name = colonyEntity.Has<MetadataComponent>() 
                    ? colonyEntity.Get<MetadataComponent>().Name.ToString() 
                    : "";
                
                // Update SelectedColonyPopulation.
                double population = colonyEntity.Has<PopulationComponent>() 
                    ? colonyEntity.Get<PopulationComponent>().Count + colonyEntity.Get<PopulationComponent>().GrowthAccumulator 
                    : 0d;
                
                // An entity without MetadataComponent gets an empty name instead of keeping the
                // previous colony's name.
                uiState.SelectedColonyName = new FixedString32(name);
                // The population shown adds the fractional GrowthAccumulator to Count, e.g. Count
                // 1000 with accumulator 0.4 passes 1000.4 to PopulationFormatter.Format. A colony
                // without PopulationComponent passes 0.
                uiState.SelectedColonyPopulation = new FixedString32(PopulationFormatter.Format(population));
                // Update SelectedColonyIsAbandoned based on AbandonedTag presence.
                uiState.SelectedColonyIsAbandoned = colonyEntity.Has<AbandonedTag>();
                // Both tags are re-read on every update, so adding or removing them on the colony
                // shows up on the next run.
                uiState.SelectedColonyIsHomeworld = colonyEntity.Has<HomeworldTag>();
                // A template id that is empty or only whitespace counts as no template, e.g. "  "
                // gives false.
                uiState.IndustryTemplateSelected = !string.IsNullOrWhiteSpace(uiState.SelectedIndustryTemplateId.ToString());
                // A project counts as selected when a template is chosen or any of the three
                // design ids has Id above zero. For example, an empty template with ShipClassId.Id
                // = 7 gives true. Ids of zero or below count as unset.
                uiState.IndustryProjectSelected = uiState.IndustryTemplateSelected
                    || uiState.SelectedIndustryOrdnanceDesignId.Id > 0
                    || uiState.SelectedIndustryComponentDesignId.Id > 0
                    || uiState.SelectedIndustryShipClassId.Id > 0;
                // The modal's template id is checked on its own, apart from
                // SelectedIndustryTemplateId, so the modal can hold a different template from the
                // list selection.
                var hasTemplate = !string.IsNullOrWhiteSpace(uiState.IndustryAddModalTemplateId.ToString());
                // The inclusive range is 1 to 999,999, so 0 and 1,000,000 are both invalid.
                var amountValid = uiState.IndustryAddModalAmount >= 1 && uiState.IndustryAddModalAmount <= 999_999;
                // The cap must be above 0 and at most 100, so 0 fails while 0.5 and 100 pass.
                var capValid = uiState.IndustryAddModalCapPercent > 0f && uiState.IndustryAddModalCapPercent <= 100f;
                // Every condition must hold; a hidden modal never allows adding, even with valid
                // inputs. HasSelectedColony is already true here because the id is not Invalid.
                uiState.IndustryAddModalCanAdd = uiState.IndustryAddModalVisible
                    && uiState.HasSelectedColony
                    && hasTemplate
                    && amountValid
                    && capValid;
            }
        }

        // NO colony entity creation or snapshot membership updates here.
        // This system only updates UI state based on existing selection.
    }

    /// <summary>
    /// Ensures there's a single entity that owns ColonyManagementUiStateComponent.
    /// Uses the cached EntityId while it is valid; otherwise searches for an existing
    /// state entity and only creates (and caches) a new one if none is found.
    /// Returns the state entity.
    /// </summary>
    private IEntityRef EnsureStateEntity(IWorld world)
    {
        // The cached id is tried first so that most updates avoid scanning every entity.
        if (_stateEntityId != EntityId.Invalid)
        {
            var cached = world.GetEntity(_stateEntityId);
            // The entity must still exist and still carry the component; if the component was
            // removed, the entity is no longer used and a search follows.
            if (cached is not null && cached.Has<ColonyManagementUiStateComponent>())
            {
                return cached;
            }
            // Cache is stale (entity deleted) - clear it.
            _stateEntityId = EntityId.Invalid;
        }

        // Look for an existing state entity before creating a new one.
        // This prevents duplicate entity creation while still allowing recovery from deletion.
        if (_stateEntityId == EntityId.Invalid)
        {
            // Search for existing state entity; the first one found wins.
            world.ForEach<ColonyManagementUiStateComponent>((id, ref c) =>
            {
                // This guard makes later callbacks do nothing, so the first matching entity stays
                // chosen when several carry the component.
                if (_stateEntityId != EntityId.Invalid) return;
                // The lambda writes the field directly, so the search result also fills the cache
                // for the next update.
                _stateEntityId = id;
            });

            // Reuse the existing entity if one was found.
            if (_stateEntityId != EntityId.Invalid)
            {
                // The null-forgiving operator relies on the id having just come from ForEach over
                // live entities.
                return world.GetEntity(_stateEntityId)!;
            }
        }

        // No existing state entity found; create it (rare path).
        var stateEntity = world.CreateEntity();
        // The new entity gets a complete default state: the summary tab has the "Primary" style
        // and index 0, and every other tab style is empty. Fields set only here, such as tab
        // visibility, filter text, ShowAbandonedColonies, WealthTimeRange and the shipyard sort
        // settings, are left alone by both reset branches, so they survive a deselection.
        stateEntity.Set(new ColonyManagementUiStateComponent
        {
            Research = ResearchColonyManagementUiState.CreateDefault(),
            SelectedColonyId = EntityId.Invalid,
            ColonyTreeFilterText = new FixedString32(""),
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
            CivilianTabVisible = false,
            GUTrainingTabVisible = false,
            SummaryTabButtonStyle = new FixedString32("Primary"),
            IndustryTabButtonStyle = new FixedString32(""),
            MiningTabButtonStyle = new FixedString32(""),
            ShipyardTabButtonStyle = new FixedString32(""),
            ShipyardTasksTabButtonStyle = new FixedString32(""),
            ResearchTabButtonStyle = new FixedString32(""),
            WealthTabButtonStyle = new FixedString32(""),
            TerraformTabButtonStyle = new FixedString32(""),
            CivilianTabButtonStyle = new FixedString32(""),
            GUTrainingTabButtonStyle = new FixedString32(""),
            SelectedColonyName = new FixedString32(""),
            SelectedColonyPopulation = new FixedString32(""),
            SelectedColonyIsAbandoned = false,
            SelectedColonyIsHomeworld = false,
            ShowAbandonedColonies = true,
            SelectedIndustryTemplateId = new FixedString128(""),
            SelectedIndustryOrdnanceDesignId = EntityId.Invalid,
            SelectedIndustryComponentDesignId = EntityId.Invalid,
            SelectedIndustryShipClassId = EntityId.Invalid,
            IndustryTemplateSelected = false,
            IndustryProjectSelected = false,
            IndustryAddAmount = 1,
            IndustryAddCapPercent = 100f,
            IndustryAddAmountDirty = false,
            IndustryAddCapDirty = false,
            IndustryAddModalVisible = false,
            IndustryAddModalTemplateId = new FixedString128(""),
            IndustryAddModalTemplateLabel = new FixedString128("Template: —"),
            IndustryAddModalCanAdd = false,
            IndustryAddModalAmount = 1,
            IndustryAddModalCapPercent = 100f,
            IndustryAddModalAmountDirty = false,
            IndustryAddModalCapDirty = false,
            SelectedIndustryQueueItemId = EntityId.Invalid,
            IndustryQueueItemSelected = false,
            IndustryCancelModalVisible = false,
            WealthTimeRange = new FixedString32("1m"),
            WealthCreationRateModalVisible = false,
            WealthCreationRateInput = new FixedString32(""),
            WealthBalanceModalVisible = false,
            WealthBalanceInput = new FixedString32(""),
            SelectedShipyardId = EntityId.Invalid,
            ShipyardSelected = false,
            SelectedShipyardTaskId = EntityId.Invalid,
            ShipyardTaskSelected = false,
            SelectedRetoolClassId = EntityId.Invalid,
            ContinualTargetCapacity = 0,
            ShipyardUpgradeCost = 0d,
            ShipyardUpgradeCompletionDate = 0d,
            ShowShipyardRetoolClassSelect = false,
            ShowShipyardContinualTargetInput = false,
            SelectedTaskType = 0,
            SelectedTaskClassId = EntityId.Invalid,
            SelectedTaskShipId = EntityId.Invalid,
            TaskShipName = new FixedString128(""),
            SelectedTaskFleetId = EntityId.Invalid,
            ShipyardTaskCost = 0d,
            ShipyardTaskCompletionDate = 0d,
            ShowShipyardTaskShipSelect = false,
            ShowShipyardTaskShipNameInput = true,
            ShowShipyardTaskFleetSelect = true,
            ShipyardTaskSortBySize = true,
            ShipyardTaskSortMode = new FixedString32("size"),
            AbandonColonyConfirmVisible = false,
            AbandonColonyInstallationsConfirmVisible = false,
            PendingAbandonmentColonyId = EntityId.Invalid,
            PendingAbandonmentInstallationCount = 0,
            RenameColonyModalVisible = false,
            PendingRenameColonyId = EntityId.Invalid,
            PendingRenameColonyName = new FixedString32(""),
            ShipyardDeleteConfirmVisible = false,
            ShipyardCancelUpgradeConfirmVisible = false,
            ShipyardDeleteTaskConfirmVisible = false,
            SmShipyardCreateModalVisible = false,
            SmFuelEditModalVisible = false,
            SmFuelEditInput = new FixedString32(""),
            SmMspEditModalVisible = false,
            SmMspEditInput = new FixedString32("")
        });

        // Cache the ID so future system runs use this entity.
        _stateEntityId = stateEntity.Id;
        // A newly created entity is passed to the terraform controller before it is returned;
        // Update then calls the same method again.
        TerraformUiController.EnsureUiState(stateEntity);
        // The returned entity already carries the component, so the Get in Update succeeds on this
        // path.
        return stateEntity;
    }
}
