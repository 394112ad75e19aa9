namespace Torlavan.Api.UI;

/// <summary>
/// The layout fields every UI element exposes to visitors. Sizes, spacing and alignment are the
/// strings of the widget definitions; grid placement is a cell index and a span.
/// </summary>
public interface IUiElement
{
    string Id { get; set; }
    string? Style { get; set; }
    string? Width { get; set; }
    string? Height { get; set; }
    string? Padding { get; set; }
    string? Margin { get; set; }
    string? HorizontalAlignment { get; set; }
    string? VerticalAlignment { get; set; }
    int GridRow { get; set; }
    int GridColumn { get; set; }
    int GridRowSpan { get; set; }
    int GridColumnSpan { get; set; }
}
