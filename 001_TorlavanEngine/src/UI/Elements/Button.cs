using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

/// <summary>
/// Enabled by default. Command may stay null, in which case a click dispatches nothing.
/// </summary>
public class Button : UiElement
{
    public string Text { get; set; } = "";
    public bool IsEnabled { get; set; } = true;

    /// <summary>Optional leading icon, rendered before the Text label.</summary>
    public Icon? Icon { get; set; }

    /// <summary>
    /// Optional command name executed when the button is clicked.
    /// </summary>
    public string? Command { get; set; }
}
