using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api.UI.Patching;

/// <summary>
/// Edits to a layout, applied in order.
/// </summary>
public class UiPatchDefinition
{
    public List<PatchOperation> Operations { get; set; } = new();
}

/// <summary>
/// One edit: Type "add" appends Widget to the children of the widget TargetId names, "remove"
/// removes the widget TargetId names.
/// </summary>
public class PatchOperation
{
    public string Type { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public WidgetDefinition? Widget { get; set; }
}
