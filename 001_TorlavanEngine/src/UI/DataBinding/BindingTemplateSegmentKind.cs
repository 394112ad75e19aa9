/*
 * Declares the two kinds of binding template segment, Literal and Placeholder.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.DataBinding;

public enum BindingTemplateSegmentKind
{
    Literal,
    Placeholder
}
