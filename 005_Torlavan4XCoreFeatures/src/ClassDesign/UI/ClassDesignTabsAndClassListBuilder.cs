/*
 * Fills two widgets of a class design layout from session state: it sets the active tab and
 * rebuilds the class selection tree. PopulateClassList clears the tree, then either groups the
 * visible classes by hull description or nests those hull groups under the fixed category list, in
 * that list's order. Each class leaf comes from CreateClassNode, which works out its label,
 * warning style, tooltip and a context menu whose commands carry the class id. Any group
 * containing the selected class starts expanded. Both populate methods return without change when
 * their widget id is not found in the layout.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Handles populating the tab container and class selection tree.
/// Extracted from ClassDesignUiProvider.
/// </summary>
internal sealed class ClassDesignTabsAndClassListBuilder
{
    public void PopulateTabs(WidgetDefinition layout, ClassDesignSessionState state)
    {
        var tabs = WidgetUtils.FindById(layout, "class_design_tabs") as TabContainerDefinition;
        if (tabs == null)
            return;

        // Clamping keeps a stale saved index in range: with 3 tabs a saved 5 becomes 2 and a saved
        // -1 becomes 0; with no tabs the upper bound is 0, so the index becomes 0.
        var maxTabIndex = Math.Max(0, tabs.Children.Count - 1);
        tabs.ActiveIndex = Math.Clamp(state.SelectedTab, 0, maxTabIndex);
    }

    public void PopulateClassList(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        IReadOnlyList<(EntityId Id, ShipClass Class)> visibleClasses,
        EntityId selectedClassId)
    {
        var tree = WidgetUtils.FindById(layout, "class_list_tree") as TreeDefinition;
        if (tree == null)
            return;

        // Clearing first makes each call rebuild the tree rather than append to the previous
        // nodes.
        tree.Nodes.Clear();
        // An empty saved token is passed on as null, the same as no token.
        tree.ExpansionStateToken = string.IsNullOrEmpty(state.TreeExpansionToken) ? null : state.TreeExpansionToken;

        var groupByCategory = state.UseHullCategoryGrouping;
        var highlightObsolete = state.HighlightObsoleteComponents;
        var world = context.World;

        // Flat mode has only two levels, hull then class.
        if (!groupByCategory)
        {
            // Flat list grouped by hull only
            foreach (var hullGroup in visibleClasses.GroupBy(entry => entry.Class.HullDescriptionId))
            {
                // Groups are keyed on HullDescriptionId, so the first entry's class supplies the
                // hull heading for the whole group.
                var hull = ClassDesignUiSupport.GetHullDescription(context.Registry, hullGroup.First().Class);
                // The label uses Combined and falls back to Description when Combined is blank.
                var hullNode = new TreeNodeDefinition
                {
                    Id = $"cd_hull_{hull.HullDescriptionId}",
                    Text = string.IsNullOrWhiteSpace(hull.Combined) ? hull.Description : hull.Combined,
                    IsExpanded = hullGroup.Any(entry => entry.Id == selectedClassId),
                    Children = hullGroup.Select(entry => CreateClassNode(context.Registry, world, entry.Id, entry.Class, selectedClassId, highlightObsolete)).ToList()
                };

                tree.Nodes.Add(hullNode);
            }

            return;
        }

        // Grouped by category, then hull
        foreach (var definition in HullGroupDefinitions)
        {
            // Each class is matched to a category by ordinal comparison of its computed group key,
            // so GetHullGroupKey runs once per class per category; a class whose key matches none
            // of the definitions appears nowhere in this mode.
            var groupEntries = visibleClasses
                .Where(entry => string.Equals(
                    ClassDesignUiSupport.GetHullGroupKey(
                        context.Registry,
                        context.World,
                        entry.Id,
                        entry.Class),
                    definition.Key,
                    StringComparison.Ordinal))
                .ToList();
            // Categories with no matching classes get no node.
            if (groupEntries.Count == 0)
                continue;

            // The category expands when the selected class is anywhere beneath it, so the
            // selection is visible without user action.
            var categoryNode = new TreeNodeDefinition
            {
                Id = $"cd_group_{definition.Key}",
                Text = definition.Label,
                IsExpanded = groupEntries.Any(entry => entry.Id == selectedClassId),
                Children = new List<TreeNodeDefinition>()
            };

            foreach (var hullGroup in groupEntries.GroupBy(entry => entry.Class.HullDescriptionId))
            {
                var hull = ClassDesignUiSupport.GetHullDescription(context.Registry, hullGroup.First().Class);
                // Hull node ids include the category key, keeping them distinct from the flat-mode
                // ids and from the same hull listed under another category.
                categoryNode.Children.Add(new TreeNodeDefinition
                {
                    Id = $"cd_group_hull_{definition.Key}_{hull.HullDescriptionId}",
                    Text = string.IsNullOrWhiteSpace(hull.Combined) ? hull.Description : hull.Combined,
                    IsExpanded = hullGroup.Any(entry => entry.Id == selectedClassId),
                    Children = hullGroup.Select(entry => CreateClassNode(context.Registry, world, entry.Id, entry.Class, selectedClassId, highlightObsolete)).ToList()
                });
            }

            tree.Nodes.Add(categoryNode);
        }
    }

    /// <summary>
    /// Scans the class's installed component designs and returns true at the first one whose entity
    /// carries a status of Obsolete; ids with no entity, or entities without a status component,
    /// are skipped, and an empty design list yields false.
    /// </summary>
    private static bool HasObsoleteComponents(IWorld world, EntityId classId)
    {
        foreach (var (installedId, _, _) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            var entity = world.GetEntity(installedId);
            if (entity != null && entity.Has<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesignStatus>())
            {
                var status = entity.Get<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesignStatus>();
                if (status.State == Torlavan4X.Core.Features.ComponentDesigner.Components.DesignState.Obsolete)
                    return true;
            }
        }
        return false;
    }

    private static TreeNodeDefinition CreateClassNode(
        IGameRegistry registry,
        IWorld world,
        EntityId classId,
        ShipClass shipClass,
        EntityId selectedClassId,
        bool highlightObsolete)
    {
        var hull = ClassDesignUiSupport.GetHullDescription(registry, shipClass);
        // A blank class name falls back to a label such as "Class #42", built from the entity id.
        var displayName = shipClass.ClassName.ToString();
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = $"Class #{classId.Id}";

        // The suffix is added after the fallback, so an unnamed obsolete class reads "Class #42
        // [Obsolete]".
        if (shipClass.Obsolete)
            displayName += " [Obsolete]";


        // Style: Obsolete takes priority, otherwise highlight obsolete components if enabled
        var hasObsolete = HasObsoleteComponents(world, classId);
        // Both causes give the same "warning" style, and the class's own Obsolete flag applies
        // even when highlighting is off; hasObsolete is computed regardless because the tooltip
        // needs it too.
        var style = shipClass.Obsolete ? "warning" : (highlightObsolete && hasObsolete) ? "warning" : null;

        // Build tooltip and severity if stats are available
        var entity = world.GetEntity(classId);
        // Stats are optional, so tooltip and severity are built only when the class entity has
        // ShipClassStats; otherwise both stay null and the node has no tooltip.
        var stats = entity != null && entity.Has<Torlavan4X.Core.Features.ClassDesign.Components.ShipClassStats>()
            ? entity.Get<Torlavan4X.Core.Features.ClassDesign.Components.ShipClassStats>()
            : (Torlavan4X.Core.Features.ClassDesign.Components.ShipClassStats?)null;
        // Ownership by a shipping line only affects tooltip content and severity, not the style.
        var hasOwner = entity != null && entity.Has<Torlavan4X.Core.Features.CivilianShipping.Components.ShippingLineOwner>();
        List<WidgetDefinition>? tooltip = null;
        string? tooltipSeverity = null;
        if (stats != null)
        {
            tooltip = ShipClassTooltipBuilder.BuildTooltip(shipClass, stats.Value, hull, hasObsolete, hasOwner);
            tooltipSeverity = ShipClassTooltipBuilder.GetSeverity(shipClass, hasObsolete, hasOwner);
        }

        // Every context menu entry sends the same ctx_action command, told apart by the "action"
        // key in its payload; Delete is disabled for locked classes and the lock entry's label
        // flips with the current state.
        return new TreeNodeDefinition
        {
            Id = $"cd_class_{classId.Id}",
            Text = displayName,
            IsSelected = classId == selectedClassId,
            Style = style,
            Command = "core.class_design.select_class",
            CommandPayload = ClassDesignUiSupport.CreateEntityPayload(classId),
            DataId = ClassDesignUiSupport.CreateEntityPayload(classId),
            TooltipChildren = tooltip,
            TooltipSeverity = tooltipSeverity,
            ContextMenuItems = new List<MenuItemDefinition>
            {
                new() { Text = "Rename...", Command = "core.class_design.ctx_action", CommandPayload = new Dictionary<string, object> { ["classId"] = classId.Id, ["action"] = "rename" } },
                new() { Text = "Select Name...", Command = "core.class_design.ctx_action", CommandPayload = new Dictionary<string, object> { ["classId"] = classId.Id, ["action"] = "select_name" } },
                MenuItemDefinition.Separator(),
                new() { Text = "Copy", Command = "core.class_design.ctx_action", CommandPayload = new Dictionary<string, object> { ["classId"] = classId.Id, ["action"] = "copy" } },
                new() { Text = "Delete", Style = "Warning", IsDisabled = shipClass.Locked, Command = "core.class_design.ctx_action", CommandPayload = new Dictionary<string, object> { ["classId"] = classId.Id, ["action"] = "delete" } },
                MenuItemDefinition.Separator(),
                new() { Text = shipClass.Locked ? "Unlock" : "Lock", Style = "Warning", Command = "core.class_design.ctx_action", CommandPayload = new Dictionary<string, object> { ["classId"] = classId.Id, ["action"] = "toggle_lock" } },
            }
        };
    }

    /// <summary>
    /// This array's order sets the category order in the grouped tree; each key is matched against
    /// GetHullGroupKey results and forms part of the node ids.
    /// </summary>
    private static readonly (string Key, string Label)[] HullGroupDefinitions =
    [
        ("military_hulls", "Military Hulls"),
        ("commercial_hulls", "Commercial Hulls"),
        ("space_stations", "Space Stations"),
        ("fac_hulls", "FAC Hulls"),
        ("fighter_hulls", "Fighter Hulls")
    ];

}
