/*
 * Holds the per-view state of the colony management screen in one component struct and recomputes
 * the fields that depend on other fields. The struct stores the selection, filter, tab, modal and
 * text-input fields, and forwards a set of research properties into a nested research state.
 * ColonyManagementUiStateRules.ApplyDerivedState takes the struct by reference and recomputes it
 * in a fixed order. First it forces the tab of an abandoned colony back to Summary, then it sets
 * tab visibility and button styles, then shipyard panel flags, then it reconciles the shipyard
 * sort fields and fills default strings.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// Being a struct, every copy carries its own state, so edits made to a copy have to be written
/// back to take effect.
/// </summary>
[ModComponent("core.colony_management_ui_state")]
public struct ColonyManagementUiStateComponent : IComponent
{
    public EntityId SelectedColonyId;

    public FixedString32 ColonyTreeFilterText;
    public FixedString32 IndustryTreeFilterText;

    /// <summary>
    /// Gates all tab state in ApplyDerivedState: when false, every tab's visible flag is cleared
    /// and every button style is blanked, whatever SelectedTabIndex holds.
    /// </summary>
    public bool HasSelectedColony;
    public bool NoColonySelected;

    /// <summary>
    /// Compared against the tab index constants in ColonyManagementUiStateRules; values without a
    /// matching constant in the visibility code leave every tab hidden and unstyled.
    /// </summary>
    public int SelectedTabIndex;
    /// <summary>
    /// These visible flags are recomputed by ApplyDerivedState from HasSelectedColony,
    /// SelectedColonyIsAbandoned and SelectedTabIndex, so values written here directly are
    /// overwritten on the next pass.
    /// </summary>
    public bool SummaryTabVisible;
    public bool IndustryTabVisible;
    public bool MiningTabVisible;
    public bool ResearchTabVisible;
    public bool WealthTabVisible;
    public bool TerraformTabVisible;
    public bool CivilianTabVisible;
    public bool GUTrainingTabVisible;
    public bool GovernorTabVisible;
    public bool PowTabVisible;
    public bool EmpireMiningTabVisible;

    /// <summary>
    /// Recomputed alongside the visible flags: the selected tab gets "Primary" and every other tab
    /// gets an empty style.
    /// </summary>
    public FixedString32 SummaryTabButtonStyle;
    public FixedString32 IndustryTabButtonStyle;
    public FixedString32 MiningTabButtonStyle;
    public FixedString32 ResearchTabButtonStyle;
    public FixedString32 WealthTabButtonStyle;
    public FixedString32 TerraformTabButtonStyle;
    public FixedString32 CivilianTabButtonStyle;
    public FixedString32 GUTrainingTabButtonStyle;
    public FixedString32 GovernorTabButtonStyle;
    public FixedString32 PowTabButtonStyle;
    public FixedString32 EmpireMiningTabButtonStyle;

    public FixedString32 SelectedColonyName;
    public FixedString32 SelectedColonyPopulation;
    /// <summary>
    /// When set while a colony is selected, ApplyDerivedState resets SelectedTabIndex to the
    /// Summary index before visibility is computed.
    /// </summary>
    public bool SelectedColonyIsAbandoned;
    public bool SelectedColonyIsHomeworld;
    public bool ShowAbandonedColonies;

    public EntityId SelectedGroundTrainingTemplateId;
    public EntityId SelectedGroundTrainingTaskId;
    public bool GroundTrainingTaskSelected;
    public bool GroundTrainingRenameModalVisible;
    public EntityId PendingGroundTrainingRenameTaskId;
    public FixedString128 PendingGroundTrainingRenameName;
    public bool GroundTrainingRenameTemplateMode;
    public EntityId PendingGroundTrainingRenameTemplateId;
    public bool GroundTrainingClearQueueConfirmVisible;
    public bool GroundTrainingDeleteConfirmVisible;
    public EntityId PendingGroundTrainingDeleteTaskId;
    public int PendingGroundTrainingTaskPercentage;
    public FixedString128 PendingGroundTrainingFormationName;
    public bool GroundTrainingUseRoman;
    public bool GroundTrainingBuildReplacements;
    public bool GroundTrainingWarnModalVisible;
    public FixedString512 GroundTrainingWarnMessage;

    public bool StockpileSortCreationDate;
    public EntityId SelectedStockpileFormationId;
    public EntityId SelectedStockpileOrdnanceId;
    public EntityId SelectedStockpileComponentId;

    public EntityId SelectedGovernorCandidateId;
    public bool GovernorCandidateSelected;

    public int ColonyImportance;
    public FixedString32 GovernorRequiredBonus;
    public FixedString32 GovernorSecondaryBonus;
    public FixedString32 GovernorTertiaryBonus;
    public FixedString32 GovernorAssignmentMode;
    public bool ShowLeaderAssignmentTabs;

    public FixedString32 EmpireMiningDeltaRange;

    public EntityId SelectedCommandantCandidateId;
    public bool CommandantCandidateSelected;

    /// <summary>
    /// An empty or whitespace value is replaced with "population" by ApplyDerivedState.
    /// </summary>
    public FixedString32 PowViewMode;
    public EntityId SelectedPowRowId;
    public bool PowRowSelected;

    public FixedString128 SelectedIndustryTemplateId;
    public EntityId SelectedIndustryOrdnanceDesignId;
    public EntityId SelectedIndustryComponentDesignId;
    public EntityId SelectedIndustryShipClassId;
    public bool IndustryTemplateSelected;
    public bool IndustryProjectSelected;
    public int IndustryAddAmount;
    public float IndustryAddCapPercent;
    public bool IndustryAddAmountDirty;
    public bool IndustryAddCapDirty;

    public EntityId SelectedIndustryQueueItemId;
    public bool IndustryQueueItemSelected;
    public FixedString32 SelectedProductionRow;
    public bool ProductionRowSelected;
    public FixedString32 SelectedIndustryCategoryFilter;

    public bool IndustryCancelModalVisible;
    public FixedString128 IndustryCancelModalBody;

    /// <summary>
    /// An empty or whitespace value is replaced with "1m" by ApplyDerivedState.
    /// </summary>
    public FixedString32 WealthTimeRange;
    public bool WealthCreationRateModalVisible;
    public FixedString32 WealthCreationRateInput;
    public bool WealthBalanceModalVisible;
    public FixedString32 WealthBalanceInput;
    public bool ShippingTaxRateModalVisible;
    public FixedString32 ShippingTaxRateInput;

    /// <summary>
    /// Backing store for the research properties below; each one reads or writes a field of this
    /// nested struct in place, so a property and the matching Research field always agree.
    /// </summary>
    public ResearchColonyManagementUiState Research;

    /// <summary>
    /// Getters are marked readonly so reading them through a readonly reference does not force a
    /// defensive copy of this large struct.
    /// </summary>
    public EntityId SelectedResearchQueueItemId { readonly get => Research.SelectedQueueItemId; set => Research.SelectedQueueItemId = value; }
    public bool ResearchQueueItemSelected { readonly get => Research.QueueItemSelected; set => Research.QueueItemSelected = value; }
    public EntityId SelectedAvailableProjectId { readonly get => Research.SelectedAvailableProjectId; set => Research.SelectedAvailableProjectId = value; }
    public bool AvailableProjectSelected { readonly get => Research.AvailableProjectSelected; set => Research.AvailableProjectSelected = value; }
    public bool SelectedIsComponentDesign { readonly get => Research.SelectedAvailableProjectIsComponentDesign; set => Research.SelectedAvailableProjectIsComponentDesign = value; }
    public bool SelectedIsOrdnanceDesign { readonly get => Research.SelectedAvailableProjectIsOrdnanceDesign; set => Research.SelectedAvailableProjectIsOrdnanceDesign = value; }
    public bool SelectedIsTurretDesign { readonly get => Research.SelectedAvailableProjectIsTurretDesign; set => Research.SelectedAvailableProjectIsTurretDesign = value; }
    public bool SelectedIsGroundUnitDesign { readonly get => Research.SelectedAvailableProjectIsGroundUnitDesign; set => Research.SelectedAvailableProjectIsGroundUnitDesign = value; }
    public FixedString32 SelectedResearchCategoryId { readonly get => Research.SelectedCategoryId; set => Research.SelectedCategoryId = value; }
    public EntityId SelectedAvailableScientistId { readonly get => Research.SelectedAvailableScientistId; set => Research.SelectedAvailableScientistId = value; }
    public bool AvailableScientistSelected { readonly get => Research.AvailableScientistSelected; set => Research.AvailableScientistSelected = value; }
    public bool ScientistHasActiveProject { readonly get => Research.ScientistHasActiveProject; set => Research.ScientistHasActiveProject = value; }
    public bool MatchingScientistsOnly { readonly get => Research.MatchingScientistsOnly; set => Research.MatchingScientistsOnly = value; }
    /// <summary>
    /// Maps the boolean to a string and back: only the exact, case-sensitive "matching" sets
    /// MatchingScientistsOnly, and any other text, including "Matching" or "all", clears it.
    /// </summary>
    public string MatchingScientistsFilter
    {
        readonly get => Research.MatchingScientistsOnly ? "matching" : "all";
        set => Research.MatchingScientistsOnly = value == "matching";
    }
    public int AssignResearchFacilities { readonly get => Research.AssignFacilities; set => Research.AssignFacilities = value; }
    public int ResearchFacilitiesAvailable { readonly get => Research.FacilitiesAvailable; set => Research.FacilitiesAvailable = value; }
    public EntityId SelectedResearchDeferredItemId { readonly get => Research.SelectedDeferredItemId; set => Research.SelectedDeferredItemId = value; }
    public bool ResearchDeferredItemSelected { readonly get => Research.DeferredItemSelected; set => Research.DeferredItemSelected = value; }
    public bool HasDeferredResearchProjects { readonly get => Research.HasDeferredProjects; set => Research.HasDeferredProjects = value; }
    public FixedString32 ResearchViewMode { readonly get => Research.ViewMode; set => Research.ViewMode = value; }
    public bool ResearchCancelConfirmVisible { readonly get => Research.CancelConfirmVisible; set => Research.CancelConfirmVisible = value; }
    public bool ResearchRemoveQueueConfirmVisible { readonly get => Research.RemoveQueueConfirmVisible; set => Research.RemoveQueueConfirmVisible = value; }
    public bool ResearchQueueGroupHasItems { readonly get => Research.QueueGroupHasItems; set => Research.QueueGroupHasItems = value; }
    public FixedString32 ResearchFilterMode { readonly get => Research.FilterMode; set => Research.FilterMode = value; }
    public FixedString32 ResearchDisplayMode { readonly get => Research.DisplayMode; set => Research.DisplayMode = value; }
    /// <summary>
    /// True for a DisplayMode of "normal" or an empty string, so an unset mode counts as normal;
    /// any other text, such as "NORMAL", counts as not normal.
    /// </summary>
    public bool ResearchIsNormalMode => Research.DisplayMode.ToString() is "normal" or "";

    public EntityId SelectedShipyardId;
    public bool ShipyardSelected;
    public EntityId SelectedShipyardTaskId;
    public bool ShipyardTaskSelected;
    public int SmShipyardType;
    public bool SmShipyardCreateModalVisible;

    /// <summary>
    /// Derived like the other tab flags, from the shipyard and shipyard task tab indexes.
    /// </summary>
    public bool ShipyardTabVisible;
    public bool ShipyardTasksTabVisible;
    public FixedString32 ShipyardTabButtonStyle;
    public FixedString32 ShipyardTasksTabButtonStyle;

    /// <summary>
    /// Compared against the ShipyardUpgrade constants to decide which extra upgrade input is shown.
    /// </summary>
    public int SelectedUpgradeType;
    public EntityId SelectedRetoolClassId;
    public int ContinualTargetCapacity;
    public double ShipyardUpgradeCost;
    public double ShipyardUpgradeCompletionDate;
    /// <summary>
    /// These three flags are recomputed from SelectedUpgradeType and ShipyardSelected on every
    /// pass.
    /// </summary>
    public bool ShowShipyardRetoolClassSelect;
    public bool ShowShipyardContinualTargetInput;

    public int SelectedCapacityAmount;
    public bool ShowShipyardCapacityInput;
    public bool ShowShipyardDetailPanel;

    /// <summary>
    /// Compared against the ShipyardTask constants to choose which task inputs are shown.
    /// </summary>
    public int SelectedTaskType;
    public EntityId SelectedTaskClassId;
    public EntityId SelectedTaskShipId;
    public FixedString128 TaskShipName;
    public EntityId SelectedTaskFleetId;
    public double ShipyardTaskCost;
    public double ShipyardTaskCompletionDate;
    /// <summary>
    /// Recomputed from SelectedTaskType; the fleet select follows the same rule as the ship name
    /// input.
    /// </summary>
    public bool ShowShipyardTaskClassSelect;
    public bool ShowShipyardTaskShipSelect;
    public bool ShowShipyardTaskShipNameInput;
    public bool ShowShipyardTaskFleetSelect;
    /// <summary>
    /// Kept consistent with ShipyardTaskSortMode by ApplyDerivedState, where a non-blank mode
    /// string wins over this flag.
    /// </summary>
    public bool ShipyardTaskSortBySize;
    public FixedString32 ShipyardTaskSortMode;

    public bool ShipyardDeleteConfirmVisible;
    public bool ShipyardCancelUpgradeConfirmVisible;
    public FixedString128 ShipyardCancelActivityModalBody;
    public bool ShipyardDeleteTaskConfirmVisible;

    public bool ShipyardAutoRenameConfirmVisible;
    public bool ShipyardRenameVisible;
    public EntityId ShipyardRenameShipyardId;

    public FixedString32 ShipyardPendingConfirmationId;

    public bool AbandonColonyConfirmVisible;
    public bool AbandonColonyInstallationsConfirmVisible;
    public EntityId PendingAbandonmentColonyId;
    public int PendingAbandonmentInstallationCount;

    public bool RenameColonyModalVisible;
    public EntityId PendingRenameColonyId;
    public FixedString32 PendingRenameColonyName;

    public bool IndustryModifyModalVisible;
    public int IndustryModifyAmount;
    public float IndustryModifyCapPercent;

    public bool IndustryAddModalVisible;
    public FixedString128 IndustryAddModalTemplateId;
    public FixedString128 IndustryAddModalTemplateLabel;
    public bool IndustryAddModalCanAdd;
    public int IndustryAddModalAmount;
    public float IndustryAddModalCapPercent;
    public bool IndustryAddModalAmountDirty;
    public bool IndustryAddModalCapDirty;

    public bool SmFuelEditModalVisible;
    public FixedString32 SmFuelEditInput;

    public bool SmMspEditModalVisible;
    public FixedString32 SmMspEditInput;

    public bool SmTerraformAtmModalVisible;
    public FixedString32 SmTerraformAtmInput;

    public bool SmTerraformHydroModalVisible;
    public FixedString32 SmTerraformHydroInput;

    public bool SmCivilianScrapConfirmVisible;
    public FixedString32 SmCivilianScrapModalInput;

    public int SmCivilianSelectedInstallationType;
    public bool SmCivilianAddInstallModalVisible;
    public FixedString32 SmCivilianAddInstallInput;
}

/// <summary>
/// Holds the tab and shipyard code numbers and the single routine that derives dependent fields of
/// the UI state.
/// </summary>
internal static class ColonyManagementUiStateRules
{
    /// <summary>
    /// Tab positions matched against SelectedTabIndex.
    /// </summary>
    internal const int SummaryTabIndex = 0;
    internal const int IndustryTabIndex = 1;
    internal const int MiningTabIndex = 2;
    internal const int ShipyardsTabIndex = 3;
    internal const int ShipyardTasksTabIndex = 4;
    internal const int ResearchTabIndex = 5;
    internal const int GUTrainingTabIndex = 6;
    internal const int WealthTabIndex = 7;
    internal const int CivilianTabIndex = 8;
    internal const int GroundTrainingTabIndex = 9;
    internal const int TerraformTabIndex = 10;
    internal const int GovernorTabIndex = 11;
    internal const int PowTabIndex = 12;
    internal const int EmpireMiningTabIndex = 13;
    internal const int AncientConstructsTabIndex = 14;
    /// <summary>
    /// These share numeric values with some tab indexes but are only ever compared against
    /// SelectedUpgradeType, so the two ranges do not collide.
    /// </summary>
    internal const int ShipyardUpgradeRetool = 7;
    internal const int ShipyardUpgradeContinual = 8;
    internal const int ShipyardUpgradeCustomCapacity = 9;
    /// <summary>
    /// Matched against SelectedTaskType; a value outside 0 to 4 turns off all four task inputs.
    /// </summary>
    internal const int ShipyardTaskConstruction = 0;
    internal const int ShipyardTaskRepair = 1;
    internal const int ShipyardTaskRefit = 2;
    internal const int ShipyardTaskScrap = 3;
    internal const int ShipyardTaskAutoRefit = 4;

    /// <summary>
    /// Mutates the component in place through the ref, in an order that matters: the tab reset for
    /// abandoned colonies runs before the visibility pass so that the pass sees the corrected
    /// index.
    /// </summary>
    internal static void ApplyDerivedState(ref ColonyManagementUiStateComponent state)
    {
        // Example: with a colony selected, SelectedColonyIsAbandoned true and SelectedTabIndex 5
        // (Research), the index becomes 0, so the else branch below ends with only the Summary tab
        // visible and styled "Primary".
        if (state.HasSelectedColony && state.SelectedColonyIsAbandoned && state.SelectedTabIndex != SummaryTabIndex)
            state.SelectedTabIndex = SummaryTabIndex;

        // With no colony, no tab is shown or highlighted, and SelectedTabIndex itself is kept for
        // later.
        if (!state.HasSelectedColony)
        {
            state.SummaryTabVisible = false;
            state.IndustryTabVisible = false;
            state.MiningTabVisible = false;
            state.ShipyardTabVisible = false;
            state.ShipyardTasksTabVisible = false;
            state.ResearchTabVisible = false;
            state.WealthTabVisible = false;
            state.TerraformTabVisible = false;
            state.CivilianTabVisible = false;
            state.GUTrainingTabVisible = false;
            state.GovernorTabVisible = false;
            state.PowTabVisible = false;
            state.EmpireMiningTabVisible = false;
            state.SummaryTabButtonStyle = "";
            state.IndustryTabButtonStyle = "";
            state.MiningTabButtonStyle = "";
            state.ShipyardTabButtonStyle = "";
            state.ShipyardTasksTabButtonStyle = "";
            state.ResearchTabButtonStyle = "";
            state.WealthTabButtonStyle = "";
            state.TerraformTabButtonStyle = "";
            state.CivilianTabButtonStyle = "";
            state.GUTrainingTabButtonStyle = "";
            state.GovernorTabButtonStyle = "";
            state.PowTabButtonStyle = "";
            state.EmpireMiningTabButtonStyle = "";
        }
        else
        {
            // Because of the reset above, an abandoned colony always reaches this branch with
            // index 0, so the Summary tab is its only visible tab.
            var isAbandoned = state.SelectedColonyIsAbandoned;
            state.SummaryTabVisible = state.SelectedTabIndex == SummaryTabIndex;
            state.IndustryTabVisible = !isAbandoned && state.SelectedTabIndex == IndustryTabIndex;
            state.MiningTabVisible = !isAbandoned && state.SelectedTabIndex == MiningTabIndex;
            state.ShipyardTabVisible = !isAbandoned && state.SelectedTabIndex == ShipyardsTabIndex;
            state.ShipyardTasksTabVisible = !isAbandoned && state.SelectedTabIndex == ShipyardTasksTabIndex;
            state.ResearchTabVisible = !isAbandoned && state.SelectedTabIndex == ResearchTabIndex;
            state.GUTrainingTabVisible = !isAbandoned && state.SelectedTabIndex == GUTrainingTabIndex;
            state.WealthTabVisible = !isAbandoned && state.SelectedTabIndex == WealthTabIndex;
            state.TerraformTabVisible = !isAbandoned && state.SelectedTabIndex == TerraformTabIndex;
            state.CivilianTabVisible = !isAbandoned && state.SelectedTabIndex == CivilianTabIndex;
            state.GovernorTabVisible = !isAbandoned && state.SelectedTabIndex == GovernorTabIndex;
            // Unlike the tabs above, these two flags do not check isAbandoned; they rely only on
            // the index.
            state.PowTabVisible = state.SelectedTabIndex == PowTabIndex;
            state.EmpireMiningTabVisible = state.SelectedTabIndex == EmpireMiningTabIndex;

            // Styles follow the index alone, without the abandoned check, because by this point an
            // abandoned colony's index is already Summary.
            state.SummaryTabButtonStyle = state.SelectedTabIndex == SummaryTabIndex ? "Primary" : "";
            state.IndustryTabButtonStyle = state.SelectedTabIndex == IndustryTabIndex ? "Primary" : "";
            state.MiningTabButtonStyle = state.SelectedTabIndex == MiningTabIndex ? "Primary" : "";
            state.ShipyardTabButtonStyle = state.SelectedTabIndex == ShipyardsTabIndex ? "Primary" : "";
            state.ShipyardTasksTabButtonStyle = state.SelectedTabIndex == ShipyardTasksTabIndex ? "Primary" : "";
            state.ResearchTabButtonStyle = state.SelectedTabIndex == ResearchTabIndex ? "Primary" : "";
            state.GUTrainingTabButtonStyle = state.SelectedTabIndex == GUTrainingTabIndex ? "Primary" : "";
            state.WealthTabButtonStyle = state.SelectedTabIndex == WealthTabIndex ? "Primary" : "";
            state.TerraformTabButtonStyle = state.SelectedTabIndex == TerraformTabIndex ? "Primary" : "";
            state.CivilianTabButtonStyle = state.SelectedTabIndex == CivilianTabIndex ? "Primary" : "";
            state.GovernorTabButtonStyle = state.SelectedTabIndex == GovernorTabIndex ? "Primary" : "";
            state.PowTabButtonStyle = state.SelectedTabIndex == PowTabIndex ? "Primary" : "";
            state.EmpireMiningTabButtonStyle = state.SelectedTabIndex == EmpireMiningTabIndex ? "Primary" : "";
        }

        // Runs whether or not a colony is selected, so shipyard panel flags stay in step with
        // their selectors on every pass.
        state.ShowShipyardRetoolClassSelect = state.SelectedUpgradeType == ShipyardUpgradeRetool;
        state.ShowShipyardContinualTargetInput = state.SelectedUpgradeType == ShipyardUpgradeContinual;
        state.ShowShipyardDetailPanel = state.ShipyardSelected;
        state.ShowShipyardCapacityInput = state.SelectedUpgradeType == ShipyardUpgradeCustomCapacity;
        // Worked cases: Construction shows name, fleet and class; Repair and Scrap show only the
        // ship select; Refit and AutoRefit show class and ship selects.
        var showName = state.SelectedTaskType == ShipyardTaskConstruction;
        var showClass = state.SelectedTaskType is ShipyardTaskConstruction or ShipyardTaskRefit or ShipyardTaskAutoRefit;
        var showShip = state.SelectedTaskType is ShipyardTaskRepair or ShipyardTaskRefit or ShipyardTaskScrap or ShipyardTaskAutoRefit;
        state.ShowShipyardTaskClassSelect = showClass;
        state.ShowShipyardTaskShipSelect = showShip;
        state.ShowShipyardTaskShipNameInput = showName;
        state.ShowShipyardTaskFleetSelect = showName;

        // Reconciles the string mode with the boolean so that whichever one holds a value fills in
        // the other.
        var sortMode = state.ShipyardTaskSortMode.ToString();
        if (string.IsNullOrWhiteSpace(sortMode))
        {
            // A blank mode is filled from the flag, so true gives "size" and false gives "date".
            state.ShipyardTaskSortMode = state.ShipyardTaskSortBySize ? "size" : "date";
        }
        else
        {
            // Any non-blank mode other than "date", compared ignoring case, means sort by size;
            // for example "DATE" gives false, while "size" or "created" give true.
            state.ShipyardTaskSortBySize = !string.Equals(sortMode, "date", StringComparison.OrdinalIgnoreCase);
        }

        // Blank strings are filled with fixed defaults here, so code reading these fields after
        // this pass never sees an empty value.
        if (string.IsNullOrWhiteSpace(state.WealthTimeRange.ToString()))
            state.WealthTimeRange = "1m";
        if (string.IsNullOrWhiteSpace(state.PowViewMode.ToString()))
            state.PowViewMode = "population";
    }
}
