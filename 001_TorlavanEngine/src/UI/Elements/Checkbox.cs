/*
 * Describes a labelled on/off toggle that is enabled by default.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

public class Checkbox : UiElement
{
    public bool IsChecked { get; set; }
    public string? Label { get; set; }
    public bool IsEnabled { get; set; } = true;
}
