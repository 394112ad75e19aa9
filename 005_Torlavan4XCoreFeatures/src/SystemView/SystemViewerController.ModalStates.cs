/*
 * Copies session state into a widget layout tree before it is rendered. Modal dialogs get their
 * visibility and contents, Space Master and bottom-bar buttons get enabled flags and labels, and
 * the body detail zone is either filled or cleared. Each step finds a widget by string id and
 * checks its definition type, and silently skips any widget that is missing or of another kind.
 * ApplyModals runs every modal applier in turn. The button methods read the selected system, body
 * and jump point ids from the session and ask the world for the current restriction and ban
 * status. Body detail population checks that the selected body belongs to the selected system,
 * then calls the per-grid builders; if the check fails, ClearBodyDetail empties every grid
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Visibility is written before the early return, so a hidden modal keeps whatever rows, inputs
    /// and title it last received. Its contents are refreshed only while it is visible. The
    /// habitable flag switches both the title and the create button's text.
    /// </summary>
    private static void ApplyCreateSystemModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        var modal = WidgetUtils.FindById(layout, "sv_create_system_modal") as ModalDefinition;
        if (modal == null)
            return;

        modal.IsVisible = state.CreateSystemModalVisible;
        if (!state.CreateSystemModalVisible)
            return;

        modal.Title = state.CreateSystemIsHabitable
            ? "Select known system to generate (habitable)"
            : "Select known system to generate";

        // The grid's page, sort and search commands are assigned on every refresh, so those grid
        // events always go to the create-system handlers whatever the layout declared.
        var grid = WidgetUtils.FindById(layout, "sv_create_system_grid") as DataGridDefinition;
        if (grid != null)
        {
            grid.Rows = state.CreateSystemGridRows;
            grid.PageSize = state.CreateSystemPageSize;
            grid.TotalRows = state.CreateSystemTotalRows;
            grid.CurrentPage = state.CreateSystemCurrentPage;
            grid.PageChangedCommand = "core.system_viewer.sm_create_system_page";
            grid.SortChangedCommand = "core.system_viewer.sm_create_system_sort";
            grid.SearchCommand = "core.system_viewer.sm_create_system_search";
        }

        var minMassInput = WidgetUtils.FindById(layout, "sv_create_system_min_mass") as InputDefinition;
        if (minMassInput != null)
            minMassInput.Value = state.CreateSystemMinMass;
        var includeExistingChk = WidgetUtils.FindById(layout, "sv_create_system_include_existing") as CheckboxDefinition;
        if (includeExistingChk != null)
            includeExistingChk.IsChecked = state.CreateSystemIncludeExisting;

        var createBtn = WidgetUtils.FindById(layout, "sv_create_system_btn") as ButtonDefinition;
        if (createBtn != null)
        {
            createBtn.Text = state.CreateSystemIsHabitable ? "Create Habitable" : "Create System";
            // The create button is enabled only once a catalog entry is chosen; a null id and an
            // empty id both count as no selection.
            createBtn.IsEnabled = !string.IsNullOrEmpty(state.CreateSystemSelectedCatalogId);
        }
    }

    /// <summary>
    /// Sets the enabled state of the seven Space Master mineral and survey buttons from the
    /// selected body. With no body selected, or with a star selected, all seven are disabled. A
    /// body id that resolves to no entity counts as neither a star nor a deposit, so it takes the
    /// non-star branch with all seven enabled.
    /// </summary>
    internal static void ApplyMineralButtonEnablement(WidgetDefinition layout, SystemViewerSessionState state, IWorld world)
    {
        var bodyId = state.SelectedBodyId;

        if (bodyId == EntityId.Invalid)
        {
            SetSmButtonEnabled(layout, "sv_sm_survey_body", false);
            SetSmButtonEnabled(layout, "sv_sm_create_ruins", false);
            SetSmButtonEnabled(layout, "sv_sm_hw_minerals", false);
            SetSmButtonEnabled(layout, "sv_sm_redo_minerals", false);
            SetSmButtonEnabled(layout, "sv_sm_specify_minerals", false);
            SetSmButtonEnabled(layout, "sv_sm_clear_minerals", false);
            SetSmButtonEnabled(layout, "sv_sm_min_as_text", false);
            return;
        }

        var bodyEntity = world.GetEntity(bodyId);
        bool isStar = bodyEntity != null
            && bodyEntity.Has<CelestialBodyComponent>()
            && bodyEntity.Get<CelestialBodyComponent>().Type == CelestialType.Star;

        // True for deposits and asteroid belts. It affects only the create-ruins button; every
        // other non-star action stays enabled.
        bool hasCondSigned = bodyEntity != null
            && bodyEntity.Has<CelestialBodyComponent>()
            && bodyEntity.Get<CelestialBodyComponent>().Type
                is CelestialType.Deposit or CelestialType.AsteroidBelt;

        if (isStar)
        {
            // All mineral / survey actions are invalid on stars
            SetSmButtonEnabled(layout, "sv_sm_survey_body",      false);
            SetSmButtonEnabled(layout, "sv_sm_create_ruins",     false);
            SetSmButtonEnabled(layout, "sv_sm_hw_minerals",      false);
            SetSmButtonEnabled(layout, "sv_sm_redo_minerals",    false);
            SetSmButtonEnabled(layout, "sv_sm_specify_minerals", false);
            SetSmButtonEnabled(layout, "sv_sm_clear_minerals",   false);
            SetSmButtonEnabled(layout, "sv_sm_min_as_text",      false);
        }
        else
        {
            SetSmButtonEnabled(layout, "sv_sm_survey_body",      true);
            // Example: selecting an asteroid belt enables survey, homeworld, redo, specify, clear
            // and as-text, but disables create ruins.
            SetSmButtonEnabled(layout, "sv_sm_create_ruins",     !hasCondSigned);
            SetSmButtonEnabled(layout, "sv_sm_hw_minerals",      true);
            SetSmButtonEnabled(layout, "sv_sm_redo_minerals",    true);
            SetSmButtonEnabled(layout, "sv_sm_specify_minerals", true);
            SetSmButtonEnabled(layout, "sv_sm_clear_minerals",   true);
            SetSmButtonEnabled(layout, "sv_sm_min_as_text",      true);
        }
    }

    /// <summary>
    /// Also used for the bottom-bar buttons. A widget that is missing or is not a button is left
    /// untouched.
    /// </summary>
    private static void SetSmButtonEnabled(WidgetDefinition layout, string buttonId, bool enabled)
    {
        if (WidgetUtils.FindById(layout, buttonId) is ButtonDefinition btn)
            btn.IsEnabled = enabled;
    }

    /// <summary>
    /// Runs every modal applier once per refresh. The mineral survey confirmation takes no session
    /// state, and only the select-system applier is an instance method.
    /// </summary>
    private void ApplyModals(WidgetDefinition layout, SystemViewerSessionState state)
    {
        ApplyJpSurveyModalState(layout, state);
        ApplyMessageModalState(layout, state);
        ApplyFleetJumpConfirmModalState(layout, state);
        ApplyMineralSurveyConfirmModalState(layout);
        ApplyCreateSystemModalState(layout, state);
        ApplyBottomBarRenameModalStates(layout, state);
        ApplyBottomBarRestrictJpModalState(layout, state);
        ApplyBottomBarBanBodyModalState(layout, state);
        ApplyBottomBarRegenJpModalState(layout, state);
        ApplyBottomBarRegenMinModalState(layout, state);
        ApplyBottomBarDeleteSystemModalState(layout, state);
        ApplySelectSystemModalState(layout, state);
    }

    /// <summary>
    /// All four rename modals follow one pattern: visibility always mirrors its flag, and the input
    /// is overwritten from state only while that modal is visible. If a modal is absent, its input
    /// is not touched either.
    /// </summary>
    private static void ApplyBottomBarRenameModalStates(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_rename_system_modal") is ModalDefinition renameModal)
        {
            renameModal.IsVisible = state.RenameSystemModalVisible;
            if (state.RenameSystemModalVisible
                && WidgetUtils.FindById(layout, "sv_rename_system_input") is InputDefinition renameInput)
            {
                renameInput.Value = state.RenameSystemInput;
            }
        }

        if (WidgetUtils.FindById(layout, "sv_rename_body_modal") is ModalDefinition renameBodyModal)
        {
            renameBodyModal.IsVisible = state.RenameBodyModalVisible;
            if (state.RenameBodyModalVisible
                && WidgetUtils.FindById(layout, "sv_rename_body_input") is InputDefinition renameBodyInput)
            {
                renameBodyInput.Value = state.RenameBodyInput;
            }
        }

        if (WidgetUtils.FindById(layout, "sv_rename_sys_all_modal") is ModalDefinition renameSysAllModal)
        {
            renameSysAllModal.IsVisible = state.RenameSysAllModalVisible;
            if (state.RenameSysAllModalVisible
                && WidgetUtils.FindById(layout, "sv_rename_sys_all_input") is InputDefinition renameSysAllInput)
            {
                renameSysAllInput.Value = state.RenameSysAllInput;
            }
        }

        if (WidgetUtils.FindById(layout, "sv_rename_body_all_modal") is ModalDefinition renameBodyAllModal)
        {
            renameBodyAllModal.IsVisible = state.RenameBodyAllModalVisible;
            if (state.RenameBodyAllModalVisible
                && WidgetUtils.FindById(layout, "sv_rename_body_all_input") is InputDefinition renameBodyAllInput)
                renameBodyAllInput.Value = state.RenameBodyAllInput;
        }
    }

    private static void ApplyBottomBarRestrictJpModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        // The warning text is pushed only while the modal is shown, so a hidden modal keeps its
        // previous warning.
        if (WidgetUtils.FindById(layout, "sv_restrict_jp_confirm_modal") is not ModalDefinition modal)
            return;
        modal.IsVisible = state.RestrictJpModalVisible;
        if (!state.RestrictJpModalVisible)
            return;
        if (WidgetUtils.FindById(layout, "sv_restrict_jp_warning") is LabelDefinition warnLabel)
            warnLabel.Text = state.RestrictJpWarningText;
    }

    private static void ApplyBottomBarBanBodyModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        // This confirmation shows only fixed content; its visibility is the only thing driven from
        // state.
        if (WidgetUtils.FindById(layout, "sv_ban_body_confirm_modal") is not ModalDefinition modal)
            return;
        modal.IsVisible = state.BanBodyCascadeModalVisible;
    }

    private static void ApplyBottomBarRegenJpModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_regen_jp_modal") is not ModalDefinition modal)
            return;
        modal.IsVisible = state.RegenJpModalVisible;
        if (!state.RegenJpModalVisible)
            return;
        // The minimum jump point count goes into the input only while the regenerate modal is
        // visible.
        if (WidgetUtils.FindById(layout, "sv_regen_jp_min_count") is InputDefinition countInput)
            countInput.Value = state.RegenJpMinCount;
    }

    private static void ApplyBottomBarRegenMinModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_regen_min_modal") is not ModalDefinition modal)
            return;
        modal.IsVisible = state.RegenMinModalVisible;
    }

    /// <summary>
    /// Deletion asks for confirmation twice. The first modal's label names the pending system only
    /// when it is visible and a pending name exists; otherwise the label keeps its earlier text.
    /// The second modal only mirrors its flag.
    /// </summary>
    private static void ApplyBottomBarDeleteSystemModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_delete_system_confirm1_modal") is ModalDefinition modal1)
        {
            modal1.IsVisible = state.DeleteSystemConfirm1ModalVisible;
            if (state.DeleteSystemConfirm1ModalVisible && state._pendingDeleteSystemName != null)
            {
                if (WidgetUtils.FindById(layout, "sv_delete_system_name1") is LabelDefinition nameLabel)
                    nameLabel.Text = $"Are you sure you want to delete the system \"{state._pendingDeleteSystemName}\"?";
            }
        }

        if (WidgetUtils.FindById(layout, "sv_delete_system_confirm2_modal") is ModalDefinition modal2)
            modal2.IsVisible = state.DeleteSystemConfirm2ModalVisible;
    }

    /// <summary>
    /// Derives the move-button flags from the selected row index, where a negative index means no
    /// row. Example with 5 rows: index 0 gives up disabled and down enabled (0 &lt; 4); index 4
    /// gives up enabled and down disabled. With an empty row list, Count - 1 is -1, so move down
    /// stays disabled.
    /// </summary>
    private void ApplySelectSystemModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_select_system_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.SelectSystemModalVisible;
        if (!state.SelectSystemModalVisible)
            return;

        ApplyScopedSystemModalData(
            layout,
            "sv_select_system_modal",
            "sv_select_system_grid",
            "sv_select_system_move_up",
            "sv_select_system_move_down",
            state.SelectSystemGridRows,
            state.SelectSystemPageSize,
            state.SelectSystemTotalRows,
            state.SelectSystemCurrentPage,
            "core.system_viewer.select_system_page",
            "core.system_viewer.select_system_sort",
            "core.system_viewer.select_system_search",
            state.SelectSystemSelectedRow >= 0,
            state.SelectSystemSelectedRow > 0,
            state.SelectSystemSelectedRow >= 0
                && state.SelectSystemSelectedRow < (state.SelectSystemGridRows.Count - 1));
    }

    /// <summary>
    /// Fills a paged system grid inside the given modal and enables its move buttons. Widgets are
    /// looked up inside the modal, so two modals may use the same child layout.
    /// </summary>
    private static void ApplyScopedSystemModalData(
        WidgetDefinition layout,
        string modalId,
        string gridId,
        string moveUpButtonId,
        string moveDownButtonId,
        List<Dictionary<string, object?>> rows,
        int pageSize,
        int totalRows,
        int currentPage,
        string pageCommand,
        string sortCommand,
        string searchCommand,
        bool hasSelection,
        bool canMoveUp,
        bool canMoveDown)
    {
        // If the modal id is not found, the search falls back to the whole layout, so same-named
        // widgets elsewhere could be filled instead.
        var scope = WidgetUtils.FindById(layout, modalId) ?? layout;

        if (WidgetUtils.FindById(scope, gridId) is DataGridDefinition grid)
        {
            grid.Rows = rows;
            grid.PageSize = pageSize;
            grid.TotalRows = totalRows;
            grid.CurrentPage = currentPage;
            grid.PageChangedCommand = pageCommand;
            grid.SortChangedCommand = sortCommand;
            grid.SearchCommand = searchCommand;
        }

        // Without a selected row neither move button is enabled.
        if (WidgetUtils.FindById(scope, moveUpButtonId) is ButtonDefinition moveUp)
            moveUp.IsEnabled = hasSelection && canMoveUp;
        // canMoveDown and canMoveUp are combined with hasSelection here, so callers may pass raw
        // index comparisons.
        if (WidgetUtils.FindById(scope, moveDownButtonId) is ButtonDefinition moveDown)
            moveDown.IsEnabled = hasSelection && canMoveDown;
    }

    /// <summary>
    /// The jump point survey, message and fleet jump confirmation modals carry no content here;
    /// only their visibility follows the session flags.
    /// </summary>
    private static void ApplyJpSurveyModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_jp_survey_modal") is ModalDefinition modal)
            modal.IsVisible = state.JpSurveyModalVisible;
    }

    private static void ApplyMessageModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_message_modal") is ModalDefinition modal)
            modal.IsVisible = state.MessageModalVisible;
    }

    private static void ApplyFleetJumpConfirmModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (WidgetUtils.FindById(layout, "sv_fleet_jump_confirm_modal") is ModalDefinition modal)
            modal.IsVisible = state.FleetJumpConfirmModalVisible;
    }

    /// <summary>
    /// The session holds no state for this confirmation, so a refresh always closes it.
    /// </summary>
    private static void ApplyMineralSurveyConfirmModalState(WidgetDefinition layout)
    {
        if (WidgetUtils.FindById(layout, "sv_mineral_survey_confirm_modal") is ModalDefinition modal)
            modal.IsVisible = false;
    }

    /// <summary>
    /// System and jump point selection count only for ids above zero, while a body counts as
    /// selected whenever its id differs from EntityId.Invalid. Each button's enabled state follows
    /// the matching selection. The restrict and ban labels are rewritten only when a viewer race
    /// resolves; otherwise they keep the layout's text.
    /// </summary>
    private static void ApplyBottomBarButtonEnablement(
        WidgetDefinition layout,
        SystemViewerSessionState state,
        IWorld world,
        string connectionId)
    {
        bool systemSelected = state.SelectedSystemId > 0;
        bool bodySelected = state.SelectedBodyId != EntityId.Invalid;
        bool jpSelected = state.SelectedJumpPointEntityId > 0;

        SetSmButtonEnabled(layout, "sv_btn_rename_system", systemSelected);
        SetSmButtonEnabled(layout, "sv_btn_rename_body", bodySelected);
        SetSmButtonEnabled(layout, "sv_btn_rename_sys_all",  systemSelected);
        SetSmButtonEnabled(layout, "sv_btn_rename_body_all", bodySelected);
        SetSmButtonEnabled(layout, "sv_btn_create_colony", bodySelected);
        SetSmButtonEnabled(layout, "sv_btn_ban_body", bodySelected);
        SetSmButtonEnabled(layout, "sv_btn_restrict_jp",  jpSelected);

        // Dynamically relabel Restrict/Unrestrict JP based on current state
        if (jpSelected)
        {
            // The viewer race is resolved separately here and in the body branch, so it is looked
            // up twice when a jump point and a body are both selected.
            var viewerRace = ResolveViewerRaceId(world, connectionId);
            if (viewerRace != EntityId.Invalid)
            {
                // The check object carries the viewer race and jump point id through a world pass
                // over every JumpPointSurveyState, and its isRestricted result is read after the
                // pass ends.
                var restriction = new JumpPointRestrictionCheck { viewerRace = viewerRace, selectedJpId = state.SelectedJumpPointEntityId };
                world.ForEach<JumpPointSurveyState>(restriction.Check);
                bool isRestricted = restriction.isRestricted;
                if (WidgetUtils.FindById(layout, "sv_btn_restrict_jp") is ButtonDefinition restrictBtn)
                    restrictBtn.Text = isRestricted ? "Unrestrict JP" : "Restrict JP";
            }
        }

        SetSmButtonEnabled(layout, "sv_btn_delete_system", systemSelected);
        SetSmButtonEnabled(layout, "sv_btn_name_sol_bodies", systemSelected);

        // Dynamically relabel Ban/Unban Body based on current state
        if (bodySelected)
        {
            var viewerRace = ResolveViewerRaceId(world, connectionId);
            if (viewerRace != EntityId.Invalid)
            {
                // The ban check receives the whole session state along with the viewer race, and
                // its isBanned result is read after the pass over BannedBodyRecordComponent
                // entities.
                var banCheck = new BodyBanCheck { state = state, viewerRace = viewerRace };
                world.ForEach<BannedBodyRecordComponent>(banCheck.Check);
                bool isBanned = banCheck.isBanned;
                if (WidgetUtils.FindById(layout, "sv_btn_ban_body") is ButtonDefinition btn)
                    btn.Text = isBanned ? "Unban Body" : "Ban Body";
            }
        }
    }

    private static void ApplyAllSystemViewToggle(WidgetDefinition layout, SystemViewerSessionState state)
    {
        // The label names the other mode: while the all-system view is active, the button reads
        // "System View".
        if (WidgetUtils.FindById(layout, "sv_btn_all_system_view") is ButtonDefinition btn)
            btn.Text = state.IsAllSystemView ? "System View" : "All System View";
    }

    // O3 — Zone C: body detail population

        private void PopulateBodyDetail(
        WidgetDefinition layout,
        IFeatureContext context,
        string connectionId,
        SystemViewerSessionState state)
    {
        // If the zone root is missing, nothing is changed, not even cleared. Three guards lead to
        // ClearBodyDetail: no body selected, a body whose resolved system differs from the
        // selected system (for example a body id left over from another system), and a body id
        // with no entity.
        var zoneC = WidgetUtils.FindById(layout, "sv_zone_c_root");
        if (zoneC == null) return;

        var bodyId = state.SelectedBodyId;
        if (bodyId == EntityId.Invalid)
        {
            ClearBodyDetail(layout);
            return;
        }

        var world = context.World;
        if (DetectionSupport.ResolveBodySystemId(world, bodyId) != state.SelectedSystemId)
        {
            ClearBodyDetail(layout);
            return;
        }
        var entity = world.GetEntity(bodyId);
        if (entity == null)
        {
            ClearBodyDetail(layout);
            return;
        }

        // The zone is made visible only on this path; ClearBodyDetail does not hide it again.
        zoneC.IsVisible = true;

        var viewerRaceId = ResolveViewerRaceId(world, connectionId);

        // The species is resolved from SelectedRaceId once and shared by the colony cost breakdown
        // and the colony cost projection.
        var selectedSpecies = ResolveSelectedSpecies(world, state.SelectedRaceId);
        PopulateMineralDetailGrid(layout, context, bodyId, viewerRaceId);
        PopulateColonyCostBreakdown(layout, world, entity, selectedSpecies);
        PopulateAtmosphereGrid(layout, world, entity);
        PopulateAtmosphereEnvironment(layout, world, entity);
        PopulateCCProjectionGrid(layout, world, entity, selectedSpecies);

        // The selection hint is hidden only after every grid has been filled.
        SetHintVisible(layout, false);
    }

    /// <summary>
    /// Only ever shows the zone root, never hides it. It reads the section visibility that
    /// PopulateJumpPointGrid sets, so it depends on that method having run.
    /// </summary>
    internal void EnsureZoneCVisibleForJumpPoints(WidgetDefinition layout)
    {
        var jpSection = WidgetUtils.FindById(layout, "sv_zone_c_jump_points");
        if (jpSection != null && jpSection.IsVisible)
        {
            var zoneC = WidgetUtils.FindById(layout, "sv_zone_c_root");
            if (zoneC != null)
                zoneC.IsVisible = true;
        }
    }

    private static void PopulateJumpPointGrid(WidgetDefinition layout, IWorld world, long selectedSystemId, string connectionId)
    {
        var jpSection = WidgetUtils.FindById(layout, "sv_zone_c_jump_points");
        if (jpSection == null)
            return;

        // A non-positive system id hides the section and leaves the grid's old rows in place.
        if (selectedSystemId <= 0)
        {
            jpSection.IsVisible = false;
            return;
        }

        // System names are read first, then the viewer race's restricted jump points, then the
        // rows, because each row reads both earlier results.
        var viewerRaceId = ResolveViewerRaceId(world, connectionId);
        var rows = new List<Dictionary<string, object>>();
        var rowBuilder = new JumpPointRowBuilder
        {
            systemNames = new Dictionary<long, string>(),
            viewerRaceId = viewerRaceId,
            militaryRestrictedJps = new HashSet<long>(),
            selectedSystemId = selectedSystemId,
            index = 1,
            isSmMode = SpaceMasterModeState.IsSpaceMasterMode(connectionId),
            rows = rows
        };
        // The three world passes share one builder: system names, then restricted jump points,
        // then rows, with each row built from the first two results.
        world.ForEach<MetadataComponent, CelestialBodyComponent>(rowBuilder.CollectSystemName);
        world.ForEach<JumpPointSurveyState>(rowBuilder.CollectRestrictedJumpPoint);
        world.ForEach<JumpPointComponent>(rowBuilder.AddRow);

        // The section is shown only when at least one row exists, but the grid always receives the
        // new list, so an empty result still replaces the previous system's rows.
        jpSection.IsVisible = rows.Count > 0;
        if (WidgetUtils.FindById(layout, "sv_jump_point_grid") is DataGridDefinition grid)
            grid.Rows = rows;
    }

    /// <summary>
    /// Outside Space Master mode the menu holds Show on Map, plus Enter JP when the jump point
    /// links to a system. In Space Master mode a separator follows, then either Enter or Explore
    /// depending on the link, then delete, change position, and the stabilize pair. The Space
    /// Master enter uses its own command.
    /// </summary>
    private static List<MenuItemDefinition> BuildJumpPointContextMenu(long jpEntityId, in JumpPointComponent jp, bool isSmMode)
    {
        var items = new List<MenuItemDefinition>
        {
            new() { Text = "Show on Map", Command = "core.system_viewer.center_on_body", CommandPayload = new { entityId = jpEntityId } },
        };

        if (!isSmMode)
        {
            if (jp.LinkedSystemEntityId > 0)
                items.Add(new() { Text = "Enter JP", Command = "core.system_viewer.enter_jp", CommandPayload = new { entityId = jpEntityId } });
            return items;
        }

        items.Add(new() { IsSeparator = true });
        if (jp.LinkedSystemEntityId > 0)
            items.Add(new() { Text = "Enter JP", Command = "core.system_viewer.sm_enter_jp", CommandPayload = new { entityId = jpEntityId } });
        else
            items.Add(new() { Text = "Explore JP", Command = "core.system_viewer.sm_explore_jp", CommandPayload = new { entityId = jpEntityId } });

        items.Add(new() { Text = "Del Jump Point", Command = "core.system_viewer.sm_del_jp", CommandPayload = new { entityId = jpEntityId } });
        items.Add(new() { Text = "Change Position", Command = "core.system_viewer.sm_change_pos_open", CommandPayload = new { entityId = jpEntityId } });
        // Gate strength 1000 is the threshold, so exactly one of the pair is enabled. Example:
        // strength 999 enables Stabilize and disables Destabilize; strength 1000 does the
        // opposite.
        items.Add(new() { Text = "Stabilize JP", Command = "core.system_viewer.sm_stabilize_jp", CommandPayload = new { entityId = jpEntityId }, IsDisabled = jp.JumpGateStrength >= 1000 });
        items.Add(new() { Text = "Destabilize JP", Command = "core.system_viewer.sm_destabilize_jp", CommandPayload = new { entityId = jpEntityId }, IsDisabled = jp.JumpGateStrength < 1000 });
        return items;
    }

    /// <summary>
    /// Replaces the rows or sections of all five detail widgets with new empty lists, blanks the
    /// mineral grid's footers, and shows the selection hint. The zone root's visibility is left as
    /// it was.
    /// </summary>
    private static void ClearBodyDetail(WidgetDefinition layout)
    {
        if (WidgetUtils.FindById(layout, "sv_mineral_detail_grid") is DataGridDefinition mineralGrid)
        {
            mineralGrid.Rows = new List<Dictionary<string, object>>();
            mineralGrid.FooterLeftText = string.Empty;
            mineralGrid.FooterRightText = string.Empty;
        }

        if (WidgetUtils.FindById(layout, "sv_colony_cost_grid") is PropertyGridDefinition colonyCostGrid)
            colonyCostGrid.Sections = new List<PropertySection>();

        if (WidgetUtils.FindById(layout, "sv_atmosphere_grid") is DataGridDefinition atmosphereGrid)
            atmosphereGrid.Rows = new List<Dictionary<string, object>>();

        if (WidgetUtils.FindById(layout, "sv_atmosphere_env_grid") is PropertyGridDefinition envGrid)
            envGrid.Sections = new List<PropertySection>();

        if (WidgetUtils.FindById(layout, "sv_cc_projection_grid") is DataGridDefinition ccGrid)
            ccGrid.Rows = new List<Dictionary<string, object>>();

        SetHintVisible(layout, true);
    }

    private static void SetHintVisible(WidgetDefinition layout, bool visible)
    {
        var hint = WidgetUtils.FindById(layout, "sv_detail_select_hint");
        if (hint != null)
            hint.IsVisible = visible;
    }

    private static void PopulateAtmosphereGrid(WidgetDefinition layout, IWorld world, IEntityRef entity)
    {
        if (WidgetUtils.FindById(layout, "sv_atmosphere_grid") is not DataGridDefinition grid)
            return;

        // Rows are collected by a world pass over gas entries linked to bodies, keyed by this
        // body's numeric id.
        var bodyId = entity.Id.Id;
        var rows = new List<Dictionary<string, object>>();
        world.ForEach<GasEntry, AtmosphereBodyLink>(new AtmosphereRowBuilder { bodyId = bodyId, rows = rows }.AddGas);

        // Rows are ordered by descending pressure, with ties broken by gas name ignoring case; a
        // null gas sorts as an empty name. Every row must contain a "pressureSort" key whose
        // values can be compared with each other.
        rows = rows
            .OrderByDescending(row => row["pressureSort"])
            .ThenBy(row => row["gas"]?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        grid.Rows = rows;
    }

    private static void PopulateAtmosphereEnvironment(WidgetDefinition layout, IWorld world, IEntityRef entity)
    {
        if (WidgetUtils.FindById(layout, "sv_atmosphere_env_grid") is not PropertyGridDefinition grid)
            return;

        // A body without an environment component shows an empty property grid, not stale values.
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            grid.Sections = new List<PropertySection>();
            return;
        }

        var env = entity.Get<BodyEnvironmentComponent>();
        string baseTemp = FormatTempK(env.BaseTemperature);
        string surfTemp = FormatTempK(env.SurfaceTemperature);
        // The computed range is nullable. When the minimum is absent, the field shows the surface
        // temperature alone; when it is present, the maximum is read as present too.
        var (minTemp, maxTemp) = ComputeSurfaceTempRange(world, entity, in env);
        string minMax = minTemp.HasValue
            ? FormatTempK(minTemp.Value) + " / " + FormatTempK(maxTemp.Value)
            : surfTemp;

        // Factors are shown with two decimals, for example a GH factor of 1.2345 and an albedo of
        // 0.3 become "1.23 / 0.30". Every field passes the same trailing arguments.
        grid.Sections = PropertyGridBuilder.Create()
            .Section(null)
            .Field("GH Factor / Albedo", $"{env.GHFactor:0.00} / {env.Albedo:0.00}", null, null, null, false, false, null, null, true)
            .Field("AGH Factor", $"{env.AGHFactor:0.00}", null, null, null, false, false, null, null, true)
            .Field("Dust", $"{env.DustLevel:0.00}", null, null, null, false, false, null, null, true)
            .Field("Base / Surf Temp", baseTemp + " / " + surfTemp, null, null, null, false, false, null, null, true)
            .Field("Min / Max Temp", minMax, null, null, null, false, false, null, null, true)
            .Build();
    }

    /// <summary>
    /// NaN and infinite values become "--". Any other value is shown with one decimal and a K
    /// suffix, so 273 becomes "273.0 K".
    /// </summary>
    private static string FormatTempK(double tempK)
    {
        if (!double.IsFinite(tempK))
            return "--";
        return $"{tempK:0.0} K";
    }
}
