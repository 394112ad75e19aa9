using Torlavan.Api.UI.Serialization;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

/// <summary>
/// Multi-select checkbox set. SelectedValues holds the Value of each checked item.
/// </summary>
public class CheckGroup : UiElement
{
    /// <summary>
    /// Label, Items and SelectedValues have no initializer and start null.
    /// </summary>
    public string Label { get; set; }
    public List<CheckGroupItemDefinition> Items { get; set; }

    public List<string> SelectedValues { get; set; }

    /// <summary>How the checkboxes are laid out.</summary>
    public StackOrientation Orientation { get; set; }

    /// <summary>When true, the control is styled as being in an error state
    /// (e.g. nothing selected but required).</summary>
    public bool IsError { get; set; }

    // Visual variant hook.
    public string? Variant { get; set; }

    public bool IsCompact { get; set; }

    /// <summary>When true, draws an accent strip along the top edge.</summary>
    public bool HasAccentStrip { get; set; }

    // Command dispatched when the selection changes.
    public string? Command { get; set; }
}
