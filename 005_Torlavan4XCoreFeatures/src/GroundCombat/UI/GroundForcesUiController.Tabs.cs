/*
 * Fills a widget layout tree from world data and per-session state for the ground forces screen,
 * with one populate method per tab: templates, order of battle, STO and unit series. Each method
 * finds widgets by id and writes grid rows, selected keys, input values, checkbox states, button
 * enable flags and modal visibility, so the layout mirrors the session state on every call. Unit
 * class readouts go either into a property grid or into a spec card, depending on a display mode
 * string read from user settings. Widget lookups that return null or a different widget type are
 * skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Rebuilds the template tab. It fills the unit type and formation template grids, re-applies
    /// both selections, enables buttons from those selections, and shows or hides each template
    /// modal from its session flag.
    /// </summary>
    private void PopulateTemplateTab(WidgetDefinition layout, IWorld world, IGameRegistry registry, GroundForcesSessionState state, EntityId viewerRaceId)
    {
        var unitRows   = BuildUnitTypeRows(world, viewerRaceId, state.ShowObsoleteTemplates);
        SetGridRows(layout, "gf_template_grid", unitRows);
        SetInputValue(layout, "gf_template_units",       state.DraftTemplateUnitsText);
        SetCheckboxValue(layout, "gf_show_obsolete",     state.ShowObsoleteTemplates);
        SetCheckboxValue(layout, "gf_show_civilian",     state.ShowCivilianTemplates);
        // The rank name lookup is built once here and passed into the template overview rows, so
        // rank names are resolved once per render rather than once per row.
        var rankNames     = BuildGroundRankNameLookup(world, registry, viewerRaceId);
        var elementRows   = BuildFormationTemplateOverviewRows(world, viewerRaceId, rankNames);
        SetGridRows(layout, "gf_template_element_grid", elementRows);
        // Highlight currently selected template element row
        var elementGrid = WidgetUtils.FindById(layout, "gf_template_element_grid") as DataGridDefinition;
        // Row keys are the entity's numeric Id as invariant text, so a template with Id 42 selects
        // the row keyed "42". An Invalid selection sets null, which clears the highlight.
        if (elementGrid is not null) elementGrid.SelectedKey = state.SelectedTemplateId != EntityId.Invalid
            ? state.SelectedTemplateId.Id.ToString(CultureInfo.InvariantCulture) : null;
        SetGridFooter(layout, "gf_template_grid",
            unitRows.Count == 0 ? "No unit classes designed yet." : $"{unitRows.Count.ToString(CultureInfo.InvariantCulture)} unit types available.");
        SetGridFooter(layout, "gf_template_element_grid",
            elementRows.Count == 0 ? "No formation templates." : $"{elementRows.Count.ToString(CultureInfo.InvariantCulture)} formation templates.");

        var unitGrid = WidgetUtils.FindById(layout, "gf_template_grid") as DataGridDefinition;
        if (unitGrid is not null) unitGrid.SelectedKey = state.SelectedUnitTypeId != EntityId.Invalid
            ? state.SelectedUnitTypeId.Id.ToString(CultureInfo.InvariantCulture) : null;

        // Renaming or obsoleting a unit type needs only a selected unit type. No template needs to
        // be selected.
        var hasUnit     = state.SelectedUnitTypeId != EntityId.Invalid;
        var rnUnitBtn   = WidgetUtils.FindById(layout, "gf_rename_unit_btn");
        if (rnUnitBtn   is not null) rnUnitBtn.IsEnabled   = hasUnit;
        var obsBtn      = WidgetUtils.FindById(layout, "gf_obsolete_btn");
        if (obsBtn      is not null) obsBtn.IsEnabled      = hasUnit;

        var hasTemplate = state.SelectedTemplateId != EntityId.Invalid;
        // All six template-level actions share one rule: each is enabled exactly when a template
        // is selected.
        foreach (var id in new[] { "gf_rename_template_btn", "gf_copy_template_btn", "gf_copy_upgrade_btn", "gf_as_text_btn", "gf_delete_template_btn", "gf_change_rank_btn" })
        {
            var btn = WidgetUtils.FindById(layout, id);
            if (btn is not null) btn.IsEnabled = hasTemplate;
        }

        var hasBoth      = hasUnit && hasTemplate;
        // Short-circuiting on hasBoth skips the membership lookup unless both a template and a
        // unit type are selected.
        var inTemplate   = hasBoth && IsUnitTypeInTemplate(world, state.SelectedTemplateId, state.SelectedUnitTypeId);
        var addUnitsBtn  = WidgetUtils.FindById(layout, "gf_add_units_btn");
        // Adding units and editing them are mutually exclusive. With both selected, Add is enabled
        // only if the unit type is not yet in the template. Edit amount and delete element are
        // enabled only if it is.
        if (addUnitsBtn  is not null) addUnitsBtn.IsEnabled   = hasBoth && !inTemplate;
        var editAmtBtn   = WidgetUtils.FindById(layout, "gf_edit_amount_btn");
        if (editAmtBtn   is not null) editAmtBtn.IsEnabled    = inTemplate;
        var deleteElemBtn = WidgetUtils.FindById(layout, "gf_delete_element_btn");
        if (deleteElemBtn is not null) deleteElemBtn.IsEnabled = inTemplate;

        // Modal visibility is reassigned from the state flags on every render, so a modal opens or
        // closes only through its flag in the session state.
        if (WidgetUtils.FindById(layout, "gf_rename_unit_modal")      is ModalDefinition umod) umod.IsVisible = state.RenameUnitModalOpen;
        if (WidgetUtils.FindById(layout, "gf_rename_formation_modal") is ModalDefinition fmod) fmod.IsVisible = state.RenameFormationModalOpen;
        if (WidgetUtils.FindById(layout, "gf_delete_element_modal")   is ModalDefinition dmod) dmod.IsVisible  = state.DeleteElementModalOpen;
        if (WidgetUtils.FindById(layout, "gf_edit_element_modal")     is ModalDefinition emod) emod.IsVisible  = state.EditElementModalOpen;
        SetLabel(layout, "gf_edit_element_message", state.EditElementMessage, isMarkup: true);
        SetInputValue(layout, "gf_edit_element_units", state.EditElementUnitsText);
        SetLabel(layout,   "gf_delete_element_message", state.DeleteElementModalMessage, isMarkup: true);
        SetInputValue(layout, "gf_rename_unit_name",    state.RenameUnitName);
        SetInputValue(layout, "gf_rename_formation_name", state.RenameFormationName);

        if (WidgetUtils.FindById(layout, "gf_create_template_modal") is ModalDefinition ctmod) ctmod.IsVisible = state.TemplateCreateModalOpen;
        SetInputValue(layout, "gf_new_template_name", state.DraftTemplateName);
        SetInputValue(layout, "gf_new_template_abbr", state.DraftTemplateAbbreviation);

        if (WidgetUtils.FindById(layout, "gf_rename_template_modal") is ModalDefinition rtmod) rtmod.IsVisible = state.TemplateRenameModalOpen;
        SetInputValue(layout, "gf_rename_template_name", state.RenameTemplateName);
        SetInputValue(layout, "gf_rename_template_abbr", state.RenameTemplateAbbr);

        if (WidgetUtils.FindById(layout, "gf_copy_template_modal") is ModalDefinition ctmod2) ctmod2.IsVisible = state.TemplateCopyModalOpen;
        SetInputValue(layout, "gf_copy_template_name", state.CopyTemplateName);
        SetInputValue(layout, "gf_copy_template_abbr", state.CopyTemplateAbbr);

        if (WidgetUtils.FindById(layout, "gf_delete_template_modal") is ModalDefinition dtmod) dtmod.IsVisible = state.TemplateDeleteModalOpen;

        if (WidgetUtils.FindById(layout, "gf_change_rank_modal") is ModalDefinition rkmod) rkmod.IsVisible = state.TemplateRankModalOpen;
        // The rank options are rebuilt on every render, and DraftRankLevel picks the preselected
        // entry.
        SetSelectOptions(layout, "gf_rank_select", BuildGroundRankOptions(world, registry, viewerRaceId), state.DraftRankLevel);

        if (WidgetUtils.FindById(layout, "gf_template_text_modal") is ModalDefinition txmod) txmod.IsVisible = state.TemplateTextModalOpen;
        SetInputValue(layout, "gf_template_text_content", state.TemplateTextContent);

        PopulateSelectedUnitTypeStats(layout, world, state);
        // The detail grid lists the selected template's contents and highlights the row for the
        // selected unit type, using the same numeric-key rule as the other grids.
        SetGridRows(layout, "gf_template_detail_grid", BuildTemplateDetailRows(world, state.SelectedTemplateId));
        if (WidgetUtils.FindById(layout, "gf_template_detail_grid") is DataGridDefinition detailGrid)
            detailGrid.SelectedKey = state.SelectedUnitTypeId != EntityId.Invalid
                ? state.SelectedUnitTypeId.Id.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Rebuilds the order-of-battle tab. It restores the filter checkboxes, builds the formation
    /// tree and select options, fills the top row and the element grid, and then renders the
    /// readout for the selected element.
    /// </summary>
    private void PopulateOrderOfBattleTab(WidgetDefinition layout, IWorld world, IGameRegistry registry, GroundForcesSessionState state, EntityId viewerRaceId, string specDisplay)
    {
        SetCheckboxValue(layout, "gf_oob_group_location",    state.OobGroupByLocation);
        SetCheckboxValue(layout, "gf_oob_show_field_position", state.OobShowFieldPosition);
        SetCheckboxValue(layout, "gf_include_civilian",      state.OobIncludeCivilian);
        SetCheckboxValue(layout, "gf_oob_amount_popup",      state.OobAmountPopup);
        SetCheckboxValue(layout, "gf_oob_show_ships",        state.OobShowShips);
        SetCheckboxValue(layout, "gf_oob_show_elements",     state.OobShowElements);
        SetCheckboxValue(layout, "gf_include_support",       state.OobIncludeSupport);
        SetCheckboxValue(layout, "gf_oob_sort_creation",     state.OobSortCreation);

        // The visible formations are materialized once, so the tree, the parent and support
        // options, and the summary count all use the same filtered list.
        var formations = GetVisibleFormations(world, viewerRaceId, state).ToList();
        var tree = WidgetUtils.FindById(layout, "gf_oob_tree") as TreeDefinition;
        if (tree is not null)
            tree.Nodes = BuildFormationTree(world, formations, state);

        // Parent and support options both receive the selected formation id and their own current
        // draft value. This lets each option list be built relative to the formation being edited.
        SetSelectOptions(layout, "gf_parent_select",        BuildFormationOptions(world, formations, state.SelectedFormationId, state.DraftParentFormationId), state.DraftParentFormationId);
        SetSelectOptions(layout, "gf_support_select",       BuildFormationOptions(world, formations, state.SelectedFormationId, state.DraftSupportFormationId), state.DraftSupportFormationId);
        SetSelectOptions(layout, "gf_field_position_select", BuildFieldPositionOptions(), state.DraftFieldPosition.ToString());
        SetInputValue(layout, "gf_formation_name", state.DraftFormationName);

        // Runs before the element grid. When a formation is selected, it also copies that
        // formation's replacement priority and flag into the session state.
        PopulateOobTopRowData(layout, world, registry, state);

        var elements = BuildOobFormationUnitList(world, registry, state);
        SetGridRows(layout, "gf_formation_element_grid", elements);

        PopulateOobElementReadout(layout, world, state, specDisplay);

        SetLabel(layout, "gf_oob_summary",
            formations.Count == 0 ? "No formations match the current filters."
                : $"{formations.Count.ToString(CultureInfo.InvariantCulture)} formations visible.", isMarkup: true);
    }

    /// <summary>
    /// Handles three cases. A selected location takes precedence and shows its name with
    /// placeholders. A missing or non-formation entity clears the location and shows placeholders.
    /// A valid formation shows its location, replacement template, priority, flag and commander.
    /// </summary>
    private void PopulateOobTopRowData(
        WidgetDefinition layout,
        IWorld world,
        IGameRegistry registry,
        GroundForcesSessionState state)
    {
        // Location branch: the replacement fields show the current draft values unchanged, and the
        // template and commander labels show fixed placeholders.
        if (state.SelectedOobLocationId != EntityId.Invalid)
        {
            SetLabel(layout, "gf_oob_location_name",
                ResolveEntityName(world, state.SelectedOobLocationId), isMarkup: true);
            SetLabel(layout, "gf_oob_repl_template", "None", isMarkup: true);
            SetInputValue(layout, "gf_oob_priority", state.DraftReplacementPriorityText);
            SetCheckboxValue(layout, "gf_oob_use_replacements", state.DraftUseForReplacements);
            SetLabel(layout, "gf_oob_commander", "No commander assigned", isMarkup: true);
            return;
        }

        var formationEntity = world.GetEntity(state.SelectedFormationId);
        if (formationEntity is null || !formationEntity.Has<GroundFormation>())
        {
            SetLabel(layout, "gf_oob_location_name", string.Empty, isMarkup: true);
            SetLabel(layout, "gf_oob_repl_template", "None", isMarkup: true);
            SetInputValue(layout, "gf_oob_priority", state.DraftReplacementPriorityText);
            SetCheckboxValue(layout, "gf_oob_use_replacements", state.DraftUseForReplacements);
            SetLabel(layout, "gf_oob_commander", "No commander assigned", isMarkup: true);
            return;
        }

        var prod = formationEntity.Get<GroundFormation>();
        // The drafts are overwritten from the formation component on every render. While a
        // formation is selected, the priority input and checkbox therefore always show the stored
        // values.
        state.DraftReplacementPriorityText = prod.ReplacementPriority.ToString(CultureInfo.InvariantCulture);
        state.DraftUseForReplacements = prod.UseForReplacements;

        SetLabel(layout, "gf_oob_location_name", ResolveFormationLocationDisplay(world, prod), isMarkup: true);
        SetLabel(layout, "gf_oob_repl_template",
            prod.ReplacementTemplateId > 0
                ? ResolveEntityName(world, new EntityId(prod.ReplacementTemplateId, 0))
                : "None", isMarkup: true);
        SetInputValue(layout, "gf_oob_priority", state.DraftReplacementPriorityText);
        SetCheckboxValue(layout, "gf_oob_use_replacements", state.DraftUseForReplacements);
        SetLabel(layout, "gf_oob_commander",
            ResolveFormationCommanderDisplay(world, registry, state.SelectedFormationId), isMarkup: true);
    }

    /// <summary>
    /// Picks a location label by precedence. A ship id above zero wins and yields the ship name.
    /// Otherwise a population id above zero yields "population  (system)", or only the population
    /// name if no system resolves. With neither, the label is "Location Unknown".
    /// </summary>
    private static string ResolveFormationLocationDisplay(IWorld world, GroundFormation formation)
    {
        if (formation.ShipEntityId.Id > 0)
            return ResolveShipLocation(world, formation.ShipEntityId).ShipName;

        if (formation.PopulationId > 0)
        {
            var popId   = new EntityId(formation.PopulationId, 0);
            var systemId = FleetFactory.ResolveSystemEntityId(world, popId);
            var popName  = ResolveEntityName(world, popId);
            return systemId != EntityId.Invalid
                ? $"{popName}  ({ResolveEntityName(world, systemId)})"
                : popName;
        }

        return "Location Unknown";
    }

    /// <summary>
    /// Finds the leader assigned to the formation and formats it as an optional rank title, the
    /// name, and optional bonus text.
    /// </summary>
    private static string ResolveFormationCommanderDisplay(
        IWorld world,
        IGameRegistry registry,
        EntityId formationId)
    {
        var leaderId = EntityId.Invalid;

        // Scans every leader assignment. If several leaders point at the same formation, the last
        // one visited wins.
        world.ForEach<LeaderAssignmentComponent>((eid, ref a) =>
        {
            if (a.CurrentAssignment == formationId) leaderId = eid;
        });

        if (leaderId == EntityId.Invalid)
            return "No commander assigned";

        var leaderEntity = world.GetEntity(leaderId);
        // A matched id whose entity no longer resolves is treated the same as having no commander.
        if (leaderEntity is null)
            return "No commander assigned";

        var leaderName   = ResolveEntityName(world, leaderId);
        var rankTitle    = Torlavan4X.Core.Features.Naming.NamingService.GetRankTitle(world, registry, leaderId);
        var abilitiesStr = leaderEntity.Has<LeaderAbilitiesComponent>()
            ? FormatGroundCommanderBonuses(leaderEntity.Get<LeaderAbilitiesComponent>())
            : string.Empty;

        // A blank rank title leaves the bare name. Otherwise the title is prefixed with one space,
        // giving "title name".
        var nameStr = string.IsNullOrWhiteSpace(rankTitle)
            ? leaderName
            : $"{rankTitle} {leaderName}";

        // Bonus text is appended after four spaces only when at least one bonus qualifies.
        return string.IsNullOrEmpty(abilitiesStr)
            ? nameStr
            : $"{nameStr}    {abilitiesStr}";
    }

    /// <summary>
    /// Treats each ability as a multiplier and lists only those above 1. For example, PrimaryBonus
    /// 1.25 becomes "GCT 25%". A value of 1.0, or one within 0.0001 of it, is omitted. The parts
    /// are joined with four spaces, and the result is an empty string when none qualify.
    /// </summary>
    internal static string FormatGroundCommanderBonuses(in LeaderAbilitiesComponent abilities)
    {
        var parts = new System.Collections.Generic.List<string>(4);
        void Append(string abbrev, float value)
        {
            if (value > 1.0001f)
                parts.Add($"{abbrev} {((value - 1f) * 100f).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}%");
        }
        Append("GCT", abilities.PrimaryBonus);
        Append("GCO", abilities.SecondaryBonus);
        Append("GCD", abilities.TertiaryBonus);
        Append("GCL", abilities.QuaternaryBonus);
        return string.Join("    ", parts);
    }

    /// <summary>
    /// Returns the player's spec display mode. It is "classic" when the settings service is
    /// unavailable or any step throws, "card" when the stored value is blank, and otherwise the
    /// stored string as-is.
    /// </summary>
    private static string ResolveSpecDisplay(IFeatureContext context, string connectionId)
    {
        try
        {
            var settings = (context as IFeatureServiceContext)?.Services
                ?.GetService(typeof(Torlavan.Api.Configuration.IUserSettingsService))
                as Torlavan.Api.Configuration.IUserSettingsService;
            if (settings is null) return "classic";
            // If there is no network context, an empty player id is used for the settings lookup.
            var playerId = context.Network?.GetPlayerId(connectionId) ?? string.Empty;
            var val = settings.GetInterfaceSettings(playerId).SpecDisplay;
            return string.IsNullOrWhiteSpace(val) ? "card" : val;
        }
        catch { return "classic"; }
    }

    /// <summary>
    /// Renders a unit class readout. Any mode other than exactly "card" writes property sections
    /// into the grid. In card mode, a missing class falls back to the grid, a missing glass panel
    /// leaves the layout untouched, and otherwise the glass panel's children are replaced with a
    /// spec card.
    /// </summary>
    private static void RenderClassReadout(
        WidgetDefinition layout,
        IWorld world,
        EntityId classEntityId,
        string glassId,
        string gridId,
        string specDisplay)
    {
        // The sections are built before the mode check, so the grid path, the fallback path and
        // the card all use the same data.
        var sections = GroundUnitClassReadout.BuildSections(world, classEntityId);

        if (specDisplay != "card")
        {
            if (WidgetUtils.FindById(layout, gridId) is PropertyGridDefinition grid)
                grid.Sections = sections;
            return;
        }

        var entity = world.GetEntity(classEntityId);
        if (entity is null || !entity.Has<GroundUnitClassDef>())
        {
            if (WidgetUtils.FindById(layout, gridId) is PropertyGridDefinition emptyGrid)
                emptyGrid.Sections = sections;
            return;
        }

        if (WidgetUtils.FindById(layout, glassId) is not PanelDefinition glass)
            return;

        var cls = entity.Get<GroundUnitClassDef>();
        var titleText = ResolveEntityName(world, classEntityId);
        if (string.IsNullOrWhiteSpace(titleText))
            titleText = "Ground Unit";

        // The card is flagged as having weapons if either a weapon design is linked or a positive
        // maximum weapon range is set.
        var hasWeapons = cls.StoWeaponDesignEntityId != EntityId.Invalid || cls.StoMaxWeaponRange > 0;
        // Size is rounded to whole tons and cost is shown with up to two decimals. For example,
        // Size 12.4 and Cost 3.5 give "12 tons · 3.5 BP".
        var statsLine  = $"{cls.Size:0} tons · {cls.Cost:0.##} BP";

        // Replaces the glass panel's whole child list, so no card from an earlier render remains.
        glass.Children = new List<WidgetDefinition>
        {
            new StackDefinition
            {
                Orientation = "Vertical",
                Width       = "100%",
                Classes     = ["ps-spec-panel"],
                Children    = GroundUnitSpecCardBuilder.Build(sections, titleText, statsLine, hasWeapons),
            },
        };
    }

    /// <summary>
    /// Shows the class readout of the selected order-of-battle element. The readout grid must exist
    /// or nothing happens. No selection shows a single placeholder field. A missing element, or an
    /// element whose class no longer resolves, shows empty sections.
    /// </summary>
    private static void PopulateOobElementReadout(
        WidgetDefinition layout,
        IWorld world,
        GroundForcesSessionState state,
        string specDisplay)
    {
        if (WidgetUtils.FindById(layout, "gf_oob_element_readout") is not PropertyGridDefinition grid)
            return;

        if (state.SelectedOobElementId == EntityId.Invalid)
        {
            grid.Sections = new List<PropertySection>
            {
                new()
                {
                    Fields = new List<PropertyField>
                    {
                        new() { Label = "Element Class", Value = "No Element Selected" },
                    },
                },
            };
            return;
        }

        var entity = world.GetEntity(state.SelectedOobElementId);
        if (entity is null || !entity.Has<GroundFormationElement>())
        {
            grid.Sections = new List<PropertySection>();
            return;
        }

        // The element stores only its class id, so the readout is rendered for the class
        // definition rather than for the element itself.
        var classEntityId = entity.Get<GroundFormationElement>().UnitClassDefEntityId;
        var classEntity   = world.GetEntity(classEntityId);
        if (classEntity is null || !classEntity.Has<GroundUnitClassDef>())
        {
            grid.Sections = new List<PropertySection>();
            return;
        }

        RenderClassReadout(layout, world, classEntityId, "gf_oob_element_readout_glass", "gf_oob_element_readout", specDisplay);
    }

    /// <summary>
    /// Rebuilds the STO tab. Targeting mode and fire distribution come from the selected element
    /// when it is a formation element. Otherwise the mode defaults to Random and the distribution
    /// is parsed from the draft text, falling back to 0.
    /// </summary>
    private void PopulateStoTab(
        WidgetDefinition layout,
        IWorld world,
        GroundForcesSessionState state,
        EntityId viewerRaceId)
    {
        var rows = BuildStoRows(world, viewerRaceId, state.SelectedStoElementId);
        SetGridRows(layout, "gf_sto_grid", rows);

        var selected = world.GetEntity(state.SelectedStoElementId);
        var selectedMode = selected is not null && selected.Has<GroundFormationElement>()
            ? selected.Get<GroundFormationElement>().StoTargetSelection
            : StoTargetingMode.Random;
        var selectedDistribution = selected is not null && selected.Has<GroundFormationElement>()
            ? selected.Get<GroundFormationElement>().StoFiringDistribution
            : ParseIntOrDefault(state.DraftStoFireDistributionText, 0);

        SetSelectOptions(layout, "gf_sto_targeting_mode", BuildStoModeOptions(), selectedMode.ToString());
        SetInputValue(layout, "gf_sto_distribution", selectedDistribution.ToString(CultureInfo.InvariantCulture));
        // The summary pluralizes on the row count: 1 row gives "1 STO element deployed.", and 3
        // rows give "3 STO elements deployed."
        SetLabel(layout, "gf_sto_summary",
            rows.Count == 0 ? "No STO-capable formations deployed."
                : $"{rows.Count.ToString(CultureInfo.InvariantCulture)} STO element{(rows.Count == 1 ? string.Empty : "s")} deployed.", isMarkup: true);
    }
    /// <summary>
    /// Rebuilds the unit series tab. It fills the series tree and the unassigned-class tree,
    /// renders the readout for the chosen class, and syncs the create, rename and delete series
    /// modals with their session flags and draft names.
    /// </summary>
    private void PopulateUnitSeriesTab(
        WidgetDefinition layout,
        IWorld world,
        GroundForcesSessionState state,
        EntityId viewerRaceId,
        string specDisplay)
    {
        var seriesTree = WidgetUtils.FindById(layout, "gf_series_tree") as TreeDefinition;
        if (seriesTree is not null)
            seriesTree.Nodes = BuildSeriesTree(world, viewerRaceId, state);

        var unassignedTree = WidgetUtils.FindById(layout, "gf_unassigned_tree") as TreeDefinition;
        if (unassignedTree is not null)
            unassignedTree.Nodes = BuildUnassignedTree(world, viewerRaceId, state);

        // The readout follows SelectedSeriesReadoutClassId. In card mode, an id that does not
        // resolve to a class falls back to the property grid with whatever sections were built for
        // that id.
        RenderClassReadout(layout, world, state.SelectedSeriesReadoutClassId, "gf_series_readout_glass", "gf_series_readout", specDisplay);

        if (WidgetUtils.FindById(layout, "gf_create_series_modal") is ModalDefinition createSeriesModal)
            createSeriesModal.IsVisible = state.SeriesCreateModalOpen;
        SetInputValue(layout, "gf_new_series_name", state.DraftSeriesName);

        if (WidgetUtils.FindById(layout, "gf_rename_series_modal") is ModalDefinition renameSeriesModal)
            renameSeriesModal.IsVisible = state.SeriesRenameModalOpen;
        SetInputValue(layout, "gf_rename_series_name", state.DraftRenameSeriesName);

        if (WidgetUtils.FindById(layout, "gf_delete_series_modal") is ModalDefinition deleteSeriesModal)
            deleteSeriesModal.IsVisible = state.SeriesDeleteModalOpen;
    }
}
