using System.Globalization;
using System.Text.Json;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Shared.UI;

/// <summary>
/// Reads the payloads that UI controls send with their commands. A payload normally arrives as a
/// JsonElement: a bare value (string, number, boolean), a value object such as
/// {"id": "...", "value": ...} or {"id": "...", "isChecked": true}, or a data-grid selection such as
/// {"selectedKey": "...", "row": {...}}. A CLR string, or any other object, is read as the JSON it
/// serializes to. Every method returns null when the payload has no value of the asked shape.
/// </summary>
public static class UiPayloadParser
{
    /// <summary>
    /// An input's text: a bare string, or the "value" (or "Value") of a value object. Numbers and
    /// booleans come back as their text. Callable as an extension of the payload.
    /// </summary>
    public static string? TryParseInputValue(this object? payload)
    {
        if (ToJson(payload) is not JsonElement json)
            return null;

        if (json.ValueKind == JsonValueKind.Object)
            return TryGetProperty(json, "value", out var value) ? ReadText(value) : null;

        return ReadText(json);
    }

    /// <summary>
    /// A bare value read as text; objects, arrays and null give null.
    /// </summary>
    public static string? TryParseString(object? payload)
        => ToJson(payload) is JsonElement json ? ReadText(json) : null;

    /// <summary>
    /// The chosen option of a select: a bare string or number, or the "value" of a value object.
    /// </summary>
    public static string? TryParseSelectValue(object? payload)
        => TryParseInputValue(payload);

    /// <summary>
    /// A checkbox's state: a bare boolean, or "isChecked" (or "IsChecked") of a value object, or a
    /// "true"/"false" string in either place. "value" is not read.
    /// </summary>
    public static bool? TryParseCheckboxIsChecked(object? payload)
    {
        if (ToJson(payload) is not JsonElement json)
            return null;

        if (json.ValueKind == JsonValueKind.Object)
        {
            return TryGetProperty(json, "isChecked", out var isChecked)
                ? ReadBoolean(isChecked, lenient: true)
                : null;
        }

        return ReadBoolean(json, lenient: true);
    }

    /// <summary>
    /// A named property as text: with <paramref name="required"/> only a JSON string counts,
    /// otherwise numbers and booleans come back as their text too. Null when the payload is not an
    /// object or lacks the property.
    /// </summary>
    public static string? TryGetStringProperty(object? payload, string propertyName, bool required = false)
    {
        if (ToJson(payload) is not JsonElement json || !TryGetProperty(json, propertyName, out var value))
            return null;

        return required && value.ValueKind != JsonValueKind.String ? null : ReadText(value);
    }

    /// <summary>
    /// A named boolean property. With <paramref name="required"/> only a real JSON boolean
    /// counts; otherwise, when <paramref name="allowNumericOrLiteral"/> holds, a number (non-zero is
    /// true) or a "true"/"false"/"1"/"0" string counts as well.
    /// </summary>
    public static bool? TryGetBooleanProperty(
        object? payload,
        string propertyName,
        bool required = false,
        bool allowNumericOrLiteral = true)
    {
        if (ToJson(payload) is not JsonElement json || !TryGetProperty(json, propertyName, out var value))
            return null;

        return ReadBoolean(value, lenient: !required && allowNumericOrLiteral);
    }

