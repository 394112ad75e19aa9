namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// A tree of nodes with optional search, selection and drag and drop. The On* fields are the
/// commands sent when the selection changes, a node is double-clicked or a node is moved;
/// DropMatrix lists, per drop group, the groups that may be dropped onto it.
/// </summary>
public class TreeDefinition : WidgetDefinition
{
    public List<TreeNodeDefinition> Nodes { get; set; } = new();
    public string? SelectionMode { get; set; }
    public string? FilterText { get; set; }
    public bool ShowSearch { get; set; }
    public string? SearchPlaceholder { get; set; }
    public bool DragDropEnabled { get; set; }
    public bool AllowReorder { get; set; }
    public bool AllowReparenting { get; set; } = true;
    public bool ShowDragHandle { get; set; }
    public string? OnSelectionChanged { get; set; }
    public string? OnItemDoubleClicked { get; set; }
    public string? OnNodeMoved { get; set; }
    public string? DropGroupId { get; set; }
    public Dictionary<string, List<string>>? DropMatrix { get; set; }

    /// <summary>
    /// Changing the token tells the client to drop the expansion state it keeps for this tree.
    /// </summary>
    public string? ExpansionStateToken { get; set; }
    public bool EnableVerticalScroll { get; set; }
    public bool IsInline { get; set; }
}

/// <summary>
/// One node of a tree and its children. Parent names the parent node's id when nodes are given as
/// a flat list; ROOT_ID marks a top-level node.
/// </summary>
public class TreeNodeDefinition
{
    public const string ROOT_ID = "__root__";

    public string? Id { get; set; }
    public string? Parent { get; set; }
    public string? Text { get; set; }
    public string? Title { get; set; }
    public string? Icon { get; set; }
    public string? IconClass { get; set; }
    public string? Style { get; set; }
    public string? MetaText { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsExpanded { get; set; } = true;
    public bool IsSelected { get; set; }
    public bool IsDraggable { get; set; }
    public bool IsDropTarget { get; set; }
    public bool IsRecursive { get; set; }
    public bool IsCheckable { get; set; }

    /// <summary>
    /// Null is the indeterminate state of a parent whose children are partly checked.
    /// </summary>
    public bool? IsChecked { get; set; }
    public bool IsCheckDisabled { get; set; }
    public bool ShowSelectionCount { get; set; }
    public object? DataId { get; set; }
    public object? DataContext { get; set; }
    public List<BindingDefinition>? Bindings { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
    public string? DoubleClickCommand { get; set; }
    public object? DoubleClickPayload { get; set; }
    public string? CheckCommand { get; set; }
    public object? CheckCommandPayload { get; set; }
    public string? ToggleCommand { get; set; }
    public object? ToggleCommandPayload { get; set; }
    public List<MenuItemDefinition>? ContextMenuItems { get; set; }
    public List<WidgetDefinition>? TooltipChildren { get; set; }
    public string? TooltipSeverity { get; set; }
    public string? DragGhostMetaText { get; set; }
    public string? DragPreviewMetaText { get; set; }
    public bool DragPreviewHidden { get; set; }
    public List<TreeNodeDefinition> Children { get; set; } = new();
}
