/*
 * Reads command payloads and pulls out ids, values, selected row keys, event type ids, checkbox
 * states and hex colours, but only when the payload is a JsonElement object. Most readers try the
 * lowercase property name first and then the capitalised one. When the payload is not a JSON
 * object, they fall back to UiPayloadParser. The numeric and boolean readers accept either a
 * native JSON token or a string that parses, routing the string case through TryGetString.
 * ResolveSelectedEventTypeId also reads runtime state: without a numeric event_type_id, it parses
 * the type id out of the connection's selected row id.
 */
using System.Linq;
using System.Text.Json;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.EventLog;

/// <summary>
/// Extracts ids, values and typed fields from the JSON payloads sent by the event-log controls.
/// </summary>
internal static class EventLogPayloadReader
{
    /// <summary>
    /// Succeeds only when the id is non-blank, and the value may still be null: {"id":"x"} returns
    /// true with value null. Non-object payloads return false and leave both outputs null.
    /// </summary>
    internal static bool TryParseIdAndValue(object payload, out string id, out string value)
    {
        id = null;
        value = null;
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
            return false;
        // TryGetString also turns numbers and booleans into text, so {"id": 5} gives the id "5".
        id    = TryGetString(element, "id")    ?? TryGetString(element, "Id");
        value = TryGetString(element, "value") ?? TryGetString(element, "Value");
        return !string.IsNullOrWhiteSpace(id);
    }

    /// <summary>
    /// Tries each source in turn and moves on when the result is blank: selectedKey, then
    /// row.id/Id/key/Key, then a top-level rowId, then UiPayloadParser's plain-string reading.
    /// </summary>
    internal static string? ResolveSelectedRowId(object payload)
    {
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            var selectedKey = TryGetString(element, "selectedKey") ?? TryGetString(element, "SelectedKey");
            if (!string.IsNullOrWhiteSpace(selectedKey))
                return selectedKey;

            var row = element.TryGetProperty("row", out var rowProperty) && rowProperty.ValueKind == JsonValueKind.Object
                ? TryGetString(rowProperty, "id") ?? TryGetString(rowProperty, "Id") ?? TryGetString(rowProperty, "key") ?? TryGetString(rowProperty, "Key")
                : null;
            if (!string.IsNullOrWhiteSpace(row))
                return row;
        }

        // Non-object payloads also reach this line, and for them TryGetStringProperty yields null.
        // An empty rowId string is returned as is, because ?? only skips null.
        return TryGetStringProperty(payload, "rowId") ?? UiPayloadParser.TryParseString(payload);
    }

    /// <summary>
    /// A numeric event_type_id in the payload wins; the row context menu items send one. A string
    /// value under that name is ignored, and the type is then taken from the connection's selected
    /// row.
    /// </summary>
    internal static int? ResolveSelectedEventTypeId(EventLogRuntime runtime, string connectionId, object payload)
    {
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("event_type_id", out var eventTypeElement) &&
                eventTypeElement.ValueKind == JsonValueKind.Number)
                return eventTypeElement.GetInt32();
        }

        // Row ids built by EventLogRowProjector.BuildRowId look like "evt_12_345_6_0". The second
        // underscore-separated part, 12, is the type id parsed below.
        var selectedRowId = runtime.GetSelectedRowId(connectionId);
        if (string.IsNullOrWhiteSpace(selectedRowId) ||
            !TryParseEventTypeIdFromRowId(selectedRowId, out var eventTypeId))
            return null;

        return eventTypeId;
    }

    /// <summary>
    /// For JSON objects, UiPayloadParser's checkbox reading wins, then a value/Value property.
    /// Other payloads are read as a string, which must parse with bool.TryParse, for example "True"
    /// or "false".
    /// </summary>
    internal static bool? ResolveCheckedValue(object payload)
    {
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            var parsedCheckboxValue = UiPayloadParser.TryParseCheckboxIsChecked(payload);
            if (parsedCheckboxValue.HasValue)
                return parsedCheckboxValue;

            return TryGetBool(element, "value")
                   ?? TryGetBool(element, "Value");
        }

        return bool.TryParse(UiPayloadParser.TryParseString(payload), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Accepts only #RRGGBB after trimming. " #A1B2C3 " becomes "#a1b2c3", while "#abc", "a1b2c3"
    /// and "#gg0000" return null. Lower-casing gives equal colours the same string.
    /// </summary>
    internal static string? NormalizeColorValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        if (trimmed.Length != 7 || trimmed[0] != '#')
            return null;

        for (var index = 1; index < trimmed.Length; index++)
        {
            if (!Uri.IsHexDigit(trimmed[index]))
                return null;
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Numbers come back as their raw JSON text and booleans as "True"/"False". Null, objects,
    /// arrays and a missing property give null.
    /// </summary>
    internal static string? TryGetString(JsonElement json, string propertyName)
        => json.TryGetProperty(propertyName, out var value) ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True   => bool.TrueString,
            JsonValueKind.False  => bool.FalseString,
            _                    => null,
        } : null;

    /// <summary>
    /// Number tokens that fit Int32 are used directly. Anything else is parsed from its text: "42"
    /// gives 42, while 1.5 and 3000000000 give null.
    /// </summary>
    internal static int? TryGetInt32(JsonElement json, string propertyName)
    {
        if (!json.TryGetProperty(propertyName, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var numberValue))
            return numberValue;

        return int.TryParse(
            TryGetString(json, propertyName),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Same scheme as TryGetInt32, with the Int64 range.
    /// </summary>
    internal static long? TryGetInt64(JsonElement json, string propertyName)
    {
        if (!json.TryGetProperty(propertyName, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var numberValue))
            return numberValue;

        return long.TryParse(
            TryGetString(json, propertyName),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// String values may carry thousands separators under the invariant culture, so "1,234.5"
    /// parses to 1234.5.
    /// </summary>
    internal static double? TryGetDouble(JsonElement json, string propertyName)
    {
        if (!json.TryGetProperty(propertyName, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var numberValue))
            return numberValue;

        return double.TryParse(
            TryGetString(json, propertyName),
            System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;
    }

    private static string? TryGetStringProperty(object payload, string propertyName)
        => payload is JsonElement element && element.ValueKind == JsonValueKind.Object
            ? TryGetString(element, propertyName)
            : null;

    /// <summary>
    /// Any Int32 number counts: 0 is false and every other value is true. Strings must parse with
    /// bool.TryParse, so "1" or "yes" give null.
    /// </summary>
    private static bool? TryGetBool(JsonElement json, string propertyName)
    {
        if (!json.TryGetProperty(propertyName, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.True)
            return true;
        if (value.ValueKind == JsonValueKind.False)
            return false;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var numberValue))
            return numberValue != 0;

        return bool.TryParse(TryGetString(json, propertyName), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Needs at least two non-empty parts and never checks the first. Empty entries are dropped, so
    /// "evt__7" still yields 7.
    /// </summary>
    private static bool TryParseEventTypeIdFromRowId(string rowId, out int eventTypeId)
    {
        eventTypeId = -1;
        var parts = rowId.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 &&
               int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out eventTypeId);
    }
}
