/*
 * Plain data for one menu entry or separator. Items nests entries into submenus, and each entry
 * carries a command name and payload but no behaviour.
 */
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class MenuItem
    {
        public string Text { get; set; } = "";
        public string Command { get; set; }
        public object CommandPayload { get; set; }
        public List<MenuItem> Items { get; set; } = new List<MenuItem>();
        public bool IsSeparator { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsChecked { get; set; }
        public string Shortcut { get; set; }
        public string Icon { get; set; }
        public string Style { get; set; }
    }
}
