/*
 * Input field state: Value empty by default, a placeholder, an input type starting as "text", and
 * an enabled flag.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class TextInput : UiElement
    {
        public string Value { get; set; } = string.Empty;
        public string Placeholder { get; set; }
        public string InputType { get; set; } = "text";
        public bool IsEnabled { get; set; } = true;
    }
}
