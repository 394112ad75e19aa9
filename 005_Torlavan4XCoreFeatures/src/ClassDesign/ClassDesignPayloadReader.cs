/*
 * Converts UI event payloads into entity ids, strings and numbers for the class design feature. A
 * payload can be a JsonElement or a plain string. For JSON objects, a property is looked up by the
 * given name and then by the same name with its first letter upper-cased. The numeric readers
 * accept a JSON number directly. Otherwise they parse the text from ReadInputValue with the
 * invariant culture, so results do not depend on the machine's locale. Every Try method sets its
 * out value to zero before it looks at the payload.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.ClassDesign;

internal static class ClassDesignPayloadReader
{
    internal static EntityId ReadEntityId(object? payload)
        => UiPayloadParser.TryParseEntityId(payload) ?? EntityId.Invalid;

    /// <summary>
    /// Returns a string property of a JSON object, a bare JSON string, or the payload itself when
    /// it is a string. For a name such as "value" it tries "value" and then "Value". A key whose
    /// value is neither a string nor a number is skipped, and the next key is tried. Numbers are
    /// formatted with at most two decimals, so 3.14159 gives "3.14" and 2 gives "2". propertyName
    /// must not be empty, because its first character is read unconditionally.
    /// </summary>
    internal static string? ReadString(object? payload, string propertyName)
    {
        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                string[] keys = [propertyName, char.ToUpperInvariant(propertyName[0]) + propertyName[1..]];
                foreach (string key in keys)
                {
                    if (!element.TryGetProperty(key, out JsonElement value))
                        continue;

                    if (value.ValueKind == JsonValueKind.String)
                        return value.GetString();
                    if (value.ValueKind == JsonValueKind.Number)
                        return value.GetDouble().ToString("0.##", CultureInfo.InvariantCulture);
                }
            }

            if (element.ValueKind == JsonValueKind.String)
                return element.GetString();
        }

        // A boxed JsonElement is not a string, so a JSON payload that matched nothing above yields
        // null here.
        return payload as string;
    }

    /// <summary>
    /// Tries three sources in order: the "value" property, then UiPayloadParser's reading, then the
    /// caller's fallback.
    /// </summary>
    internal static string ReadInputValue(object? payload, string fallback = "")
        => ReadString(payload, "value") ?? UiPayloadParser.TryParseInputValue(payload) ?? fallback;

    internal static string ReadTrimmedInputValue(object? payload, string fallback = "")
        => ReadInputValue(payload, fallback).Trim();

    /// <summary>
    /// Reads an int only from a property of a JSON object, trying both casings of the name. The
    /// property can hold a JSON number or numeric text.
    /// </summary>
    internal static bool TryGetInt(object? payload, string propertyName, out int value)
    {
        value = 0;

        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            string[] keys = [propertyName, char.ToUpperInvariant(propertyName[0]) + propertyName[1..]];
            foreach (string key in keys)
            {
                if (!element.TryGetProperty(key, out JsonElement value2))
                    continue;

                // This returns at once, so a non-integral number under the first key is not
                // retried under the capitalised key.
                if (value2.ValueKind == JsonValueKind.Number)
                {
                    // A fraction or an out-of-range number returns false.
                    return value2.TryGetInt32(out value);
                }

                // Numeric text that fails to parse falls through to the next key, and value is
                // left at zero.
                if (value2.ValueKind == JsonValueKind.String && int.TryParse(value2.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    return true;
            }
        }

        return false;
    }

    internal static bool TryParseInt(object? payload, out int value)
        => TryParseInt(payload, "value", out value);

    /// <summary>
    /// Accepts a bare JSON number or a numeric property named key, matched in the given casing
    /// only. Anything else is parsed from the text that ReadInputValue returns.
    /// </summary>
    internal static bool TryParseInt(object? payload, string key, out int value)
    {
        value = 0;

        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                // JSON numbers that do not fit an int, such as 1.5 or 3000000000, return false
                // without trying the text fallback.
                return element.TryGetInt32(out value);
            }
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(key, out JsonElement prop)
                && prop.ValueKind == JsonValueKind.Number)
            {
                return prop.TryGetInt32(out value);
            }
        }

        return int.TryParse(ReadInputValue(payload), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Same order as TryParseInt, fixed to the "value" property and widened to 64-bit.
    /// </summary>
    internal static bool TryParseLong(object? payload, out long value)
    {
        value = 0;

        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                return element.TryGetInt64(out value);
            }
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("value", out JsonElement prop)
                && prop.ValueKind == JsonValueKind.Number)
            {
                return prop.TryGetInt64(out value);
            }
        }

        return long.TryParse(ReadInputValue(payload), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Any JSON number succeeds, because GetDouble is used rather than a Try method.
    /// </summary>
    internal static bool TryParseDouble(object? payload, out double value)
    {
        value = 0;

        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                value = element.GetDouble();
                return true;
            }
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("value", out JsonElement prop)
                && prop.ValueKind == JsonValueKind.Number)
            {
                value = prop.GetDouble();
                return true;
            }
        }

        // These flags allow surrounding spaces, a sign, a decimal point, comma group separators
        // and an exponent. For example, " -1,250.5e2 " parses to -125050.
        return double.TryParse(
            ReadInputValue(payload),
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out value);
    }
}
