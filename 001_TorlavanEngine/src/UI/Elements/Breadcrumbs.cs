using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

/// <summary>Hierarchy navigation trail, rendered as a horizontal sequence of items.
/// Each item carries its own <see cref="BreadcrumbItem.Command"/> so the controller can navigate.</summary>
public class Breadcrumbs : UiElement
{
    /// <summary>Ordered items from root to current.</summary>
    public List<BreadcrumbItem> Path { get; set; } = new();
}

/// <summary>
/// One step of the trail. An item with a null Command is shown but dispatches nothing.
/// </summary>
public class BreadcrumbItem
{
    /// <summary>Visible label.</summary>
    public string Label { get; set; } = "";

    /// <summary>Command dispatched when this item is clicked. Null for the current / non-navigable item.</summary>
    public string? Command { get; set; }

    /// <summary>Payload passed alongside <see cref="Command"/>.</summary>
    public object? CommandPayload { get; set; }

    /// <summary>Optional leading icon.</summary>
    public string? Icon { get; set; }

    /// <summary>
    /// This is a separate flag from Command, so an item can keep its command and still be marked
    /// disabled.
    /// </summary>
    public bool IsDisabled { get; set; }

    /// <summary>Marker for risky transitions (deleting, leaving an unsaved form).</summary>
    public bool IsWarning { get; set; }
}
