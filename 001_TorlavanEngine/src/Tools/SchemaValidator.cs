/*
 * Checks blueprint JSON text against the component types in a ComponentRegistry by streaming one
 * Utf8JsonReader through nested validators, without building a document tree. The validators run
 * in this order: root, entities array, each entity, its components object, each component's
 * members, then each value. Every validator receives the reader by ref, starts on the token that
 * opens its value, and returns with the reader on that value's last token, so the caller's next
 * Read moves to the following property or element. Problems are collected rather than thrown. Each
 * error carries a message, a JSONPath-like location, and a line and column derived from the
 * token's byte offset through LineMap.
 */
using Torlavan.Engine.ECS;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan.Engine.Tools;

/// <summary>
/// Line and Column are 1-based. Column counts UTF-8 bytes from the line start, so a multi-byte
/// character earlier on the line moves it by more than one.
/// </summary>
public sealed record SchemaValidationError(
    string Message,
    string JsonPath,
    int Line,
    int Column);

/// <summary>
/// Validates mod/blueprint JSON content against the engine's ECS schema.
/// </summary>
public sealed class SchemaValidator
{
    /// <summary>
    /// An empty list means the text passed. Only a null registry throws. A JSON syntax error or any
    /// other exception during the walk becomes one final error, appended after those already found.
    /// Comments and trailing commas are accepted without error.
    /// </summary>
    public IReadOnlyList<SchemaValidationError> ValidateBlueprintJson(string json, ComponentRegistry registry, string? filePath = null)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));

        // The text is encoded once so the reader and LineMap work on the same byte offsets.
        var utf8 = Encoding.UTF8.GetBytes(json);
        var lineMap = new LineMap(utf8);
        var errors = new List<SchemaValidationError>();

        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        try
        {
            // Example: a top-level array is reported at its opening bracket, and validation stops
            // there.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Root must be a JSON object.", "$");
                return errors;
            }

            bool hasEntities = false;

            // Only root-level property names are examined here. Each value is either validated or
            // skipped whole, which keeps the reader at root depth.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;

                if (reader.TokenType != JsonTokenType.PropertyName)
                    continue;

                var propName = reader.GetString();
                
                // Moves from the property name onto its value, which the validators expect as
                // their current token.
                if (!reader.Read())
                    break;

                // Matched case-insensitively; if "entities" appears twice, each occurrence is
                // validated.
                if (string.Equals(propName, "entities", StringComparison.OrdinalIgnoreCase))
                {
                    hasEntities = true;
                    ValidateEntitiesArray(ref reader, registry, lineMap, errors);
                }
                else
                {
                    reader.Skip();
                }
            }

            if (!hasEntities)
            {
                AddError(errors, lineMap, 0, "Missing required property 'entities'.", "$.entities");
            }

            return errors;
        }
        catch (JsonException ex)
        {
            // Reported with path "$." at the token the reader was on when it threw.
            AddError(errors, lineMap, reader.TokenStartIndex, "Invalid JSON: " + ex.Message, "$.");
            return errors;
        }
        catch (Exception ex)
        {
            AddError(errors, lineMap, reader.TokenStartIndex, "Validation failed: " + ex.Message, "$.");
            return errors;
        }
    }

    /// <summary>
    /// Expects the reader on the value of "entities"; a non-array value is reported and skipped
    /// whole.
    /// </summary>
    private static void ValidateEntitiesArray(ref Utf8JsonReader reader, ComponentRegistry registry, LineMap lineMap, List<SchemaValidationError> errors)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            AddError(errors, lineMap, reader.TokenStartIndex, "'entities' must be an array.", "$.entities");
            reader.Skip();
            return;
        }

        // Starts at -1 so the first element gets index 0. Non-object elements are counted too, so
        // paths match array positions.
        int entityIndex = -1;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
                break;
            entityIndex++;

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Each entity must be an object.", $"$.entities[{entityIndex}]");
                reader.Skip();
                continue;
            }

            ValidateEntityObject(ref reader, registry, lineMap, errors, entityIndex);
        }
    }

    /// <summary>
    /// Entered on the entity's StartObject and left on its EndObject. The missing-id and
    /// missing-components errors below therefore point at the entity's closing brace.
    /// </summary>
    private static void ValidateEntityObject(ref Utf8JsonReader reader, ComponentRegistry registry, LineMap lineMap, List<SchemaValidationError> errors, int entityIndex)
    {
        string? entityId = null;
        bool hasComponents = false;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var propName = reader.GetString()!;
            
            if (!reader.Read())
                break;

            if (string.Equals(propName, "id", StringComparison.OrdinalIgnoreCase))
            {
                if (reader.TokenType != JsonTokenType.String)
                {
                    // A non-string id also triggers the missing-id error below, because entityId
                    // stays null. Skip consumes a nested object or array and leaves a scalar in
                    // place.
                    AddError(errors, lineMap, reader.TokenStartIndex, "Entity 'id' must be a string.", $"$.entities[{entityIndex}].id");
                    reader.Skip();
                }
                else
                {
                    // If id appears more than once, the last string value wins.
                    entityId = reader.GetString();
                }
            }
            else if (string.Equals(propName, "components", StringComparison.OrdinalIgnoreCase))
            {
                hasComponents = true;
                // Each occurrence of "components" is validated separately.
                ValidateComponentsObject(ref reader, registry, lineMap, errors, entityIndex);
            }
            else
            {
                // Unknown entity-level props are currently allowed (future schema evolution).
                reader.Skip();
            }
        }

        // An empty or whitespace-only id counts as missing.
        if (string.IsNullOrWhiteSpace(entityId))
        {
            AddError(errors, lineMap, reader.TokenStartIndex, "Entity missing required string property 'id'.", $"$.entities[{entityIndex}].id");
        }

        if (!hasComponents)
        {
            AddError(errors, lineMap, reader.TokenStartIndex, "Entity missing required object property 'components'.", $"$.entities[{entityIndex}].components");
        }
    }

    /// <summary>
    /// Entered on the value of "components". Every member name must resolve to a registered
    /// component type.
    /// </summary>
    private static void ValidateComponentsObject(ref Utf8JsonReader reader, ComponentRegistry registry, LineMap lineMap, List<SchemaValidationError> errors, int entityIndex)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            AddError(errors, lineMap, reader.TokenStartIndex, "'components' must be an object.", $"$.entities[{entityIndex}].components");
            reader.Skip();
            return;
        }

        // Iterate component names
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var componentName = reader.GetString() ?? string.Empty;
            
            if (!reader.Read())
                break;

            var componentPath = $"$.entities[{entityIndex}].components['{componentName}']";
            // The exact name is tried first, then a lowercase "core."-prefixed form. Example:
            // "Transform" falls back to "core.transform".
            var componentType = registry.GetType(componentName) ?? registry.GetType("core." + componentName.ToLowerInvariant());

            if (componentType == null)
            {
                // The value of an unknown component is skipped, so its contents are not checked.
                AddError(errors, lineMap, reader.TokenStartIndex, $"Unknown component type '{componentName}'.", componentPath);
                reader.Skip();
                continue;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, $"Component '{componentName}' must be an object.", componentPath);
                reader.Skip();
                continue;
            }

            ValidateComponentObject(ref reader, componentType, lineMap, errors, componentPath);
        }
    }

    private static void ValidateComponentObject(ref Utf8JsonReader reader, Type componentType, LineMap lineMap, List<SchemaValidationError> errors, string componentPath)
    {
        // Build mapping of JSON property name to member info.
        var memberMap = BuildMemberMap(componentType);
        // Uses the same case-insensitive comparer as memberMap, so "MaxSpeed" and "maxSpeed" count
        // as the same property.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var propName = reader.GetString() ?? string.Empty;
            
            if (!reader.Read())
                break;

            // The lookup ignores case; for example, "MAXSPEED" matches the member mapped as
            // "maxSpeed".
            if (!memberMap.TryGetValue(propName, out var member))
            {
                AddError(errors, lineMap, reader.TokenStartIndex, $"Unknown property '{propName}' for component '{componentType.Name}'.", componentPath + "." + propName);
                reader.Skip();
                continue;
            }

            seen.Add(propName);

            // Determine type
            Type memberType = member is FieldInfo fi ? fi.FieldType : ((PropertyInfo)member).PropertyType;

            ValidateValueAgainstType(ref reader, memberType, member, lineMap, errors, componentPath + "." + propName);
        }

        // Required properties
        foreach (var kv in memberMap)
        {
            var (jsonName, member) = kv;
            // Only members marked JsonRequired are enforced. Missing ones are reported at the
            // component's closing brace, where the reader now sits.
            if (member.GetCustomAttribute<JsonRequiredAttribute>() is null)
                continue;
            if (!seen.Contains(jsonName))
            {
                AddError(errors, lineMap, reader.TokenStartIndex, $"Missing required property '{jsonName}' for component '{componentType.Name}'.", componentPath + "." + jsonName);
            }
        }
    }

    /// <summary>
    /// Dispatches on the member's CLR type. Each branch leaves the reader on the value's last
    /// token: a mismatch is skipped, and a scalar needs no further move.
    /// </summary>
    private static void ValidateValueAgainstType(ref Utf8JsonReader reader, Type expectedType, MemberInfo member, LineMap lineMap, List<SchemaValidationError> errors, string jsonPath)
    {
        // Enum
        if (expectedType.IsEnum)
        {
            if (reader.TokenType != JsonTokenType.String)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Enum values must be strings.", jsonPath);
                reader.Skip();
                return;
            }
            var s = reader.GetString();
            // Names are compared case-sensitively; numeric enum values were already rejected by
            // the string check above.
            if (s is null || !Enum.GetNames(expectedType).Contains(s))
            {
                AddError(errors, lineMap, reader.TokenStartIndex, $"Invalid enum value '{s}' for type '{expectedType.Name}'.", jsonPath);
            }
            return;
        }

        // string
        if (expectedType == typeof(string))
        {
            // Null is accepted for string members.
            if (reader.TokenType != JsonTokenType.String && reader.TokenType != JsonTokenType.Null)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Expected string.", jsonPath);
                reader.Skip();
            }
            return;
        }

        // bool
        if (expectedType == typeof(bool))
        {
            if (reader.TokenType != JsonTokenType.True && reader.TokenType != JsonTokenType.False)
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Expected boolean.", jsonPath);
                reader.Skip();
            }
            return;
        }

        // integer
        if (IsInteger(expectedType))
        {
            // TryGetInt64 rejects fractional values such as 1.5 and values outside the long range.
            // The narrower width of short or byte is not checked, so 300 passes for a byte unless
            // a Range attribute bounds it.
            if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt64(out var n))
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Expected integer.", jsonPath);
                reader.Skip();
                return;
            }

            // The long is widened to double for the range comparison.
            ApplyRange(member, n, lineMap, errors, jsonPath, reader.TokenStartIndex);
            return;
        }

        // number
        if (IsNumber(expectedType))
        {
            if (reader.TokenType != JsonTokenType.Number || !reader.TryGetDouble(out var d))
            {
                AddError(errors, lineMap, reader.TokenStartIndex, "Expected number.", jsonPath);
                reader.Skip();
                return;
            }

            ApplyRange(member, d, lineMap, errors, jsonPath, reader.TokenStartIndex);
            return;
        }

        // Other types (unsupported) -> treat as object/array for now
        if (reader.TokenType != JsonTokenType.StartObject && reader.TokenType != JsonTokenType.StartArray && reader.TokenType != JsonTokenType.Null)
        {
            // Any other member type accepts an object, an array or null; the nested contents are
            // skipped without checking.
            AddError(errors, lineMap, reader.TokenStartIndex, "Expected object/array/null.", jsonPath);
            reader.Skip();
            return;
        }

        // Moves to the matching end token of an object or array, and leaves a null in place.
        reader.Skip();
    }

    /// <summary>
    /// Both bounds are inclusive, and a null bound leaves that side open. Example: with Range(0,
    /// 100), the value 150 fails maxOk and yields "Value 150 is outside allowed range [0, 100]".
    /// </summary>
    private static void ApplyRange(MemberInfo member, double value, LineMap lineMap, List<SchemaValidationError> errors, string jsonPath, long tokenStartIndex)
    {
        var range = member.GetCustomAttribute<RangeAttribute>();
        if (range is null)
            return;

        bool minOk = range.Minimum is null || value >= Convert.ToDouble(range.Minimum);
        bool maxOk = range.Maximum is null || value <= Convert.ToDouble(range.Maximum);

        if (!minOk || !maxOk)
        {
            AddError(errors, lineMap, tokenStartIndex, $"Value {value} is outside allowed range [{range.Minimum}, {range.Maximum}].", jsonPath);
        }
    }

    /// <summary>
    /// Fields are added first, then readable properties without index parameters. A property with
    /// the same camelCase name replaces the field under that key.
    /// </summary>
    private static Dictionary<string, MemberInfo> BuildMemberMap(Type componentType)
    {
        var memberMap = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);

        var fields = componentType.GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (var f in fields)
        {
            string name = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(f.Name);
            memberMap[name] = f;
        }

        var props = componentType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var p in props)
        {
            if (p.GetIndexParameters().Length != 0) continue;
            if (p.GetMethod is null) continue;
            string name = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(p.Name);
            memberMap[name] = p;
        }

        return memberMap;
    }

    private static bool IsInteger(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte);
    /// <summary>
    /// Unlike the integer list, this set includes decimal.
    /// </summary>
    private static bool IsNumber(Type t) => t == typeof(float) || t == typeof(double) || t == typeof(decimal);

    private static void AddError(List<SchemaValidationError> errors, LineMap lineMap, long tokenStartIndex, string message, string jsonPath)
    {
        // Negative offsets are clamped to 0 before the lookup.
        var pos = lineMap.GetLineColumn((int)Math.Max(0, tokenStartIndex));
        errors.Add(new SchemaValidationError(message, jsonPath, pos.line, pos.column));
    }

    /// <summary>
    /// Line lookup by byte offset. The offsets of '\n' are recorded in ascending order, which is
    /// what lets Array.BinarySearch work. '\r' is not a break, so in CRLF text the '\r' is the last
    /// column of its line.
    /// </summary>
    private sealed class LineMap
    {
        private readonly int[] _newlines;

        public LineMap(byte[] utf8)
        {
            // Record all '\n' indices (byte offsets). Works for UTF-8.
            var list = new List<int>();
            for (int i = 0; i < utf8.Length; i++)
            {
                if (utf8[i] == (byte)'\n')
                    list.Add(i);
            }
            _newlines = list.ToArray();
        }

        public (int line, int column) GetLineColumn(int offset)
        {
            // Find first newline >= offset => line starts after the newline before it
            if (_newlines.Length == 0)
                return (1, offset + 1);

            int idx = Array.BinarySearch(_newlines, offset);
            if (idx < 0)
                idx = ~idx;

            int line = idx + 1;
            // A lineStart of -1 for the first line makes the column offset + 1.
            int lineStart = idx == 0 ? -1 : _newlines[idx - 1];
            int col = offset - lineStart; // 1-based
            return (line, col);
        }
    }
}
