/*
 * Element state for a labelled group of selectable options. It holds the chosen option as a
 * string, a command name and a compact flag, and it is laid out horizontally unless changed.
 */
using Torlavan.Api.UI.Serialization;
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class OptionGroup : UiElement
    {
        public string Label { get; set; }
        public string SelectedValue { get; set; }
        public bool IsError { get; set; }
        public bool IsCompact { get; set; }
        public List<OptionGroupItemDefinition> Items { get; set; } = new List<OptionGroupItemDefinition>();
        public StackOrientation Orientation { get; set; } = StackOrientation.Horizontal;
        public string Command { get; set; }
    }
}