    /// <summary>
    /// A named integer property. With <paramref name="required"/> only a JSON number counts;
    /// otherwise, when <paramref name="allowNumericString"/> holds, a numeric string counts as well.
    /// </summary>
    public static int? TryGetInt32Property(
        object? payload,
        string propertyName,
        bool required = false,
        bool allowNumericString = true)
    {
        if (ToJson(payload) is not JsonElement json || !TryGetProperty(json, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt32(out var number) ? number : null;

        if (!required && allowNumericString && value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// A named property read as an entity id, in any of the forms <see cref="TryParseEntityIdValue"/>
    /// accepts.
    /// </summary>
    public static EntityId? TryGetEntityIdProperty(object? payload, string propertyName)
        => ToJson(payload) is JsonElement json && TryGetProperty(json, propertyName, out var value)
            ? ReadEntityId(value)
            : null;

    /// <summary>
    /// The payload's value read as an entity id: a bare number or string, an {"Id", "Generation"}
    /// object, or the "value" of a value object holding any of those. Strings may be "12",
    /// "12,3" or "entity_12_3". Ids of zero or less give null.
    /// </summary>
    public static EntityId? TryParseEntityIdValue(object? payload)
    {
        if (ToJson(payload) is not JsonElement json)
            return null;

        if (json.ValueKind == JsonValueKind.Object && TryGetProperty(json, "value", out var value))
            return ReadEntityId(value);

        return ReadEntityId(json);
    }

    /// <summary>
    /// An entity id from a value payload (see <see cref="TryParseEntityIdValue"/>), else from the
    /// object's "entityId" or "id" property.
    /// </summary>
    public static EntityId? TryParseEntityId(object? payload)
        => TryParseEntityIdValue(payload)
           ?? TryGetEntityIdProperty(payload, "entityId")
           ?? TryGetEntityIdProperty(payload, "id");

    /// <summary>
    /// The entity id of the row chosen in a data grid: the selection's "selectedKey", then the
    /// nested row's "entityId", "id" or "key", then the payload's own "entityId", "id" or "rowId",
    /// then the payload read as a bare value.
    /// </summary>
    public static EntityId? TryParseSelectedEntityIdFromDataGridPayload(object? payload)
    {
        if (ToJson(payload) is not JsonElement json)
            return null;

        if (json.ValueKind != JsonValueKind.Object)
            return ReadEntityId(json);

        if (TryGetProperty(json, "selectedKey", out var selectedKey) && ReadEntityId(selectedKey) is EntityId fromKey)
            return fromKey;

        if (TryGetProperty(json, "row", out var row) && row.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in RowIdNames)
            {
                if (TryGetProperty(row, name, out var rowValue) && ReadEntityId(rowValue) is EntityId fromRow)
                    return fromRow;
            }
        }

        foreach (var name in PayloadIdNames)
        {
            if (TryGetProperty(json, name, out var value) && ReadEntityId(value) is EntityId fromPayload)
                return fromPayload;
        }

        return ReadEntityId(json);
    }

    /// <summary>
    /// Looks a property up by its name, then by the name with its first letter upper-cased
    /// ("bodyEntityId", then "BodyEntityId"). Non-objects have no properties.
    /// </summary>
    public static bool TryGetProperty(JsonElement json, string propertyName, out JsonElement property)
    {
        property = default;
        if (json.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            return false;

        return json.TryGetProperty(propertyName, out property)
               || json.TryGetProperty(char.ToUpperInvariant(propertyName[0]) + propertyName[1..], out property);
    }

    private static readonly string[] RowIdNames = { "entityId", "id", "key" };
    private static readonly string[] PayloadIdNames = { "entityId", "id", "rowId" };

    private static JsonElement? ToJson(object? payload)
    {
        switch (payload)
        {
            case null:
                return null;
            case JsonElement json:
                return json.ValueKind == JsonValueKind.Undefined ? null : json;
            default:
                try
                {
                    return JsonSerializer.SerializeToElement(payload, payload.GetType());
                }
                catch (NotSupportedException)
                {
                    return null;
                }
        }
    }

    private static string? ReadText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => bool.TrueString,
        JsonValueKind.False => bool.FalseString,
        _ => null,
    };

    private static bool? ReadBoolean(JsonElement value, bool lenient)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number when lenient:
                return value.TryGetDouble(out var number) ? number != 0 : null;
            case JsonValueKind.String when lenient:
                var text = value.GetString()?.Trim();
                if (bool.TryParse(text, out var parsed))
                    return parsed;
                return text switch
                {
                    "1" => true,
                    "0" => false,
                    _ => null,
                };
            default:
                return null;
        }
    }

    private static EntityId? ReadEntityId(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                return value.TryGetInt64(out var number) ? Positive(number, 0) : null;
            case JsonValueKind.String:
                return ParseEntityKey(value.GetString());
            case JsonValueKind.Object:
                if (!TryGetProperty(value, "id", out var idElement) ||
                    idElement.ValueKind != JsonValueKind.Number ||
                    !idElement.TryGetInt64(out var id))
                    return null;

                var generation = TryGetProperty(value, "generation", out var generationElement) &&
                                 generationElement.ValueKind == JsonValueKind.Number &&
                                 generationElement.TryGetInt32(out var parsedGeneration)
                    ? parsedGeneration
                    : 0;
                return Positive(id, generation);
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads "12", "12,3" and "entity_12_3" (id 12, generation 3).
    /// </summary>
    private static EntityId? ParseEntityKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        var text = key.Trim();
        if (text.StartsWith("entity_", StringComparison.Ordinal))
            text = text["entity_".Length..].Replace('_', ',');

        var parts = text.Split(',');
        if (parts.Length > 2 ||
            !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return null;

        var generation = 0;
        if (parts.Length == 2 &&
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out generation))
            return null;

        return Positive(id, generation);
    }

    private static EntityId? Positive(long id, int generation)
        => id > 0 ? new EntityId(id, generation) : null;
}
