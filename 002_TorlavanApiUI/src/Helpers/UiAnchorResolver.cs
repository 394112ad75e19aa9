using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api.UI.Helpers;

/// <summary>
/// Fills the anchors of a layout with the widgets that features contribute to them. An anchor is an
/// AnchorDefinition placeholder; it is replaced, where it stands, by the widgets of every
/// contribution to its anchor id in the registry's order. Anchors left in a layout are removed
/// before it is rendered (Strip), so clients never see them.
/// </summary>
public static class UiAnchorResolver
{
    /// <summary>
    /// A placeholder for anchorId; id lets the layout find the placeholder by id like any widget.
    /// </summary>
    public static WidgetDefinition CreateAnchor(string anchorId, string? id = null) =>
        new AnchorDefinition { AnchorId = anchorId, Id = id };

    /// <summary>
    /// Resolves the anchors below layout in place and returns layout. With no registry every anchor
    /// is removed. Widgets a contribution yields are inserted as they are; anchors inside them are
    /// not resolved.
    /// </summary>
    public static WidgetDefinition Resolve(WidgetDefinition layout, IUiAnchorRegistry? registry, IAnchorRenderContext context)
    {
        foreach (var children in ChildLists(layout))
        {
            ResolveList(children, registry, context);
        }

        return layout;
    }

    /// <summary>
    /// Resolves the anchors in nodes, and below them, in place.
    /// </summary>
    public static void ResolveList(IList<WidgetDefinition> nodes, IUiAnchorRegistry? registry, IAnchorRenderContext context)
    {
        var index = 0;
        while (index < nodes.Count)
        {
            if (nodes[index] is not AnchorDefinition anchor)
            {
                Resolve(nodes[index], registry, context);
                index++;
                continue;
            }

            nodes.RemoveAt(index);
            if (registry is null || string.IsNullOrEmpty(anchor.AnchorId))
            {
                continue;
            }

            foreach (var contribution in registry.GetContributions(anchor.AnchorId))
            {
                foreach (var widget in contribution.WidgetFactory(context))
                {
                    nodes.Insert(index, widget);
                    index++;
                }
            }
        }
    }

    /// <summary>
    /// Returns the layout without its anchors, or null when the layout itself is an anchor. A layout
    /// with anchors is copied first, so a shared layout (such as a cached asset) keeps its anchors
    /// for later resolution; a layout without anchors is returned as it is.
    /// </summary>
    public static WidgetDefinition? Strip(WidgetDefinition? layout)
    {
        if (layout is null or AnchorDefinition)
        {
            return null;
        }

        if (!ContainsAnchor(layout))
        {
            return layout;
        }

        var copy = WidgetUtils.CloneWidget(layout);
        RemoveAnchors(copy);
        return copy;
    }

    private static bool ContainsAnchor(WidgetDefinition node)
    {
        foreach (var children in ChildLists(node))
        {
            foreach (var child in children)
            {
                if (child is AnchorDefinition || ContainsAnchor(child))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static void RemoveAnchors(WidgetDefinition node)
    {
        foreach (var children in ChildLists(node))
        {
            children.RemoveAll(child => child is AnchorDefinition);
            foreach (var child in children)
            {
                RemoveAnchors(child);
            }
        }
    }

    /// <summary>
    /// Every list of child widgets a node holds, tooltip widgets included.
    /// </summary>
    private static IEnumerable<List<WidgetDefinition>> ChildLists(WidgetDefinition node)
    {
        switch (node)
        {
            case ModalDefinition modal:
                yield return modal.Children;
                yield return modal.FooterChildren;
                break;
            case PanelDefinition panel:
                yield return panel.HeaderActions;
                yield return panel.Children;
                if (panel is WindowDefinition window)
                {
                    yield return window.FooterChildren;
                }
                break;
            case StackDefinition stack: yield return stack.Children; break;
            case GridDefinition grid: yield return grid.Children; break;
            case ScrollBoxDefinition scrollBox: yield return scrollBox.Children; break;
            case TabContainerDefinition tabs: yield return tabs.Children; break;
            case TabItemDefinition tab: yield return tab.Children; break;
            case WrapPanelDefinition wrap: yield return wrap.Children; break;
            case ResponsiveGridDefinition responsive: yield return responsive.Children; break;
            case TaskbarDefinition taskbar: yield return taskbar.Children; break;
            case StatusBarDefinition statusBar: yield return statusBar.Children; break;
            case TooltipDefinition tooltip: yield return tooltip.Children; break;
            case LabelDefinition { TooltipChildren: { } tooltipChildren }: yield return tooltipChildren; break;
        }
    }
}
