/*
 * Checks the visual definitions loaded from one file and throws InvalidDataException naming the
 * file, rule Id and render index at the first bad primitive. Only primitives whose Type equals
 * "Overlay" ignoring case are checked: anchorEntity must be an integer entity id or a braced
 * dotted binding path, and stackSpacing must not be negative. Definitions with a null or empty
 * Render array are skipped.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Torlavan.Api.Client;

namespace Torlavan.Server.Services;

internal static class VisualDefinitionValidator
{
    public static void ValidateFile(IReadOnlyList<VisualDefinition> defs, string filePath)
    {
        if (defs.Count == 0)
        {
            return;
        }

        for (var i = 0; i < defs.Count; i++)
        {
            var definition = defs[i];
            if (definition.Render is null || definition.Render.Length == 0)
            {
                continue;
            }

            for (var j = 0; j < definition.Render.Length; j++)
            {
                var primitive = definition.Render[j];
                if (!IsOverlayType(primitive.Type))
                {
                    continue;
                }

                if (!IsValidAnchorEntity(primitive.AnchorEntity))
                {
                    throw new InvalidDataException(
                        $"Invalid visuals Overlay anchorEntity in {filePath}. " +
                        $"Rule '{definition.Id}', render[{j}] must have anchorEntity as an entity id (number/string) " +
                        "or a binding path like '{core.position.X}'.");
                }

                if (primitive.StackSpacing < 0)
                {
                    throw new InvalidDataException(
                        $"Invalid visuals Overlay stackSpacing in {filePath}. " +
                        $"Rule '{definition.Id}', render[{j}] stackSpacing must be >= 0.");
                }
            }
        }
    }

    private static bool IsOverlayType(string type)
        => string.Equals(type, "Overlay", StringComparison.OrdinalIgnoreCase);

    private static bool IsValidAnchorEntity(object? anchorEntity)
    {
        if (anchorEntity is null)
        {
            return false;
        }

        // A JSON string goes back through the string rules below. A JSON number passes only if it
        // fits a long, so 3.5 or 1e30 fail.
        if (anchorEntity is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => IsValidAnchorEntity(element.GetString()),
                JsonValueKind.Number => element.TryGetInt64(out _),
                _ => false
            };
        }

        if (anchorEntity is int or long)
        {
            return true;
        }

        // JSON numbers that land on double still represent a valid entity id when integral.
        if (anchorEntity is double d)
        {
            // double.Epsilon is the smallest positive double, so only exactly integral values
            // pass: 7.0 is accepted and 7.5 is not.
            return Math.Abs(d - Math.Round(d)) < double.Epsilon;
        }

        if (anchorEntity is string s)
        {
            var trimmed = s.Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // {Dotted.Path}
            if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
            {
                var inner = trimmed[1..^1].Trim();
                // Braces and surrounding whitespace are stripped first. "{ a.b }" leaves "a.b",
                // which has length 3 and a dot, so it is valid, while "{.}" fails.
                return inner.Length > 2 && inner.Contains('.', StringComparison.Ordinal);
            }

            // Anything else must be plain integer text. For example, " -5 " is trimmed and parses,
            // but "abc" does not.
            return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        return false;
    }
}
