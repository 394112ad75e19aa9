/*
 * One radio button's state: its own Value, the group's GroupValue, a group Name, label, checked
 * and enabled flags.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class Radio : UiElement
    {
        public bool IsChecked { get; set; }
        public object Value { get; set; }
        public object GroupValue { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsEnabled { get; set; } = true;
    }
}
