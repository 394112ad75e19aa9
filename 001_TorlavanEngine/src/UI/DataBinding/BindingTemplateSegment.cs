/*
 * A template segment holds either literal text or a placeholder, chosen by Kind; each factory
 * fills the unused field with an empty string or default.
 */
namespace Torlavan.Engine.UI.DataBinding;

public readonly record struct BindingTemplateSegment(BindingTemplateSegmentKind Kind, string LiteralText, BindingPlaceholder Placeholder)
{
    public static BindingTemplateSegment Literal(string text) => new(BindingTemplateSegmentKind.Literal, text, default);
    public static BindingTemplateSegment FromPlaceholder(BindingPlaceholder placeholder) => new(BindingTemplateSegmentKind.Placeholder, "", placeholder);
}
