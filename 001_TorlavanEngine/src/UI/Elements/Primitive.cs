
/*
 * UiElement describing a drawn shape whose fill starts white and whose stroke starts transparent,
 * with zero thickness and radius.
 */
namespace Torlavan.Engine.UI.Elements
{
    public class Primitive : UiElement
    {
        public PrimitiveShape Shape { get; set; }
        public Api.Primitives.Color Color { get; set; } = Api.Primitives.Color.White;
        public Api.Primitives.Color Stroke { get; set; } = Api.Primitives.Color.Transparent;
        public float StrokeThickness { get; set; }
        public float CornerRadius { get; set; }
    }


}
