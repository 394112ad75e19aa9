/*
 * Text element whose variant starts as "Body", with optional colour, weight and alignment strings.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class Typography : UiElement
    {
        public string Text { get; set; } = "";
        public string Variant { get; set; } = "Body";
        public string Color { get; set; }
        public string Weight { get; set; }
        public string TextAlign { get; set; }
    }
}
