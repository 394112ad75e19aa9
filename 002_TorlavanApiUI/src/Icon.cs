using System.Text.Json.Serialization;

namespace Torlavan.Api.UI;

/// <summary>
/// How an icon is drawn: a font glyph or an image asset.
/// </summary>
public enum IconKind
{
    Font,
    Asset
}

/// <summary>
/// A font glyph (Value) or an asset reference (Id). JSON holds a font icon as a bare string and an
/// asset icon as an object with Type "Asset" and an Id.
/// </summary>
[JsonConverter(typeof(IconJsonConverter))]
public sealed record Icon
{
    public IconKind Type { get; init; }
    public string? Value { get; init; }
    public string? Id { get; init; }

    public static Icon Font(string value) => new() { Type = IconKind.Font, Value = value };

    public static Icon Asset(string id) => new() { Type = IconKind.Asset, Id = id };
}
