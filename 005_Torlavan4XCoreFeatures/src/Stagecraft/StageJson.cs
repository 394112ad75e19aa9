using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Stagecraft;

/// <summary>
/// Payload extraction for the Stagecraft commands. These helpers
/// normalize a client payload into an (id, args) pair and read typed
/// fields from the args.
/// </summary>
internal static class StageJson
{
    // Documents the verb-schema strings parse into, kept for the process.
    private static readonly List<JsonDocument> _schemaDocs = new();

    /// <summary>
    /// Parses a JSON schema string into a JsonElement view. A malformed
    /// schema is a programming error, so no safe-fallback on parse
    /// failure; an exception here is the right signal.
    /// </summary>
    public static JsonElement Schema(string schemaJson)
    {
        // Each call adds one document to the list. Nothing removes them, so the list grows with
        // every call.
        var doc = JsonDocument.Parse(schemaJson);
        _schemaDocs.Add(doc);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Splits a client payload into its correlation id (when present)
    /// and the command body.
    /// </summary>
    public static (string? id, JsonElement args) UnwrapPayload(object? payload)
    {
        string? id = null;
        var args = default(JsonElement);
        // requestId is only read from an object envelope. A payload that is not a JsonElement
        // leaves args at default, whose Undefined kind every getter treats as having no fields.
        if (payload is JsonElement envelope && envelope.ValueKind == JsonValueKind.Object)
        {
            if (envelope.TryGetProperty("requestId", out var idElement)
                && (idElement.ValueKind == JsonValueKind.String || idElement.ValueKind == JsonValueKind.Number))
            {
                // requestId may arrive as a bare JSON number — normalize
                // via ToString, which keeps the raw text of the number.
                id = idElement.ValueKind == JsonValueKind.String
                    ? idElement.GetString()
                    : idElement.ToString();
            }
        }

        if (payload is JsonElement jsonElement)
        {
            // The whole payload becomes args, requestId included, so verbs see it as an ordinary
            // field.
            args = jsonElement;
        }

        return (id, args);
    }

    public static string? GetString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value)
            || (value.ValueKind != JsonValueKind.String && value.ValueKind != JsonValueKind.Number))
        {
            return null;
        }

        // Numbers are accepted as text, e.g. 7 gives "7".
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    public static int? GetInt(JsonElement obj, string name)
    {
        // Fractional values such as 2.5, and numbers outside the Int32 range, give null just like
        // a missing field.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            return null;
        }
        return result;
    }

    // Clamped non-negative int with a simulation-safety cap — the
    // speed factor and NPR count are client-wire values, so an absurd
    // value must not reach SpeedFactor / the settings seed.
    public static int GetInt(JsonElement obj, string name, int fallback, int max = int.MaxValue)
    {
        // With fallback 2 and max 12: absent gives 2, -1 gives 2, 5 gives 5, 40 gives 12. The
        // fallback itself is not capped.
        var value = GetInt(obj, name);
        if (!value.HasValue || value.Value < 0)
        {
            return fallback;
        }
        return value.Value < max ? value.Value : max;
    }

    public static double? GetDouble(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result))
        {
            return null;
        }
        return result;
    }

    /// <summary>
    /// A missing field gives an empty list. A lone string gives a one-item list. Array items that
    /// are neither string nor number are skipped, and numbers become their text.
    /// </summary>
    public static List<string> GetStringList(JsonElement obj, string name)
    {
        var result = new List<string>();
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value))
        {
            return result;
        }

        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    result.Add(item.GetString() ?? string.Empty);
                }
                else if (item.ValueKind == JsonValueKind.Number)
                {
                    result.Add(item.ToString());
                }
            }
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            result.Add(value.GetString() ?? string.Empty);
        }

        return result;
    }

    /// <summary>
    /// An explicit JSON null counts as absent.
    /// </summary>
    public static bool HasField(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value)
               && value.ValueKind != JsonValueKind.Null;
    }
}
