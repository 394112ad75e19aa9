/*
 * Holds an ordered list of menu items for a navigation menu.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

public class NavigationMenu : UiElement
{
    public List<MenuItem> Items { get; set; } = new();
}
