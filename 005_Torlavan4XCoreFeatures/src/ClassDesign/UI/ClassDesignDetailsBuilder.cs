/*
 * Fills a class-design screen's widget tree in place, from world entities and the per-connection
 * ClassDesignSessionState. Populate is the main entry point: it runs one helper per screen section
 * in a fixed order, and each helper looks up its own widgets by id and does nothing when a widget
 * is absent. PopulateSmBuild is a separate static entry point for the instant-build panel. The
 * info bar uses stored class stats when they exist and otherwise recalculates them from a
 * calculation input. The refit grids compare the selected class with every class of similar size
 * and price each refit from per-design component costs read out of JSON stats.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.TurretDesigner.Components;


namespace Torlavan4X.Core.Features.ClassDesign.UI;

internal sealed class ClassDesignDetailsBuilder
{
    private const string RaceViewMode = "race";
    private const string ClassViewMode = "class";
    /// <summary>
    /// One static instance serves every call, so the ordnance section is filled by the same builder
    /// object no matter which connection asks.
    /// </summary>
    private static readonly ClassDesignOrdnanceBuilder OrdnanceBuilder = new();

    /// <summary>
    /// Every helper writes straight into the supplied layout, so one call refreshes the whole
    /// screen for the given class. An invalid selectedClassId makes each section show its empty or
    /// placeholder form rather than stopping early.
    /// </summary>
    public void Populate(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, EntityId selectedClassId, string connectionId)
    {
        // PopulateInfoBar also fills the hull dropdown, and that step writes state.SelectedHullId
        // as it goes.
        PopulateInfoBar(layout, context, state, selectedClassId, connectionId, state.SpecDisplay);
        PopulateFlags(layout, context.World, selectedClassId);
        PopulateActionState(layout, context.World, state, selectedClassId);
        PopulateQuantityButtons(layout, state);
        PopulateViewToggleButtons(layout, state);
        PopulateFilters(layout, state);
        PopulateRangeBandDisplay(layout, context, state, selectedClassId);
        PopulateShipList(layout, context.World, selectedClassId);
        OrdnanceBuilder.Populate(layout, context, state, selectedClassId);
        PopulatePriorities(layout, context.World, selectedClassId);
        PopulateRefitGrids(layout, context, selectedClassId);
        PopulateNaming(layout, context, selectedClassId);
    }

    /// <summary>
    /// Not called from Populate. The panel is only shown when the selected class's owner race has
    /// ship build points, or when the connection is in Space Master mode. Every dropdown it fills
    /// is cleared and rebuilt on each call, so options from an earlier call never build up.
    /// </summary>
    internal static void PopulateSmBuild(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, string connectionId)
    {
        var isSmMode = SpaceMasterModeState.IsSpaceMasterMode(connectionId);

        var panel = WidgetUtils.FindById(layout, "sm_instant_build_panel");
        if (panel is null)
            return;

        // Stays 0 when no race entity with starting resources matches the owner, and the panel
        // then counts as having no points.
        double buildPoints = 0;
        // The points shown are those of the selected class's owner, the race an instant build
        // takes them from.
        ClassDesignFeatureSupport.TryGetSelectedClass(context, connectionId, out _, out var selectedClass);
        context.World.ForEach<RaceStartingResourcesComponent>((EntityId raceId, ref RaceStartingResourcesComponent res) =>
        {
            // Matching compares only the Id part of the two entity ids.
            if (raceId.Id == selectedClass.OwnerRaceId.Id) buildPoints = res.ShipBuildPoints;
        });

        // For example, 0 points outside Space Master mode hides the panel, and the method then
        // stops without touching the other widgets.
        panel.IsVisible = buildPoints > 0 || isSmMode;
        if (!panel.IsVisible)
            return;

        if (WidgetUtils.FindById(layout, "sm_build_points_display") is LabelDefinition pointsLabel)
            pointsLabel.Text = ((int)buildPoints).ToString();

        if (WidgetUtils.FindById(layout, "sm_instant_build_button") is ButtonDefinition buildButton)
            buildButton.Style = isSmMode && buildPoints <= 0 ? "Warning" : null;

        if (WidgetUtils.FindById(layout, "sm_ships_to_build_input") is InputDefinition shipCountInput)
            shipCountInput.Value = state.SmShipCount.ToString();

        // The last argument to each of these checkbox calls is true, so each checkbox stays
        // enabled and only its checked state follows the session flags.
        ClassDesignUiController.SetCheckbox(layout, "sm_include_parasites", state.SmIncludeParasites, true);
        ClassDesignUiController.SetCheckbox(layout, "sm_include_templates", state.SmIncludeTemplates, true);
        ClassDesignUiController.SetCheckbox(layout, "sm_enter_ship_names", state.SmEnterShipNames, true);
        ClassDesignUiController.SetCheckbox(layout, "sm_assign_mothership", state.SmAssignMothership, true);
        ClassDesignUiController.SetCheckbox(layout, "sm_assign_squadron", state.SmAssignSquadron, true);

        if (WidgetUtils.FindById(layout, "sm_ship_names_input") is { } shipNamesPanel)
        {
            shipNamesPanel.IsVisible = state.SmEnterShipNames;
            // The name text is only written when name entry is on. Otherwise the input keeps
            // whatever value the layout already held.
            if (state.SmEnterShipNames && WidgetUtils.FindById(layout, "sm_ship_name_text") is InputDefinition nameText)
                nameText.Value = state.SmShipNamesText;
        }

        if (WidgetUtils.FindById(layout, "sm_mothership_dropdowns") is { } motherPanel)
            motherPanel.IsVisible = state.SmAssignMothership;
        if (WidgetUtils.FindById(layout, "sm_squadron_dropdown") is { } sqPanel)
            sqPanel.IsVisible = state.SmAssignSquadron;

        if (WidgetUtils.FindById(layout, "sm_fleet_select") is SelectDefinition fleetSelect)
        {
            fleetSelect.Options.Clear();
            var options = new SelectOptionBuilder(32);
            // A first entry labelled "(New Fleet)" with value -1 is added before the real fleets,
            // so state.SmFleetId can select it by holding -1.
            options.Add("(New Fleet)", "-1", null, false);
            context.World.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent fleet) =>
            {
                options.Add(fleet.Name.ToString(), fleetId.Id.ToString(), null, false);
            });
            fleetSelect.Options.AddRange(options.Build());
            fleetSelect.Value = state.SmFleetId.ToString();
        }

        if (WidgetUtils.FindById(layout, "sm_mothership_class_select") is SelectDefinition classSelect)
        {
            classSelect.Options.Clear();
            var selectedClassId = state.SelectedClassId;
            // This stays 0 when no class is selected, and the hangar test below then lets through
            // every class that has stats.
            double selectedSize = 0;
            var selectedClassRef = context.World.GetEntity(selectedClassId);
            if (selectedClassRef != null && selectedClassRef.Has<ShipClass>())
                selectedSize = selectedClassRef.Get<ShipClass>().TotalSize;

            // A set, so a class with many qualifying ships appears once.
            var classIds = new HashSet<long>();
            // Gathers the classes that have at least one ship that is not destroyed and whose
            // stats give a hangar capacity of at least the selected class's total size. For
            // example, with a selected size of 10, a class with capacity 8 is skipped and a class
            // with capacity 12 is listed.
            context.World.ForEach<ShipInstance, ShipClassRef>((EntityId _, ref ShipInstance ship, ref ShipClassRef classRef) =>
            {
                if (ship.Destroyed) return;
                var stats = context.World.GetEntity(new EntityId(classRef.ClassEntityId, 0));
                if (stats == null || !stats.Has<ShipClassStats>()) return;
                if (stats.Get<ShipClassStats>().HangarCapacity < selectedSize) return;
                if (!classIds.Contains(classRef.ClassEntityId))
                    classIds.Add(classRef.ClassEntityId);
            });

            var opts = new SelectOptionBuilder(classIds.Count);
            foreach (var cid in classIds)
            {
                var cRef = context.World.GetEntity(new EntityId(cid, 0));
                // Falls back to "Class #<id>" when the id no longer resolves to an entity with a
                // ShipClass.
                var name = cRef != null && cRef.Has<ShipClass>() ? cRef.Get<ShipClass>().ClassName.ToString() : $"Class #{cid}";
                opts.Add(name, cid.ToString(), null, false);
            }
            classSelect.Options.AddRange(opts.Build());
            // Any id of 0 or below selects nothing, because the value becomes an empty string.
            classSelect.Value = state.SmMothershipClassId > 0 ? state.SmMothershipClassId.ToString() : string.Empty;
        }

        if (WidgetUtils.FindById(layout, "sm_mothership_select") is SelectDefinition motherSelect)
        {
            motherSelect.Options.Clear();
            // With no mothership class chosen the list stays empty. Otherwise it lists the ships
            // of exactly that class that are not destroyed, using their own names.
            if (state.SmMothershipClassId > 0)
            {
                var opts = new SelectOptionBuilder(32);
                context.World.ForEach<ShipInstance, ShipClassRef>((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
                {
                    if (ship.Destroyed || classRef.ClassEntityId != state.SmMothershipClassId) return;
                    opts.Add(ship.ShipName.ToString(), shipId.Id.ToString(), null, false);
                });
                motherSelect.Options.AddRange(opts.Build());
            }
            // The stored mothership id is written even when the rebuilt list has no matching
            // option.
            motherSelect.Value = state.SmMothershipId > 0 ? state.SmMothershipId.ToString() : string.Empty;
        }

        if (WidgetUtils.FindById(layout, "sm_squadron_select") is SelectDefinition sqSelect)
        {
            sqSelect.Options.Clear();
            var opts = new SelectOptionBuilder(32);
            // Every squadron entity is offered. Unlike the fleet list, there is no "new" entry.
            context.World.ForEach<Squadron>((EntityId sqId, ref Squadron sq) =>
            {
                opts.Add(sq.Name.ToString(), sqId.Id.ToString(), null, false);
            });
            sqSelect.Options.AddRange(opts.Build());
            sqSelect.Value = state.SmSquadronId > 0 ? state.SmSquadronId.ToString() : string.Empty;
        }
    }

    /// <summary>
    /// Clears the numeric fields and the spec area when no class is selected. Otherwise it fills
    /// them from the class and its stats, picks classic or card rendering for the specs, and
    /// finally renders the component info area in the matching style.
    /// </summary>
    private static void PopulateInfoBar(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, EntityId selectedClassId, string connectionId, string specDisplay)
    {
        // Run first and on every path, so the hull list is refreshed even when no class is
        // selected.
        PopulateHullDropdown(layout, context, state, selectedClassId);

        var armourInput = WidgetUtils.FindById(layout, "armour_rating_input") as InputDefinition;
        var deploymentInput = WidgetUtils.FindById(layout, "deployment_input") as InputDefinition;
        var buildTimeFormatter = WidgetUtils.FindById(layout, "build_time_display") as DataFormatterDefinition;
        var loadTimeFormatter = WidgetUtils.FindById(layout, "load_time_display") as DataFormatterDefinition;
        var exactSizeFormatter = WidgetUtils.FindById(layout, "exact_size_display") as DataFormatterDefinition;
        var specContainer = WidgetUtils.FindById(layout, "spec_container") as ScrollBoxDefinition;
        var errorsLabel = WidgetUtils.FindById(layout, "design_errors_text") as LabelDefinition;

        if (selectedClassId == EntityId.Invalid)
        {
            if (armourInput is not null) armourInput.Value = string.Empty;
            if (deploymentInput is not null) deploymentInput.Value = string.Empty;
            if (buildTimeFormatter is not null) buildTimeFormatter.Value = null;
            if (loadTimeFormatter is not null) loadTimeFormatter.Value = null;
            if (exactSizeFormatter is not null) exactSizeFormatter.Value = null;
            if (specContainer is not null)
            {
                specContainer.Children = new List<WidgetDefinition>
                {
                    new LabelDefinition { Text = "No ship class selected.", Classes = new List<string> { "designer-specs" } }
                };
            }

            // The placeholder component info is rendered here because this branch returns before
            // the shared call at the end of the method.
            RenderComponentInfo(layout, context, state, specDisplay, noClassSelected: true);

            if (errorsLabel is not null) errorsLabel.Text = "No design errors.";
            return;
        }

        var row = context.World.GetEntity(selectedClassId);
        // When the id no longer resolves to a ship class, every widget keeps its previous contents
        // and the component info is not redrawn.
        if (row == null || !row.Has<ShipClass>())
            return;

        var shipClass = row.Get<ShipClass>();
        var input = ClassDesignUiSupport.BuildCalculationInput(context, selectedClassId, shipClass);
        // Stored stats are used only when the entity has both the stats and the build cost.
        // Otherwise both are recalculated from the same input, so the displayed figures always
        // come from one source.
        var useExisting = row.Has<ShipClassStats>() && row.Has<ClassBuildCost>();
        var stats = useExisting ? row.Get<ShipClassStats>() : ShipClassCalculator.Calculate(input);
        var buildCost = useExisting ? row.Get<ClassBuildCost>() : ShipClassCalculator.CalculateBuildCost(input);

        if (armourInput is not null)
            armourInput.Value = shipClass.ArmourThickness > 0 ? shipClass.ArmourThickness.ToString("0.##") : string.Empty;
        if (deploymentInput is not null)
            deploymentInput.Value = shipClass.PlannedDeployment.ToString();
        if (buildTimeFormatter is not null)
            buildTimeFormatter.Value = stats.BuildTime;
        if (loadTimeFormatter is not null)
            loadTimeFormatter.Value = stats.LoadTime;
        if (exactSizeFormatter is not null)
            exactSizeFormatter.Value = stats.FinalSizeHS;

        var warnings = ShipClassCalculator.GetDesignWarnings(shipClass, stats, input);
        if (errorsLabel is not null)
            errorsLabel.Text = warnings.Count == 0 ? "No design errors." : string.Join("\n", warnings);

        if (specContainer is not null)
        {
            var hull = ClassDesignUiSupport.GetHullDescription(context.Registry, shipClass);
            var isBuildable = ClassComponentRegistry.IsClassBuildable(context.World, selectedClassId);

            // Only the exact value "classic" selects the single HTML text block. Any other value,
            // including null, builds the card widgets.
            if (specDisplay == "classic")
            {
                var specLabel = new LabelDefinition
                {
                    Id = "spec_textarea",
                    AllowHtml = true,
                    Classes = new List<string> { "designer-specs" },
                    Text = ClassSpecGenerator.Generate(shipClass, stats, input, hull.Description, string.Empty, buildCost, isBuildable)
                };
                specContainer.Children = new List<WidgetDefinition> { specLabel };
            }
            else
            {
                // The class's own armour tech id is used when its text is not blank. Otherwise the
                // tech is resolved from the owner race. If neither resolves, the card shows an
                // empty name.
                var armourTech = !string.IsNullOrWhiteSpace(shipClass.ArmourTechId.ToString())
                    ? ClassDesignArmourTechResolver.ResolveById(context.Registry, shipClass.ArmourTechId.ToString())
                    : ClassDesignArmourTechResolver.Resolve(context, shipClass.OwnerRaceId);

                specContainer.Children = ClassSpecCardBuilder.Build(
                    shipClass, stats, input, hull.Description, buildCost, isBuildable,
                    armourTech?.Name ?? string.Empty,
                    context.Registry);
            }
        }

        RenderComponentInfo(layout, context, state, specDisplay, noClassSelected: false);
    }

    /// <summary>
    /// Must use the same specDisplay value as the spec area, because it resizes the grid row that
    /// holds the info panel.
    /// </summary>
    private static void RenderComponentInfo(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, string specDisplay, bool noClassSelected)
    {
        var infoLabel = WidgetUtils.FindById(layout, "component_info_text") as LabelDefinition;
        var infoPanel = WidgetUtils.FindById(layout, "component_info_panel") as PanelDefinition;
        var layoutGrid = WidgetUtils.FindById(layout, "tab_class_design_layout") as GridDefinition;

        var isCardDisplay = specDisplay != "classic";

        // Row 2 is only resized when the grid defines at least three rows: 240px for cards and
        // 128px for classic text.
        if (layoutGrid?.RowDefinitions != null && layoutGrid.RowDefinitions.Count > 2)
            layoutGrid.RowDefinitions[2] = isCardDisplay ? "240px" : "128px";

        // Card mode still falls back to the plain text label when the info panel widget is
        // missing.
        if (!isCardDisplay || infoPanel is null)
        {
            if (infoLabel != null)
            {
                infoLabel.Text = noClassSelected
                    ? "Select a component to inspect."
                    : ClassDesignUiSupport.BuildComponentInfoText(context.World, state.SelectedComponentId);
            }

            return;
        }

        // The card list becomes the children of a vertical stack, wrapped in a vertical scroll box
        // that fills the panel. This replaces anything the panel held before.
        var cards = noClassSelected
            ? new List<WidgetDefinition>
            {
                new LabelDefinition { Text = "Select a component to inspect.", Classes = new List<string> { "designer-specs" } }
            }
            : ClassDesignUiSupport.BuildComponentInfoCard(context.World, context.Registry, state.SelectedComponentId);

        infoPanel.Children = new List<WidgetDefinition>
        {
            new ScrollBoxDefinition
            {
                Axis = "Vertical",
                Width = "100%",
                Height = "100%",
                Classes = new List<string> { "designer-specs", "ps-spec-panel" },
                Children = new List<WidgetDefinition>
                {
                    new StackDefinition { Orientation = "Vertical", Width = "100%", Classes = new List<string> { "ps-spec-panel" }, Children = cards }
                }
            }
        };
    }

    /// <summary>
    /// Lists every registered hull, using the combined text when it is not blank and the
    /// description otherwise. It then picks the hull to show in this order: the selected class's
    /// hull, then the hull stored in the session, then the first registered hull.
    /// </summary>
    private static void PopulateHullDropdown(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "hull_dropdown") is not SelectDefinition select)
            return;

        select.Options.Clear();
        var hulls = HullDescriptionRegistry.GetAll(context.Registry);
        var options = new SelectOptionBuilder(hulls.Count);
        foreach (var hull in hulls)
            options.Add(string.IsNullOrWhiteSpace(hull.Combined) ? hull.Description : hull.Combined, hull.HullDescriptionId.ToString());

        select.Options.AddRange(options.Build());

        long selectedHullId = 0;
        if (selectedClassId != EntityId.Invalid)
        {
            var row = context.World.GetEntity(selectedClassId);
            if (row != null && row.Has<ShipClass>())
            {
                selectedHullId = row.Get<ShipClass>().HullDescriptionId;
                // Written back to the session so the choice survives when the class is later
                // deselected.
                state.SelectedHullId = selectedHullId;
            }
        }

        // For example, with no class selected and a stored hull of 0, the first registered hull is
        // chosen and remembered.
        if (selectedHullId <= 0)
            selectedHullId = state.SelectedHullId;

        if (selectedHullId <= 0 && hulls.Count > 0)
        {
            selectedHullId = hulls[0].HullDescriptionId;
            state.SelectedHullId = selectedHullId;
        }

        // An empty value is used only when there are no hulls and nothing was stored.
        select.Value = selectedHullId > 0 ? selectedHullId.ToString() : string.Empty;
    }

    /// <summary>
    /// Without a class, every flag is unchecked and disabled. With a class, each flag shows the
    /// class's setting and is enabled, except No Armour, which is also disabled while the class is
    /// locked.
    /// </summary>
    private static void PopulateFlags(WidgetDefinition layout, IWorld world, EntityId selectedClassId)
    {
        var row = selectedClassId == EntityId.Invalid ? null : world.GetEntity(selectedClassId);
        var hasClass = row is not null && row.Has<ShipClass>();
        // The default struct is only a placeholder. Every flag below is guarded by hasClass before
        // it is read.
        var shipClass = hasClass ? row!.Get<ShipClass>() : default;

        ClassDesignUiController.SetCheckbox(layout, "flag_collier", hasClass && shipClass.Collier, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_supply_ship", hasClass && shipClass.SupplyShip, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_tanker", hasClass && shipClass.Tanker, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_senior_co", hasClass && shipClass.SeniorCO, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_conscript", hasClass && shipClass.Conscript, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_no_armour", hasClass && shipClass.NoArmour, hasClass && !shipClass.Locked);
        ClassDesignUiController.SetCheckbox(layout, "flag_station_class", hasClass && shipClass.StationClass, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_hull_numbers", hasClass && shipClass.HullNumbers, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_obsolete", hasClass && shipClass.Obsolete, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "flag_no_officers", hasClass && shipClass.NoOfficers, hasClass);
        ClassDesignUiController.SetCheckbox(layout, "use_alien_tech_checkbox", hasClass && shipClass.UseAlienTech, hasClass);
    }

    /// <summary>
    /// Class buttons only test that an id is selected, whereas locking reads the entity. So an id
    /// whose entity is gone still enables those buttons but counts as unlocked.
    /// </summary>
    private static void PopulateActionState(WidgetDefinition layout, IWorld world, ClassDesignSessionState state, EntityId selectedClassId)
    {
        var hasClass = selectedClassId != EntityId.Invalid;
        // A component counts as selected only if its entity carries a component design or a turret
        // design.
        var hasComponent = state.SelectedComponentId != EntityId.Invalid
                           && world.GetEntity(state.SelectedComponentId) is { } componentRow
                           && (componentRow.Has<ComponentDesign>() || componentRow.Has<TurretDesign>());
        var row = hasClass ? world.GetEntity(selectedClassId) : null;
        var shipClass = row != null && row.Has<ShipClass>() ? row.Get<ShipClass>() : default;
        var isLocked = row != null && row.Has<ShipClass>() && shipClass.Locked;
        var wideView = state.WideView;

        ClassDesignUiSupport.SetEnabled(layout, "btn_rename_class", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_select_name", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_lock_class", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_copy_class", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_create_template", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_delete_class", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "btn_update_armour", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "btn_update_cde", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "btn_rename_comp", hasComponent);
        ClassDesignUiSupport.SetEnabled(layout, "btn_obso_comp", hasComponent);
        ClassDesignUiSupport.SetEnabled(layout, "btn_design_tech", hasClass);
        ClassDesignUiSupport.SetEnabled(layout, "btn_view_tech", hasComponent);
        ClassDesignUiSupport.SetEnabled(layout, "hull_dropdown", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "armour_rating_input", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "deployment_input", hasClass && !isLocked);
        ClassDesignUiSupport.SetEnabled(layout, "btn_edit_deployment", hasClass && !isLocked);
        // The lock button's label switches to the action that would undo the current lock state.
        ClassDesignUiSupport.SetButtonText(layout, "btn_lock_class", isLocked ? "Unlock Class" : "Lock Class");
        ClassDesignUiSupport.SetButtonText(layout, "btn_wide_view", wideView ? "Normal View" : "Wide View");
    }

    /// <summary>
    /// Only the four fixed quantities light a radio button. Any other stored quantity leaves all
    /// four unselected while keeping them enabled.
    /// </summary>
    private static void PopulateQuantityButtons(WidgetDefinition layout, ClassDesignSessionState state)
    {
        var selectedQuantity = state.AddQuantity;
        ClassDesignUiSupport.SetRadio(layout, "rdo_1", selectedQuantity == 1, true);
        ClassDesignUiSupport.SetRadio(layout, "rdo_5", selectedQuantity == 5, true);
        ClassDesignUiSupport.SetRadio(layout, "rdo_20", selectedQuantity == 20, true);
        ClassDesignUiSupport.SetRadio(layout, "rdo_100", selectedQuantity == 100, true);
    }

    private static void PopulateViewToggleButtons(WidgetDefinition layout, ClassDesignSessionState state)
    {
    }

    /// <summary>
    /// Shows the session's list filters and band settings. They do not depend on the selected
    /// class.
    /// </summary>
    private static void PopulateFilters(WidgetDefinition layout, ClassDesignSessionState state)
    {
        ClassDesignUiSupport.SetCheckbox(layout, "filter_obsolete_class", state.ShowObsoleteClasses, true);
        ClassDesignUiSupport.SetCheckbox(layout, "filter_civilian", state.ShowCivilianClasses, true);
        ClassDesignUiSupport.SetCheckbox(layout, "filter_obsolete_comp_highlight", state.HighlightObsoleteComponents, true);
        ClassDesignUiSupport.SetCheckbox(layout, "filter_obsolete_component", state.ShowObsoleteComponents, true);
        ClassDesignUiSupport.SetCheckbox(layout, "filter_prototype", state.ShowPrototypeComponents, true);
        ClassDesignUiSupport.SetCheckbox(layout, "filter_hull_category", state.UseHullCategoryGrouping, true);
        ClassDesignUiSupport.SetCheckbox(layout, "show_bands_checkbox", state.ShowBands, true);
        if (WidgetUtils.FindById(layout, "target_speed_input") is InputDefinition targetSpeedInput)
            targetSpeedInput.Value = state.TargetSpeed.ToString("0");
        if (WidgetUtils.FindById(layout, "range_band_value_input") is InputDefinition rangeBandInput)
            rangeBandInput.Value = state.RangeBandValue.ToString("0");
    }

    /// <summary>
    /// Depends on the show-bands flag, which is checked before the class, so turning the bands off
    /// blanks the label even while a class is selected.
    /// </summary>
    private static void PopulateRangeBandDisplay(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "range_band_display") is not LabelDefinition label)
            return;

        if (!state.ShowBands)
        {
            label.Text = "";
            return;
        }

        if (selectedClassId == EntityId.Invalid)
        {
            label.Text = "No class selected.";
            return;
        }

        var row = context.World.GetEntity(selectedClassId);
        if (row == null || !row.Has<ShipClass>())
        {
            label.Text = "No class selected.";
            return;
        }

        var shipClass = row.Get<ShipClass>();
        var input = ClassDesignUiSupport.BuildCalculationInput(context, selectedClassId, shipClass);
        // The band text is built from the class's component list, using the band value and target
        // speed from the session.
        label.Text = ClassDesignUiSupport.BuildRangeBandText(input.Components, state.RangeBandValue, state.TargetSpeed);
    }

    /// <summary>
    /// The tree is cleared and given exactly one top node. That node is a placeholder for the
    /// selected class that contains a fixed explanatory child, not a list of ships.
    /// </summary>
    private static void PopulateShipList(WidgetDefinition layout, IWorld world, EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "ship_list") is not TreeDefinition tree)
            return;

        tree.Nodes.Clear();
        if (selectedClassId == EntityId.Invalid)
        {
            tree.Nodes.Add(new TreeNodeDefinition { Id = "ship_list_none", Text = "No class selected" });
            return;
        }

        var row = world.GetEntity(selectedClassId);
        // Falls back to "Class #<id>" when the entity has no ShipClass. A blank class name shows
        // as "No tracked ships" instead.
        var className = row != null && row.Has<ShipClass>() ? row.Get<ShipClass>().ClassName.ToString() : $"Class #{selectedClassId.Id}";

        tree.Nodes.Add(new TreeNodeDefinition
        {
            Id = $"ship_list_placeholder_{selectedClassId.Id}",
            Text = string.IsNullOrWhiteSpace(className) ? "No tracked ships" : className,
            MetaText = "No tracked ships",
            IsExpanded = true,
            Children = new List<TreeNodeDefinition>
            {
                new()
                {
                    Id = $"ship_list_placeholder_item_{selectedClassId.Id}",
                    Text = "Ship membership is not exposed in the current runtime view."
                }
            }
        });
    }

    /// <summary>
    /// Each priority input shows the class's value and is enabled when a class exists. Without one,
    /// a null value clears the input and it is disabled.
    /// </summary>
    private static void PopulatePriorities(WidgetDefinition layout, IWorld world, EntityId selectedClassId)
    {
        var row = selectedClassId == EntityId.Invalid ? null : world.GetEntity(selectedClassId);
        var hasClass = row is not null && row.Has<ShipClass>();
        var shipClass = hasClass ? row!.Get<ShipClass>() : default;

        SetPriorityInput(layout, "priority_commander_input", hasClass ? shipClass.CommanderPriority : null, hasClass);
        SetPriorityInput(layout, "priority_pd_protection_input", hasClass ? shipClass.PDProtectionPriority : null, hasClass);
        SetPriorityInput(layout, "priority_maint_input", hasClass ? shipClass.MaintPriority : null, hasClass);
        SetPriorityInput(layout, "priority_refuel_input", hasClass ? shipClass.RefuelPriority : null, hasClass);
        SetPriorityInput(layout, "priority_resupply_input", hasClass ? shipClass.ResupplyPriority : null, hasClass);
        SetPriorityInput(layout, "priority_min_fuel_input", hasClass ? shipClass.MinimumFuel : null, hasClass);
        SetPriorityInput(layout, "priority_min_supplies_input", hasClass ? shipClass.MinimumSupplies : null, hasClass);
    }

    /// <summary>
    /// A null value becomes an empty string. Enabled state is set on the input itself rather than
    /// through the shared SetEnabled helper used elsewhere.
    /// </summary>
    private static void SetPriorityInput(WidgetDefinition layout, string id, int? value, bool isEnabled)
    {
        if (WidgetUtils.FindById(layout, id) is not InputDefinition input)
            return;

        input.Value = value.HasValue ? value.Value.ToString() : string.Empty;
        input.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Fills the naming theme list, the prefix and suffix, and the random-name checkbox from the
    /// selected class, and leaves them blank or unchecked when none is selected.
    /// </summary>
    private static void PopulateNaming(WidgetDefinition layout, IFeatureContext context, EntityId selectedClassId)
    {
        // The entity is looked up again on the next line rather than reusing this pattern
        // variable, and that second lookup only runs when hasClass is true.
        var hasClass = selectedClassId != EntityId.Invalid && context.World.GetEntity(selectedClassId) is { } row && row.Has<ShipClass>();
        var shipClass = hasClass ? context.World.GetEntity(selectedClassId).Get<ShipClass>() : default;

        if (WidgetUtils.FindById(layout, "naming_theme_select") is SelectDefinition themeSelect)
        {
            themeSelect.Options.Clear();
            // Only ship-name themes are offered. Themes whose internal name is blank are skipped
            // before their display name is fetched.
            var themeIds = NamingThemeRegistry.GetThemesByCategory(context.Registry, NamingThemeCategory.ShipName);
            var themes = new List<(string Text, string Value)>(themeIds.Length);
            for (var i = 0; i < themeIds.Length; i++)
            {
                var themeName = NamingThemeRegistry.GetThemeName(context.Registry, themeIds[i]);
                if (string.IsNullOrWhiteSpace(themeName)) continue;
                var displayName = NamingThemeRegistry.GetThemeDisplayName(context.Registry, themeIds[i]);
                // Option values use the invariant culture so they match the class's theme handle,
                // which is formatted the same way below.
                themes.Add((displayName, themeIds[i].ToString(CultureInfo.InvariantCulture)));
            }

            // Sorted by display name, ignoring case, so the menu order does not depend on registry
            // order.
            themes.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Text, b.Text));
            var options = new SelectOptionBuilder(themes.Count);
            for (var i = 0; i < themes.Count; i++)
                options.Add(themes[i].Text, themes[i].Value);
            themeSelect.Options.AddRange(options.Build());

            // Without a class, the select keeps whatever value it already had.
            if (hasClass)
                themeSelect.Value = shipClass.NameThemeHandle.ToString(CultureInfo.InvariantCulture);
        }

        if (WidgetUtils.FindById(layout, "naming_prefix_input") is InputDefinition prefixInput)
            prefixInput.Value = hasClass ? shipClass.Prefix.ToString() : string.Empty;

        if (WidgetUtils.FindById(layout, "naming_suffix_input") is InputDefinition suffixInput)
            suffixInput.Value = hasClass ? shipClass.Suffix.ToString() : string.Empty;

        if (WidgetUtils.FindById(layout, "naming_random_name_checkbox") is CheckboxDefinition randomNameCheckbox)
            randomNameCheckbox.IsChecked = hasClass && shipClass.RandomShipNameFromTheme;
    }

    /// <summary>
    /// Both grids must be present, or nothing is touched. Each grid gets one row per class whose
    /// total size lies within 20 percent of the selected class's size. The listed grid prices
    /// refitting that class into the selected one, and the current grid prices the reverse.
    /// </summary>
    private static void PopulateRefitGrids(WidgetDefinition layout, IFeatureContext context, EntityId selectedClassId)
    {
        var world = context.World;
        if (WidgetUtils.FindById(layout, "refit_from_listed_grid") is not DataGridDefinition fromListedGrid ||
            WidgetUtils.FindById(layout, "refit_from_current_grid") is not DataGridDefinition fromCurrentGrid)
            return;

        // Clear grids when no class selected
        if (selectedClassId == EntityId.Invalid)
        {
            fromListedGrid.Rows = new List<Dictionary<string, object>>();
            fromCurrentGrid.Rows = new List<Dictionary<string, object>>();
            return;
        }

        var selectedRow = world.GetEntity(selectedClassId);
        if (selectedRow == null || !selectedRow.Has<ShipClass>())
        {
            fromListedGrid.Rows = new List<Dictionary<string, object>>();
            fromCurrentGrid.Rows = new List<Dictionary<string, object>>();
            return;
        }

        var selectedSize = selectedRow.Get<ShipClass>().TotalSize;
        var selectedHullId = selectedRow.Get<ShipClass>().HullDescriptionId;
        // Falls back to 0 when the class has no stats, which makes the percentage columns show 0
        // later.
        var selectedBuildCost = selectedRow.Has<ShipClassStats>()
            ? selectedRow.Get<ShipClassStats>().TotalBuildCost
            : 0;

        // Get all refit-compatible classes (within 20% size range)
        var allClasses = ClassComponentRegistry.GetAllClasses(world);
        // For example, a selected size of 100 admits classes from 80 through 120, inclusive at
        // both ends. The selected class itself is excluded.
        var minSize = selectedSize * 0.8;
        var maxSize = selectedSize * 1.2;
        var compatibleClasses = allClasses
            .Where(c => c.Item1 != selectedClassId && c.Item2.TotalSize >= minSize && c.Item2.TotalSize <= maxSize)
            .OrderBy(c => c.Item2.ClassName.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var fromListedRows = new List<Dictionary<string, object>>();
        var fromCurrentRows = new List<Dictionary<string, object>>();

        foreach (var (classId, shipClass) in compatibleClasses)
        {
            var candidateRow = world.GetEntity(classId);
            if (candidateRow == null)
                continue;

            var candidateBuildCost = candidateRow.Has<ShipClassStats>()
                ? candidateRow.Get<ShipClassStats>().TotalBuildCost
                : 0;

            List<WidgetDefinition>? tooltipContent = null;
            string? tooltipSeverity = null;
            // Tooltips are built only for candidates that have stats. Otherwise both rows are
            // added without tooltip keys.
            if (candidateRow.Has<ShipClassStats>())
            {
                var stats = candidateRow.Get<ShipClassStats>();
                var hull = ClassDesignUiSupport.GetHullDescription(context.Registry, shipClass);
                var hasObsolete = false;
                // Stops at the first component design marked obsolete, because one is enough to
                // set the flag.
                foreach (var slot in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
                {
                    var designRow = world.GetEntity(slot.Item1);
                    if (designRow != null &&
                        designRow.Has<ComponentDesignStatus>() &&
                        designRow.Get<ComponentDesignStatus>().State == DesignState.Obsolete)
                    {
                        hasObsolete = true;
                        break;
                    }
                }

                // The same tooltip list object is attached to both the listed row and the current
                // row of this candidate.
                tooltipContent = ShipClassTooltipBuilder.BuildTooltip(shipClass, stats, hull, hasObsolete, shipClass.Commercial);
                tooltipSeverity = ShipClassTooltipBuilder.GetSeverity(shipClass, hasObsolete, shipClass.Commercial);
            }

            // "From Listed" refit cost: cost to refit candidate as selectedClass
            var costFromListed = CalculateRefitCost(world, classId, selectedClassId);
            var isSameClassFromListed = shipClass.HullDescriptionId == selectedHullId;
            // Here the candidate is the source, so its build cost is the base for the original
            // percentage.
            var fromListedRow = BuildRefitRow(
                shipClass.ClassName.ToString(),
                costFromListed,
                candidateBuildCost,
                selectedBuildCost,
                isSameClassFromListed
            );
            if (tooltipContent != null)
                fromListedRow["_row_tooltip_content"] = tooltipContent;
            if (tooltipSeverity != null)
                fromListedRow["_row_tooltip_severity"] = tooltipSeverity;
            fromListedRows.Add(fromListedRow);

            // "From Current" refit cost: cost to refit selectedClass as candidate
            var costFromCurrent = CalculateRefitCost(world, selectedClassId, classId);
            var isSameClassFromCurrent = shipClass.HullDescriptionId == selectedHullId;
            // The direction is reversed: the selected class is the source, so the two build costs
            // swap places compared with the listed row.
            var fromCurrentRow = BuildRefitRow(
                shipClass.ClassName.ToString(),
                costFromCurrent,
                selectedBuildCost,
                candidateBuildCost,
                isSameClassFromCurrent
            );
            if (tooltipContent != null)
                fromCurrentRow["_row_tooltip_content"] = tooltipContent;
            if (tooltipSeverity != null)
                fromCurrentRow["_row_tooltip_severity"] = tooltipSeverity;
            fromCurrentRows.Add(fromCurrentRow);
        }

        fromListedGrid.Rows = fromListedRows;
        fromCurrentGrid.Rows = fromCurrentRows;
    }

    /// <summary>
    /// Costs each class's components per design entity id, as unit cost times count. Only designs
    /// whose total cost rises from source to target count, so removals and savings add nothing. A
    /// constant share of 20 percent is added, plus a size charge that scales the component
    /// difference by the relative change in total size.
    /// </summary>
    private static double CalculateRefitCost(IWorld world, EntityId sourceClassId, EntityId targetClassId)
    {
        var sourceComponents = ClassComponentRegistry.GetClassComponentDesigns(world, sourceClassId);
        var targetComponents = ClassComponentRegistry.GetClassComponentDesigns(world, targetClassId);

        var sourceCostBySlot = new Dictionary<long, double>();
        foreach (var slot in sourceComponents)
        {
            var component = slot.Item2;
            var componentCost = GetComponentCost(component);
            var slotId = slot.Item1.Id;
            sourceCostBySlot.TryGetValue(slotId, out var existing);
            // Entries with the same design id are added together, so a design listed twice is
            // costed as one combined amount.
            sourceCostBySlot[slotId] = existing + componentCost * slot.Item3;
        }

        var targetCostBySlot = new Dictionary<long, double>();
        foreach (var slot in targetComponents)
        {
            var component = slot.Item2;
            var componentCost = GetComponentCost(component);
            var slotId = slot.Item1.Id;
            targetCostBySlot.TryGetValue(slotId, out var existing);
            targetCostBySlot[slotId] = existing + componentCost * slot.Item3;
        }

        double componentDifference = 0;

        foreach (var (slotId, newCost) in targetCostBySlot)
        {
            // A design missing from the source counts as costing 0 there, so its whole target cost
            // is added.
            sourceCostBySlot.TryGetValue(slotId, out var oldCost);
            var costDifference = newCost - oldCost;
            if (costDifference > 0)
                componentDifference += costDifference;
        }

        // For example, designs rising by 50 against 30 and by 10 against 40 give a component
        // difference of 20, because the second change is a saving and is ignored. That makes the
        // constant cost 4.
        var constantCost = componentDifference * 0.2;

        var sourceClass = world.GetEntity(sourceClassId);
        var targetClass = world.GetEntity(targetClassId);
        // A class that cannot be found counts as size 1.
        var sourceHS = sourceClass != null && sourceClass.Has<ShipClass>() ? sourceClass.Get<ShipClass>().TotalSize : 1;
        var targetHS = targetClass != null && targetClass.Has<ShipClass>() ? targetClass.Get<ShipClass>().TotalSize : 1;
        var sizeDifference = Math.Abs(targetHS - sourceHS);
        // Continuing the example, sizes of 100 and 110 give a size cost of 10 / 100 × 20 = 2, for
        // a total refit cost of 26. The 0.001 floor keeps a zero source size from dividing by
        // zero.
        var sizeCost = sizeDifference / Math.Max(sourceHS, 0.001) * componentDifference;

        return componentDifference + constantCost + sizeCost;
    }

    /// <summary>
    /// Reads a numeric "cost" property at the root of the design's stats JSON. An empty string, a
    /// missing property, a value that is not a number, or any exception while parsing all give 0.
    /// </summary>
    private static double GetComponentCost(ComponentDesign design)
    {
        var statsJson = design.StatsJson.ToString();
        if (string.IsNullOrEmpty(statsJson))
            return 0.0;

        try
        {
            // The using declaration disposes the parsed document when the method returns.
            using var doc = System.Text.Json.JsonDocument.Parse(statsJson);
            if (doc.RootElement.TryGetProperty("cost", out var costProp))
            {
                return costProp.ValueKind == System.Text.Json.JsonValueKind.Number ? costProp.GetDouble() : 0.0;
            }
        }
        catch { }
        return 0.0;
    }

    /// <summary>
    /// Produces one grid row as a dictionary keyed by column name. All values are preformatted
    /// strings, so the grid applies no number formatting of its own.
    /// </summary>
    private static Dictionary<string, object> BuildRefitRow(
        string className,
        double cost,
        double sourceCost,
        double targetCost,
        bool sameHull)
    {
        // With a cost of 26 and a source build cost of 200, this gives 13.0%. A target build cost
        // of 260 gives 10.0% for the refit column. A base of 0 or below shows 0.0% rather than
        // dividing.
        var pctOriginal = sourceCost > 0 ? (cost / sourceCost) * 100.0 : 0;
        var pctRefit = targetCost > 0 ? (cost / targetCost) * 100.0 : 0;
        // The "sy" column shows Yes only when the hulls match and the refit costs no more than 20
        // percent of the source build cost. The example above qualifies, because 26 is at most 40.
        var isSameClass = sameHull && sourceCost > 0 && cost <= sourceCost * 0.2;

        return new Dictionary<string, object>
        {
            ["id"] = $"refit_{className}",
            ["class_name"] = className,
            ["cost"] = cost.ToString("N1", CultureInfo.InvariantCulture),
            ["pct_original"] = $"{pctOriginal:0.0}%",
            ["pct_refit"] = $"{pctRefit:0.0}%",
            ["sy"] = isSameClass ? "Yes" : "-"
        };
    }
}
