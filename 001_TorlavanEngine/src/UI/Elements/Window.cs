/*
 * Panel for a window: optional icon, Left and Top kept as strings, a WindowState, an active flag
 * set by default, and a separate FooterChildren list.
 */
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using System.Collections.Generic;

namespace Torlavan.Engine.UI.Elements
{
    public class Window : Panel
    {
        public Icon? Icon { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }
        public WindowState State { get; set; }
        public bool IsActive { get; set; } = true;
        public List<UiElement> FooterChildren { get; } = new List<UiElement>();
    }
}
