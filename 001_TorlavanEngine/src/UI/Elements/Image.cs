/*
 * Shows an asset by name, scaled uniformly unless another stretch is set.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

public class Image : UiElement
{
    public string Asset { get; set; } = "";
    public Stretch Stretch { get; set; } = Stretch.Uniform;
}
