/*
 * Converts Icon values to and from JSON in two forms. A Font icon is written as a bare string.
 * Every other kind is written as an object with Type "Asset" and an Id. Read accepts either form,
 * and each property name may start with a capital or a lowercase letter. Missing values become
 * empty strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan.Api.UI;

internal sealed class IconJsonConverter : JsonConverter<Icon>
{
    public override Icon Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            // A bare string is always read as a font icon, which mirrors how Write emits Font.
            return Icon.Font(reader.GetString() ?? string.Empty);
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Invalid Icon JSON token: {reader.TokenType}");
        }

        // ParseValue consumes the whole object, so the reader ends up past it, as the converter
        // contract requires.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        var type = root.TryGetProperty("Type", out var typeElement) ? typeElement.GetString() :
                   root.TryGetProperty("type", out var typeElementLower) ? typeElementLower.GetString() : null;

        // The check ignores case, so "asset" also works. A missing or unknown Type falls through
        // to a font icon that reads Value.
        if (string.Equals(type, nameof(IconKind.Asset), StringComparison.OrdinalIgnoreCase))
        {
            var id = root.TryGetProperty("Id", out var idElement) ? idElement.GetString() :
                     root.TryGetProperty("id", out var idElementLower) ? idElementLower.GetString() : null;
            return Icon.Asset(id ?? string.Empty);
        }

        var value = root.TryGetProperty("Value", out var valueElement) ? valueElement.GetString() :
                    root.TryGetProperty("value", out var valueElementLower) ? valueElementLower.GetString() : null;
        return Icon.Font(value ?? string.Empty);
    }

    public override void Write(Utf8JsonWriter writer, Icon value, JsonSerializerOptions options)
    {
        // Any kind other than Font reaches the object form and is labelled Asset, so it reads back
        // as an Asset icon.
        if (value.Type == IconKind.Font)
        {
            writer.WriteStringValue(value.Value ?? string.Empty);
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("Type", nameof(IconKind.Asset));
        writer.WriteString("Id", value.Id ?? string.Empty);
        writer.WriteEndObject();
    }
}
