/*
 * Fills the research tab of the colony management screen with data for the colony the UI state has
 * selected. The widget tree is rewritten in place on every refresh: dropdowns, labels, project
 * grids, scientist grid and buttons. A single ref to ColonyManagementUiStateComponent is threaded
 * through every step. Earlier steps write values into it that later steps read, so the call order
 * in PopulateResearchTab matters. For example, the lab count set by the facilities label caps the
 * facilities input, and the busy-scientist flag set by the available-projects grid enables the
 * Create button. The public static queries over ResearchProjectAssignment entities are also used
 * by the grids here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Programs;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features._Shared;
using IWorld = Torlavan.Api.IWorld;

namespace Torlavan4X.Core.Features.Research
{
    /// <summary>
    /// Has no instance fields, only constants. Each call reads the world, registry and UI state
    /// afresh and overwrites the rows and values of the widgets it finds, so one instance can serve
    /// any number of refreshes.
    /// </summary>
    public sealed class ResearchUiController
    {
        /// <summary>
        /// Shown in the project-leader column when a project has no assigned scientist
        /// (EntityId.Invalid).
        /// </summary>
        private const string NoneText = "None";
        private const string BonusModNone = "-";
        private const string PauseYes = "Yes";
        private const string PauseNo = "No";

        /// <summary>
        /// Convenience overload that pulls world, registry and catalog from the feature context. It
        /// also looks up an anchor registry, which is passed down only for resolving technology
        /// tooltip anchors; the other overload accepts null there.
        /// </summary>
        public void PopulateResearchTab(
            WidgetDefinition root,
            IFeatureContext context,
            string connectionId)
        {
            IUiAnchorRegistry anchors = AnchorResolution.TryGetRegistry(context);
            PopulateResearchTab(root, context.World, context.Registry, context.Catalog, connectionId, anchors);
        }

        public void PopulateResearchTab(
            WidgetDefinition root,
            IWorld world,
            IGameRegistry registry,
            ICatalog catalog,
            string connectionId,
            IUiAnchorRegistry? anchors = null)
        {
            // EnsureState returns a ref to the world's single UI state component, so every
            // mutation made by the Populate steps below lands directly in that component and
            // persists to the next refresh.
            ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(world);

            // With no colony selected, or a selected id whose entity no longer exists, the method
            // returns before touching any widget, so the grids keep whatever rows they had from
            // the last successful refresh.
            if (state.SelectedColonyId == EntityId.Invalid)
                return;

            IEntityRef? colonyRef = world.GetEntity(state.SelectedColonyId);
            if (colonyRef is null)
                return;

            // Update tab visibility based on mode
            UpdateTabVisibility(ref state);

            // Populate sub-tab 1 widgets
            PopulateCategoryDropdown(root, registry, ref state);
            // Must run before PopulateAvailableScientistsGrid, because it stores the colony's lab
            // count in state.ResearchFacilitiesAvailable, and UpdateAssignFacilitiesInput uses
            // that value as the upper bound of the facilities input in the same pass.
            PopulateFacilitiesAvailableLabel(root, world, colonyRef, ref state);
            PopulateMatchingScientistsRadio(root, ref state);
            PopulateMergedProjectsGrid(root, world, registry, colonyRef, ref state);
            // Besides building rows, this step writes state.ScientistHasActiveProject and may
            // repair the selected project. UpdateActionButtonStates reads both afterwards, so it
            // has to stay after this call.
            PopulateAvailableProjectsGrid(root, world, registry, catalog, ref state, anchors);
            PopulateAvailableScientistsGrid(root, world, colonyRef, registry, ref state);

            // Update action button states based on selection
            UpdateActionButtonStates(root, ref state, connectionId);
        }

        /// <summary>
        /// Returns the active projects of one colony in the order the world's ForEach visits them;
        /// no sorting is applied. Colony matching goes through ColonyIdsMatch, so a project whose
        /// stored colony id differs from the given one only outside the numeric Id still counts.
        /// </summary>
        public static List<(EntityId EntityId, ResearchProjectAssignment Project)> GetResearchQueueItemsForColony(IWorld world, EntityId colonyId)
        {
            var items = new List<(EntityId EntityId, ResearchProjectAssignment Project)>();
            world.ForEach((EntityId id, ref ResearchProjectAssignment project) =>
            {
                if (project.IsActive && ColonyIdsMatch(project.ColonyId, colonyId))
                    items.Add((id, project));
            });
            return items;
        }

        /// <summary>
        /// Same scan as the active query but keeps only inactive (queued) projects, then sorts them
        /// ascending by QueueIndex. For example, indices 4, 1, 2 come out as 1, 2, 4, and the
        /// merged grid numbers them #1, #2, #3.
        /// </summary>
        public static List<(EntityId EntityId, ResearchProjectAssignment Project)> GetDeferredResearchItemsForColony(IWorld world, EntityId colonyId)
        {
            var items = new List<(EntityId EntityId, ResearchProjectAssignment Project)>();
            world.ForEach((EntityId id, ref ResearchProjectAssignment project) =>
            {
                if (!project.IsActive && ColonyIdsMatch(project.ColonyId, colonyId))
                    items.Add((id, project));
            });
            items.Sort((a, b) => a.Project.QueueIndex.CompareTo(b.Project.QueueIndex));
            return items;
        }

        /// <summary>
        /// Collects the TechnologyId of every project of the colony, active or queued, compared
        /// with ordinal case-sensitive matching. The available-projects grid uses the set to hide
        /// technologies already assigned. An invalid colony id returns an empty set without
        /// scanning the world, and empty technology ids are never added.
        /// </summary>
        public static HashSet<string> GetAssignedTechnologyIdsForColony(IWorld world, EntityId colonyId)
        {
            var technologyIds = new HashSet<string>(StringComparer.Ordinal);
            if (colonyId == EntityId.Invalid)
                return technologyIds;

            world.ForEach((EntityId _, ref ResearchProjectAssignment project) =>
            {
                if (!ColonyIdsMatch(project.ColonyId, colonyId))
                    return;

                string technologyId = project.TechnologyId.ToString();
                if (!string.IsNullOrEmpty(technologyId))
                    technologyIds.Add(technologyId);
            });

            return technologyIds;
        }

        /// <summary>
        /// Two ids match when they are equal outright, or when both are valid and share the same
        /// numeric Id. For example, {Id 7, Generation 2} and {Id 7, Generation 0} match, but an
        /// invalid id never matches a valid one.
        /// </summary>
        private static bool ColonyIdsMatch(EntityId projectColonyId, EntityId selectedColonyId)
        {
            if (projectColonyId == selectedColonyId)
                return true;

            if (projectColonyId == EntityId.Invalid || selectedColonyId == EntityId.Invalid)
                return false;

            return projectColonyId.Id == selectedColonyId.Id;
        }

        /// <summary>
        /// Lists the queued (inactive) projects assigned to a scientist, sorted by QueueIndex.
        /// Unlike the colony queries, the scientist id must equal the stored AssignedScientist
        /// exactly, with no Id-only fallback.
        /// </summary>
        public static List<(EntityId EntityId, ResearchProjectAssignment Project)> GetDeferredResearchItemsForScientist(IWorld world, EntityId scientistId)
        {
            var items = new List<(EntityId EntityId, ResearchProjectAssignment Project)>();
            world.ForEach((EntityId id, ref ResearchProjectAssignment project) =>
            {
                if (!project.IsActive && project.AssignedScientist == scientistId)
                    items.Add((id, project));
            });
            items.Sort((a, b) => a.Project.QueueIndex.CompareTo(b.Project.QueueIndex));
            return items;
        }

        // Tab visibility is derived from the state flags via ColonyManagementUiStateRules.
        private void UpdateTabVisibility(ref ColonyManagementUiStateComponent state)
        {
            ColonyManagementUiStateRules.ApplyDerivedState(ref state);
        }

        private void PopulateCategoryDropdown(WidgetDefinition root, IGameRegistry registry, ref ColonyManagementUiStateComponent state)
        {
            // Each refresh clears and rebuilds the option list, so options for fields removed from
            // the registry disappear. A missing widget, or one that is not a SelectDefinition,
            // skips the dropdown entirely.
            var selectWidget = WidgetUtils.FindById(root, "select_research_category") as SelectDefinition;
            if (selectWidget == null)
                return;

            selectWidget.Options ??= new List<SelectOptionDefinition>();
            selectWidget.Options.Clear();

            // Add "All Fields" option first
            selectWidget.Options.Add(new SelectOptionDefinition
            {
                Value = "All Fields",
                Label = "All Fields"
            });

            // Registry fields follow the fixed "All Fields" entry in the order
            // GetDisplayableFieldHandles returns them. Each option's value is the field id, which
            // GetSelectedResearchFieldHandle later resolves back to a handle.
            foreach (int fieldHandle in ResearchRegistry.GetDisplayableFieldHandles(registry))
            {
                selectWidget.Options.Add(new SelectOptionDefinition
                {
                    Value = ResearchRegistry.GetFieldId(registry, fieldHandle),
                    Label = ResearchRegistry.GetFieldName(registry, fieldHandle)
                });
            }
            // The displayed value comes from a state mutation rather than straight from state, so
            // the stored category can be corrected before it is shown, for example when it no
            // longer names a listed option.
            selectWidget.Value = ResearchUiStateMutations.NormalizeSelectedCategoryValue(registry, ref state);
        }

        private static void PopulateMatchingScientistsRadio(
            WidgetDefinition root,
            ref ColonyManagementUiStateComponent state)
        {
            var radioGroup = WidgetUtils.FindById(root, "radio_matching_scientists") as RadioGroupDefinition;
            if (radioGroup == null)
                return;

            // Copies the stored filter value onto the radio group so the control reflects state
            // after every rebuild. The filtering itself happens in PopulateAvailableScientistsGrid
            // through state.MatchingScientistsOnly.
            radioGroup.SelectedValue = state.MatchingScientistsFilter;
        }

        private void PopulateFacilitiesAvailableLabel(WidgetDefinition root, IWorld world, IEntityRef colony, ref ColonyManagementUiStateComponent state)
        {
            var labelWidget = WidgetUtils.FindById(root, "label_facilities_available") as LabelDefinition;
            if (labelWidget == null)
                return;

            // A colony without a ColonyResearchComponent is treated as having zero labs. Both the
            // state value and the label text are set to 0, so later steps cap the facilities input
            // at 0.
            if (colony.Has<ColonyResearchComponent>())
            {
                ref var research = ref colony.Get<ColonyResearchComponent>();
                ResearchUiStateMutations.SetAvailableFacilities(ref state, research.AvailableLabs);
                labelWidget.Text = research.AvailableLabs.ToString();
            }
            else
            {
                ResearchUiStateMutations.SetAvailableFacilities(ref state, 0);
                labelWidget.Text = "0";
            }
        }

        /// <summary>
        /// Turns the stored category id into a field handle, returning -1 for a blank id. A value
        /// that resolves to neither a field nor a category also gives -1, and callers treat -1 as
        /// no field filter, showing every field.
        /// </summary>
        private static int GetSelectedResearchFieldHandle(IGameRegistry registry, ColonyManagementUiStateComponent state)
        {
            string fieldId = state.SelectedResearchCategoryId.ToString();
            if (string.IsNullOrWhiteSpace(fieldId))
                return -1;

            // Prefer exact field handle match.
            int fieldHandle = ResearchRegistry.GetFieldHandle(registry, fieldId);
            if (fieldHandle >= 0)
                return fieldHandle;

            // Fall back to category: resolve to the category's owning field so the
            // project filter behaves like selecting that field directly.
            int categoryHandle = ResearchRegistry.GetCategoryHandle(registry, fieldId);
            if (categoryHandle >= 0)
                return ResearchRegistry.GetCategoryFieldHandle(registry, categoryHandle);

            return -1;
        }

        /// <summary>
        /// Picks the field that the matching-scientists filter compares against. An explicit field
        /// or category selection wins. Otherwise the field of the selected available technology is
        /// used. An empty result means no project is selected, a component or ordnance design is
        /// selected, or the technology handle has no id, and the caller then applies no filter.
        /// </summary>
        private static string ResolveMatchingScientistFieldId(
            IGameRegistry registry,
            ColonyManagementUiStateComponent state)
        {
            int selectedFieldHandle = GetSelectedResearchFieldHandle(registry, state);
            if (selectedFieldHandle >= 0)
                return ResearchRegistry.GetFieldId(registry, selectedFieldHandle);

            if (state.SelectedAvailableProjectId == EntityId.Invalid)
                return string.Empty;

            // Component/Ordnance designs have no tech-field association
            if (state.SelectedIsComponentDesign || state.SelectedIsOrdnanceDesign)
                return string.Empty;

            // For technologies, get the field from the technology entity
            int techHandle = (int)state.SelectedAvailableProjectId.Id;
            string techId = TechnologyRegistry.GetTechId(registry, techHandle);
            if (string.IsNullOrEmpty(techId))
                return string.Empty;

            int fieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, techHandle);
            return ResearchRegistry.GetFieldId(registry, fieldHandle);
        }

        private void PopulateProjectDescriptionPanel(
            WidgetDefinition root,
            IGameRegistry registry,
            ref ColonyManagementUiStateComponent state)
        {
            var descriptionLabel = WidgetUtils.FindById(root, "label_project_description") as LabelDefinition;
            if (descriptionLabel == null)
                return;

            // Checks run in a fixed order: no selection first, then the two design flags, and only
            // then the technology lookup. For a design row, the numeric id is never treated as a
            // technology handle here.
            if (!state.AvailableProjectSelected || state.SelectedAvailableProjectId == EntityId.Invalid)
            {
                descriptionLabel.Text = "Select a research project to view its description.";
                return;
            }

            if (state.SelectedIsComponentDesign)
            {
                descriptionLabel.Text = "A custom component design awaiting research assignment.";
                return;
            }

            if (state.SelectedIsOrdnanceDesign)
            {
                descriptionLabel.Text = "An ordnance design awaiting research assignment.";
                return;
            }

            // A technology whose registry description is null or empty shows a fixed placeholder
            // rather than a blank label.
            int techHandle = (int)state.SelectedAvailableProjectId.Id;
            string description = TechnologyRegistry.GetTechDescription(registry, techHandle);
            descriptionLabel.Text = string.IsNullOrEmpty(description) ? "No description available." : description;
        }

        private HashSet<int> GetEffectiveUnlockedTechnologyHandles(IWorld world, IGameRegistry registry)
        {
            return TechnologyUnlockState.GetPlayerViewUnlockedTechnologies(world, registry, 0);
        }

        /// <summary>
        /// Resolves the leader name through the naming service. An invalid id is short-circuited to
        /// NoneText so the service is never asked about it.
        /// </summary>
        private string GetScientistName(IWorld world, EntityId scientistId)
        {
            if (scientistId == EntityId.Invalid)
                return NoneText;

            return NamingService.ResolveName(world, scientistId);
        }

        /// <summary>
        /// Renders a scientist's specialization bonus as text. For example, BonusPercent 15 becomes
        /// "+15%". An invalid id, a missing entity, or an entity without
        /// ResearchSpecializationComponent gives "-".
        /// </summary>
        private string GetScientistBonus(IWorld world, EntityId scientistId)
        {
            if (scientistId == EntityId.Invalid)
                return "-";

            IEntityRef? scientistRef = world.GetEntity(scientistId);
            if (scientistRef is null || !scientistRef.Has<ResearchSpecializationComponent>())
                return "-";

            ref ResearchSpecializationComponent spec = ref scientistRef.Get<ResearchSpecializationComponent>();
            return $"+{spec.BonusPercent}%";
        }

        /// <summary>
        /// Formats the multiplier returned by ResearchCalculationSystem.CalculateScientistBonus to
        /// three decimals with an "x" suffix. For example, 1.25 becomes "1.250x" and 1 becomes
        /// "1.000x".
        /// </summary>
        private static string GetScientistBonusModifier(IWorld world, IGameRegistry registry, EntityId scientistId, string projectField)
        {
            double bonusMod = ResearchCalculationSystem.CalculateScientistBonus(
                world, registry, scientistId, projectField);
            return $"{bonusMod:0.000}x";
        }

        private string GetEntityName(IWorld world, EntityId entityId)
        {
            return NamingService.ResolveName(world, entityId);
        }

        private string FormatNumberWithCommas(int value)
        {
            // The invariant culture fixes the grouping separator, so 1234567 always renders as
            // "1,234,567" whatever the server locale.
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private void PopulateMergedProjectsGrid(
            WidgetDefinition root,
            IWorld world,
            IGameRegistry registry,
            IEntityRef colony,
            ref ColonyManagementUiStateComponent state)
        {
            // When the merged grid is absent, the two separate grids are filled instead and none
            // of the merged-grid state below, such as the queue-group flag, is written.
            var grid = WidgetUtils.FindById(root, "research_projects_grid") as DataGridDefinition;
            if (grid == null)
            {
                // Fall back to separate grids for backwards compatibility.
                PopulateQueuedProjectsGrid(root, world, registry, colony, ref state);
                PopulateDeferredProjectsGrid(root, world, registry, colony, ref state);
                return;
            }

            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            // The view mode is compared case-insensitively, so "Empire" and "EMPIRE" also select
            // the empire-wide listing. Any other value, including an empty one, shows only the
            // selected colony.
            bool isEmpireView = string.Equals(
                ((FixedString32)state.ResearchViewMode).ToString(),
                "empire",
                StringComparison.OrdinalIgnoreCase);

            // Collect all projects in world.ForEach callbacks to avoid reentrant iteration.
            var activeProjects = new List<(EntityId, ResearchProjectAssignment, bool, string)>();
            var queueProjects = new List<(EntityId, ResearchProjectAssignment, bool, string)>();

            // Empire view needs the colony's owner race, so a colony without ColonyComponent falls
            // back to the single-colony listing even when empire mode is set.
            if (isEmpireView && colony.Has<ColonyComponent>())
            {
                // Race and colony ids are rebuilt from their numeric Id so that the comparisons
                // below go through the same normalized form on both sides.
                EntityId ownerRaceId = new EntityId(colony.Get<ColonyComponent>().OwnerRaceId.Id);
                EntityId selectedColonyIdNorm = new EntityId(colony.Id.Id);
                var empireColonyNames = new Dictionary<long, string>();
                // First pass maps every colony of the same race to a display name keyed by numeric
                // Id. The first colony seen for an Id wins, and a colony without MetadataComponent
                // is named "Colony <Id>", e.g. "Colony 12".
                world.ForEach((EntityId cid, ref ColonyComponent cc) =>
                {
                    if (new EntityId(cc.OwnerRaceId.Id) != ownerRaceId) return;
                    EntityId cidNorm = new EntityId(cid.Id);
                    if (empireColonyNames.ContainsKey(cidNorm.Id)) return;
                    IEntityRef? cr = world.GetEntity(cidNorm);
                    string name = cr is not null && cr.Has<MetadataComponent>()
                        ? cr.Get<MetadataComponent>().Name.ToString()
                        : $"Colony {cidNorm.Id}";
                    empireColonyNames[cidNorm.Id] = name;
                });
                // Second pass keeps only projects whose colony is in that map, tags each with
                // whether it belongs to the selected colony, and splits them into active and
                // queued lists.
                world.ForEach((EntityId rpaId, ref ResearchProjectAssignment rpa) =>
                {
                    EntityId rpaCid = new EntityId(rpa.ColonyId.Id);
                    if (!empireColonyNames.TryGetValue(rpaCid.Id, out string? cName)) return;
                    bool isSelf = rpaCid.Id == selectedColonyIdNorm.Id;
                    if (rpa.IsActive)
                        activeProjects.Add((rpaId, rpa, isSelf, cName));
                    else
                        queueProjects.Add((rpaId, rpa, isSelf, cName));
                });
                // Sort queue by queue index
                queueProjects.Sort((a, b) => a.Item2.QueueIndex.CompareTo(b.Item2.QueueIndex));
            }
            else
            {
                // In the single-colony path every row is treated as the player's own, with an
                // empty colony name. Rows then show the scientist name and get context menus.
                foreach (var (entityId, project) in GetResearchQueueItemsForColony(world, colony.Id))
                    activeProjects.Add((entityId, project, true, string.Empty));
                foreach (var (entityId, project) in GetDeferredResearchItemsForColony(world, colony.Id))
                    queueProjects.Add((entityId, project, true, string.Empty));
            }

            foreach (var (entityId, project, isOwnColony, colonyName) in activeProjects)
            {
                // Active rows pass no queue position. Only rows of the selected colony get the
                // pause/lab/cancel context menu, so other colonies' projects are visible but
                // cannot be acted on from here.
                var row = BuildMergedProjectRow(world, registry, entityId, project, false, null, ref state, isOwnColony, colonyName);
                if (isOwnColony)
                    DataGridRowHelper.AddContextMenuItems(row, BuildActiveProjectContextMenu(entityId, project));
                grid.Rows.Add(row);
            }

            // Queue items can mix own-colony and empire rows.
            ResearchUiStateMutations.SetQueueGroupHasItems(ref state, queueProjects.Count > 0);
            if (queueProjects.Count > 0)
            {
                // Positions are 1-based and counted over the whole sorted queue list. In empire
                // view, a colony's queued project can show #3 even if it is first for that colony.
                int queuePosition = 1;
                foreach (var (entityId, project, isOwnColony, colonyName) in queueProjects)
                {
                    var row = BuildMergedProjectRow(world, registry, entityId, project, true, queuePosition++, ref state, isOwnColony, colonyName);
                    if (isOwnColony)
                    {
                        DataGridRowHelper.AddContextMenuItems(row, BuildQueueRowContextMenu(entityId));
                        // Only own-colony queue rows get the queue style class; empire rows from
                        // other colonies keep the default row style.
                        row["Classes"] = new List<string> { "ps-grid-row--queue" };
                    }
                    grid.Rows.Add(row);
                }
            }
        }

        private Dictionary<string, object?> BuildMergedProjectRow(
            IWorld world,
            IGameRegistry registry,
            EntityId entityId,
            ResearchProjectAssignment project,
            bool isQueueRow,
            int? queuePosition,
            ref ColonyManagementUiStateComponent state,
            bool isOwnColony,
            string colonyName)
        {
            // Row "id" carries both Id and Generation, matching the payload of the context menu
            // commands, so a command can be traced back to the exact project entity.
            var row = new Dictionary<string, object?>
            {
                ["id"] = new { entityId.Id, entityId.Generation },
                ["field"] = FormatResearchField(world, registry, project.Field.ToString(), project.TechnologyId.ToString()),
                ["research_project"] = BuildResearchProjectName(world, registry, project, isOwnColony, colonyName),
                ["project_leader"] = isOwnColony ? GetScientistName(world, project.AssignedScientist) : colonyName,
                ["bonus"] = GetScientistBonus(world, project.AssignedScientist),
                ["bonus_mod"] = GetScientistBonusModifier(world, registry, project.AssignedScientist, project.Field.ToString()),
                ["labs"] = project.LabCount,
                ["annual_rp"] = (double)project.AnnualRP,
                ["rp_remaining"] = isQueueRow
                    ? (double)project.TotalCostRP
                    : (double)(project.RPRemaining > 0 ? project.RPRemaining : project.TotalCostRP - project.ProgressRP),
                ["completion_date"] = BuildCompletionEtaCell(world, project, isQueueRow, queuePosition),
                ["pause"] = null,
                ["status"] = BuildResearchStatusCell(isQueueRow, queuePosition, project.IsPaused),
                ["is_active"] = !isQueueRow
            };

            // The numeric queue position is added only to queue rows, as an extra column beside
            // the "#n" status text.
            if (isQueueRow && queuePosition.HasValue)
            {
                row["queue_number"] = queuePosition.Value;
            }

            // Tooltip enrichment: description, field and cost inputs for the row tooltip.
            int techHandle = TechnologyRegistry.GetTechHandle(registry, project.TechnologyId.ToString());
            string tooltipTitle = BuildResearchProjectName(world, registry, project, isOwnColony, colonyName);
            string tooltipDescription = techHandle >= 0
                ? TechnologyRegistry.GetTechDescription(registry, techHandle)
                : string.Empty;
            string fieldToken = project.Field.ToString();
            string tooltipField = FormatResearchField(world, registry, fieldToken, project.TechnologyId.ToString());
            int fieldHandle = ResearchRegistry.GetFieldHandle(registry, fieldToken);
            // Abbreviation is the field's short code; empty when the project has no registered field.
            string fieldAbbreviation = fieldHandle >= 0
                ? ResearchRegistry.GetFieldAbbreviation(registry, fieldHandle)
                : string.Empty;

            // Tooltip kind is chosen queue first, then paused, then active. A paused project that
            // is still queued therefore gets the queued tooltip with "muted" severity.
            if (isQueueRow && queuePosition.HasValue)
            {
                row["_row_tooltip_content"] = ResearchTooltipBuilder.BuildQueuedTooltip(
                    tooltipTitle,
                    tooltipDescription,
                    tooltipField,
                    fieldAbbreviation,
                    in project,
                    queuePosition.Value,
                    world,
                    registry);
                row["_row_tooltip_severity"] = "muted";
            }
            else if (project.IsPaused)
            {
                row["_row_tooltip_content"] = ResearchTooltipBuilder.BuildPausedTooltip(
                    tooltipTitle,
                    tooltipDescription,
                    tooltipField,
                    fieldAbbreviation,
                    in project,
                    world,
                    registry,
                    colonyName: colonyName);
                row["_row_tooltip_severity"] = "warning";
            }
            else
            {
                row["_row_tooltip_content"] = ResearchTooltipBuilder.BuildActiveTooltip(
                    tooltipTitle,
                    tooltipDescription,
                    tooltipField,
                    fieldAbbreviation,
                    in project,
                    world,
                    registry,
                    colonyName: colonyName);
                row["_row_tooltip_severity"] = "success";
            }

            // Active rows get a paused or active style class. Queue rows get their class in the
            // caller, and only for the player's own colony.
            if (!isQueueRow)
            {
                row["Classes"] = project.IsPaused
                    ? new List<string> { "ps-queue-paused" }
                    : new List<string> { "ps-queue-active" };
            }

            // The merged view spans all player colonies, so compare by entityId.Id.
            bool isSelected = state.SelectedResearchQueueItemId != EntityId.Invalid
                && state.SelectedResearchQueueItemId.Id == entityId.Id;
            row["IsSelected"] = isSelected;

            return row;
        }

        /// <summary>
        /// Queue rows show "#n", or "Queued" when no position was given, as in the separate
        /// deferred grid. Active rows show "Paused" with a warning class or "Active" with a success
        /// class.
        /// </summary>
        private static Dictionary<string, object?> BuildResearchStatusCell(
            bool isQueueRow,
            int? queuePosition,
            bool isPaused)
        {
            if (isQueueRow)
            {
                string queueText = queuePosition.HasValue
                    ? $"#{queuePosition.Value}"
                    : "Queued";
                return new Dictionary<string, object?>
                {
                    ["Text"] = queueText
                };
            }

            return isPaused
                ? new Dictionary<string, object?>
                {
                    ["Text"] = "Paused",
                    ["Classes"] = new[] { "ps-text-warning" }
                }
                : new Dictionary<string, object?>
                {
                    ["Text"] = "Active",
                    ["Classes"] = new[] { "ps-text-success" }
                };
        }

        /// <summary>
        /// Only rows from another colony with a known colony name get the "(E) " prefix. For
        /// example, "Laser Focusing" from a sister colony becomes "(E) Laser Focusing".
        /// </summary>
        private string BuildResearchProjectName(IWorld world, IGameRegistry registry, ResearchProjectAssignment project, bool isOwnColony, string colonyName)
        {
            string projectName = GetTechnologyName(world, registry, project.TechnologyId);
            if (isOwnColony || string.IsNullOrEmpty(colonyName))
                return projectName;
            return $"(E) {projectName}";
        }

        /// <summary>
        /// All five commands carry the same row id payload as the grid row. The first item's label
        /// toggles between "Resume" and "Pause" with the project's paused flag, while the command
        /// stays the same.
        /// </summary>
        private static List<MenuItemDefinition> BuildActiveProjectContextMenu(EntityId entityId, ResearchProjectAssignment project)
        {
            var rowId = new { entityId.Id, entityId.Generation };
            return new List<MenuItemDefinition>
            {
                new() { Text = project.IsPaused ? "Resume" : "Pause", Command = "core.research.context_pause", CommandPayload = rowId },
                new() { Text = "Assign New", Command = "core.research.context_assign_new", CommandPayload = rowId },
                new() { Text = "+Lab", Command = "core.research.context_add_lab", CommandPayload = rowId },
                new() { Text = "-Lab", Command = "core.research.context_remove_lab", CommandPayload = rowId },
                new() { Text = "Cancel", Style = "Danger", Command = "core.research.context_cancel", CommandPayload = rowId }
            };
        }

        /// <summary>
        /// Queued rows offer only removal, marked with the "Danger" style.
        /// </summary>
        private static List<MenuItemDefinition> BuildQueueRowContextMenu(EntityId entityId)
        {
            var rowId = new { entityId.Id, entityId.Generation };
            return new List<MenuItemDefinition>
            {
                new()
                {
                    Text = "Remove from Queue",
                    Style = "Danger",
                    Command = "core.research.context_remove_from_queue",
                    CommandPayload = rowId
                }
            };
        }

        /// <summary>
        /// Fallback grid for layouts without the merged grid. It lists the colony's active
        /// projects. Its "bonus_mod" column holds the percent bonus text from GetScientistBonus,
        /// not the multiplier the merged grid shows.
        /// </summary>
        private void PopulateQueuedProjectsGrid(
            WidgetDefinition root,
            IWorld world,
            IGameRegistry registry,
            IEntityRef colony,
            ref ColonyManagementUiStateComponent state)
        {
            var grid = WidgetUtils.FindById(root, "research_queued_projects_grid") as DataGridDefinition;
            if (grid == null)
                return;

            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            var queueItems = GetResearchQueueItemsForColony(world, colony.Id);
            foreach (var (entityId, project) in queueItems)
            {
                var row = new Dictionary<string, object?>
                {
                    ["id"] = new { entityId.Id, entityId.Generation },
                    ["field"] = FormatResearchField(world, registry, project.Field.ToString(), project.TechnologyId.ToString()),
                    ["research_project"] = GetTechnologyName(world, registry, project.TechnologyId),
                    ["project_leader"] = GetScientistName(world, project.AssignedScientist),
                    ["bonus_mod"] = GetScientistBonus(world, project.AssignedScientist),
                    ["labs"] = project.LabCount,
                    ["annual_rp"] = (double)project.AnnualRP,
                    ["rp_remaining"] = (double)(project.RPRemaining > 0 ? project.RPRemaining : project.TotalCostRP - project.ProgressRP),
                    ["completion_date"] = BuildCompletionEtaCell(world, project, false, null),
                    ["pause"] = null,
                    ["status"] = BuildResearchStatusCell(false, null, project.IsPaused)
                };

                grid.Rows.Add(row);
            }
        }

        /// <summary>
        /// Fallback grid for queued projects. It shows total cost rather than remaining RP, passes
        /// no queue position so status reads "Queued", and sets HasDeferredProjects instead of the
        /// merged grid's queue-group flag.
        /// </summary>
        private void PopulateDeferredProjectsGrid(
            WidgetDefinition root,
            IWorld world,
            IGameRegistry registry,
            IEntityRef colony,
            ref ColonyManagementUiStateComponent state)
        {
            var grid = WidgetUtils.FindById(root, "research_deferred_projects_grid") as DataGridDefinition;
            if (grid == null)
                return;

            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            var deferredItems = GetDeferredResearchItemsForColony(world, colony.Id);
            ResearchUiStateMutations.SetHasDeferredProjects(ref state, deferredItems.Count > 0);
            foreach (var (entityId, project) in deferredItems)
            {
                var row = new Dictionary<string, object?>
                {
                    ["id"] = new { entityId.Id, entityId.Generation },
                    ["field"] = FormatResearchField(world, registry, project.Field.ToString(), project.TechnologyId.ToString()),
                    ["research_project"] = GetTechnologyName(world, registry, project.TechnologyId),
                    ["project_leader"] = GetScientistName(world, project.AssignedScientist),
                    ["bonus_mod"] = GetScientistBonus(world, project.AssignedScientist),
                    ["labs"] = project.LabCount,
                    ["annual_rp"] = (double)project.AnnualRP,
                    ["total_cost"] = (double)project.TotalCostRP,
                    ["completion_date"] = BuildCompletionEtaCell(world, project, true, null),
                    ["pause"] = null,
                    ["status"] = BuildResearchStatusCell(true, null, project.IsPaused)
                };

                grid.Rows.Add(row);
            }
        }

        private void PopulateAvailableProjectsGrid(
            WidgetDefinition root,
            IWorld world,
            IGameRegistry registry,
            ICatalog catalog,
            ref ColonyManagementUiStateComponent state,
            IUiAnchorRegistry? anchors = null)
        {
            var grid = WidgetUtils.FindById(root, "research_available_projects_grid") as DataGridDefinition;
            if (grid == null)
                return;

            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            // The filter mode is lower-cased before comparison, so only "completed" in any casing
            // switches to the completed list; every other mode lists available projects.
            string filterMode = state.ResearchFilterMode.ToString().ToLowerInvariant();
            int selectedFieldHandle = GetSelectedResearchFieldHandle(registry, state);

            if (filterMode == "completed")
            {
                PopulateCompletedProjectsGrid(world, grid, root, registry, selectedFieldHandle, ref state, anchors);
                return;
            }

            // Build list of available technologies
            var unlockedTechs = GetEffectiveUnlockedTechnologyHandles(world, registry);
            // Automatic-research technologies are dropped because they cannot be assigned to a
            // scientist. Technologies already assigned to this colony and those outside the
            // selected field are skipped in the loop below.
            int[] availableTechHandles = TechnologyRegistry.GetAvailableTechnologies(registry, unlockedTechs)
                .Where(handle => !TechnologyRegistry.IsAutomaticResearch(registry, handle))
                .ToArray();

            var assignedTechnologyIds = GetAssignedTechnologyIdsForColony(world, state.SelectedColonyId);

            var availableRows = new List<(int Handle, string Name, int DevelopCost, bool IsTech)>();
            foreach (int techHandle in availableTechHandles)
            {
                string techId = TechnologyRegistry.GetTechId(registry, techHandle);
                if (string.IsNullOrEmpty(techId) || assignedTechnologyIds.Contains(techId))
                    continue;

                if (selectedFieldHandle >= 0
                    && TechnologyRegistry.GetTechFieldHandle(registry, techHandle) != selectedFieldHandle)
                    continue;

                availableRows.Add((
                    techHandle,
                    TechnologyRegistry.GetTechName(registry, techHandle),
                    TechnologyRegistry.GetTechDevelopCost(registry, techHandle),
                    true));
            }

            availableRows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

            // Add approved component designs as assignable research projects
            // Approved designs appear in the Available Projects grid until assigned to a lab
            var designHandles = new HashSet<int>();
            // Design entities in the Researching state that have no linked project yet are offered
            // as projects. Their entity Id, cast to int, serves as the row handle, and each kind
            // records its handles in its own set so rows can be told apart later.
            world.ForEach((EntityId entityId, ref ComponentDesigner.Components.ComponentDesign design, ref ComponentDesigner.Components.ComponentDesignStatus status) =>
            {
                if (status.State != ComponentDesigner.Components.DesignState.Researching)
                    return;

                // Skip designs that already have an active research project
                if (status.LinkedResearchProjectEntityId > 0)
                    return;

                int designHandle = (int)entityId.Id;
                designHandles.Add(designHandle);

                string designName = design.ComponentName.ToString();
                // Name fallback order is the user's name, then the auto designation, then a
                // generated label such as "Design #57". Development cost is rounded up, so 1234.2
                // becomes 1235.
                if (string.IsNullOrWhiteSpace(designName))
                    designName = design.AutoDesignation.ToString();

                if (string.IsNullOrWhiteSpace(designName))
                    designName = $"Design #{entityId.Id}";

                availableRows.Add((
                    designHandle,
                    designName,
                    (int)Math.Ceiling(design.DevelopmentCost),
                    false));
            });

            // Add approved ordnance designs as assignable research projects
            var ordnanceHandles = new HashSet<int>();
            world.ForEach((EntityId entityId, ref OrdnanceDesigner.Components.OrdnanceDesign design,
                ref OrdnanceDesigner.Components.OrdnanceDesignStatus status) =>
            {
                if (status.State != ComponentDesigner.Components.DesignState.Researching)
                    return;

                if (status.LinkedResearchProjectEntityId > 0)
                    return;

                int ordnanceHandle = (int)entityId.Id;
                ordnanceHandles.Add(ordnanceHandle);

                string designName = design.DesignName.ToString();
                if (string.IsNullOrWhiteSpace(designName))
                    designName = design.AutoDesignation.ToString();

                if (string.IsNullOrWhiteSpace(designName))
                    designName = $"Ordnance #{entityId.Id}";

                availableRows.Add((
                    ordnanceHandle,
                    designName,
                    (int)Math.Ceiling(design.DevelopmentCost),
                    false));
            });

            // Add approved turret designs as assignable research projects
            var turretHandles = new HashSet<int>();
            world.ForEach((EntityId entityId, ref TurretDesigner.Components.TurretDesign design,
                ref TurretDesigner.Components.TurretDesignStatus status) =>
            {
                if (status.State != ComponentDesigner.Components.DesignState.Researching)
                    return;

                if (status.LinkedResearchProjectEntityId > 0)
                    return;

                int turretHandle = (int)entityId.Id;
                turretHandles.Add(turretHandle);

                string designName = design.DesignName.ToString();
                if (string.IsNullOrWhiteSpace(designName))
                    designName = design.AutoDesignation.ToString();

                if (string.IsNullOrWhiteSpace(designName))
                    designName = $"Turret #{entityId.Id}";

                availableRows.Add((
                    turretHandle,
                    designName,
                    (int)Math.Ceiling(design.DevelopmentCost),
                    false));
            });

            // Add approved ground unit class designs as assignable research projects
            var groundUnitHandles = new HashSet<int>();
            // Ground unit classes also need MetadataComponent for their name and use the class
            // Cost as the development cost. They have no auto designation, so a blank name goes
            // straight to "Ground Unit #<Id>".
            world.ForEach((EntityId entityId, ref GroundCombat.Components.GroundUnitClassDef unitClass,
                ref MetadataComponent meta,
                ref GroundCombat.Components.GroundUnitClassDesignStatus status) =>
            {
                if (status.State != ComponentDesigner.Components.DesignState.Researching)
                    return;

                if (status.LinkedResearchProjectEntityId > 0)
                    return;

                int groundUnitHandle = (int)entityId.Id;
                groundUnitHandles.Add(groundUnitHandle);

                string designName = meta.Name.ToString();
                if (string.IsNullOrWhiteSpace(designName))
                    designName = $"Ground Unit #{entityId.Id}";

                availableRows.Add((
                    groundUnitHandle,
                    designName,
                    (int)Math.Ceiling((double)unitClass.Cost),
                    false));
            });

            // Sorting after all design kinds are added puts technologies and designs in one
            // ordinal name order, so uppercase names sort before lowercase ones.
            availableRows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

            long selectedIdStr = state.SelectedAvailableProjectId.Id;
            bool selectedProjectInGrid = false;

            // Check if the selected scientist already has an active project
            bool scientistHasActiveProject = false;
            // A scientist counts as busy when any active project anywhere has the same numeric Id
            // as the selected scientist. The result is stored in state for
            // UpdateActionButtonStates and used below to enable the context menu items.
            if (state.AvailableScientistSelected && state.SelectedAvailableScientistId != EntityId.Invalid)
            {
                EntityId captureScientistId = state.SelectedAvailableScientistId;
                world.ForEach((EntityId _, ref ResearchProjectAssignment rpa) =>
                {
                    if (!scientistHasActiveProject && rpa.IsActive && rpa.AssignedScientist.Id == captureScientistId.Id)
                        scientistHasActiveProject = true;
                });
            }
            state.ScientistHasActiveProject = scientistHasActiveProject;

            foreach (var row in availableRows)
            {
                bool isDesign = !row.IsTech && designHandles.Contains(row.Handle);
                bool isOrdnance = !row.IsTech && ordnanceHandles.Contains(row.Handle);
                bool isTurret = !row.IsTech && turretHandles.Contains(row.Handle);
                bool isGroundUnit = !row.IsTech && groundUnitHandles.Contains(row.Handle);
                // Only design rows are looked up in the design sets, so a technology whose handle
                // equals a design id stays a technology.
                bool isVirtual = isDesign || isOrdnance || isTurret || isGroundUnit;
                // A row is selected when its handle equals the selected id and its virtual flag
                // agrees with the state's component-or-ordnance flags. A virtual row counts as
                // selected only when one of those two flags is set, and a technology row only when
                // neither is.
                bool isSelected = selectedIdStr == row.Handle
                    && isVirtual == (state.SelectedIsComponentDesign || state.SelectedIsOrdnanceDesign);

                if (isSelected)
                    selectedProjectInGrid = true;

                // is_design is true for every design kind, not only component designs. The
                // kind-specific flags tell them apart. The names are the row's, which
                // ApplyTechSelection reads.
                var techPayload = new { id = row.Handle, is_design = isVirtual, is_ordnance = isOrdnance, is_turret = isTurret, is_ground_unit = isGroundUnit };

                var gridRow = new Dictionary<string, object?>
                {
                    ["id"] = row.Handle,
                    ["technology"] = row.Name,
                    // Formatted string for display; the raw int is exposed as "research_cost_value" for sorting.
                    ["research_cost"] = FormatNumberWithCommas(row.DevelopCost),
                    ["research_cost_value"] = row.DevelopCost,
                    ["is_design"] = isVirtual,
                    ["is_ordnance"] = isOrdnance,
                    ["is_turret"] = isTurret,
                    ["is_ground_unit"] = isGroundUnit,
                    ["IsSelected"] = isSelected
                };
                if (isVirtual)
                {
                    // Carries the real design entity id.
                    gridRow["design_entity_id"] = (long)row.Handle;
                }

                // Build tooltip for available research project
                if (isTurret)
                {
                    EntityId designEntityId = new EntityId(row.Handle);
                    // Only turret rows among the design kinds get a tooltip, and only if the
                    // entity still has a TurretDesign. Component, ordnance and ground unit rows
                    // are added without one.
                    if (world.GetEntity(designEntityId) is { } turretRef
                        && turretRef.Has<TurretDesigner.Components.TurretDesign>())
                    {
                        ref var turretDesign = ref turretRef.Get<TurretDesigner.Components.TurretDesign>();
                        gridRow["_row_tooltip_content"] = ResearchTooltipBuilder.BuildTurretDesignTooltip(row.Name, in turretDesign, "Research Project");
                        gridRow["_row_tooltip_severity"] = "info";
                    }
                }
                else if (!isVirtual)
                {
                    int techHandle_tooltip = (int)(long)row.Handle;
                    string techDescription = TechnologyRegistry.GetTechDescription(registry, techHandle_tooltip);
                    int techFieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, techHandle_tooltip);
                    string techFieldName = techFieldHandle >= 0
                        ? ResearchRegistry.GetFieldName(registry, techFieldHandle)
                        : string.Empty;
                    int techCategoryHandle = TechnologyRegistry.GetTechCategoryHandle(registry, techHandle_tooltip);
                    string techCategoryName = techCategoryHandle >= 0
                        ? ResearchRegistry.GetCategoryName(registry, techCategoryHandle)
                        : string.Empty;

                    // Prerequisites are checked against the same unlocked set used to list
                    // available technologies, so each entry's unlocked flag matches what made the
                    // technology appear.
                    var prerequisites = BuildPrerequisiteList(registry, techHandle_tooltip, unlockedTechs);
                    var unlocks = BuildUnlocksList(registry, techHandle_tooltip);

                    var techTooltipRoot = ResearchTooltipBuilder.BuildAvailableTooltip(
                        row.Name,
                        techDescription,
                        row.DevelopCost,
                        techFieldName,
                        techCategoryName,
                        prerequisites,
                        unlocks,
                        "Available");
                    // Anchors in the tooltip are resolved before the tooltip is stored on the row;
                    // the anchor registry may be null when the caller had none.
                    AnchorResolution.ResolveList(techTooltipRoot, world, registry, anchors);

                    gridRow["_row_tooltip_content"] = techTooltipRoot;
                    gridRow["_row_tooltip_severity"] = "info";
                }

                // Context menu: Create Project may be disabled when no scientist selected or no facilities
                var contextMenuItems = BuildTechContextMenu(techPayload, scientistHasActiveProject, state.AvailableScientistSelected, state.AssignResearchFacilities);

                DataGridRowHelper.AddContextMenuItems(gridRow, contextMenuItems);
                DataGridRowHelper.SetDoubleClickCommand(gridRow, "core.research.tech_double_click", techPayload);

                grid.Rows.Add(gridRow);
            }

            // Runs after every row is built so the repair knows whether the stored selection
            // survived filtering. The description panel is refreshed after the repair so it
            // reflects the corrected selection.
            ResearchUiStateMutations.RepairAvailableProjectSelection(ref state, selectedProjectInGrid);

            // Update project description panel based on selected technology/project
            PopulateProjectDescriptionPanel(root, registry, ref state);
        }

        /// <summary>
        /// Builds context menu items for a technology (both virtual design items and regular technologies)
        /// based on colony state. Centralised so all call sites produce identical context menus.
        /// Create Project is disabled when the selected scientist already has an active project,
        /// when no scientist is selected, or when no research facilities are assigned. Add to
        /// Queue is disabled only when no scientist is selected.
        /// </summary>
        private static List<MenuItemDefinition> BuildTechContextMenu(
            object techPayload,
            bool scientistHasActiveProject,
            bool scientistSelected,
            int assignFacilities)
        {
            // Item order changes with the scientist: when the selected scientist already has an
            // active project, "Add to Queue" comes first. For example, selected and busy gives Add
            // to Queue enabled then Create Project disabled. With no scientist, Create Project
            // comes first and both items are disabled.
            bool canCreate = scientistSelected && assignFacilities > 0 && !scientistHasActiveProject;
            bool canAddToQueue = scientistSelected;

            bool createFirst = scientistSelected && scientistHasActiveProject;
            if (createFirst)
            {
                return new List<MenuItemDefinition>
                {
                    new() { Text = "Add to Queue", Command = "core.research.tech_add_to_queue", CommandPayload = techPayload, IsDisabled = !canAddToQueue },
                    new() { Text = "Create Project", Command = "core.research.tech_create_project", CommandPayload = techPayload, IsDisabled = !canCreate }
                };
            }

            return new List<MenuItemDefinition>
            {
                new() { Text = "Create Project", Command = "core.research.tech_create_project", CommandPayload = techPayload, IsDisabled = !canCreate },
                new() { Text = "Add to Queue", Command = "core.research.tech_add_to_queue", CommandPayload = techPayload, IsDisabled = !canAddToQueue }
            };
        }

        /// <summary>
        /// Returns whether a research project can be created given UI state.
        /// Creation requires a selected scientist, assigned facilities, and that the
        /// scientist does not already have an active project.
        /// </summary>
        private static bool CanCreateResearchProject(
            bool scientistSelected,
            int assignResearchFacilities,
            bool scientistHasActiveProject = false)
        {
            // The same rule as canCreate in BuildTechContextMenu, kept here so the Create button
            // and the menu item agree. Omitting the last argument treats the scientist as idle.
            return scientistSelected && assignResearchFacilities > 0 && !scientistHasActiveProject;
        }

        private void PopulateCompletedProjectsGrid(
            IWorld world,
            DataGridDefinition grid,
            WidgetDefinition root,
            IGameRegistry registry,
            int selectedFieldHandle,
            ref ColonyManagementUiStateComponent state,
            IUiAnchorRegistry? anchors = null)
        {
            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            // Build list of completed technologies (unlocked through research)
            var unlockedTechs = GetEffectiveUnlockedTechnologyHandles(world, registry);
            var completedRows = new List<(int Handle, string Name, int DevelopCost)>();
            foreach (int techHandle in unlockedTechs)
            {
                if (selectedFieldHandle >= 0
                    && TechnologyRegistry.GetTechFieldHandle(registry, techHandle) != selectedFieldHandle)
                    continue;

                completedRows.Add((
                    techHandle,
                    TechnologyRegistry.GetTechName(registry, techHandle),
                    TechnologyRegistry.GetTechDevelopCost(registry, techHandle)));
            }
            completedRows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

            // Completed rows are matched by handle alone, with -1 standing for no selection; the
            // design flags in state are not consulted here.
            int selectedIdStr = state.SelectedAvailableProjectId == EntityId.Invalid
                ? -1
                : (int)state.SelectedAvailableProjectId.Id;

            bool selectedProjectInGrid = false;

            foreach (var row in completedRows)
            {
                bool isSelected = selectedIdStr == row.Handle;
                if (isSelected)
                    selectedProjectInGrid = true;

                var gridRow = new Dictionary<string, object?>
                {
                    ["id"] = row.Handle,
                    ["technology"] = row.Name,
                    // Formatted string for display; the raw int is exposed as "research_cost_value" for sorting.
                    ["research_cost"] = FormatNumberWithCommas(row.DevelopCost),
                    ["research_cost_value"] = row.DevelopCost,
                    ["IsSelected"] = isSelected
                };

                // Completed projects omit the Prerequisites section; unlocks are still listed.
                string techDescription = TechnologyRegistry.GetTechDescription(registry, row.Handle);
                int techFieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, row.Handle);
                string techFieldName = techFieldHandle >= 0
                    ? ResearchRegistry.GetFieldName(registry, techFieldHandle)
                    : string.Empty;
                int techCategoryHandle = TechnologyRegistry.GetTechCategoryHandle(registry, row.Handle);
                string techCategoryName = techCategoryHandle >= 0
                    ? ResearchRegistry.GetCategoryName(registry, techCategoryHandle)
                    : string.Empty;
                var techUnlocks = BuildUnlocksList(registry, row.Handle);

                var techTooltipRoot = ResearchTooltipBuilder.BuildAvailableTooltip(
                    row.Name,
                    techDescription,
                    row.DevelopCost,
                    techFieldName,
                    techCategoryName,
                    new List<(string TechName, bool IsUnlocked)>(),
                    techUnlocks,
                    "Completed");
                AnchorResolution.ResolveList(techTooltipRoot, world, registry, anchors);

                gridRow["_row_tooltip_content"] = techTooltipRoot;
                gridRow["_row_tooltip_severity"] = "muted";

                grid.Rows.Add(gridRow);
            }

            // Same repair and description refresh as the available list, so switching between the
            // two modes keeps the selection consistent with what is shown.
            ResearchUiStateMutations.RepairAvailableProjectSelection(ref state, selectedProjectInGrid);

            PopulateProjectDescriptionPanel(root, registry, ref state);
        }

        private void PopulateAvailableScientistsGrid(
            WidgetDefinition root,
            IWorld world,
            IEntityRef colony,
            IGameRegistry registry,
            ref ColonyManagementUiStateComponent state)
        {
            var grid = WidgetUtils.FindById(root, "research_available_scientists_grid") as DataGridDefinition;
            if (grid == null)
                return;

            (grid.Rows ??= new List<Dictionary<string, object?>>()).Clear();

            // The scientists of the colony's race are listed, whichever colony they belong to.
            EntityId raceId = colony.Has<ColonyComponent>() ? colony.Get<ColonyComponent>().OwnerRaceId : EntityId.Invalid;
            var availableScientists = new List<(EntityId, ResearchSpecializationComponent)>();
            world.ForEach((EntityId id, ref ResearchSpecializationComponent spec) =>
            {
                if (Npc.Systems.NpcResearchDecisionSystem.IsScientistOfRace(world, id, raceId))
                    availableScientists.Add((id, spec));
            });

            // Apply matching scientists filter if enabled
            if (state.MatchingScientistsOnly)
            {
                string matchingFieldId = ResolveMatchingScientistFieldId(registry, state);
                if (!string.IsNullOrEmpty(matchingFieldId))
                {
                    availableScientists = availableScientists.FindAll(s =>
                        ResearchRegistry.AreEquivalentFieldTokens(
                            registry,
                            s.Item2.Field.ToString(),
                            matchingFieldId));
                }
            }

            // Collect scientist entity IDs that already have an active project
            var busyScientists = new HashSet<EntityId>();
            // Busy scientists are collected by whole EntityId from active projects only. A
            // scientist with only queued projects is shown as free.
            world.ForEach((EntityId _, ref ResearchProjectAssignment rpa) =>
            {
                if (rpa.IsActive)
                    busyScientists.Add(rpa.AssignedScientist);
            });

            foreach (var (scientistId, spec) in availableScientists)
            {
                var row = new Dictionary<string, object?>
                {
                    ["id"] = new { scientistId.Id, scientistId.Generation },
                    ["scientist"] = GetEntityName(world, scientistId),
                    ["specialization"] = FormatResearchField(world, registry, spec.Field.ToString(), string.Empty),
                    ["bonus"] = $"+{spec.BonusPercent}%",
                    ["max_labs"] = spec.MaxLabs,
                    ["has_active_project"] = busyScientists.Contains(scientistId),
                    ["IsSelected"] = state.SelectedAvailableScientistId == scientistId
                };

                // Shared leader tooltip for the scientist row.
                row["_row_tooltip_content"] = LeaderTooltipBuilder.BuildTooltip(world, registry, scientistId);
                // Severity comes from the leader type rather than the scientist, so every
                // scientist row shares the same tooltip style.
                row["_row_tooltip_severity"] = LeaderTooltipBuilder.GetSeverity(LeaderType.Scientist);

                grid.Rows.Add(row);
            }

            // Called last because it reads the scientist selection and the lab count set earlier
            // in the same refresh.
            UpdateAssignFacilitiesInput(root, world, ref state);
        }

        private void UpdateAssignFacilitiesInput(
            WidgetDefinition root,
            IWorld world,
            ref ColonyManagementUiStateComponent state)
        {
            var facilitiesInput = WidgetUtils.FindById(root, "input_assign_facilities") as InputDefinition;
            if (facilitiesInput == null)
                return;

            // The upper bound is the colony's free labs, further capped by the selected
            // scientist's MaxLabs. For example, MaxLabs 5 with 3 labs available gives 3. Without a
            // valid scientist selection the colony count alone applies.
            int maxLabs = state.ResearchFacilitiesAvailable;

            if (state.AvailableScientistSelected && state.SelectedAvailableScientistId != EntityId.Invalid)
            {
                IEntityRef? scientistRef = world.GetEntity(state.SelectedAvailableScientistId);
                if (scientistRef is not null && scientistRef.Has<ResearchSpecializationComponent>())
                {
                    maxLabs = Math.Min(
                        scientistRef.Get<ResearchSpecializationComponent>().MaxLabs,
                        state.ResearchFacilitiesAvailable);
                }
            }

            // The shown value is the stored assigned count as is; only Max, Min and the
            // placeholder reflect the computed limit.
            facilitiesInput.Value = state.AssignResearchFacilities.ToString();
            facilitiesInput.Placeholder = maxLabs.ToString();
            facilitiesInput.Min = 0;
            facilitiesInput.Max = maxLabs;
            facilitiesInput.Step = 1;
        }

        private static void UpdateActionButtonStates(
            WidgetDefinition root,
            ref ColonyManagementUiStateComponent state,
            string connectionId)
        {
            // Create needs a selected project plus the shared creation rule. Add to Queue needs
            // only a project and a scientist, matching the context menu where queuing ignores labs
            // and busy scientists.
            bool canCreateProject = state.AvailableProjectSelected && CanCreateResearchProject(
                state.AvailableScientistSelected,
                state.AssignResearchFacilities,
                state.ScientistHasActiveProject);
            var createButton = WidgetUtils.FindById(root, "btn_create_project") as ButtonDefinition;
            if (createButton != null)
                createButton.IsEnabled = canCreateProject;

            var addToQueueButton = WidgetUtils.FindById(root, "btn_add_to_queue") as ButtonDefinition;
            if (addToQueueButton != null)
                addToQueueButton.IsEnabled = state.AvailableProjectSelected && state.AvailableScientistSelected;

            var spaceMasterButton = WidgetUtils.FindById(root, "btn_research_sm_instant") as ButtonDefinition;
            if (spaceMasterButton != null)
            {
                // Space master mode is looked up per connection, so the instant-research button
                // can be visible for one client and hidden for another. It is enabled only when a
                // project is selected.
                bool isSpaceMasterMode = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
                spaceMasterButton.IsVisible = isSpaceMasterMode;
                spaceMasterButton.IsEnabled = isSpaceMasterMode && state.AvailableProjectSelected;
            }
        }

        /// <summary>
        /// Project ids may be a registry technology id or a "&lt;kind&gt;_design:&lt;number&gt;"
        /// string. For example, "component_design:42" resolves entity 42 and returns its
        /// ComponentName, then its AutoDesignation. The raw id string is returned when parsing or
        /// lookup fails.
        /// </summary>
        private string GetTechnologyName(IWorld world, IGameRegistry registry, FixedString128 techId)
        {
            string techIdStr = techId.ToString();
            if (string.IsNullOrEmpty(techIdStr))
                return string.Empty;

            if (techIdStr.StartsWith("component_design:", StringComparison.OrdinalIgnoreCase))
            {
                int lastColon = techIdStr.LastIndexOf(':');
                // Only the text after the last colon is parsed, as an int. A non-numeric suffix,
                // or a colon at the start, skips the entity lookup and falls through to the raw
                // id.
                if (lastColon > 0 && int.TryParse(techIdStr.AsSpan(lastColon + 1), out int designEntityId))
                {
                    IEntityRef? designRef = world.GetEntity(new EntityId(designEntityId));
                    if (designRef is not null && designRef.Has<ComponentDesigner.Components.ComponentDesign>())
                    {
                        string designName = designRef.Get<ComponentDesigner.Components.ComponentDesign>().ComponentName.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;

                        designName = designRef.Get<ComponentDesigner.Components.ComponentDesign>().AutoDesignation.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;
                    }
                }

                return techIdStr;
            }

            if (techIdStr.StartsWith("ordnance_design:", StringComparison.OrdinalIgnoreCase))
            {
                int lastColon = techIdStr.LastIndexOf(':');
                if (lastColon > 0 && int.TryParse(techIdStr.AsSpan(lastColon + 1), out int designEntityId))
                {
                    IEntityRef? designRef = world.GetEntity(new EntityId(designEntityId));
                    if (designRef is not null && designRef.Has<OrdnanceDesigner.Components.OrdnanceDesign>())
                    {
                        string designName = designRef.Get<OrdnanceDesigner.Components.OrdnanceDesign>().DesignName.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;

                        designName = designRef.Get<OrdnanceDesigner.Components.OrdnanceDesign>().AutoDesignation.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;
                    }
                }

                return techIdStr;
            }

            if (techIdStr.StartsWith("turret_design:", StringComparison.OrdinalIgnoreCase))
            {
                int lastColon = techIdStr.LastIndexOf(':');
                if (lastColon > 0 && int.TryParse(techIdStr.AsSpan(lastColon + 1), out int designEntityId))
                {
                    IEntityRef? designRef = world.GetEntity(new EntityId(designEntityId));
                    if (designRef is not null && designRef.Has<TurretDesigner.Components.TurretDesign>())
                    {
                        string designName = designRef.Get<TurretDesigner.Components.TurretDesign>().DesignName.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;

                        designName = designRef.Get<TurretDesigner.Components.TurretDesign>().AutoDesignation.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;
                    }
                }

                return techIdStr;
            }

            // Ground unit designs are named only from MetadataComponent, with no auto-designation
            // fallback.
            if (techIdStr.StartsWith("ground_unit_design:", StringComparison.OrdinalIgnoreCase))
            {
                int lastColon = techIdStr.LastIndexOf(':');
                if (lastColon > 0 && int.TryParse(techIdStr.AsSpan(lastColon + 1), out int designEntityId))
                {
                    IEntityRef? designRef = world.GetEntity(new EntityId(designEntityId));
                    if (designRef is not null && designRef.Has<MetadataComponent>())
                    {
                        string designName = designRef.Get<MetadataComponent>().Name.ToString();
                        if (!string.IsNullOrWhiteSpace(designName))
                            return designName;
                    }
                }

                return techIdStr;
            }

            // Look up actual technology name from registry
            int techHandle = TechnologyRegistry.GetTechHandle(registry, techIdStr);
            if (techHandle < 0)
                return techIdStr;

            string name = TechnologyRegistry.GetTechName(registry, techHandle);
            if (!string.IsNullOrEmpty(name))
                return name;

            return techIdStr;
        }

        private static List<(string TechName, bool IsUnlocked)> BuildPrerequisiteList(
            IGameRegistry registry,
            int techHandle,
            HashSet<int> unlockedTechHandles)
        {
            var result = new List<(string TechName, bool IsUnlocked)>();
            // A technology has at most two prerequisites; a negative handle means that slot is
            // empty. Unnamed prerequisites show as "Tech #<handle>", e.g. "Tech #18".
            int prereq1 = TechnologyRegistry.GetPrerequisite1Handle(registry, techHandle);
            int prereq2 = TechnologyRegistry.GetPrerequisite2Handle(registry, techHandle);

            if (prereq1 >= 0)
            {
                string name = TechnologyRegistry.GetTechName(registry, prereq1);
                string display = string.IsNullOrEmpty(name) ? $"Tech #{prereq1}" : name;
                result.Add((display, unlockedTechHandles.Contains(prereq1)));
            }

            if (prereq2 >= 0)
            {
                string name = TechnologyRegistry.GetTechName(registry, prereq2);
                string display = string.IsNullOrEmpty(name) ? $"Tech #{prereq2}" : name;
                result.Add((display, unlockedTechHandles.Contains(prereq2)));
            }

            return result;
        }

        private static List<string> BuildUnlocksList(IGameRegistry registry, int techHandle)
        {
            // Lists the names of technologies that depend on this one, with the same "Tech
            // #<handle>" fallback. An empty array returns a new empty list.
            int[] dependentHandles = TechnologyRegistry.GetDependentTechHandles(registry, techHandle);
            if (dependentHandles.Length == 0)
                return new List<string>();

            var result = new List<string>(dependentHandles.Length);
            foreach (int dependentHandle in dependentHandles)
            {
                string name = TechnologyRegistry.GetTechName(registry, dependentHandle);
                result.Add(string.IsNullOrEmpty(name) ? $"Tech #{dependentHandle}" : name);
            }

            return result;
        }

        private string FormatResearchField(IWorld world, IGameRegistry registry, string fieldToken, string technologyId)
        {
            // For component designs the token is read as a category id. The category name is
            // preferred, then the name of the category's field, and failing both the token itself
            // with colons turned into spaces. For example, "weapons:beam" becomes "weapons beam".
            if (technologyId.StartsWith("component_design:", StringComparison.OrdinalIgnoreCase))
            {
                int categoryHandle = ResearchRegistry.GetCategoryHandle(registry, fieldToken);
                if (categoryHandle >= 0)
                {
                    string categoryName = ResearchRegistry.GetCategoryName(registry, categoryHandle);
                    if (!string.IsNullOrWhiteSpace(categoryName))
                        return categoryName;

                    int categoryFieldHandle = ResearchRegistry.GetCategoryFieldHandle(registry, categoryHandle);
                    if (categoryFieldHandle >= 0)
                    {
                        string fieldName = ResearchRegistry.GetFieldName(registry, categoryFieldHandle);
                        if (!string.IsNullOrWhiteSpace(fieldName))
                            return fieldName;
                    }
                }

                return fieldToken.Replace(':', ' ').Trim();
            }

            // Ordnance projects always show "Missiles" whatever their field token. Turret, ground
            // unit and plain technology projects, and scientist specializations passed with an
            // empty id, use the registry's field display name.
            if (technologyId.StartsWith("ordnance_design:", StringComparison.OrdinalIgnoreCase))
                return "Missiles";

            return ResearchRegistry.GetFieldDisplayName(registry, fieldToken);
        }

        // Uses the GameTimeComponent tick as the current time; falls back to 1 January of the
        // game's starting year when the component is absent (e.g. before world init).
        private static object BuildCompletionEtaCell(IWorld world, ResearchProjectAssignment project, bool isQueueRow, int? queuePosition)
        {
            // Queued, paused and zero-date projects return before the world is scanned for the
            // clock. Each result carries Text, Tooltip and State, and State tells the grid which
            // cell style to use.
            if (isQueueRow)
                return new { Text = "N/A", Tooltip = (string?)null, State = "queued" };
            if (project.IsPaused)
                return new { Text = "Paused", Tooltip = (string?)null, State = "paused" };
            if (project.CompletionDate == default)
                return new { Text = "N/A", Tooltip = (string?)null, State = "progress" };

            DateTime currentDate = GameTimeHelper.GetSimulationStartDate(world);
            // If several GameTimeComponent entities exist, the last one visited sets the time.
            world.ForEach((EntityId _, ref GameTimeComponent gt) =>
            {
                currentDate = new DateTime(gt.Ticks);
            });

            double secondsRemaining = (project.CompletionDate - currentDate).TotalSeconds;
            // A completion date at or before the current time shows "Now" with the "success" state
            // instead of a negative duration.
            if (secondsRemaining <= 0)
                return new { Text = "Now", Tooltip = (string?)null, State = "success" };

            // Years use 365-day years and months use a twelfth of that year, 2628000 seconds. For
            // example, 40,000,000 seconds gives 1 year with 8,464,000 left, which is 3 months, so
            // "1y 3m".
            int years = (int)(secondsRemaining / (365.0 * 86400.0));
            int months = (int)((secondsRemaining % (365.0 * 86400.0)) / 2628000.0);

            string display;
            if (years > 0)
            {
                display = months > 0 ? $"{years}y {months}m" : $"{years}y";
            }
            else
            {
                // Under a year, days and leftover hours are shown. For example, 200,000 seconds
                // gives 2 days and 27,200 seconds, which is 7 hours, so "2d 7h".
                int days = (int)(secondsRemaining / 86400.0);
                int hours = (int)((secondsRemaining % 86400.0) / 3600.0);
                if (days > 0)
                {
                    display = hours > 0 ? $"{days}d {hours}h" : $"{days}d";
                }
                else
                {
                    // Under a day, hours and minutes are shown. For example, 5,000 seconds gives
                    // "1h 23m", and anything under 60 seconds gives "<1m".
                    int hoursTotal = (int)(secondsRemaining / 3600.0);
                    int mins = (int)((secondsRemaining % 3600.0) / 60.0);
                    if (hoursTotal > 0)
                        display = mins > 0 ? $"{hoursTotal}h {mins}m" : $"{hoursTotal}h";
                    else
                        display = mins > 0 ? $"{mins}m" : "<1m";
                }
            }

            // The tooltip carries the exact completion date, so the rounded-down countdown in the
            // cell can be checked against it.
            string tooltipDate = project.CompletionDate.ToString("yyyy-MM-dd");
            return new { Text = display, Tooltip = (string?)tooltipDate, State = "progress" };
        }
    }
}
