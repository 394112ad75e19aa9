/*
 * Dropdown element state. Select keeps a list of SelectOption entries, each with a label, an
 * object value and a disabled flag. The current Value is stored separately and is not checked
 * against that list here.
 */
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class SelectOption
    {
        public string Label { get; set; } = string.Empty;
        public object Value { get; set; }
        public bool IsDisabled { get; set; }
    }

    public class Select : UiElement
    {
        public List<SelectOption> Options { get; set; } = new List<SelectOption>();
        public object Value { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsSearchable { get; set; }
        public string Variant { get; set; }
        public bool IsCompact { get; set; }
        public bool IsClearable { get; set; }
        public string Placeholder { get; set; }
    }
}
