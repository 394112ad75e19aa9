/*
 * Carries a date-time value and an Eta value, both as text.
 */
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

public class DateTimeElement : UiElement
{
    public string Value { get; set; }
    public string Eta { get; set; }
}
