/*
 * Grid layout with string row and column sizes and a uniform gap.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

public class Grid : UiElement
{
    public float Gap { get; set; } = 0f;
    public List<string> RowDefinitions { get; set; } = new(); // e.g., ["auto", "2*", "100"]
    public List<string> ColumnDefinitions { get; set; } = new();
}
