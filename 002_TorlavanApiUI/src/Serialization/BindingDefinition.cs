namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Binds a property of the widget (TargetProperty) to a path in its data context. Mode is "OneWay"
/// (the default) or "TwoWay"; StringFormat and Template shape the bound text.
/// </summary>
public sealed record BindingDefinition(string TargetProperty, string Path)
{
    public string? Mode { get; init; }
    public string? StringFormat { get; init; }
    public string? Template { get; init; }
}
