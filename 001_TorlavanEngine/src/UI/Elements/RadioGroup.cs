/*
 * Labelled set of radio choices described by RadioGroupItemDefinition entries. The selection is
 * stored as a string, alongside a command name and an error flag.
 */
using Torlavan.Api.UI.Serialization;
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class RadioGroup : UiElement
    {
        public string Label { get; set; }
        public List<RadioGroupItemDefinition> Items { get; set; } = new List<RadioGroupItemDefinition>();
        public string SelectedValue { get; set; }
        public StackOrientation Orientation { get; set; }
        public bool IsError { get; set; }
        public string Command { get; set; }
    }
}
