/*
 * Rebuilds the leaders screen for one connection from a clone of the "leaders" widget asset, then
 * sends it to that connection's navigation. Per-connection UI state lives in static dictionaries
 * on LeadersUiFeature: filter text, selected leader, modal flags, search and sort choices, and
 * cached tree and search rows. ReloadLeaders reads that state, fills widgets it finds by id, and
 * writes a few corrected values back, such as the assignment type and target. Reload flags decide
 * whether the tree and search rows are rebuilt or restored from cache. Leader-dependent panels are
 * filled only while the selected entity still has a LeaderComponent.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Widget tree construction and navigation for the leaders UI.
/// Delegates sub-panel population to <see cref="LeadersUiBuilders"/>.
/// </summary>
internal sealed class LeadersUiController
{
    // ── Entry point ───────────────────────────────────────────────────────────

    public void ReloadLeaders(
        IFeatureContext context,
        string connectionId,
        NavMode navMode = NavMode.Replace,
        LeadersUiFeature.ReloadFlags flags = LeadersUiFeature.ReloadFlags.All)
    {
        // Without the asset nothing is built: the error is logged and the connection's current
        // view is left as it is.
        var asset = context.Assets.Get<WidgetDefinition>("leaders");
        if (asset is null)
        {
            context.Logger.Error("Leaders", "Missing UI asset: leaders");
            return;
        }

        // Every widget below is filled on this clone, not on the object returned by the asset
        // store.
        var layout = WidgetUtils.CloneWidget(asset);

        // A connection that has never typed a filter gets empty text. The same value goes to both
        // the input and the tree, so the text shown and the filter applied stay in step.
        var treeFilter       = LeadersUiFeature.TreeFilterByConnection.GetValueOrDefault(connectionId, string.Empty);
        var filterInput      = WidgetUtils.FindById(layout, "leaders_tree_filter") as InputDefinition;
        if (filterInput is not null) filterInput.Value = treeFilter;

        // Tree
        List<TreeNodeDefinition>? filteredTreeNodes = null;
        var tree = WidgetUtils.FindById(layout, "leaders_tree") as TreeDefinition;
        if (tree is not null)
        {
            tree.FilterText = treeFilter;
            // With the Tree flag, the tree is rebuilt from world state and cached for this
            // connection. Without it, the cached nodes are cloned with the current selection
            // applied, so a selection change skips a full rebuild. If there is no cache yet, the
            // tree is rebuilt as with the flag.
            if (flags.HasFlag(LeadersUiFeature.ReloadFlags.Tree))
            {
                tree.Nodes = LeadersUiBuilders.BuildTree(context, connectionId);
                LeadersUiFeature.CachedTreeNodesByConnection[connectionId] = tree.Nodes;
            }
            else if (LeadersUiFeature.CachedTreeNodesByConnection.TryGetValue(connectionId, out var cached))
            {
                // Invalid means no leader is selected, which leaves every cloned node unselected.
                var selected = LeadersUiFeature.SelectedLeaderByConnection.GetValueOrDefault(connectionId, EntityId.Invalid);
                tree.Nodes = CloneTreeWithSelection(cached, selected);
            }
            else
            {
                tree.Nodes = LeadersUiBuilders.BuildTree(context, connectionId);
                LeadersUiFeature.CachedTreeNodesByConnection[connectionId] = tree.Nodes;
            }
            // Breadcrumbs use the same node list the tree shows. If the tree widget is absent this
            // stays null, and breadcrumbs are hidden.
            filteredTreeNodes = tree.Nodes;
        }

        PopulateBreadcrumbs(layout, filteredTreeNodes);
        // Detail panels read the selected leader themselves. The flags are passed on because the
        // Search flag decides there whether search rows are rebuilt or taken from cache.
        PopulateDetailPanels(layout, context, connectionId, flags);

        // Rename modal
        var renameModalOpen = LeadersUiFeature.RenameModalOpenByConnection.GetValueOrDefault(connectionId, false);
        // Each modal's visibility and inputs are restored from stored per-connection state, so a
        // reload keeps an open modal and any text typed into it.
        var renameText      = LeadersUiFeature.RenameTextByConnection.GetValueOrDefault(connectionId, string.Empty);
        var renameModal     = WidgetUtils.FindById(layout, "leaders_rename_modal") as ModalDefinition;
        if (renameModal  is not null) renameModal.IsVisible = renameModalOpen;
        var renameInput = WidgetUtils.FindById(layout, "leaders_rename_input") as InputDefinition;
        if (renameInput  is not null) renameInput.Value  = renameText;
        var renameConfirm = WidgetUtils.FindById(layout, "leaders_rename_confirm") as ButtonDefinition;
        // Confirm is enabled only while the modal is open and the new name has at least one
        // non-whitespace character.
        if (renameConfirm is not null) renameConfirm.IsEnabled = renameModalOpen && !string.IsNullOrWhiteSpace(renameText);

        // Assign error modal
        var assignErrorOpen = LeadersUiFeature.AssignErrorModalOpenByConnection.GetValueOrDefault(connectionId, false);
        var assignErrorText = LeadersUiFeature.AssignErrorTextByConnection.GetValueOrDefault(connectionId, string.Empty);
        var assignErrorModal = WidgetUtils.FindById(layout, "leaders_assign_error_modal") as ModalDefinition;
        if (assignErrorModal is not null) assignErrorModal.IsVisible = assignErrorOpen;
        var assignErrorLabel = WidgetUtils.FindById(layout, "leaders_assign_error_text") as LabelDefinition;
        if (assignErrorLabel is not null) assignErrorLabel.Text = assignErrorText;

        // Re-assign confirm modal
        var reassignOpen  = LeadersUiFeature.ReassignConfirmOpenByConnection.GetValueOrDefault(connectionId, false);
        var reassignModal = WidgetUtils.FindById(layout, "leaders_reassign_confirm_modal") as ModalDefinition;
        if (reassignModal is not null) reassignModal.IsVisible = reassignOpen;

        // Add rank modal
        var addRankOpen  = LeadersUiFeature.AddRankModalOpenByConnection.GetValueOrDefault(connectionId, false);
        var addRankName  = LeadersUiFeature.AddRankNameByConnection.GetValueOrDefault(connectionId, string.Empty);
        var addRankAbbrev= LeadersUiFeature.AddRankAbbrevByConnection.GetValueOrDefault(connectionId, string.Empty);
        var addRankModal = WidgetUtils.FindById(layout, "leaders_add_rank_modal") as ModalDefinition;
        if (addRankModal is not null) addRankModal.IsVisible = addRankOpen;
        var addRankNameInput = WidgetUtils.FindById(layout, "leaders_add_rank_name") as InputDefinition;
        if (addRankNameInput is not null) addRankNameInput.Value = addRankName;
        var addRankAbbrevInput = WidgetUtils.FindById(layout, "leaders_add_rank_abbrev") as InputDefinition;
        if (addRankAbbrevInput is not null) addRankAbbrevInput.Value = addRankAbbrev;
        var addRankConfirm = WidgetUtils.FindById(layout, "leaders_add_rank_confirm_btn") as ButtonDefinition;
        // Both fields must be non-blank and the modal must be open. For example, a name of
        // "Captain" with an abbreviation of " " leaves the button disabled.
        if (addRankConfirm is not null)
            addRankConfirm.IsEnabled = addRankOpen &&
                !string.IsNullOrWhiteSpace(addRankName) && !string.IsNullOrWhiteSpace(addRankAbbrev);

        // Delete rank modal
        var deleteRankOpen  = LeadersUiFeature.DeleteRankConfirmOpenByConnection.GetValueOrDefault(connectionId, false);
        var deleteRankModal = WidgetUtils.FindById(layout, "leaders_delete_rank_modal") as ModalDefinition;
        if (deleteRankModal is not null) deleteRankModal.IsVisible = deleteRankOpen;

        // The rebuilt layout is sent to this connection as the widget view "leaders".
        context.Navigation.NavigateTo(connectionId, "leaders", ViewType.Widget, layout, NavMode.Refresh);
    }

    // ── Tree helpers ──────────────────────────────────────────────────────────

    private static List<TreeNodeDefinition> CloneTreeWithSelection(
        List<TreeNodeDefinition> cached, EntityId selectedLeader)
    {
        // Selection is matched on node id in the form leader_{Id}v{Generation}. For example, Id 12
        // with generation 3 selects the node whose Id is "leader_12v3". An invalid leader gives a
        // null id, so no node is selected.
        var result = new List<TreeNodeDefinition>(cached.Count);
        var selectedId = selectedLeader != EntityId.Invalid
            ? $"leader_{selectedLeader.Id}v{selectedLeader.Generation}"
            : null;
        foreach (var c in cached)
            result.Add(CloneNode(c, selectedId));
        return result;
    }

    private static TreeNodeDefinition CloneNode(TreeNodeDefinition node, string? selectedId)
    {
        // A new node is built for each cached node so IsSelected can be set without touching the
        // cache. Only IsSelected is recomputed; every other listed field is taken from the cached
        // node as is.
        var copy = new TreeNodeDefinition
        {
            Id = node.Id, Text = node.Text, MetaText = node.MetaText,
            TooltipChildren = node.TooltipChildren, DataId = node.DataId,
            Command = node.Command, CommandPayload = node.CommandPayload,
            IsSelected    = selectedId is not null && node.Id == selectedId,
            IsExpanded    = node.IsExpanded,
            IsDraggable   = node.IsDraggable,
            IsDropTarget  = node.IsDropTarget,
            ContextMenuItems = node.ContextMenuItems
        };
        // Children are cloned recursively so a selection at any depth is found. A null or empty
        // child list leaves Children at the new node's default.
        if (node.Children is { Count: > 0 })
        {
            copy.Children = new List<TreeNodeDefinition>(node.Children.Count);
            foreach (var child in node.Children)
                copy.Children.Add(CloneNode(child, selectedId));
        }
        return copy;
    }

    // ── Breadcrumbs ───────────────────────────────────────────────────────────

    private static void PopulateBreadcrumbs(
        WidgetDefinition layout,
        List<TreeNodeDefinition>? treeNodes)
    {
        // With no breadcrumbs widget in the layout there is nothing to fill.
        if (WidgetUtils.FindById(layout, "leaders_breadcrumbs") is not BreadcrumbsDefinition breadcrumbs)
            return;
        // The path is cleared first so entries from the asset never mix with the computed path.
        breadcrumbs.Path.Clear();
        if (treeNodes is null || treeNodes.Count == 0) { breadcrumbs.IsVisible = false; return; }
        // The selected node is looked for only at the third level (category, then rank, then
        // leader). A selected node at a shallower level is ignored, and the breadcrumbs stay
        // hidden.
        var selectedLeaf = treeNodes
            .SelectMany(cat => cat.Children ?? Enumerable.Empty<TreeNodeDefinition>())
            .SelectMany(rank => rank.Children ?? Enumerable.Empty<TreeNodeDefinition>())
            .FirstOrDefault(leaf => leaf.IsSelected);
        if (selectedLeaf is null) { breadcrumbs.IsVisible = false; return; }
        breadcrumbs.IsVisible = true;
        // One crumb is added per node on the root-to-leaf path. For example, a leaf under rank R
        // under category C yields the crumbs C, R and then the leaf's text.
        foreach (var ancestor in FindTreePath(treeNodes, selectedLeaf.Id))
            breadcrumbs.Path.Add(new BreadcrumbItemDefinition { Label = ancestor.Text });
    }

    /// <summary>
    /// Depth-first search that returns the nodes from a root down to the node with targetId, both
    /// included. An empty list means the id was not found. If ids repeat, the first match in list
    /// order wins.
    /// </summary>
    private static List<TreeNodeDefinition> FindTreePath(List<TreeNodeDefinition> nodes, string targetId)
    {
        foreach (var node in nodes)
        {
            if (node.Id == targetId) return new List<TreeNodeDefinition> { node };
            if (node.Children is { Count: > 0 })
            {
                var child = FindTreePath(node.Children, targetId);
                if (child.Count > 0)
                {
                    var result = new List<TreeNodeDefinition> { node };
                    result.AddRange(child);
                    return result;
                }
            }
        }
        return new List<TreeNodeDefinition>();
    }

    // ── Detail panels (delegated to LeadersUiBuilders) ───────────────────────

    private static void PopulateDetailPanels(
        WidgetDefinition layout,
        IFeatureContext context,
        string connectionId,
        LeadersUiFeature.ReloadFlags flags)
    {
        var world    = context.World;
        var registry = context.Registry;
        // A leader counts as shown only if the stored id is valid, the entity still exists, and it
        // has a LeaderComponent. Otherwise the empty placeholder is shown and the leader-dependent
        // panels get empty content.
        var leaderId = LeadersUiFeature.SelectedLeaderByConnection.GetValueOrDefault(connectionId, EntityId.Invalid);
        var leaderEntity = leaderId == EntityId.Invalid ? null : world.GetEntity(leaderId);
        var hasLeaderComponent = leaderEntity is not null && leaderEntity.Has<LeaderComponent>();

        // The two containers are set to opposite states, so the details and the empty placeholder
        // are never both made visible.
        SetVisibility(layout, "leaders_detail_sections",
            hasLeaderComponent);
        SetVisibility(layout, "leaders_detail_empty",
            !hasLeaderComponent);

        if (WidgetUtils.FindById(layout, "leaders_profile_grid") is PropertyGridDefinition profileGrid)
            profileGrid.Sections = hasLeaderComponent
                ? LeadersUiBuilders.BuildProfileSections(world, registry, leaderId)
                : new List<PropertySection>();

        // The search panel is the only call here that takes no leader arguments, so it is filled
        // the same way whether or not a leader is shown.
        PopulateCheckboxes(layout, world, leaderId, hasLeaderComponent);
        PopulateStatsGrid(layout, world, registry, leaderId, hasLeaderComponent);
        PopulateHistoryGrid(layout, world, leaderId, hasLeaderComponent);
        PopulateAssignmentPanel(layout, world, registry, connectionId, leaderId, hasLeaderComponent);
        PopulateSearchPanel(layout, world, registry, connectionId, flags);
        PopulateActionBar(layout, world, registry, connectionId, leaderId, hasLeaderComponent);
    }

    private static void PopulateAssignmentPanel(
        WidgetDefinition layout,
        IWorld world,
        IGameRegistry registry,
        string connectionId,
        EntityId leaderId,
        bool hasLeaderComponent)
    {
        var typeOptions  = hasLeaderComponent
            ? LeadersUiBuilders.BuildAssignmentTypeOptions(world, leaderId)
            : new List<SelectOptionDefinition>();

        // The stored type is kept only if it matches an option value, ignoring case. Otherwise the
        // leader's resolved category is tried, then the first option, and finally an empty string.
        // For example, a stored "Ship" with only a "ResearchProject" option, where that is also
        // the default, ends as "ResearchProject".
        var defaultType   = hasLeaderComponent ? LeadersUiQueries.ResolveAssignmentCategory(world, leaderId) : string.Empty;
        var selectedType  = LeadersUiFeature.AssignmentTypeByConnection.GetValueOrDefault(connectionId, defaultType);

        if (!typeOptions.Any(o => string.Equals(o.Value?.ToString(), selectedType, StringComparison.OrdinalIgnoreCase)))
            selectedType = defaultType;
        if (!typeOptions.Any(o => string.Equals(o.Value?.ToString(), selectedType, StringComparison.OrdinalIgnoreCase)))
            selectedType = typeOptions.FirstOrDefault()?.Value?.ToString() ?? string.Empty;
        // The corrected type is written back, so PopulateActionBar, which runs later, reads a type
        // that is actually offered.
        LeadersUiFeature.AssignmentTypeByConnection[connectionId] = selectedType;

        if (WidgetUtils.FindById(layout, "leaders_assignment_type_select") is SelectDefinition typeSelect)
        {
            typeSelect.Options   = typeOptions;
            typeSelect.Value     = selectedType;
            // The select is disabled when no leader is shown or there is no option to pick.
            typeSelect.IsEnabled = hasLeaderComponent && typeOptions.Count > 0;
        }

        var eligibleOnly  = LeadersUiFeature.EligibleOnlyByConnection.GetValueOrDefault(connectionId, false);
        var availableOnly = LeadersUiFeature.AvailableOnlyByConnection.GetValueOrDefault(connectionId, false);

        if (WidgetUtils.FindById(layout, "leaders_eligible_only") is CheckboxDefinition eo)
            eo.IsChecked = eligibleOnly;
        if (WidgetUtils.FindById(layout, "leaders_available_only") is CheckboxDefinition ao)
            ao.IsChecked = availableOnly;

        var rows = hasLeaderComponent
            ? LeadersUiBuilders.BuildAssignmentRows(world, registry, leaderId, selectedType, eligibleOnly, availableOnly)
            : new List<Dictionary<string, object?>>();

        if (WidgetUtils.FindById(layout, "leaders_assignment_grid") is DataGridDefinition grid)
        {
            grid.Rows = rows;
            // The grid is given the stored target's row key to mark as selected, if a target is
            // stored.
            var preselected = LeadersUiFeature.AssignmentTargetByConnection.GetValueOrDefault(connectionId, EntityId.Invalid);
            grid.SelectedKey = preselected != EntityId.Invalid
                ? LeadersUiBuilders.CreateEntityRowKey(preselected)
                : null;
        }

        // If no current row carries the stored target, the target is reset to Invalid.
        // PopulateActionBar runs later, so it then keeps Assign disabled for a target that is no
        // longer listed.
        var selectedTarget = LeadersUiFeature.AssignmentTargetByConnection.GetValueOrDefault(connectionId, EntityId.Invalid);
        if (!rows.Any(row => LeadersUiEntityIdCodec.TryGetRowEntityId(row) is { } tid
                          && LeadersUiEntityIdCodec.EntityIdEquals(tid, selectedTarget)))
            LeadersUiFeature.AssignmentTargetByConnection[connectionId] = EntityId.Invalid;
    }

    private static void PopulateSearchPanel(
        WidgetDefinition layout,
        IWorld world,
        IGameRegistry registry,
        string connectionId,
        LeadersUiFeature.ReloadFlags flags)
    {
        // A stored 0 for a rank or sort slot means nothing chosen, which is shown as an empty
        // select value.
        var searchType  = LeadersUiFeature.SearchTypeByConnection.GetValueOrDefault(connectionId, string.Empty);
        var minRank     = LeadersUiFeature.SearchMinRankByConnection.GetValueOrDefault(connectionId, 0);
        var maxRank     = LeadersUiFeature.SearchMaxRankByConnection.GetValueOrDefault(connectionId, 0);
        var sort1       = LeadersUiFeature.SearchSort1ByConnection.GetValueOrDefault(connectionId, 0);
        var sort2       = LeadersUiFeature.SearchSort2ByConnection.GetValueOrDefault(connectionId, 0);
        var sort3       = LeadersUiFeature.SearchSort3ByConnection.GetValueOrDefault(connectionId, 0);
        var sort4       = LeadersUiFeature.SearchSort4ByConnection.GetValueOrDefault(connectionId, 0);

        if (WidgetUtils.FindById(layout, "leaders_search_type_select") is SelectDefinition typeSelect)
        {
            typeSelect.Options = LeadersUiBuilders.BuildSearchTypeOptions();
            typeSelect.Value   = searchType;
        }

        // An empty or unrecognised search type parses to null. Rank and sort options are then
        // built for a null type.
        LeaderType? selectedType = Enum.TryParse<LeaderType>(searchType, out var parsed) ? parsed : null;
        var rankOptions = LeadersUiBuilders.BuildRankOptions(world, registry, selectedType);
        // isScientist is also true when no type is chosen, so the rank range is disabled both for
        // no type and for Scientist.
        var isScientist = !selectedType.HasValue || selectedType.Value == LeaderType.Scientist;

        if (WidgetUtils.FindById(layout, "leaders_search_min_rank_select") is SelectDefinition minSelect)
        {
            minSelect.Options   = rankOptions;
            // Invariant culture keeps the number free of any culture-specific formatting.
            minSelect.Value     = minRank > 0 ? minRank.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            minSelect.IsEnabled = !isScientist;
        }
        if (WidgetUtils.FindById(layout, "leaders_search_max_rank_select") is SelectDefinition maxSelect)
        {
            maxSelect.Options   = rankOptions;
            maxSelect.Value     = maxRank > 0 ? maxRank.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            maxSelect.IsEnabled = !isScientist;
        }

        var sortOptions = LeadersUiBuilders.BuildSortBonusOptions(selectedType);
        // All four sort selects are disabled until a concrete leader type is chosen.
        bool sortsDisabled = selectedType is null;
        foreach (var (widgetId, currentVal) in new[]
        {
            ("leaders_search_sort1_select", sort1),
            ("leaders_search_sort2_select", sort2),
            ("leaders_search_sort3_select", sort3),
            ("leaders_search_sort4_select", sort4)
        })
        {
            if (WidgetUtils.FindById(layout, widgetId) is SelectDefinition sortSelect)
            {
                sortSelect.Options   = sortOptions;
                sortSelect.Value     = currentVal > 0 ? currentVal.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                sortSelect.IsEnabled = !sortsDisabled;
            }
        }

        // Bonus columns come from the positive sort ids, with duplicates removed and slot order
        // kept, dropping ids the registry does not return. For example, sorts 5, 0, 5, 9 give ids
        // 5 then 9, with column keys "bonus_5" and "bonus_9".
        var activeBonusIds = new[] { sort1, sort2, sort3, sort4 }
            .Where(id => id > 0).Distinct().ToList()
            .Select(id => LeaderBonusTypeRegistry.Get(id))
            .Where(d => d is not null).Select(d => d!)
            .Select(d => (d.Id, $"bonus_{d.Id}", d.Name))
            .ToList();

        if (WidgetUtils.FindById(layout, "leaders_search_grid") is DataGridDefinition searchGrid)
        {
            // Columns are rebuilt on every reload to match the active bonuses. Rows are rebuilt
            // only with the Search flag; otherwise cached rows are reused. With no cache, the grid
            // keeps whatever rows the asset already had.
            searchGrid.Columns = LeadersUiBuilders.BuildSearchColumns(activeBonusIds);
            if (flags.HasFlag(LeadersUiFeature.ReloadFlags.Search))
            {
                var rows = LeadersUiBuilders.BuildSearchRows(world, registry, searchType, minRank, maxRank, activeBonusIds);
                searchGrid.Rows = rows;
                LeadersUiFeature.CachedSearchRowsByConnection[connectionId] = rows;
            }
            else if (LeadersUiFeature.CachedSearchRowsByConnection.TryGetValue(connectionId, out var cachedRows))
                searchGrid.Rows = cachedRows;
        }
    }

    private static void PopulateActionBar(
        WidgetDefinition layout,
        IWorld world,
        IGameRegistry registry,
        string connectionId,
        EntityId selectedLeaderId,
        bool hasLeaderComponent)
    {
        // The entity and its components are read only when a leader is shown. Rename, auto-rename
        // and retire need an active leader that is neither retired nor deceased.
        var entity    = hasLeaderComponent ? world.GetEntity(selectedLeaderId) : null;
        var leader    = hasLeaderComponent && entity?.Has<LeaderComponent>() is true
            ? entity.Get<LeaderComponent>() : default;
        var isActive  = hasLeaderComponent && leader.IsActive;
        var lifecycle = hasLeaderComponent && entity?.Has<LeaderLifecycleComponent>() is true
            ? entity.Get<LeaderLifecycleComponent>() : default;
        var isTerminal = hasLeaderComponent && (lifecycle.IsRetired || lifecycle.IsDeceased);

        if (WidgetUtils.FindById(layout, "leaders_btn_rename") is ButtonDefinition btnRename)
            btnRename.IsEnabled = isActive && !isTerminal;
        if (WidgetUtils.FindById(layout, "leaders_btn_auto_rename") is ButtonDefinition btnAutoRename)
            btnAutoRename.IsEnabled = isActive && !isTerminal;

        if (WidgetUtils.FindById(layout, "leaders_btn_assign") is ButtonDefinition btnAssign)
        {
            var sel  = LeadersUiFeature.AssignmentTargetByConnection.GetValueOrDefault(connectionId, EntityId.Invalid);
            var type = LeadersUiFeature.AssignmentTypeByConnection.GetValueOrDefault(connectionId, string.Empty);
            // Assign also needs a stored target that passes CanAssignSelectedTarget for the
            // current assignment type.
            var valid= sel != EntityId.Invalid && CanAssignSelectedTarget(world, selectedLeaderId, type, sel);
            btnAssign.IsEnabled = isActive && !isTerminal && valid;
        }
        if (WidgetUtils.FindById(layout, "leaders_btn_unassign") is ButtonDefinition btnUnassign)
        {
            var assign = isActive && entity?.Has<LeaderAssignmentComponent>() is true
                ? entity.Get<LeaderAssignmentComponent>().CurrentAssignment : EntityId.Invalid;
            // Unassign is enabled only for an active leader whose current assignment is neither
            // Invalid nor an id of 0.
            btnUnassign.IsEnabled = assign != EntityId.Invalid && assign.Id != 0;
        }
        if (WidgetUtils.FindById(layout, "leaders_btn_retire") is ButtonDefinition btnRetire)
            btnRetire.IsEnabled = isActive && !isTerminal;

        // Auto-rename-all needs only that some leader is shown, not that it is active.
        if (WidgetUtils.FindById(layout, "leaders_btn_auto_rename_all") is ButtonDefinition btnAutoAll)
            btnAutoAll.IsEnabled = hasLeaderComponent;

        // Rank management
        var selectedRankType = LeadersUiFeature.SelectedRankTypeByConnection.ContainsKey(connectionId)
            ? LeadersUiFeature.SelectedRankTypeByConnection.GetValueOrDefault(connectionId, LeaderType.Scientist)
            : LeaderType.Scientist;
        // The rank type defaults to Scientist when none is stored. Only naval and ground commander
        // ranks can be added or deleted.
        var canEditRank = selectedRankType == LeaderType.NavalCommander
                       || selectedRankType == LeaderType.GroundForceCommander;

        if (WidgetUtils.FindById(layout, "leaders_btn_add_rank") is ButtonDefinition btnAddRank)
            btnAddRank.IsEnabled = canEditRank;
        if (WidgetUtils.FindById(layout, "leaders_btn_delete_rank") is ButtonDefinition btnDeleteRank)
            btnDeleteRank.IsEnabled = canEditRank;

        // Update delete confirmation text.
        if (LeadersUiFeature.DeleteRankConfirmOpenByConnection.GetValueOrDefault(connectionId, false) && canEditRank)
        {
            // The confirmation text is refreshed only while the delete modal is open and the type
            // is editable; otherwise the label keeps its asset text.
            var selectedLevel = LeadersUiFeature.SelectedRankLevelByConnection.GetValueOrDefault(connectionId, 0);
            var rankLabel     = LeadersUiQueries.ResolveRankTitleFromSelection(world, registry, connectionId, selectedRankType, selectedLevel);
            if (WidgetUtils.FindById(layout, "leaders_delete_rank_text") is LabelDefinition deleteRankText)
                deleteRankText.Text = $"Are you sure you wish to delete the rank '{rankLabel}'? All commanders with this rank will be lost.";
        }
    }

    private static void PopulateCheckboxes(
        WidgetDefinition layout,
        IWorld world,
        EntityId leaderId,
        bool hasLeaderComponent)
    {
        // Both flags stay unchecked when no leader is shown or the leader has no profile
        // component.
        var storyCharacter = false;
        var doNotPromote   = false;
        if (hasLeaderComponent && world.GetEntity(leaderId) is { } le && le.Has<LeaderProfileComponent>())
        {
            var profile    = le.Get<LeaderProfileComponent>();
            storyCharacter = profile.StoryCharacter;
            doNotPromote   = profile.DoNotPromote;
        }
        if (WidgetUtils.FindById(layout, "leaders_story_character") is CheckboxDefinition sc)
            sc.IsChecked = storyCharacter;
        if (WidgetUtils.FindById(layout, "leaders_do_not_promote") is CheckboxDefinition dnp)
            dnp.IsChecked = doNotPromote;

        var autoAssign = false;
        // Auto-assign is read from the player's race, whatever leader is selected. A race id of 0
        // skips the lookup and leaves the box unchecked.
        var playerRaceId = LeadersUiQueries.ResolvePlayerRaceId(world);
        if (playerRaceId != 0)
        {
            // The race entity is addressed by its id with generation 0.
            var raceEntityId = new EntityId((int)playerRaceId, 0);
            if (world.GetEntity(raceEntityId) is { } raceEntity && raceEntity.Has<RaceAutoAssignComponent>())
                autoAssign = raceEntity.Get<RaceAutoAssignComponent>().AutoAssignCommanders;
        }
        if (WidgetUtils.FindById(layout, "leaders_auto_assign") is CheckboxDefinition aa)
            aa.IsChecked = autoAssign;
    }

    private static void PopulateStatsGrid(
        WidgetDefinition layout,
        IWorld world,
        IGameRegistry registry,
        EntityId leaderId,
        bool hasLeaderComponent)
    {
        // With no stats grid in the layout there is nothing to fill.
        if (WidgetUtils.FindById(layout, "leaders_stats_grid") is not PropertyGridDefinition statsGrid)
            return;
        statsGrid.Sections = hasLeaderComponent
            ? LeadersUiBuilders.BuildStatsAndAttributesSections(world, registry, leaderId)
            : new List<PropertySection>();
    }

    private static void PopulateHistoryGrid(
        WidgetDefinition layout,
        IWorld world,
        EntityId leaderId,
        bool hasLeaderComponent)
    {
        if (WidgetUtils.FindById(layout, "leaders_history_grid") is not DataGridDefinition historyGrid)
            return;
        if (!hasLeaderComponent) { historyGrid.Rows = new List<Dictionary<string, object?>>(); return; }
        // Ids are normalized on both sides before they are compared, so entries match whenever
        // NormalizeEntityId treats the two ids as equal.
        var normalizedId = LeadersUiEntityIdCodec.NormalizeEntityId(leaderId);
        var entries = new List<(double GameTimeSeconds, string Date, string Event)>();
        var startDate = GameTimeHelper.GetSimulationStartDate(world);
        // Every history entry in the world is visited and filtered down to this leader.
        world.ForEach<LeaderHistoryEntryComponent>((_, ref entry) =>
        {
            if (LeadersUiEntityIdCodec.NormalizeEntityId(entry.LeaderId) != normalizedId) return;
            // A game time of 0 shows a dash. Other times are seconds counted from 1 Jan of the
            // game's starting year, so in a 2050 game 86400 is shown as "2 Jan 2050". The format
            // uses the current culture's month names.
            var humanDate = entry.GameTimeSeconds == 0d
                ? "—"
                : startDate.AddSeconds(entry.GameTimeSeconds).ToString("d MMM yyyy");
            entries.Add((entry.GameTimeSeconds, humanDate, entry.EventText.ToString()));
        });
        // Rows are ordered newest first by raw game seconds, not by the formatted date text.
        // Entries with time 0, shown as a dash, come after any positive time.
        var rows = entries
            .OrderByDescending(e => e.GameTimeSeconds)
            .Select(e => new Dictionary<string, object?> { ["date"] = e.Date, ["event"] = e.Event })
            .ToList();
        historyGrid.Rows = rows;
    }

    /// <summary>
    /// Maps leader types to display names. Values not listed fall back to the enum's own name.
    /// </summary>
    private static string GetSingularTypeName(LeaderType type) => type switch
    {
        LeaderType.NavalCommander       => "Naval Commander",
        LeaderType.GroundForceCommander => "Ground Commander",
        LeaderType.Scientist            => "Scientist",
        LeaderType.CivilianAdministrator=> "Administrator",
        _                               => type.ToString()
    };

    // ── Assignment validation ─────────────────────────────────────────────────

    private static bool CanAssignSelectedTarget(
        IWorld world, EntityId leaderId, string selectedType, EntityId targetId)
    {
        // Rule order matters. The commandant type is checked first for any leader type, then
        // scientists on research projects, then targets with LeaderAssignmentTargetComponent, and
        // ships last. A missing leader or target, or a target with neither component, is refused.
        var leaderEntity = world.GetEntity(leaderId);
        if (leaderEntity is null || !leaderEntity.Has<LeaderComponent>()) return false;
        var leaderType = leaderEntity.Get<LeaderComponent>().Type;

        // The match ignores case, so "academy commandant" also takes this branch.
        if (string.Equals(selectedType, "Academy Commandant", StringComparison.OrdinalIgnoreCase))
            return CanAssignAsCommandant(world, leaderId, targetId);

        if (leaderType == LeaderType.Scientist
            && string.Equals(selectedType, "ResearchProject", StringComparison.OrdinalIgnoreCase))
            return ScientistAssignmentSystem.CanAssignScientist(world, leaderId, targetId, out _);

        var targetEntity = world.GetEntity(targetId);
        if (targetEntity is null) return false;
        if (targetEntity.Has<LeaderAssignmentTargetComponent>())
            return LeaderAssignmentSystem.CanAssignTo(world, leaderId, targetId);
        return targetEntity.Has<Torlavan4X.Core.Features.Ship.Components.ShipInstance>()
            && CanAssignToShip(world, leaderId, targetId, leaderType, selectedType);
    }

    /// <summary>
    /// Requires an active leader not already assigned to this colony, on a colony with an academy
    /// component and a positive academy count. Scientists need an administration rating of at least
    /// the academy count; other leaders need a rank level of at most that count. For example, with
    /// 3 academies a scientist rated 2 fails, while a rank-2 commander passes.
    /// </summary>
    private static bool CanAssignAsCommandant(IWorld world, EntityId leaderId, EntityId colonyId)
    {
        var lEntity = world.GetEntity(leaderId);
        if (lEntity is null || !lEntity.Has<LeaderComponent>() || !lEntity.Has<LeaderAssignmentComponent>()) return false;
        ref var l = ref lEntity.Get<LeaderComponent>();
        if (!l.IsActive) return false;
        if (lEntity.Get<LeaderAssignmentComponent>().CurrentAssignment == colonyId) return false;
        var cEntity = world.GetEntity(colonyId);
        if (cEntity is null || !cEntity.Has<Torlavan4X.Core.Features.Academy.Components.ColonyAcademyComponent>()) return false;
        // A colony without the industry capacity component counts as having 0 academies, and is
        // then refused.
        var academyCount = cEntity.Has<Torlavan4X.Core.Features.Industry.Components.ColonyIndustryCapacityComponent>()
            ? cEntity.Get<Torlavan4X.Core.Features.Industry.Components.ColonyIndustryCapacityComponent>().AcademyCount
            : 0;
        if (academyCount <= 0) return false;
        if (l.Type == LeaderType.Scientist)
        {
            if (!lEntity.Has<LeaderSkillsComponent>()) return false;
            return lEntity.Get<LeaderSkillsComponent>().AdministrationRating >= academyCount;
        }
        return l.RankLevel <= academyCount;
    }

    private static bool CanAssignToShip(
        IWorld world, EntityId leaderId, EntityId shipId,
        LeaderType leaderType, string selectedType)
    {
        // Only naval and ground commanders can go to ships, and a ship the leader already holds as
        // its current assignment is refused.
        if (leaderType != LeaderType.NavalCommander && leaderType != LeaderType.GroundForceCommander)
            return false;
        var lEntity = world.GetEntity(leaderId);
        if (lEntity is null) return false;
        if (lEntity.Has<LeaderAssignmentComponent>()
            && lEntity.Get<LeaderAssignmentComponent>().CurrentAssignment == shipId) return false;
        return true;
    }

    /// <summary>
    /// A widget missing from the layout is skipped without error.
    /// </summary>
    private static void SetVisibility(WidgetDefinition layout, string id, bool isVisible)
    {
        if (WidgetUtils.FindById(layout, id) is { } w)
            w.IsVisible = isVisible;
    }
}
