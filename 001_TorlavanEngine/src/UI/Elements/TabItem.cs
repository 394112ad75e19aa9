
/*
 * Header data for one tab: title, icon, meta text, and disabled, warning, error and dirty flags.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class TabItem : UiElement
    {
        public string Title { get; set; }
        public string Icon { get; set; }

        public bool IsDisabled { get; set; }

        public bool IsWarning { get; set; }
        public bool IsError { get; set; }
        public bool IsDirty { get; set; }
        public string MetaText { get; set; }
    }
}
