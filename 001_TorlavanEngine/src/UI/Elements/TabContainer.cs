/*
 * Tab host state: the active tab index, a layout direction that defaults to horizontal, and a
 * command name.
 */
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.UI.Elements
{
    public class TabContainer : UiElement
    {
        public StackOrientation Orientation { get; set; } = StackOrientation.Horizontal;

        public int ActiveIndex { get; set; }

        public string Command { get; set; }
    }
}
