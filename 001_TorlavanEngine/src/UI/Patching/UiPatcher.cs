/*
 * Applies a patch to a tree of widget definitions in place, running its operations one after
 * another. Each operation looks up a widget by Id, searching depth-first through container
 * children and then modal footers. An "add" appends a widget to the found container, and a
 * "remove" detaches the found widget from its parent. An operation whose type is unknown, whose
 * target is not found, or whose target cannot hold children does nothing and raises no error.
 */
using Torlavan.Api.UI.Patching;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.UI.Patching;

public static class UiPatcher
{
    /// <summary>
    /// Operations share the same mutable root, so a later operation can target a widget that an
    /// earlier "add" inserted, or miss one that an earlier "remove" detached.
    /// </summary>
    public static void Apply(WidgetDefinition root, UiPatchDefinition patch)
    {
        foreach (var op in patch.Operations)
        {
            ApplyOperation(root, op);
        }
    }

    private static void ApplyOperation(WidgetDefinition root, PatchOperation op)
    {
        // Type is matched case-insensitively, so "Add" and "ADD" also work. Any other type is
        // ignored.
        if (op.Type.Equals("add", StringComparison.OrdinalIgnoreCase))
        {
            // The lookup includes the root itself, so a patch can add directly under the top-level
            // widget.
            var parent = FindWidget(root, op.TargetId);
            if (parent != null && op.Widget != null)
            {
                AddChild(parent, op.Widget);
            }
        }
        else if (op.Type.Equals("remove", StringComparison.OrdinalIgnoreCase))
        {
            var (parent, child) = FindParentAndChild(root, op.TargetId);
            if (parent != null && child != null)
            {
                RemoveChild(parent, child);
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order search where the first match wins. With duplicate Ids, a modal's body
    /// subtree is searched before its footer, so a body widget "x" is returned before a footer
    /// widget "x". Id comparison is ordinal and case-sensitive.
    /// </summary>
    private static WidgetDefinition? FindWidget(WidgetDefinition current, string id)
    {
        if (current.Id == id) return current;
        var children = GetChildren(current);
        if (children != null)
        {
            foreach (var child in children)
            {
                var result = FindWidget(child, id);
                if (result != null) return result;
            }
        }

        if (current is ModalDefinition modal)
        {
            foreach (var child in modal.FooterChildren)
            {
                var result = FindWidget(child, id);
                if (result != null) return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Each container's direct children are checked before recursing into them. The root is never
    /// compared as a child, so a remove aimed at the root's Id finds nothing and becomes a no-op
    /// unless a descendant shares that Id.
    /// </summary>
    private static (WidgetDefinition? Parent, WidgetDefinition? Child) FindParentAndChild(WidgetDefinition current, string childId)
    {
        var children = GetChildren(current);
        if (children != null)
        {
            foreach (var child in children)
            {
                if (child.Id == childId)
                {
                    return (current, child);
                }
                var result = FindParentAndChild(child, childId);
                // A non-null Parent is the found signal, so an empty result lets the loop continue
                // with the next sibling.
                if (result.Parent != null) return result;
            }
        }

        if (current is ModalDefinition modal)
        {
            foreach (var child in modal.FooterChildren)
            {
                if (child.Id == childId)
                {
                    return (current, child);
                }
                var result = FindParentAndChild(child, childId);
                if (result.Parent != null) return result;
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Covers every container the visitor creates, tab containers and tab items included. Modal
    /// footers are handled separately by the callers.
    /// </summary>
    private static IList<WidgetDefinition>? GetChildren(WidgetDefinition widget)
    {
        if (widget is ModalDefinition modal)
        {
            // Only the modal body is returned, so an "add" targeting a modal always appends to its
            // body and never to its footer.
            return modal.Children;
        }
        if (widget is PanelDefinition panel) return panel.Children;
        if (widget is StackDefinition stack) return stack.Children;
        if (widget is GridDefinition grid) return grid.Children;
        if (widget is ScrollBoxDefinition scrollBox) return scrollBox.Children;
        if (widget is TabContainerDefinition tabContainer) return tabContainer.Children;
        if (widget is TabItemDefinition tabItem) return tabItem.Children;
        return null;
    }

    private static void AddChild(WidgetDefinition parent, WidgetDefinition newChild)
    {
        var children = GetChildren(parent);
        // A non-container yields null, and the new widget is then dropped without error.
        children?.Add(newChild);
    }

    private static void RemoveChild(WidgetDefinition parent, WidgetDefinition childToRemove)
    {
        // FindParentAndChild may have located the child in either modal list, so the body is tried
        // first and the footer only if body removal fails.
        if (parent is ModalDefinition modal)
        {
            if (modal.Children.Remove(childToRemove)) return;
            modal.FooterChildren.Remove(childToRemove);
            return;
        }

        var children = GetChildren(parent);
        children?.Remove(childToRemove);
    }
}
