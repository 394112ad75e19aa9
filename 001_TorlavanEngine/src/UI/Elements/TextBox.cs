/*
 * Text entry element whose SimulateInput stores the new Text first and only then calls the
 * inherited FlushEcsBindings, so the flush runs on the updated text.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class TextBox : UiElement
    {
        private string _text = string.Empty;
        public string Text
        {
            get => _text;
            set
            {
                if (_text != value)
                {
                    _text = value;
                }
            }
        }
        public void SimulateInput(string newText)
        {
            this.Text = newText;

            FlushEcsBindings();
        }
    }
}
