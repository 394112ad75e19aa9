/*
 * Tooltip content: text plus placement and severity names, all stored as strings.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class TooltipElement : UiElement
    {
        public string Text { get; set; } = string.Empty;
        public string Placement { get; set; }
        public string Severity { get; set; }
    }
}
