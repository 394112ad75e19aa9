/*
 * UiElement with an optional title and a background colour that starts as white.
 */
using Torlavan.Api.Primitives;

namespace Torlavan.Engine.UI.Elements
{
    public class Panel : UiElement
    {
        public string Title { get; set; }
        public Api.Primitives.Color BackgroundColor { get; set; } = Api.Primitives.Color.White;
    }
}
