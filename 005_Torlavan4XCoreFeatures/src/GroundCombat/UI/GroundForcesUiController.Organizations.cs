/*
 * Backs the Ground Forces organization and unit-series views. Command handlers take the
 * per-connection session state from GetOrCreateGroundForcesState, change it or the world, and most
 * then call Reload, which redraws the layout through PopulateOrganizationsTab and the tree
 * builders. Modal workflows run in the order open, edit, then confirm or cancel: the open handler
 * seeds draft fields, the edit handlers write them without a reload, and the confirm handler reads
 * them back and applies them. Construction and instant build act only on a root organization node
 * and the colony picked in the colony select, and instant build spends the race's stored build
 * points. The series builders turn unit-series links into tree nodes and keep the selected series
 * and link valid for the viewer's race.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Owns all Ground Forces UI state transitions, organization tree manipulation,
/// and unit series management.
/// </summary>
internal sealed partial class GroundForcesUiController
{
    // ─── Tab population ──────────────────────────────────────────────────────

    private void PopulateOrganizationsTab(
        WidgetDefinition layout,
        IWorld world,
        GroundForcesSessionState state,
        EntityId viewerRaceId)
    {
        // Both trees are built from the world for the viewer's race, with the selected node id
        // passed along. Each widget below is looked up by id and skipped when the layout lacks it.
        var (orgTree, templateTree) = GroundOrganizationSupport.BuildTrees(world, viewerRaceId, state.SelectedOrgNodeId);

        if (WidgetUtils.FindById(layout, "gf_org_tree") is TreeDefinition orgTreeWidget)
            orgTreeWidget.Nodes = orgTree;

        if (WidgetUtils.FindById(layout, "gf_org_template_tree") is TreeDefinition templateTreeWidget)
            templateTreeWidget.Nodes = templateTree;

        if (WidgetUtils.FindById(layout, "gf_org_summary") is PropertyGridDefinition summaryGrid)
            summaryGrid.Sections = GroundOrganizationSupport.BuildSummary(world, state.SelectedOrgNodeId);

        if (WidgetUtils.FindById(layout, "gf_org_colony_select") is SelectDefinition colonySelect)
        {
            // Option values are colony entity ids written in invariant culture, the same form
            // SetOrgColony parses back with long.TryParse.
            var colonies = GroundOrganizationSupport.GetGfccColonies(world, viewerRaceId);
            colonySelect.Options = colonies.Select(c => new SelectOptionDefinition
            {
                Value = c.Id.Id.ToString(CultureInfo.InvariantCulture),
                Label = c.Name
            }).ToList();
            // The first colony shown is the one construct and instant build use until another is picked.
            if (state.SelectedOrgColonyId == EntityId.Invalid && colonies.Count > 0)
                state.SelectedOrgColonyId = colonies[0].Id;
            // The value is written even when no colony exists, in which case the state still holds
            // EntityId.Invalid.
            colonySelect.Value = state.SelectedOrgColonyId.Id.ToString(CultureInfo.InvariantCulture);
        }

        // C3 — checkbox states
        SetCheckboxValue(layout, "gf_org_enter_names", state.OrgEnterNames);
        SetCheckboxValue(layout, "gf_org_priority",     state.OrgPriority);

        // Create org modal
        if (WidgetUtils.FindById(layout, "gf_create_org_modal") is ModalDefinition createModal)
            createModal.IsVisible = state.OrgCreateModalOpen;
        // The draft name is pushed into the input on every redraw, so reopening the modal shows
        // the text OpenCreateOrg just set.
        SetInputValue(layout, "gf_create_org_name", state.DraftOrgNodeName);

        // C7 — field position modal
        if (WidgetUtils.FindById(layout, "gf_org_field_position_modal") is ModalDefinition fieldPosModal)
            fieldPosModal.IsVisible = state.OrgFieldPositionModalOpen;
        // The enum is written as its name, which is the form SetOrgFieldPositionValue reads back
        // with Enum.TryParse.
        SetInputValue(layout, "gf_org_field_position_value", state.DraftOrgFieldPosition.ToString());
        // These three boxes mirror the flags that ToggleOrgFieldPositionFlag writes by index 0, 1
        // and 2.
        SetCheckboxValue(layout, "gf_org_field_position_subordinates",          state.OrgFieldPositionSubordinates);
        SetCheckboxValue(layout, "gf_org_field_position_only_subordinates",     state.OrgFieldPositionOnlySubordinates);
        SetCheckboxValue(layout, "gf_org_field_position_all_same_template",    state.OrgFieldPositionAllSameTemplate);
    }

    // ─── Selection commands ──────────────────────────────────────────────────

    private void SelectOrgNode(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Session state is kept per connection, so selections and drafts made by one client do not
        // change another's view.
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A payload without a readable entityId clears the selection instead of keeping the old
        // one.
        state.SelectedOrgNodeId = UiPayloadParser.TryGetEntityIdProperty(payload, "entityId") ?? EntityId.Invalid;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void SetOrgColony(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var selected = UiPayloadParser.TryParseSelectValue(payload);
        // A missing or non-numeric value clears the colony, and construct and instant build then
        // stop with a status message. There is no reload because the select already shows the
        // user's pick.
        state.SelectedOrgColonyId = long.TryParse(selected, out long colId)
            ? new EntityId(colId) : EntityId.Invalid;
        // No reload needed for select-only change.
    }

    private void ToggleOrgEnterNames(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A payload whose checked state cannot be read counts as unchecked. The flag is later
        // passed to both construct and instant build.
        state.OrgEnterNames = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    // ─── Create organization modal ───────────────────────────────────────────

    private void OpenCreateOrg(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Opening the modal always resets the draft name, so text typed before a cancel is not
        // carried over.
        state.DraftOrgNodeName = "New Organization";
        state.OrgCreateModalOpen = true;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void SetCreateOrgName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Null input becomes an empty string, which ConfirmCreateOrg rejects after trimming.
        state.DraftOrgNodeName = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        // No reload — input-display only.
    }

    private void ConfirmCreateOrg(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        string name = state.DraftOrgNodeName.Trim();
        // The modal closes before validation, so an empty name still dismisses it and the error
        // appears only as status text.
        state.OrgCreateModalOpen = false;
        if (name.Length == 0)
        {
            SetStatus(state, "Organization name cannot be empty.");
            Reload(context, ctx.ConnectionId, NavMode.Clickable);
            return;
        }

        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        EntityId parentId = state.SelectedOrgNodeId != EntityId.Invalid ? state.SelectedOrgNodeId : EntityId.Invalid;
        // The new container gets the selected node as parent, or EntityId.Invalid when nothing is
        // selected. It then becomes the selection, so follow-up commands act on it.
        var newNodeId = GroundOrganizationSupport.CreateContainerNode(context.World, viewerRaceId, parentId, name);
        state.SelectedOrgNodeId = newNodeId;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void CancelCreateOrg(IFeatureContext context, CommandContext ctx)
    {
        // Cancel leaves DraftOrgNodeName as typed, and OpenCreateOrg overwrites it on the next
        // open.
        GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId).OrgCreateModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    // ─── C7: Set Field Position ──────────────────────────────────────────────

    private void OpenOrgFieldPosition(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // With no selection the modal is not opened and the reload only redraws.
        if (state.SelectedOrgNodeId == EntityId.Invalid) { Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var entity = context.World.GetEntity(state.SelectedOrgNodeId);
        // A missing or non-organization entity leaves the previous draft position in place, while
        // the three scope flags below are still reset.
        if (entity is not null && entity.Has<GroundOrganizationNode>())
            state.DraftOrgFieldPosition = entity.Get<GroundOrganizationNode>().FieldPosition;
        state.OrgFieldPositionSubordinates = false;
        state.OrgFieldPositionOnlySubordinates = false;
        state.OrgFieldPositionAllSameTemplate = false;
        state.OrgFieldPositionModalOpen = true;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void SetOrgFieldPositionValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var selected = UiPayloadParser.TryParseSelectValue(payload);
        // Text that is not a GroundFieldPosition name leaves the draft unchanged.
        if (Enum.TryParse<GroundFieldPosition>(selected, out var fp))
            state.DraftOrgFieldPosition = fp;
        // No reload — select-only change.
    }

    private void ToggleOrgFieldPositionFlag(IFeatureContext context, CommandContext ctx, object payload, int flag)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        bool val = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;
        // Flag 0 is the subordinates box, 1 the only-subordinates box and 2 the same-template box,
        // and any other number is ignored. The three are stored independently, so more than one
        // can be set.
        switch (flag)
        {
            case 0: state.OrgFieldPositionSubordinates = val; break;
            case 1: state.OrgFieldPositionOnlySubordinates = val; break;
            case 2: state.OrgFieldPositionAllSameTemplate = val; break;
        }
        // No reload — checkbox-only change.
    }

    private void ConfirmOrgFieldPosition(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Closing first means every exit path, including the no-selection one, dismisses the
        // modal.
        state.OrgFieldPositionModalOpen = false;
        if (state.SelectedOrgNodeId == EntityId.Invalid) { Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }

        var nodeId = state.SelectedOrgNodeId;
        var position = state.DraftOrgFieldPosition;
        // Either subordinate box makes the first SetFieldPosition call run with
        // includeSubordinates true.
        bool includeSubordinates = state.OrgFieldPositionSubordinates || state.OrgFieldPositionOnlySubordinates;

        var selectedNode = context.World.GetEntity(nodeId);
        // The selected node's own position is read before any change, so the only-subordinates
        // case can put it back afterwards.
        GroundFieldPosition? originalPosition = selectedNode is not null && selectedNode.Has<GroundOrganizationNode>()
            ? selectedNode.Get<GroundOrganizationNode>().FieldPosition : (GroundFieldPosition?)null;
        GroundOrganizationSupport.SetFieldPosition(context.World, nodeId, position, includeSubordinates);
        // Traced cases: with neither box, both calls pass false for the node alone. With
        // subordinates, the first call passes true and the second sets the node again. With
        // only-subordinates, the first call passes true and then the node's own field is restored
        // to originalPosition.
        if (!state.OrgFieldPositionOnlySubordinates)
            GroundOrganizationSupport.SetFieldPosition(context.World, nodeId, position, false);
        else if (originalPosition is not null)
            selectedNode!.Get<GroundOrganizationNode>().FieldPosition = originalPosition.Value;

        // This pass touches every GroundOrganizationNode in the world that uses the same formation
        // template, with no filter by race or tree. When the selected node has no template
        // (EntityId.Invalid), the pass is skipped, so nodes without a template are not all changed
        // together.
        if (state.OrgFieldPositionAllSameTemplate)
        {
            var entity = context.World.GetEntity(nodeId);
            if (entity is not null && entity.Has<GroundOrganizationNode>())
            {
                var templateId = entity.Get<GroundOrganizationNode>().FormationTemplateEntityId;
                if (templateId != EntityId.Invalid)
                    context.World.ForEach<GroundOrganizationNode>((id, ref node) =>
                        { if (node.FormationTemplateEntityId == templateId) node.FieldPosition = position; });
            }
        }
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void CancelOrgFieldPosition(IFeatureContext context, CommandContext ctx)
    {
        GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId).OrgFieldPositionModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    // ─── Delete & Construct & Instant ────────────────────────────────────────

    private void DeleteOrgNode(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedOrgNodeId == EntityId.Invalid) { Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        // The selection is cleared afterwards so later commands do not use the id just passed to
        // DeleteNode.
        GroundOrganizationSupport.DeleteNode(context.World, state.SelectedOrgNodeId);
        state.SelectedOrgNodeId = EntityId.Invalid;
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void ConstructOrg(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Three guards run in turn: a node must be selected, it must still be an organization node
        // with no parent, and a colony must be chosen. Each failure sets a status and reloads
        // without building.
        if (state.SelectedOrgNodeId == EntityId.Invalid) { SetStatus(state, "Select an organization node first."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var nodeEntity = context.World.GetEntity(state.SelectedOrgNodeId);
        if (nodeEntity is null || !nodeEntity.Has<GroundOrganizationNode>() || nodeEntity.Get<GroundOrganizationNode>().ParentOrganizationNodeEntityId != EntityId.Invalid)
        { SetStatus(state, "Only root organization nodes can be used as the basis for construction."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var colonyId = state.SelectedOrgColonyId;
        if (colonyId == EntityId.Invalid) { SetStatus(state, "Select a colony with a ground force construction complex."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        // The enter-names flag goes in as its own argument, while the names list is passed as
        // null.
        var (taskCount, errMsg) = GroundOrganizationSupport.ConstructOrganization(
            context.World, state.SelectedOrgNodeId, colonyId, state.OrgEnterNames, names: null);
        string col = ResolveEntityName(context.World, colonyId);
        // An error message from ConstructOrganization replaces the success text. Otherwise the
        // text reads, for example, "3 training task(s) queued at" followed by the colony name.
        SetStatus(state, errMsg ?? $"{taskCount} training task(s) queued at {col}.");
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void InstantOrg(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // The guards match ConstructOrg, so the same node and colony rules apply to instant build.
        if (state.SelectedOrgNodeId == EntityId.Invalid) { SetStatus(state, "Select an organization node first."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var nodeEntity = context.World.GetEntity(state.SelectedOrgNodeId);
        if (nodeEntity is null || !nodeEntity.Has<GroundOrganizationNode>() || nodeEntity.Get<GroundOrganizationNode>().ParentOrganizationNodeEntityId != EntityId.Invalid)
        { SetStatus(state, "Only root organization nodes can be used as the basis for construction."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var colonyId = state.SelectedOrgColonyId;
        if (colonyId == EntityId.Invalid) { SetStatus(state, "Select a colony with a ground force construction complex."); Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var raceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        // Build points are read from the race, handed to InstantOrganization by ref, and written
        // back, so the remaining balance persists between commands.
        double bp = ResolveInstantBuildPoints(context.World, raceId);
        var (orgCreatedCount, totalCost, errMsg) = GroundOrganizationSupport.InstantOrganization(
            context.World, state.SelectedOrgNodeId, colonyId, state.OrgEnterNames, null, ref bp);
        // The write-back runs whether or not an error is reported, so any change
        // InstantOrganization made to bp is kept. A race without RaceStartingResourcesComponent is
        // skipped here.
        ApplyInstantBuildPoints(context.World, raceId, bp);
        // totalCost is rounded to one decimal for display, so 123.46 shows as 123.5.
        SetStatus(state, errMsg ?? $"Instantly created {orgCreatedCount} formation(s) ({Math.Round(totalCost,1)} BP).");
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    private void OrgDrop(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // The drop payload must be a JSON object with string nodeId and targetId properties.
        // Anything else only redraws.
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) { Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        string? dragSrc = el.TryGetProperty("nodeId",  out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        string? dropTgt = el.TryGetProperty("targetId", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        // Both ids must parse through TryParseOrgNodeId, so drops whose source or target it does
        // not accept are ignored.
        if (!GroundOrganizationSupport.TryParseOrgNodeId(dragSrc, out long srcId) ||
            !GroundOrganizationSupport.TryParseOrgNodeId(dropTgt, out long tgtId))
        { Reload(context, ctx.ConnectionId, NavMode.Clickable); return; }
        var warn = GroundOrganizationSupport.ApplyDrag(context.World, new EntityId(srcId), new EntityId(tgtId));
        // A non-null string from ApplyDrag opens the shared warning modal with that text.
        if (warn is not null) { state.WarnModalOpen = true; state.WarnModalMessage = warn; }
        Reload(context, ctx.ConnectionId, NavMode.Clickable);
    }

    // ─── Build-point helpers ─────────────────────────────────────────────────

    private double ResolveInstantBuildPoints(IWorld world, EntityId raceId)
    {
        var race = world.GetEntity(raceId);
        // A missing race or component yields 0, so instant build then starts with no points.
        return race is not null && race.Has<RaceStartingResourcesComponent>()
            ? race.Get<RaceStartingResourcesComponent>().GroundCombatInstantBuildPoints : 0.0;
    }
    private void ApplyInstantBuildPoints(IWorld world, EntityId raceId, double value)
    {
        var race = world.GetEntity(raceId);
        if (race is not null && race.Has<RaceStartingResourcesComponent>())
            race.Get<RaceStartingResourcesComponent>().GroundCombatInstantBuildPoints = value;
    }

    // ─── Series Tree ─────────────────────────────────────────────────────────

    private List<TreeNodeDefinition> BuildSeriesTree(IWorld world, EntityId viewerRaceId, GroundForcesSessionState state)
    {
        // Builds one root node per series of the viewer's race, each holding one child per class
        // link in that series.
        var nodes = new List<TreeNodeDefinition>();

        foreach (var (seriesId, _) in _unitSeriesSystem.GetSeriesForRace(world, viewerRaceId))
        {
            // Series nodes accept drops but cannot be dragged, and they start expanded. The shared
            // select command tells a series from a link by the kind field in the payload.
            var seriesNode = new TreeNodeDefinition
            {
                Id = SeriesNodeId(seriesId),
                Text = ResolveEntityName(world, seriesId),
                Command = "ground.forces.select_series_node",
                CommandPayload = new { kind = "series", entityId = seriesId.Id },
                IsSelected = seriesId == state.SelectedSeriesEntityId,
                IsDropTarget = true,
                IsExpanded = true,
                Children = new List<TreeNodeDefinition>()
            };

            foreach (var (linkId, link) in _unitSeriesSystem.GetLinksForSeries(world, seriesId))
            {
                seriesNode.Children!.Add(new TreeNodeDefinition
                {
                    Id = LinkNodeId(linkId),
                    Text = ResolveEntityName(world, link.ClassDefEntityId) + "  (P" + link.Priority.ToString(CultureInfo.InvariantCulture) + ")",
                    Command = "ground.forces.select_series_node",
                    CommandPayload = new { kind = "link", entityId = linkId.Id, classDefEntityId = link.ClassDefEntityId.Id },
                    IsSelected = linkId == state.SelectedSeriesLinkEntityId,
                    IsDraggable = true,
                    IsDropTarget = true,
                    ContextMenuItems = new List<MenuItemDefinition>
                    {
                        new() { Text = "Remove", Command = "ground.forces.series_context_remove",
                                CommandPayload = new { linkId = linkId.Id } }
                    }
                });
            }

            nodes.Add(seriesNode);
        }

        return nodes;
    }

    private List<TreeNodeDefinition> BuildUnassignedTree(IWorld world, EntityId viewerRaceId, GroundForcesSessionState state)
    {
        // Every class linked in any series of this race is collected first. Then each
        // GroundUnitClassDef owned by the race and missing from that set is listed.
        var unassigned = new List<(EntityId id, GroundUnitClassDef def)>();
        var assigned = new HashSet<EntityId>();
        foreach (var (seriesId, _) in _unitSeriesSystem.GetSeriesForRace(world, viewerRaceId))
            foreach (var (_, link) in _unitSeriesSystem.GetLinksForSeries(world, seriesId))
                assigned.Add(link.ClassDefEntityId);
        world.ForEach<GroundUnitClassDef>((id, ref @def) => { if (@def.RaceEntityId == viewerRaceId && !assigned.Contains(id)) unassigned.Add((id, @def)); });
        var nodes = new List<TreeNodeDefinition>();

        // Categories are ordered by the base type's enum name rather than its numeric value.
        // Classes within a category are ordered by display name, ignoring case.
        foreach (var group in unassigned.GroupBy(entry => entry.def.BaseType).OrderBy(group => group.Key.ToString()))
        {
            var category = new TreeNodeDefinition
            {
                Id       = CategoryNodeId(group.Key),
                Text     = FormatEnum(group.Key.ToString()),
                IsExpanded = true,
                Children = new List<TreeNodeDefinition>()
            };

            // With no series selected, the add menu item is still listed but disabled, and its
            // text tells the user to select a series first.
            var seriesSelected = state.SelectedSeriesEntityId != EntityId.Invalid;
            foreach (var (classId, _) in group.OrderBy(entry => ResolveEntityName(world, entry.id), StringComparer.OrdinalIgnoreCase))
            {
                category.Children.Add(new TreeNodeDefinition
                {
                    Id = ClassNodeId(classId),
                    Text = ResolveEntityName(world, classId),
                    Command = "ground.forces.select_unassigned_class",
                    CommandPayload = new { classId = classId.Id },
                    IsSelected = classId == state.SelectedSeriesReadoutClassId,
                    IsDraggable = true,
                    ContextMenuItems = new List<MenuItemDefinition>
                    {
                        new() { Text = seriesSelected ? "Add to Selected Series" : "Add (select a series first)",
                                Command = "ground.forces.series_context_add",
                                CommandPayload = new { classId = classId.Id },
                                IsDisabled = !seriesSelected }
                    }
                });
            }

            nodes.Add(category);
        }

        return nodes;
    }

    private void NormalizeUnitSeriesSelection(IWorld world, GroundForcesSessionState state, EntityId viewerRaceId)
    {
        // Selections left over from another race or from deleted entities are cleared here before
        // the trees are built.
        var seriesIds = _unitSeriesSystem.GetSeriesForRace(world, viewerRaceId)
            .Select(entry => entry.EntityId).ToHashSet();

        if (state.SelectedSeriesEntityId != EntityId.Invalid && !seriesIds.Contains(state.SelectedSeriesEntityId))
            state.SelectedSeriesEntityId = EntityId.Invalid;

        bool validLink = false;
        // Every link in the world is scanned. A link stays selected only if it still exists and
        // belongs to some series of this race; it need not belong to the selected series.
        world.ForEach<GroundUnitSeriesClassLink>((id, ref link) =>
        {
            if (id == state.SelectedSeriesLinkEntityId && seriesIds.Contains(link.SeriesEntityId))
                validLink = true;
        });
        if (state.SelectedSeriesLinkEntityId != EntityId.Invalid && !validLink)
            state.SelectedSeriesLinkEntityId = EntityId.Invalid;
    }

    /// <summary>
    /// For example, entity id 42 gives the prefix followed by ":series:42".
    /// </summary>
    private static string SeriesNodeId(EntityId id) => $"{SeriesNodePrefix}:series:{id.Id}";
}
