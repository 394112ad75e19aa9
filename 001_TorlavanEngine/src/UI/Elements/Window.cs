using Torlavan.Api.UI;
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
