/*
 * Plain text element defaulting to font size 12, black and no wrapping.
 */
using Torlavan.Api.UI;
using Torlavan.Api.Primitives;

namespace Torlavan.Engine.UI.Elements;

public class Label : UiElement
{
    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 12;
    public Color Color { get; set; } = Color.Black;
    public bool TextWrapping { get; set; } = false;
}
