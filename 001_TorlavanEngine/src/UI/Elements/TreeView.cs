/*
 * Holds an explicit tree of Node records that describe rows directly, rather than visuals
 * generated from data. Each node may carry its own Bindings and EcsDataContext. UpdateEcsBindings
 * runs the base update and then walks the tree. Each node uses its own context or the nearest
 * ancestor's, ending at the view's EcsDataContext. ToNodeDefinitionsSnapshot copies the tree into
 * TreeNodeDefinition objects, and ComputeNodesCacheKey folds most of the same fields into one hash
 * string that changes when a hashed field changes, apart from collisions.
 */
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Engine.UI.DataBinding;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavan.Engine.UI.Elements
{
    public sealed class TreeView : UiElement
    {
        public List<Node> Nodes { get; } = new();
        public string SelectionMode { get; set; } = "Single";
        public bool AllowReorder { get; set; }
        public bool AllowReparenting { get; set; } = true;
        public string FilterText { get; set; }
        public bool ShowSearch { get; set; }
        public string SearchPlaceholder { get; set; }
        public bool DragDropEnabled { get; set; }
        public bool ShowDragHandle { get; set; }
        public string OnSelectionChanged { get; set; }
        public string OnItemDoubleClicked { get; set; }
        public string OnNodeMoved { get; set; }

        public sealed class Node
        {
            /// <summary>
            /// Each new node gets a fresh GUID string, so two nodes built with identical content
            /// still differ in Id and in the cache key.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public string Text { get; set; } = "";
            public bool IsExpanded { get; set; } = true;
            public bool IsSelected { get; set; }
            public bool IsVisible { get; set; } = true;
            public bool IsDraggable { get; set; }
            public bool IsDropTarget { get; set; }
            public string Style { get; set; }
            public string MetaText { get; set; }
            public string Icon { get; set; }
            public string IconClass { get; set; }
            public object DataContext { get; set; }
            public Api.UI.IBindingContext EcsDataContext { get; set; }
            public List<Binding> Bindings { get; } = new();
            public List<Node> Children { get; } = new();

            public string Command { get; set; }
            public object CommandPayload { get; set; }
            public string DoubleClickCommand { get; set; }
            public object DoubleClickPayload { get; set; }
            public bool IsCheckable { get; set; }
            /// <summary>
            /// Nullable, so a checkbox can be checked, unchecked or neither.
            /// </summary>
            public bool? IsChecked { get; set; }
            public bool IsCheckDisabled { get; set; }
            public bool IsRecursive { get; set; }
            public bool ShowSelectionCount { get; set; }
            public string CheckCommand { get; set; }
            public object CheckCommandPayload { get; set; }

            public string Title { get; set; }
            public List<WidgetDefinition> TooltipChildren { get; set; }
            public string TooltipSeverity { get; set; }
            public object DataId { get; set; }
            public List<MenuItemDefinition> ContextMenuItems { get; set; }
        }

        /// <summary>
        /// The base bindings are updated before any node's bindings.
        /// </summary>
        public override void UpdateEcsBindings()
        {
            base.UpdateEcsBindings();
            foreach (var node in Nodes)
                UpdateNodeBindings(node, EcsDataContext);
        }

        private static void UpdateNodeBindings(Node node, IBindingContext inherited)
        {
            // A node with no context of its own and no ancestor context skips its bindings. Its
            // children are still visited and may supply their own context.
            var ctx = node.EcsDataContext ?? inherited;
            if (ctx != null)
            {
                foreach (var b in node.Bindings)
                    b.UpdateTarget(ctx);
            }

            foreach (var child in node.Children)
                UpdateNodeBindings(child, ctx);
        }

        /// <summary>
        /// Builds a new node structure each time. TooltipChildren, ContextMenuItems and the payload
        /// objects are assigned by reference, so those instances are shared with the live nodes.
        /// </summary>
        public List<TreeNodeDefinition> ToNodeDefinitionsSnapshot()
        {
            var arr = new List<TreeNodeDefinition>(Nodes.Count);
            foreach (var node in Nodes)
                arr.Add(ToNodeDefinitionSnapshot(node));
            return arr;
        }

        private static TreeNodeDefinition ToNodeDefinitionSnapshot(Node node)
        {
            // Bindings, DataContext and EcsDataContext are not copied into the definition.
            var obj = new TreeNodeDefinition
            {
                Id = node.Id,
                Text = node.Text,
                IsExpanded = node.IsExpanded,
                IsSelected = node.IsSelected,
                IsVisible = node.IsVisible,
                IsDraggable = node.IsDraggable,
                IsDropTarget = node.IsDropTarget,
                Style = node.Style,
                MetaText = node.MetaText,
                Icon = node.Icon,
                IconClass = node.IconClass,
                Command = node.Command,
                CommandPayload = node.CommandPayload,
                DoubleClickCommand = node.DoubleClickCommand,
                DoubleClickPayload = node.DoubleClickPayload,
                IsCheckable = node.IsCheckable,
                IsChecked = node.IsChecked,
                IsCheckDisabled = node.IsCheckDisabled,
                IsRecursive = node.IsRecursive,
                ShowSelectionCount = node.ShowSelectionCount,
                CheckCommand = node.CheckCommand,
                CheckCommandPayload = node.CheckCommandPayload,
                Title = node.Title,
                TooltipChildren = node.TooltipChildren,
                TooltipSeverity = node.TooltipSeverity,
                DataId = node.DataId,
                ContextMenuItems = node.ContextMenuItems,
                Children = new List<TreeNodeDefinition>()
            };

            foreach (var child in node.Children)
                obj.Children.Add(ToNodeDefinitionSnapshot(child));

            return obj;
        }

        public string ComputeNodesCacheKey()
        {
            // HashCode is seeded per process, so the resulting key is only comparable within one
            // running process.
            var hash = new HashCode();
            hash.Add(Nodes.Count);
            foreach (var node in Nodes)
                AddNodeHash(ref hash, node);
            return hash.ToHashCode().ToString();
        }

        private static void AddNodeHash(ref HashCode hash, Node node)
        {
            hash.Add(node.Id);
            hash.Add(node.Text);
            hash.Add(node.IsExpanded);
            hash.Add(node.IsSelected);
            hash.Add(node.IsVisible);
            hash.Add(node.IsDraggable);
            hash.Add(node.IsDropTarget);
            hash.Add(node.Style);
            hash.Add(node.MetaText);
            hash.Add(node.Icon);
            hash.Add(node.IconClass);
            hash.Add(node.Command);
            // Payload objects are mixed in through their own GetHashCode, which for types that do
            // not override it depends on the instance, not its content.
            hash.Add(node.CommandPayload);
            hash.Add(node.DoubleClickCommand);
            hash.Add(node.DoubleClickPayload);
            hash.Add(node.IsCheckable);
            hash.Add(node.IsChecked);
            hash.Add(node.IsCheckDisabled);
            hash.Add(node.IsRecursive);
            hash.Add(node.ShowSelectionCount);
            hash.Add(node.CheckCommand);
            hash.Add(node.CheckCommandPayload);
            hash.Add(node.Title);
            hash.Add(node.TooltipSeverity);
            // Only the tooltip count is hashed, and DataId and ContextMenuItems are not hashed at
            // all, so changes limited to those leave the key unchanged.
            hash.Add(node.TooltipChildren?.Count ?? 0);
            // Hashing the child count at every level makes changes in structure alter the key.
            hash.Add(node.Children.Count);
            foreach (var child in node.Children)
                AddNodeHash(ref hash, child);
        }
    }
}
