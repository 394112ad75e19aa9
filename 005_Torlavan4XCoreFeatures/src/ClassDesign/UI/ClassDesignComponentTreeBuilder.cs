/*
 * Fills the class design screen's component trees with tree-node definitions and rearranges the
 * surrounding layout for the narrow or the wide view. Populate finds the widgets by id and works
 * out whether the selected ship class is locked. It then calls PopulateComponentTreeNodes for the
 * left tree and, if it exists, for the right tree, before setting drag-drop, grid and visibility
 * properties. PopulateComponentTreeNodes reads the selection and filter toggles from
 * ClassDesignSessionState and gathers leaf nodes into groups keyed by class-summary id and
 * component type. It emits those groups in a fixed summary order. The three menu builders only
 * create command payloads; the actions run wherever those command names are handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Builds the component tree (race components or ship class components) for the class design Component tab.
/// </summary>
internal sealed class ClassDesignComponentTreeBuilder
{
    /// <summary>
    /// UI mode for the component tree in the two-column layout.
    /// "race"  — left column: race components grouped by class summary.
    /// "class" — right column: ship class components grouped by class summary.
    /// </summary>
    private const string RaceViewMode = "race";
    /// <summary>
    /// Compared case-insensitively against state.ComponentViewMode, so any other value, including
    /// the race string, produces the race listing.
    /// </summary>
    private const string ClassViewMode = "class";

    /// <summary>
    /// Changes the widget definitions inside layout in place and returns nothing. Each call clears
    /// and rebuilds the trees, so repeated calls replace earlier output rather than adding to it.
    /// </summary>
    public void Populate(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        if (WidgetUtils.FindById(layout, "component_tree") is not TreeDefinition tree)
        {
            // When the left tree is missing, nothing is changed at all, including the right tree,
            // headers and grid, because the method returns before touching any of them.
            return;
        }

        bool isWideView = state.WideView;
        // viewMode only decides the left tree's content in the narrow view; in the wide view the
        // left tree is forced to race mode and the right tree to class mode.
        string viewMode = state.ComponentViewMode;

        // Determine lock state for selected class
        var selectedClass = selectedClassId != EntityId.Invalid
            ? context.World.GetEntity(selectedClassId)
            : null;
        // False when no class is selected, when the entity lookup returns null, or when the entity
        // has no ShipClass. Only an existing, locked ShipClass disables dragging and the category
        // remove menus.
        bool isLocked = selectedClass != null
            && selectedClass.Has<ShipClass>()
            && selectedClass.Get<ShipClass>().Locked;

        // Left column: race components (race mode)
        PopulateComponentTreeNodes(tree, context, state, selectedClassId, isLocked, isWideView, isWideView ? RaceViewMode : viewMode);

        // Right column: ship class components (class mode)
        if (WidgetUtils.FindById(layout, "class_component_tree") is TreeDefinition classTree)
        {
            // The right tree always asks for class mode, but PopulateComponentTreeNodes falls back
            // to the race listing when selectedClassId is invalid, so with no class selected this
            // tree also lists race components.
            PopulateComponentTreeNodes(classTree, context, state, selectedClassId, isLocked, isWideView, ClassViewMode);
            // Populated in both views; in the narrow view it is only hidden.
            classTree.IsVisible = isWideView;
        }

        // Drag/drop configuration
        tree.DragDropEnabled = isWideView;
        tree.AllowReparenting = false;
        // In the wide view both trees get the same DropGroupId and OnNodeMoved command; otherwise
        // both are set to null, so the single narrow tree carries neither a drop group nor a move
        // command. DragDropEnabled follows the view only, while per-node IsDraggable also respects
        // the lock.
        tree.DropGroupId = isWideView ? "cd_components" : null;
        tree.OnNodeMoved = isWideView ? "core.class_design.drag_component" : null;

        if (WidgetUtils.FindById(layout, "class_component_tree") is TreeDefinition classTree2)
        {
            // Applies the same drag settings to the right-hand tree as the left one received
            // above.
            classTree2.DragDropEnabled = isWideView;
            classTree2.AllowReparenting = false;
            classTree2.DropGroupId = isWideView ? "cd_components" : null;
            classTree2.OnNodeMoved = isWideView ? "core.class_design.drag_component" : null;
        }

        // Grid placement: the tree starts in column 0 and spans two columns outside the wide view.
        tree.GridColumn = 0;
        tree.GridColumnSpan = isWideView ? 1 : 2;
        // Forced visible on every call, unlike the right tree, whose visibility follows WideView.
        tree.IsVisible = true;

        // Tab container visibility
        if (WidgetUtils.FindById(layout, "cd_component_tabs") is TabContainerDefinition tabs)
        {
            // The tabs and the two column headers appear in opposite views: tabs when narrow,
            // headers when wide.
            tabs.IsVisible = !isWideView;
            // Index 1 when the mode string equals the class mode ignoring case, 0 for anything
            // else. This is the same comparison PopulateComponentTreeNodes uses, minus its check
            // for a selected class.
            tabs.ActiveIndex = string.Equals(viewMode, ClassViewMode, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        // Column headers
        if (WidgetUtils.FindById(layout, "race_tree_header") is { } raceHeader)
        {
            raceHeader.IsVisible = isWideView;
        }

        if (WidgetUtils.FindById(layout, "class_tree_header") is { } classHeader)
        {
            classHeader.IsVisible = isWideView;
        }

        // Grid columns: the wide view gets a 720px first column for both trees, otherwise 360px.
        if (WidgetUtils.FindById(layout, "tab_class_design_layout") is GridDefinition gridDef)
        {
            gridDef.ColumnDefinitions = isWideView
                ? new List<string> { "720px", "1fr", "125px" }
                : new List<string> { "360px", "1fr", "125px" };
        }

        // Component area spans rows
        if (WidgetUtils.FindById(layout, "cd_component_area") is { } componentArea)
        {
            // Wide view: row 0 spanning 3 rows; narrow view: row 1 spanning 2. In both cases the
            // area ends at row 2, and it only gains row 0 in the wide view.
            componentArea.GridRow = isWideView ? 0 : 1;
            componentArea.GridRowSpan = isWideView ? 3 : 2;
        }

        // Summary bar
        if (WidgetUtils.FindById(layout, "cd_info_bar") is StackDefinition infoBar)
        {
            // The info bar stacks vertically in the wide view and horizontally otherwise; the
            // values are plain strings passed to the UI definition.
            infoBar.Orientation = isWideView ? "Vertical" : "Horizontal";
        }

        if (WidgetUtils.FindById(layout, "cd_info_row2") is { } infoPrimary)
        {
            // In the wide view the first margin value is 8 and the others are 0; otherwise the
            // margin is a uniform 0.
            infoPrimary.Margin = isWideView ? "8,0,0,0" : "0";
        }
    }

    /// <summary>
    /// Fills one tree in two passes. First it collects leaf nodes into dictionaries keyed by
    /// (class-summary id, component type string). Then it walks orderedCatTypeIds, wrapping each
    /// key in a component-type node and each summary id in a top-level group node.
    /// </summary>
    private static void PopulateComponentTreeNodes(
        TreeDefinition tree,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId,
        bool isLocked,
        bool isWideView,
        string viewMode)
    {
        // Clearing first makes each call a full rebuild; without it, every Populate call would
        // append another copy of all groups.
        tree.Nodes.Clear();
        // Every ComponentTypeRegistry lookup below (display flag, summary id, type name, summary
        // names) happens after this call.
        ComponentTypeRegistry.EnsureLoaded();

        // Read selected component design
        var selectedComponentId = state.SelectedComponentId;
        // prototypesOnly is read only by the race listing, where false drops prototype designs and
        // prototype turrets. The class listing shows its prototypes regardless.
        bool prototypesOnly = state.ShowPrototypeComponents;
        bool showObsolete = state.ShowObsoleteComponents;
        // Nodes are draggable only in the wide view with an unlocked class. For example, a wide
        // view with a locked class gives false.
        bool canDrag = isWideView && !isLocked;

        // Auto-expand: find the parent group for the selected component
        int selectedParentGroupId = -1;
        // Both values stay at -1 and empty when nothing is selected or the selected entity lacks
        // ComponentDesign. Every id in orderedCatTypeIds is non-negative, so in that case no group
        // is auto-expanded.
        string selectedCt = string.Empty;
        if (selectedComponentId != EntityId.Invalid)
        {
            var selEntity = context.World.GetEntity(selectedComponentId);
            if (selEntity != null && selEntity.Has<ComponentDesign>())
            {
                string ct = selEntity.Get<ComponentDesign>().ComponentType.ToString();
                selectedParentGroupId = ComponentTypeRegistry.GetClassSummaryTypeId(ct);
                selectedCt = ct;
            }
        }

        // Group nodes by class-summary type ID
        var grouped = new Dictionary<(int ClstId, string Ct), List<TreeNodeDefinition>>();
        // Keying on both the summary id and the type string means that two component types sharing
        // summary id 2 become two sibling sub-groups under one top-level node, each with its own
        // display name stored in ctNames.
        var ctNames = new Dictionary<(int ClstId, string Ct), string>();
        // Filled only in class mode; it supplies the entity ids that the "Remove category" menus
        // send.
        var parentGroupChildIds = new Dictionary<(int ClstId, string Ct), List<long>>();
        // Class mode needs both the class view string and a valid selected class. Otherwise the
        // race listing is built, even for the right-hand tree.
        bool classMode = string.Equals(viewMode, ClassViewMode, StringComparison.OrdinalIgnoreCase) && selectedClassId != EntityId.Invalid;

        if (classMode)
        {
            // Each tuple gives the component entity, its design and how many the class carries;
            // quantity drives the meta text and the drag hints.
            foreach (var (componentEntityId, design, quantity) in ClassComponentRegistry.GetClassComponentDesigns(context.World, selectedClassId))
            {
                var designEntity = context.World.GetEntity(componentEntityId);
                DesignState designState = DesignState.Available;
                long creationTime = 0;
                // A design entity that is missing, or has no ComponentDesignStatus, is treated as
                // Available with a creation time of 0.
                if (designEntity != null && designEntity.Has<ComponentDesignStatus>())
                {
                    var status = designEntity.Get<ComponentDesignStatus>();
                    designState = status.State;
                    creationTime = status.CreationTimestampTicks;
                }

                if (designState == DesignState.Obsolete && !showObsolete)
                {
                    continue;
                }

                string ct = design.ComponentType.ToString();
                // Types not shown in the class display are skipped before grouping, so they never
                // create an empty group key.
                if (!ComponentTypeRegistry.IsShowInClassDisplay(ct))
                {
                    continue;
                }

                int clstId = ComponentTypeRegistry.GetClassSummaryTypeId(ct);
                string ctName = ComponentTypeRegistry.GetComponentTypeName(ct);
                var parentKey = (clstId, ct);
                if (!grouped.ContainsKey(parentKey))
                {
                    grouped[parentKey] = new List<TreeNodeDefinition>();
                    ctNames[parentKey] = ctName;
                    parentGroupChildIds[parentKey] = new List<long>();
                }

                // Recorded before the node is built, so every listed class component ends up in
                // its group's remove payload.
                parentGroupChildIds[parentKey].Add(componentEntityId.Id);
                var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());

                // Drag hints: what stays in the class and what moves with the drag
                int remainingQuantity = Math.Max(0, quantity - state.AddQuantity);
                int dragQuantity = Math.Min(quantity, Math.Max(1, state.AddQuantity));
                // When nothing would remain, no preview meta is built, and DragPreviewHidden below
                // becomes true instead.
                string? dragPreviewMeta = canDrag && remainingQuantity > 0
                    ? ClassDesignUiSupport.BuildComponentMeta(stats, remainingQuantity, true, false)
                    : null;
                string? dragGhostMeta = canDrag
                    ? ClassDesignUiSupport.BuildComponentMeta(stats, dragQuantity, true, false)
                    : null;
                // The same hint values are also placed in DataContext, so they travel with the
                // node's data as well as its dedicated properties; outside drag mode both are
                // null.
                Dictionary<string, object?>? dragData = canDrag
                    ? new Dictionary<string, object?>
                    {
                        ["dragPreviewMeta"] = dragPreviewMeta,
                        ["dragGhostMeta"] = dragGhostMeta,
                        ["dragPreviewHidden"] = canDrag && remainingQuantity == 0
                    }
                    : null;

                // In the class listing, clicking a node selects it and double-clicking removes it
                // from the class. The meta text uses the actual fitted quantity, where the race
                // listing uses 1.
                grouped[parentKey].Add(new TreeNodeDefinition
                {
                    Id = $"cd_component_{componentEntityId.Id}",
                    Text = ClassDesignUiSupport.GetComponentDisplayName(design.ComponentName.ToString(), designState, design.IsPrototype),
                    MetaText = ClassDesignUiSupport.BuildComponentMeta(stats, quantity, true, false),
                    IsSelected = componentEntityId == selectedComponentId,
                    IsDraggable = canDrag,
                    DragPreviewMetaText = dragPreviewMeta,
                    DragGhostMetaText = dragGhostMeta,
                    DragPreviewHidden = canDrag && remainingQuantity == 0,
                    DataContext = dragData,
                    Style = designState == DesignState.Obsolete
                        ? "warning"
                        : design.IsPrototype ? "accent" : null,
                    Command = "core.class_design.select_component",
                    CommandPayload = ClassDesignUiSupport.CreateEntityPayload(componentEntityId),
                    DataId = ClassDesignUiSupport.CreateEntityPayload(componentEntityId),
                    DoubleClickCommand = "core.class_design.remove_component",
                    DoubleClickPayload = ClassDesignUiSupport.CreateEntityPayload(componentEntityId),
                    TooltipChildren = ComponentTooltipBuilder.BuildTooltip(design, designState, stats, creationTime, context.Registry, true, "Double-click to remove from class"),
                    TooltipSeverity = ComponentTooltipBuilder.GetSeverity(designState, design.IsPrototype),
                    ContextMenuItems = BuildClassComponentContextMenu(componentEntityId, designState)
                });
            }
        }
        else
        {
            // Only entities carrying both ComponentDesign and ComponentDesignStatus are visited.
            // Any state other than Available or Obsolete is dropped, and Obsolete is also dropped
            // unless the obsolete toggle is on.
            context.World.ForEach<ComponentDesign, ComponentDesignStatus>((EntityId designId, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available && status.State != DesignState.Obsolete)
                {
                    return;
                }

                if (status.State == DesignState.Obsolete && !showObsolete)
                {
                    return;
                }

                bool nodeIsPrototype = design.IsPrototype;

                // Prototype designs only belong in the tree when toggled on
                if (!prototypesOnly && nodeIsPrototype)
                {
                    return;
                }

                string ct = design.ComponentType.ToString();
                if (!ComponentTypeRegistry.IsShowInClassDisplay(ct))
                {
                    return;
                }

                int clstId = ComponentTypeRegistry.GetClassSummaryTypeId(ct);
                string ctName = ComponentTypeRegistry.GetComponentTypeName(ct);
                var parentKey = (clstId, ct);
                if (!grouped.ContainsKey(parentKey))
                {
                    grouped[parentKey] = new List<TreeNodeDefinition>();
                    ctNames[parentKey] = ctName;
                }

                var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
                grouped[parentKey].Add(new TreeNodeDefinition
                {
                    Id = $"cd_component_{designId.Id}",
                    Text = ClassDesignUiSupport.GetComponentDisplayName(design.ComponentName.ToString(), status.State, nodeIsPrototype),
                    MetaText = ClassDesignUiSupport.BuildComponentMeta(stats, 1, false, true),
                    IsSelected = designId == selectedComponentId,
                    IsDraggable = canDrag,
                    Style = status.State == DesignState.Obsolete
                        ? "warning"
                        : nodeIsPrototype ? "accent" : null,
                    Command = "core.class_design.select_component",
                    CommandPayload = ClassDesignUiSupport.CreateEntityPayload(designId),
                    DataId = ClassDesignUiSupport.CreateEntityPayload(designId),
                    DoubleClickCommand = "core.class_design.add_component",
                    DoubleClickPayload = ClassDesignUiSupport.CreateEntityPayload(designId),
                    TooltipChildren = ComponentTooltipBuilder.BuildTooltip(design, status.State, stats, status.CreationTimestampTicks, context.Registry, true, "Double-click to add to class"),
                    TooltipSeverity = ComponentTooltipBuilder.GetSeverity(status.State, design.IsPrototype),
                    ContextMenuItems = BuildRaceComponentContextMenu(designId, status.State)
                });
            });

            // Turrets go through the same state and prototype filters, but all of them land under
            // the fixed "turret" type key. Their id prefix differs from the component nodes, so a
            // turret and a component with the same numeric id get distinct node ids.
            context.World.ForEach<TurretDesign, TurretDesignStatus>((EntityId turretId, ref TurretDesign turret, ref TurretDesignStatus turretStatus) =>
            {
                if (turretStatus.State != DesignState.Available && turretStatus.State != DesignState.Obsolete)
                {
                    return;
                }

                if (turretStatus.State == DesignState.Obsolete && !showObsolete)
                {
                    return;
                }

                if (!prototypesOnly && turretStatus.IsPrototype)
                {
                    return;
                }

                string ct = "turret";
                int clstId = ComponentTypeRegistry.GetClassSummaryTypeId(ct);
                string ctName = ComponentTypeRegistry.GetComponentTypeName(ct);
                var parentKey = (clstId, ct);
                if (!grouped.ContainsKey(parentKey))
                {
                    grouped[parentKey] = new List<TreeNodeDefinition>();
                    ctNames[parentKey] = ctName;
                }

                string designName = turret.DesignName.ToString();
                // A turret with a blank or whitespace-only DesignName is shown under its
                // AutoDesignation instead.
                if (string.IsNullOrWhiteSpace(designName))
                {
                    designName = turret.AutoDesignation.ToString();
                }

                grouped[parentKey].Add(new TreeNodeDefinition
                {
                    Id = $"cd_turret_{turretId.Id}",
                    Text = ClassDesignUiSupport.GetComponentDisplayName(designName, turretStatus.State, turretStatus.IsPrototype),
                    MetaText = $"{turret.Size:0.##} HS  {turret.Cost:0.##} BP  Crew {turret.Crew}",
                    IsSelected = turretId == selectedComponentId,
                    IsDraggable = canDrag,
                    Style = turretStatus.State == DesignState.Obsolete
                        ? "warning"
                        : turretStatus.IsPrototype ? "accent" : null,
                    Command = "core.class_design.select_component",
                    CommandPayload = ClassDesignUiSupport.CreateEntityPayload(turretId),
                    DataId = ClassDesignUiSupport.CreateEntityPayload(turretId),
                    DoubleClickCommand = "core.class_design.add_component",
                    DoubleClickPayload = ClassDesignUiSupport.CreateEntityPayload(turretId),
                    TooltipChildren = ComponentTooltipBuilder.BuildTurretTooltip(in turret, turretStatus.State, turretStatus.IsPrototype, true, "Double-click to add to class"),
                    TooltipSeverity = ComponentTooltipBuilder.GetSeverity(turretStatus.State, turretStatus.IsPrototype)
                });
            });
        }

        // Build tree: order parent groups by summary type then emit child groups
        var orderedCatTypeIds = new[] { 7, 9, 2, 4, 8, 1, 3, 6, 0 };
        // Only the summary ids listed in orderedCatTypeIds produce top-level nodes, in exactly
        // this order. A group collected under any other summary id is never added to the tree.
        foreach (var ctId in orderedCatTypeIds)
        {
            // Sub-groups are sorted by display name ignoring case, falling back to the raw type
            // string when no name was stored.
            var childGroups = grouped
                .Where(pair => pair.Key.ClstId == ctId)
                .OrderBy(pair => ctNames.TryGetValue(pair.Key, out var n) ? n : pair.Key.Ct, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Summary ids with no surviving nodes are skipped, so filtering can remove whole
            // top-level groups.
            if (childGroups.Count == 0)
            {
                continue;
            }

            var childNodes = new List<TreeNodeDefinition>();
            var allParentGroupDesignIds = new List<long>();

            foreach (var pair in childGroups)
            {
                // Leaves are sorted by their displayed Text, so the name returned by
                // GetComponentDisplayName decides the order, not the entity id.
                var children = pair.Value
                    .OrderBy(node => node.Text, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                string ct = pair.Key.Ct;

                List<long>? childIds = null;
                if (classMode)
                {
                    // In class mode, each sub-group's ids are also added to the parent's list, so
                    // the top-level menu removes every component in all of its sub-groups.
                    parentGroupChildIds.TryGetValue(pair.Key, out childIds);
                    if (childIds != null)
                    {
                        allParentGroupDesignIds.AddRange(childIds);
                    }
                }

                childNodes.Add(new TreeNodeDefinition
                {
                    Id = $"cd_ct_{tree.Id}_{ctId}_{ct}",
                    Text = ctNames.TryGetValue(pair.Key, out var ctName) ? ctName : ct,
                    IsExpanded = ctId == selectedParentGroupId
                        && string.Equals(ct, selectedCt, StringComparison.OrdinalIgnoreCase),
                    Children = children,
                    ContextMenuItems = classMode && childIds != null && childIds.Count > 0
                        ? BuildClassGroupContextMenu(childIds, isLocked)
                        : null
                });
            }

            // The top-level text comes from ClassSummaryTypeNames, or "Other" when the id has no
            // entry.
            tree.Nodes.Add(new TreeNodeDefinition
            {
                Id = $"cd_component_group_{tree.Id}_{ctId}",
                Text = ComponentTypeRegistry.ClassSummaryTypeNames.TryGetValue(ctId, out var cstName) ? cstName : "Other",
                IsExpanded = ctId == selectedParentGroupId,
                Children = childNodes,
                ContextMenuItems = classMode && allParentGroupDesignIds.Count > 0
                    ? BuildClassGroupContextMenu(allParentGroupDesignIds, isLocked)
                    : null
            });
        }
    }

    /// <summary>
    /// Context menu for race component tree nodes — Add to class operations.
    /// </summary>
    private static List<MenuItemDefinition> BuildRaceComponentContextMenu(EntityId designId, DesignState designState)
    {
        // Each menu item below copies this base dictionary before adding its own keys. Without the
        // copies, all items would share one dictionary and carry whichever action and qty were
        // written last.
        var designPayload = new Dictionary<string, object?> { ["designId"] = designId.Id };
        var items = new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Add",
                Items = new List<MenuItemDefinition>
                {
                    new() { Text = "1", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "add", ["qty"] = 1 } },
                    new() { Text = "5", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "add", ["qty"] = 5 } },
                    new() { Text = "20", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "add", ["qty"] = 20 } },
                    new() { Text = "100", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "add", ["qty"] = 100 } },
                    MenuItemDefinition.Separator(),
                    new() { Text = "Amount...", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "add_amount" } },
                }
            },
        };

        // Obsolete and Rename are top-level items beside the Add submenu and carry only the design
        // id and their action.
        items.Add(new MenuItemDefinition
        {
            Text = "Obsolete",
            Style = "Warning",
            Command = "core.class_design.comp_ctx_action",
            CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "obsolete" }
        });

        items.Add(new MenuItemDefinition
        {
            Text = "Rename...",
            Command = "core.class_design.comp_ctx_action",
            CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "rename" }
        });

        return items;
    }

    /// <summary>
    /// Context menu for class component tree nodes — Remove from class operations.
    /// </summary>
    private static List<MenuItemDefinition> BuildClassComponentContextMenu(EntityId designId, DesignState designState)
    {
        // Built the same way as the race menu: a shared base payload, copied per item.
        var designPayload = new Dictionary<string, object?> { ["designId"] = designId.Id };
        return new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Remove",
                Items = new List<MenuItemDefinition>
                {
                    new() { Text = "1", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove", ["qty"] = 1 } },
                    new() { Text = "5", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove", ["qty"] = 5 } },
                    new() { Text = "20", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove", ["qty"] = 20 } },
                    new() { Text = "100", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove", ["qty"] = 100 } },
                    MenuItemDefinition.Separator(),
                    new() { Text = "All", Style = "Danger", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove_all" } },
                    MenuItemDefinition.Separator(),
                    new() { Text = "Amount...", Command = "core.class_design.comp_ctx_action", CommandPayload = new Dictionary<string, object?>(designPayload) { ["action"] = "remove_amount" } },
                }
            },
        };
    }

    /// <summary>
    /// Context menu for class-mode parent group nodes — Remove all children in the category.
    /// </summary>
    private static List<MenuItemDefinition> BuildClassGroupContextMenu(List<long> designIds, bool isLocked)
    {
        // Unlike the per-component menus, this item is disabled when the class is locked. ToArray
        // copies the ids into the payload at build time.
        return new List<MenuItemDefinition>
        {
            new()
            {
                Text = "Remove category",
                Style = "Warning",
                IsDisabled = isLocked,
                Command = "core.class_design.comp_ctx_action",
                CommandPayload = new Dictionary<string, object?>
                {
                    ["action"] = "remove_all_children",
                    ["designIds"] = designIds.ToArray()
                }
            },
        };
    }
}
