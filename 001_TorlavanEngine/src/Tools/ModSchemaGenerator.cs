/*
 * Builds a JSON Schema (draft 2020-12) for blueprint data from the components registered in a
 * ComponentRegistry, and returns it as indented text. Generate lays out a root object with an
 * "entities" array of EntityBlueprint objects. Each blueprint's "components" object lists one
 * property per registered name, and each of those is a $ref into a shared Components definition
 * table. Each component type is then turned into a closed object schema by reflecting over its
 * public instance fields and readable properties. CLR types are mapped to JSON types, and
 * description, required, range and inline-schema attributes are folded in.
 */
using Torlavan.Api.Data;
using Torlavan.Engine.ECS;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Torlavan.Engine.Tools;

/// <summary>
/// Holds no state, so every call rebuilds the schema from whatever the registry holds at that
/// moment.
/// </summary>
public static class ModSchemaGenerator
{
    /// <summary>
    /// Generates a JSON Schema dynamically for the ECS blueprint structure.
    /// </summary>
    public static string Generate(ComponentRegistry registry)
    {
        // Created ahead of the tree so this same instance can sit under $defs and be filled by the
        // loop below; the tree holds the object itself, so entries added later still appear in the
        // serialized output.
        var componentsDefs = new JsonObject();
        var schema = new JsonObject
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["$id"] = "https://modkit.example/schemas/mod-data.schema.json",
            ["title"] = "Torlavan Mod Data",
            ["description"] = "Formal specification for Torlavan blueprint (raw ECS) data.",
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["entities"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/$defs/EntityBlueprint" }
                }
            },
            ["$defs"] = new JsonObject
            {
                ["EntityBlueprint"] = new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("id", "components"),
                    ["properties"] = new JsonObject
                    {
                        ["id"] = new JsonObject { ["type"] = "string" },
                        ["components"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = GenerateComponentProperties(registry),
                            ["additionalProperties"] = false
                        }
                    },
                    ["additionalProperties"] = false
                },
                ["Components"] = componentsDefs
            }
        };

        var defs = (JsonObject)schema["$defs"]!;

        foreach (var (name, type) in registry.RegisteredComponents)
        {
            // The key is stored unescaped; only the $ref pointers built in
            // GenerateComponentProperties are escaped, and a JSON Pointer lookup unescapes them
            // back to this exact key.
            componentsDefs[name] = GenerateTypeSchema(type);
        }

        // Serialization must come after the loop above, or the Components table would be written
        // empty.
        return schema.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns the UiSchemaGenerator output unchanged; it does not depend on any registry.
    /// </summary>
    public static string GenerateUiSchema()
    {
        return UiSchemaGenerator.Generate();
    }

    /// <summary>
    /// Because EntityBlueprint.components sets additionalProperties to false, any component name
    /// absent from this map fails validation. Example: the name "core.transform" becomes {"$ref":
    /// "#/$defs/Components/core.transform"}.
    /// </summary>
    private static JsonObject GenerateComponentProperties(ComponentRegistry registry)
    {
        var props = new JsonObject();
        foreach (var name in registry.RegisteredComponents.Keys)
        {
            props[name] = new JsonObject { ["$ref"] = $"#/$defs/Components/{EscapeJsonPointerSegment(name)}" };
        }
        return props;
    }

    /// <summary>
    /// Escapes one reference token of a JSON Pointer. The order matters: replacing "/" first would
    /// turn it into "~1" and then into "~01". Example: "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string EscapeJsonPointerSegment(string segment)
    {
        // RFC 6901: `~` then `/` escapes.
        return segment
            .Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
    }

    /// <summary>
    /// Each component becomes a closed object: keys that are not among its members are rejected by
    /// additionalProperties false.
    /// </summary>
    private static JsonObject GenerateTypeSchema(Type type)
    {
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(),
            ["additionalProperties"] = false
        };

        var props = (JsonObject)schema!["properties"]!;
        var required = new JsonArray();

        foreach (var member in GetSerializableMembers(type))
        {
            Type? memberType = null;
            if (member is FieldInfo fi)
            {
                memberType = fi.FieldType;
            }
            else if (member is PropertyInfo pi)
            {
                memberType = pi.PropertyType;
            }

            if (memberType is null)
                continue;

            // JsonSerializerOptions.PropertyNamingPolicy = CamelCase
            string name = JsonNamingPolicy.CamelCase.ConvertName(member.Name);
            // Example: a member named MaxSpeed becomes "maxSpeed". If a field and a property
            // convert to the same name, the property is visited later and replaces the field's
            // entry.
            var propSchema = GetTypeNode(memberType);

            ApplyMemberMetadata(propSchema, member, name, required);
            props[name] = propSchema;
        }

        // An empty "required" array is left out rather than written.
        if (required.Count > 0)
        {
            schema["required"] = required;
        }

        return schema;
    }

    /// <summary>
    /// Fields are yielded before properties. Properties need a getter and no index parameters, but
    /// no setter, so get-only properties are included too.
    /// </summary>
    private static IEnumerable<MemberInfo> GetSerializableMembers(Type type)
    {
        // Fields (public instance)
        foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.IsStatic) continue;
            yield return f;
        }

        // Properties (public instance, readable, no indexers)
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length != 0) continue;
            if (p.GetMethod is null) continue;
            if (p.GetMethod.IsStatic) continue;
            yield return p;
        }
    }

    /// <summary>
    /// Mutates propSchema in place and may append propName to the required array shared by the
    /// whole component.
    /// </summary>
    private static void ApplyMemberMetadata(JsonNode propSchema, MemberInfo member, string propName, JsonArray required)
    {
        if (propSchema is not JsonObject obj)
            return;

        if (member.GetCustomAttribute<JsonPropertyDescriptionAttribute>() is { } descAttr && !string.IsNullOrWhiteSpace(descAttr.Description))
        {
            obj["description"] = descAttr.Description;
        }

        if (member.GetCustomAttribute<JsonRequiredAttribute>() is not null)
        {
            required.Add(propName);
        }

        // Bounds are converted to double, so an int Range(0, 10) is emitted as the numbers 0 and
        // 10.
        if (member.GetCustomAttribute<RangeAttribute>() is { } rangeAttr)
        {
            if (rangeAttr.Minimum is not null)
            {
                obj["minimum"] = Convert.ToDouble(rangeAttr.Minimum);
            }
            if (rangeAttr.Maximum is not null)
            {
                obj["maximum"] = Convert.ToDouble(rangeAttr.Maximum);
            }
        }

        // Merge member-level JSON schema, if present.
        if (member.GetCustomAttribute<JsonSchemaAttribute>() is { } schemaAttr && !string.IsNullOrWhiteSpace(schemaAttr.SchemaJson))
        {
            try
            {
                // Only a JSON object snippet is merged; an array or scalar snippet is ignored. Its
                // keys overwrite anything set above, including "type", "minimum" or "description".
                if (JsonNode.Parse(schemaAttr.SchemaJson) is JsonObject userObj)
                {
                    foreach (var kvp in userObj)
                    {
                        // JsonNode instances can only have one parent; clone first.
                        obj[kvp.Key] = kvp.Value?.DeepClone();
                    }
                }
            }
            catch
            {
                // ignore malformed JSON schema snippets
            }
        }
    }

    /// <summary>
    /// Returns a fresh node on every call, so callers can mutate it. Only int, long, short and byte
    /// map to "integer", and only float and double map to "number". Other numeric types such as
    /// uint, ulong, sbyte or decimal fall through to the bare "object" at the end.
    /// </summary>
    private static JsonNode GetTypeNode(Type type)
    {
        // Fixed strings are treated as string.
        if (type.IsValueType && type.Name.StartsWith("FixedString", StringComparison.Ordinal))
        {
            return new JsonObject { ["type"] = "string" };
        }

        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
        {
            return new JsonObject { ["type"] = "integer" };
        }

        if (type == typeof(float) || type == typeof(double))
        {
            return new JsonObject { ["type"] = "number" };
        }

        if (type == typeof(bool))
        {
            return new JsonObject { ["type"] = "boolean" };
        }

        if (type == typeof(string))
        {
            return new JsonObject { ["type"] = "string" };
        }

        if (type.IsEnum)
        {
            // Enums are listed by member name, so data must use names rather than numeric values.
            // Example: an enum with A = 0 and B = 1 yields ["A", "B"].
            var enumValues = new JsonArray();
            foreach (var name in Enum.GetNames(type))
            {
                enumValues.Add(name);
            }

            return new JsonObject
            {
                ["type"] = "string",
                ["enum"] = enumValues
            };
        }

        // Arrays/lists/dictionaries etc. are not supported as component fields today.
        return new JsonObject { ["type"] = "object" };
    }
}
