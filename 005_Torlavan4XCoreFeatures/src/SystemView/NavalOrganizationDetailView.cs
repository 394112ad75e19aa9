/*
 * Holds a ready-made, read-only snapshot of everything the naval organization detail panel
 * displays. This covers section and tab visibility flags, toggle states, table rows as
 * column-keyed dictionaries, footer and summary texts, select options, tree nodes and widget
 * children. Every property is init-only, so a view is filled once through an object initializer
 * and is then only read.
 */
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Lists default to new empty instances and strings to string.Empty, so an unset section renders
/// blank instead of null. Plain bool and numeric properties default to false or zero.
/// </summary>
internal sealed class NavalOrganizationDetailView
{
    public double SurveyProgressPercent { get; init; }
    public bool CycleOrdersEnabled { get; init; }
    public bool MaxSpeedEnabled { get; init; }
    public bool JumpCapableEnabled { get; init; }
    public bool ShowParamMinDistance { get; init; }
    public bool ShowParamMaxItems { get; init; }
    public bool ShowParamOrbDistance { get; init; }
    public bool ShowParamLoadSubUnits { get; init; }
    public bool ShowingLoadableItems { get; init; }
    /// <summary>
    /// SelectedLoadItemId has no initializer, so it stays null unless the builder sets it.
    /// </summary>
    public string SelectedLoadItemId { get; init; }
    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public DestinationMode MovementDestinationMode { get; init; }
    public bool CopyStandingOnDetach { get; init; }
    public bool CopyConditionalOnDetach { get; init; }
    public bool IgnoreStandingOrders { get; init; }
    public bool IgnoreConditionalOrders { get; init; }
    public double ShipOverviewOrdnanceCapacityPercent { get; init; }
    public bool ShipOverviewCanLoadOrdnance { get; init; }
    public bool ShipOverviewCanUnloadOrdnance { get; init; }
    public bool ShipOverviewCanLoadDefaultOrdnance { get; init; }
    public int ShipOverviewArmourColumnCount { get; init; }
    public int ShipOverviewArmourRating { get; init; }
    public bool AdminAutoAssignValue { get; init; }
    /// <summary>
    /// The Show* section and tab flags default to false, so each part of the panel is hidden unless
    /// the builder turns it on.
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
    /// <summary>
    /// Fleet-wide and single-ship sensor and shield states are kept in separate flags, so the fleet
    /// toggles and the ship toggles can differ.
    /// </summary>
    public bool FleetActiveSensorsAnyOn { get; init; }
    public bool ShipActiveSensorsOn { get; init; }
    public bool FleetShieldsAllRaised { get; init; }
    public bool ShipShieldsRaised { get; init; }
    /// <summary>
    /// Table rows are untyped dictionaries keyed by column name. The view holds them as given and
    /// does not check their keys.
    /// </summary>
    public List<Dictionary<string, object>> SummaryRows { get; init; } = new();
    public string ClassSummary { get; init; } = string.Empty;
    public string FleetLocation { get; init; } = string.Empty;
    public string FleetCommander { get; init; } = string.Empty;
    public string FleetSpeed { get; init; } = string.Empty;
    public string FleetCapacity { get; init; } = string.Empty;
    public string FleetDefaultOrders { get; init; } = string.Empty;
    public string SurveyProgressTitle { get; init; } = string.Empty;
    public string SurveyProgressText { get; init; } = string.Empty;
    public string SurveyProgressEtaText { get; init; } = string.Empty;
    public List<Dictionary<string, object>> ShipListRows { get; init; } = new();
    public string ShipListFooterLeft { get; init; } = string.Empty;
    public string ShipListFooterRight { get; init; } = string.Empty;
    public List<Dictionary<string, object>> HistoryRows { get; init; } = new();
    public string HistoryFooterLeft { get; init; } = string.Empty;
    public string OobText { get; init; } = string.Empty;
    public List<Dictionary<string, object>> LogisticsRows { get; init; } = new();
    public string LogisticsFooterLeft { get; init; } = string.Empty;
    public string LogisticsFooterRight { get; init; } = string.Empty;
    public List<Dictionary<string, object>> FuelRows { get; init; } = new();
    public string FuelFooterLeft { get; init; } = string.Empty;
    public string FuelFooterRight { get; init; } = string.Empty;
    /// <summary>
    /// Movement order type and location choices are select options, separate from the movement
    /// table rows below them.
    /// </summary>
    public List<SelectOptionDefinition> MovementOrderTypeOptions { get; init; } = new();
    public List<SelectOptionDefinition> MovementLocationOptions { get; init; } = new();
    public List<Dictionary<string, object>> MovementRows { get; init; } = new();
    public string MovementFooterLeft { get; init; } = string.Empty;
    public string MovementFooterRight { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other flags, these movement section and parameter flags default to true. They
    /// stay visible unless the builder sets them false.
    /// </summary>
    public bool ShowMovementFilters { get; init; } = true;
    public bool ShowMovementActions { get; init; } = true;
    public bool ShowMovementParameters { get; init; } = true;
    public bool ShowParamOrderDelay { get; init; } = true;
    public bool ShowParamMinAvailable { get; init; } = true;
    public List<Dictionary<string, object>> LoadableItemRows { get; init; } = new();
    public List<Dictionary<string, object>> StandingRows { get; init; } = new();
    public string StandingFooterLeft { get; init; } = string.Empty;
    public string StandingFooterRight { get; init; } = string.Empty;
    /// <summary>
    /// Standing orders appear both as table rows above and as tree nodes here, and the two are
    /// filled independently.
    /// </summary>
    public List<TreeNodeDefinition> StandingTreeNodes { get; init; } = new();
    public List<TreeNodeDefinition> ShipCombatAssignmentTree { get; init; } = new();
    public List<TreeNodeDefinition> ShipCombatTargetsTree { get; init; } = new();
    public List<SelectOptionDefinition> StandingConditionOptions { get; init; } = new();
    public List<SelectOptionDefinition> StandingTemplateOptions { get; init; } = new();
    public List<Dictionary<string, object>> FleetTransportedRows { get; init; } = new();
    public List<Dictionary<string, object>> ShipOverviewCrewStatusRows { get; init; } = new();
    public List<Dictionary<string, object>> ShipOverviewLogisticsRows { get; init; } = new();
    public List<Dictionary<string, object>> ShipOverviewOrdnanceRows { get; init; } = new();
    public string ShipOverviewOrdnanceCapacityText { get; init; } = string.Empty;
    public List<SelectOptionDefinition> ShipOverviewOrdnanceColonyOptions { get; init; } = new();
    public List<SelectOptionDefinition> ShipOverviewOrdnanceDesignOptions { get; init; } = new();
    public List<Dictionary<string, object>> ShipOverviewCargoRows { get; init; } = new();
    /// <summary>
    /// The armour cells are plain ints, kept alongside the column count and rating given above.
    /// </summary>
    public List<int> ShipOverviewArmourCells { get; init; } = new();
    public string ShipOverviewUnsupportedText { get; init; } = string.Empty;
    public string ShipOverviewClassDesignText { get; init; } = string.Empty;
    public string ShipOverviewSpecText { get; init; } = string.Empty;
    /// <summary>
    /// Class design and spec content can be given both as text and as child widgets.
    /// </summary>
    public List<WidgetDefinition> ShipOverviewClassDesignChildren { get; init; } = new();
    public List<WidgetDefinition> ShipOverviewSpecChildren { get; init; } = new();
    public List<Dictionary<string, object>> AdminRows { get; init; } = new();
    public string AdminHintText { get; init; } = string.Empty;
    public List<SelectOptionDefinition> AdminTypeOptions { get; init; } = new();
    /// <summary>
    /// Selected admin editor values are stored as strings, next to the option lists they choose
    /// from.
    /// </summary>
    public string AdminTypeValue { get; init; } = string.Empty;
    public List<SelectOptionDefinition> AdminHomeColonyOptions { get; init; } = new();
    public string AdminHomeColonyValue { get; init; } = string.Empty;
    public string AdminPriorityValue { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to EntityId.Invalid rather than the struct default, so an editor with no admin
    /// chosen holds an explicitly invalid id.
    /// </summary>
    public EntityId AdminEditorAdminId { get; init; } = EntityId.Invalid;
    public string AdminRequiredBonusValue { get; init; } = string.Empty;
    public string AdminSecondaryBonusValue { get; init; } = string.Empty;
    public string AdminTertiaryBonusValue { get; init; } = string.Empty;
    public string AdminMinimumRankValue { get; init; } = string.Empty;
    public List<SelectOptionDefinition> AdminBonusOptions { get; init; } = new();
    public List<SelectOptionDefinition> AdminMinimumRankOptions { get; init; } = new();
    public List<Dictionary<string, object>> ShippingSummaryRows { get; init; } = new();
    public List<Dictionary<string, object>> ShippingTransactionRows { get; init; } = new();
    /// <summary>
    /// Formation settings use table rows, while anchor and threat choices use tree nodes.
    /// </summary>
    public List<Dictionary<string, object>> FormationSettingsRows { get; init; } = new();
    public List<TreeNodeDefinition> FormationAnchorTreeNodes { get; init; } = new();
    public List<TreeNodeDefinition> FormationThreatTreeNodes { get; init; } = new();
}
