/*
 * Holds, as a flat set of init-only properties, everything the naval organization screen displays.
 * That covers the race picker, the tree, detail tab contents, data grid rows with footers, select
 * options, armour cells, and visibility or enabled flags. Strings and lists default to empty
 * values, so an unfilled property reads as empty rather than null; EmptyMessage and
 * SelectedLoadItemId are the exceptions. Its list, string, number and flag shapes line up with the
 * setter parameters in NavalOrganizationUiSupport, which apply them to a layout by widget id.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Properties cannot be reassigned after the object initializer runs, though the contents of the
/// lists they hold remain mutable.
/// </summary>
internal sealed class NavalOrganizationViewModel
{
    /// <summary>
    /// Nullable, so code reading it must handle a model with no selected node.
    /// </summary>
    public NavalOrganizationSelection? SelectedNode { get; init; }

    /// <summary>
    /// Defaults to EntityId.Invalid rather than a real id when not set.
    /// </summary>
    public EntityId SelectedRaceId { get; init; } = EntityId.Invalid;

    public List<SelectOptionDefinition> RaceOptions { get; init; } = new();

    public List<TreeNodeDefinition> TreeNodes { get; init; } = new();

    /// <summary>
    /// The only string with non-empty default text. Every other string defaults to empty, except
    /// SelectedLoadItemId.
    /// </summary>
    public string EmptyMessage { get; init; } = "No player-controlled races are available.";

    /// <summary>
    /// Grid rows are dictionaries from string keys to nullable values, the shape SetDataGrid takes.
    /// The matching footer strings go to its footer parameters.
    /// </summary>
    public List<Dictionary<string, object?>> DetailRows { get; init; } = new();

    public string DetailClassSummary { get; init; } = string.Empty;

    public string FleetLocation { get; init; } = string.Empty;

    public string FleetCommander { get; init; } = string.Empty;

    public string FleetSpeed { get; init; } = string.Empty;

    public string FleetCapacity { get; init; } = string.Empty;

    public string FleetDefaultOrders { get; init; } = string.Empty;

    public string SurveyProgressTitle { get; init; } = string.Empty;

    public string SurveyProgressText { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 0 and is fed to SetProgressBar, which stores it without clamping.
    /// </summary>
    public double SurveyProgressPercent { get; init; }

    public string SurveyProgressEtaText { get; init; } = string.Empty;

    public List<Dictionary<string, object?>> ShipListRows { get; init; } = new();

    public string ShipListFooterLeft { get; init; } = string.Empty;

    public string ShipListFooterRight { get; init; } = string.Empty;

    public List<Dictionary<string, object?>> HistoryRows { get; init; } = new();

    public string HistoryFooterLeft { get; init; } = string.Empty;

    public string OobText { get; init; } = string.Empty;

    public List<Dictionary<string, object?>> LogisticsRows { get; init; } = new();

    public string LogisticsFooterLeft { get; init; } = string.Empty;

    public string LogisticsFooterRight { get; init; } = string.Empty;

    public List<Dictionary<string, object?>> FuelRows { get; init; } = new();

    public string FuelFooterLeft { get; init; } = string.Empty;

    public string FuelFooterRight { get; init; } = string.Empty;

    public bool CycleOrdersEnabled { get; init; }

    public bool MaxSpeedEnabled { get; init; }

    public bool JumpCapableEnabled { get; init; }

    /// <summary>
    /// Option lists feed SetSelect, which assigns options and value without checking one against
    /// the other.
    /// </summary>
    public List<SelectOptionDefinition> MovementOrderTypeOptions { get; init; } = new();

    public List<SelectOptionDefinition> MovementLocationOptions { get; init; } = new();

    public List<Dictionary<string, object?>> MovementRows { get; init; } = new();

    public string MovementFooterLeft { get; init; } = string.Empty;

    public string MovementFooterRight { get; init; } = string.Empty;

    /// <summary>
    /// The three movement section flags default to true, so they show unless a builder turns them
    /// off.
    /// </summary>
    public bool ShowMovementFilters { get; init; } = true;

    public bool ShowMovementActions { get; init; } = true;

    public bool ShowMovementParameters { get; init; } = true;

    /// <summary>
    /// Of the six parameter flags, only ShowParamOrderDelay and ShowParamMinAvailable default to
    /// true. The other four default to false.
    /// </summary>
    public bool ShowParamMinDistance { get; init; }

    public bool ShowParamMaxItems { get; init; }

    public bool ShowParamOrbDistance { get; init; }

    public bool ShowParamLoadSubUnits { get; init; }

    public bool ShowParamOrderDelay { get; init; } = true;

    public bool ShowParamMinAvailable { get; init; } = true;

    public bool ShowingLoadableItems { get; init; }

    /// <summary>
    /// Has no initializer, so a model built without it holds null here.
    /// </summary>
    public string SelectedLoadItemId { get; init; }

    public List<Dictionary<string, object?>> LoadableItemRows { get; init; } = new();

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public DestinationMode MovementDestinationMode { get; init; }

    public List<Dictionary<string, object?>> StandingRows { get; init; } = new();

    public string StandingFooterLeft { get; init; } = string.Empty;

    public string StandingFooterRight { get; init; } = string.Empty;

    public List<TreeNodeDefinition> StandingTreeNodes { get; init; } = new();

    /// <summary>
    /// Tree node lists pair with SetTree, which also needs an expansion state token that this model
    /// does not hold.
    /// </summary>
    public List<TreeNodeDefinition> ShipCombatAssignmentTree { get; init; } = new();

    public List<TreeNodeDefinition> ShipCombatTargetsTree { get; init; } = new();

    public List<SelectOptionDefinition> StandingConditionOptions { get; init; } = new();

    public List<SelectOptionDefinition> StandingTemplateOptions { get; init; } = new();

    public bool CopyStandingOnDetach { get; init; }

    public bool CopyConditionalOnDetach { get; init; }

    public bool IgnoreStandingOrders { get; init; }

    public bool IgnoreConditionalOrders { get; init; }

    public List<Dictionary<string, object?>> FleetTransportedRows { get; init; } = new();

    public List<Dictionary<string, object?>> ShipOverviewCrewStatusRows { get; init; } = new();

    public List<Dictionary<string, object?>> ShipOverviewLogisticsRows { get; init; } = new();

    public List<Dictionary<string, object?>> ShipOverviewOrdnanceRows { get; init; } = new();

    public string ShipOverviewOrdnanceCapacityText { get; init; } = string.Empty;

    public double ShipOverviewOrdnanceCapacityPercent { get; init; }

    public bool ShipOverviewCanLoadOrdnance { get; init; }

    public bool ShipOverviewCanUnloadOrdnance { get; init; }

    public bool ShipOverviewCanLoadDefaultOrdnance { get; init; }

    public List<SelectOptionDefinition> ShipOverviewOrdnanceColonyOptions { get; init; } = new();

    public List<SelectOptionDefinition> ShipOverviewOrdnanceDesignOptions { get; init; } = new();

    public List<Dictionary<string, object?>> ShipOverviewCargoRows { get; init; } = new();

    /// <summary>
    /// Cells, column count and rating go together to the three matching parameters of
    /// SetArmourGrid.
    /// </summary>
    public List<int> ShipOverviewArmourCells { get; init; } = new();

    public int ShipOverviewArmourColumnCount { get; init; }

    public int ShipOverviewArmourRating { get; init; }

    public string ShipOverviewUnsupportedText { get; init; } = string.Empty;

    public string ShipOverviewClassDesignText { get; init; } = string.Empty;

    public string ShipOverviewSpecText { get; init; } = string.Empty;

    /// <summary>
    /// Child widget lists for SetChildren, which applies them only to stack, panel, scroll box or
    /// grid widgets.
    /// </summary>
    public List<WidgetDefinition> ShipOverviewClassDesignChildren { get; init; } = new();

    public List<WidgetDefinition> ShipOverviewSpecChildren { get; init; } = new();

    public List<Dictionary<string, object?>> AdminRows { get; init; } = new();

    public string AdminHintText { get; init; } = string.Empty;

    public List<SelectOptionDefinition> AdminTypeOptions { get; init; } = new();

    /// <summary>
    /// The admin draft values share names with the session fields that ClearAdminDraft resets.
    /// NormalizeOptionValue can keep each value within its options list.
    /// </summary>
    public string AdminTypeValue { get; init; } = string.Empty;

    public List<SelectOptionDefinition> AdminHomeColonyOptions { get; init; } = new();

    public string AdminHomeColonyValue { get; init; } = string.Empty;

    public string AdminPriorityValue { get; init; } = string.Empty;

    public bool AdminAutoAssignValue { get; init; }

    /// <summary>
    /// Defaults to EntityId.Invalid, the same value ClearAdminDraft gives the session's draft
    /// target.
    /// </summary>
    public EntityId AdminEditorAdminId { get; init; } = EntityId.Invalid;

    public string AdminRequiredBonusValue { get; init; } = string.Empty;

    public string AdminSecondaryBonusValue { get; init; } = string.Empty;

    public string AdminTertiaryBonusValue { get; init; } = string.Empty;

    public string AdminMinimumRankValue { get; init; } = string.Empty;

    public List<SelectOptionDefinition> AdminBonusOptions { get; init; } = new();

    public List<SelectOptionDefinition> AdminMinimumRankOptions { get; init; } = new();

    public List<Dictionary<string, object?>> ShippingSummaryRows { get; init; } = new();

    public List<Dictionary<string, object?>> ShippingTransactionRows { get; init; } = new();

    public List<Dictionary<string, object?>> FormationSettingsRows { get; init; } = new();

    public List<TreeNodeDefinition> FormationAnchorTreeNodes { get; init; } = new();

    public List<TreeNodeDefinition> FormationThreatTreeNodes { get; init; } = new();

    /// <summary>
    /// The section and tab visibility flags from here on all default to false, so a view shows none
    /// of these until they are set.
    /// </summary>
    public bool ShowFleetSummary { get; init; }

    public bool ShowSurveyProgress { get; init; }

    public bool ShowShipList { get; init; }

    public bool ShowDetailTabs { get; init; }

    public bool ShowSelectOnMap { get; init; }

    public bool ShowAdminEditor { get; init; }

    public bool ShowFleetTab { get; init; }

    public bool ShowShipListTab { get; init; }

    public bool ShowOobTab { get; init; }

    public bool ShowLogisticsTab { get; init; }

    public bool ShowFuelTab { get; init; }

    public bool ShowShipOverviewTab { get; init; }

    public bool ShowAdminTab { get; init; }

    public bool ShowShippingTab { get; init; }

    public bool IsCivilianFleet { get; init; }

    public bool FleetActiveSensorsAnyOn { get; init; }

    public bool ShipActiveSensorsOn { get; init; }

    public bool FleetShieldsAllRaised { get; init; }

    public bool ShipShieldsRaised { get; init; }

    /// <summary>
    /// Built with fourteen false arguments, so every constructor flag starts false. The call is
    /// positional, so any change to that constructor's parameters must be matched here.
    /// </summary>
    public NavalOrganizationActionState Actions { get; init; } = new(false, false, false, false, false, false, false, false, false, false, false, false, false, false);
}
