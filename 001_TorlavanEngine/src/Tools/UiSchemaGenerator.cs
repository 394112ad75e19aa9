/*
 * Builds a JSON Schema document, returned as indented text, that describes UI definition files
 * using the polymorphism metadata on a widget base type. Generate reads the base type's
 * JsonDerivedType attributes. It adds fixed string-format definitions and object definitions for
 * the helper definition types. It then adds one closed definition per discriminator, merging the
 * base type's properties with the derived type's own. Property schemas come from reflection:
 * GetTypeSchema maps each CLR type to a schema, recursing through nullables, arrays, lists and
 * string-keyed dictionaries, and refers to shared definitions by $ref. A Control definition joins
 * everything with a oneOf over the per-type definitions, and the root schema requires the document
 * itself to be a Control.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.Tools;

public static class UiSchemaGenerator
{
    public static string Generate(Type baseType)
    {
        // A null base type fails fast here rather than as a NullReferenceException inside
        // reflection.
        if (baseType == null)
        {
            throw new ArgumentNullException(nameof(baseType));
        }

        // The base type carries the [JsonDerivedType] attributes that make polymorphic
        // deserialization work in production. We reuse that list as the source of truth
        // so the schema stays in lockstep with the code (no manual sync required).
        List<(Type DerivedType, string Discriminator)> derivedWidgets = GetDerivedWidgetTypes(baseType);
        // Discriminators are de-duplicated with ordinal comparison, so they feed the Type enum of
        // Control once each and with exact casing.
        var knownControlTypes = derivedWidgets
            .Select(d => d.Discriminator)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Every definition below is keyed by name in this one object, so a later assignment with
        // the same name replaces an earlier one.
        var definitions = new JsonObject();

        // Shared type definitions used by widget properties across the UI schema.
        definitions["Size"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^(Auto|auto|\\*|\\d+(\\.\\d+)?(px|%|fr)?)$",
            ["description"] = "Size value (e.g. '100%', '400px', '1fr', 'Auto')."
        };
        // The pattern accepts one to four numbers, with spaces or commas between them: '10', '5
        // 10' and '1,2,3,4' match, while five numbers or a unit suffix such as '10px' do not.
        definitions["Thickness"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^(\\d+(\\.\\d+)?)([ ,]+\\d+(\\.\\d+)?){0,3}$",
            ["description"] = "Uniform ('10') or 2-4 values ('L T R B' or 'L,T,R,B')."
        };
        definitions["Alignment"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("Left", "Center", "Right", "Top", "Bottom", "Stretch")
        };
        // Matches '#RGB' or '#RRGGBB' hex forms, or a bare word of letters only, so '#ff0' and
        // 'red' pass but '#ffff' does not.
        definitions["Color"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^(#([A-Fa-f0-9]{3}){1,2}|[a-zA-Z]+)$"
        };

        // These helper definitions must exist because GetTypeSchema emits fixed $ref paths such as
        // '#/definitions/Binding' whenever it meets these types.
        AddDefinition(definitions, "Binding", typeof(BindingDefinition), baseType, derivedWidgets);
        AddDefinition(definitions, "TreeNode", typeof(TreeNodeDefinition), baseType, derivedWidgets);
        AddDefinition(definitions, "SelectOption", typeof(SelectOptionDefinition), baseType, derivedWidgets);
        AddDefinition(definitions, "DataGridColumn", typeof(DataGridColumnDefinition), baseType, derivedWidgets);
        AddDefinition(definitions, "BreadcrumbItem", typeof(BreadcrumbItemDefinition), baseType, derivedWidgets);

        // The base-type property set is built once and then deep-copied into every derived
        // definition and into Control by MergeInto.
        var baseProperties = GenerateProperties(baseType, baseType, derivedWidgets, false);

        var discriminatedOneOf = new JsonArray();
        // Sorting by discriminator makes the definition order and the oneOf order independent of
        // the order in which reflection returns the attributes, so repeated runs give the same
        // text.
        foreach (var derived in derivedWidgets.OrderBy(d => d.Discriminator, StringComparer.Ordinal))
        {
            string controlTypeName = derived.Discriminator;

            var derivedProps = new JsonObject();

            // Merge order matters here: base properties go in first, then the Type const, then the
            // derived type's properties. A later key overwrites an earlier one. The Type const is
            // not overwritten, because GenerateProperties skips the CLR property named Type.
            MergeInto(derivedProps, baseProperties);
            derivedProps["Type"] = new JsonObject { ["const"] = derived.Discriminator };

            // GetProperties returns inherited public properties too, so this re-adds the base
            // properties with identical schemas alongside the ones declared only on the derived
            // type.
            var specificProps = GenerateProperties(derived.DerivedType, baseType, derivedWidgets, false);

            MergeInto(derivedProps, specificProps);

            // Type always leads the required list, because the Type const is what makes exactly
            // one oneOf branch match a given control.
            var required = new JsonArray { "Type" };
            var requiredNames = GetRequiredPropertyNames(derived.DerivedType);
            foreach (var req in requiredNames)
            {
                // A required name is added only if it is not already present. For example, a
                // derived type with a required Type property does not produce 'Type' twice.
                if (!required.Any(x => string.Equals(x?.GetValue<string>(), req, StringComparison.Ordinal)))
                {
                    required.Add(req);
                }
            }

            // additionalProperties false closes each control definition, so any key that is not
            // among the merged properties makes that branch fail validation.
            definitions[controlTypeName] = new JsonObject
            {
                ["type"] = "object",
                ["required"] = required,
                ["properties"] = derivedProps,
                ["additionalProperties"] = false
            };

            // The discriminator is used as a JSON Pointer segment, so it is escaped before it is
            // appended to the $ref path.
            discriminatedOneOf.Add(new JsonObject { ["$ref"] = "#/definitions/" + EscapeRef(controlTypeName) });
        }

        var sortedKnownControlTypes = new JsonArray();
        foreach (var value in knownControlTypes.OrderBy(v => v, StringComparer.Ordinal))
        {
            sortedKnownControlTypes.Add(value);
        }

        // Control lists Type and the base properties, but it does not forbid extra keys itself.
        // Strictness comes from the oneOf, where only the branch whose Type const matches can
        // pass.
        var controlSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray { "Type" },
            ["properties"] = new JsonObject
            {
                ["Type"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "The type of control to create.",
                    ["enum"] = sortedKnownControlTypes
                }
            },
            ["oneOf"] = discriminatedOneOf
        };
        MergeInto((JsonObject)controlSchema["properties"]!, baseProperties);
        definitions["Control"] = controlSchema;

        // allOf with a single $ref makes the root object validate exactly as a Control.
        var rootSchema = new JsonObject
        {
            ["$schema"] = "http://json-schema.org/draft-07/schema#",
            ["$id"] = "https://ui-schemas.example/schemas/ui.schema.json",
            ["title"] = "Torlavan UI Definition",
            ["description"] = "Formal specification for Torlavan User Interface files.",
            ["type"] = "object",
            ["allOf"] = new JsonArray
            {
                new JsonObject { ["$ref"] = "#/definitions/Control" }
            },
            ["definitions"] = definitions
        };

        return rootSchema.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static string Generate()
    {
        // Uses WidgetDefinition as the base type whose derived-type attributes drive the whole
        // schema.
        return Generate(typeof(WidgetDefinition));
    }

    private static List<(Type DerivedType, string Discriminator)> GetDerivedWidgetTypes(Type baseType)
    {
        // An empty attribute list throws, because without derived types the oneOf and the Type
        // enum would be empty and no control could validate.
        var attrs = baseType.GetCustomAttributes<JsonDerivedTypeAttribute>().ToList();
        if (attrs.Count == 0)
        {
            throw new InvalidOperationException(
                $"{baseType.FullName} has no [JsonDerivedTypeAttribute] attributes; cannot generate UI schema.");
        }

        var result = new List<(Type DerivedType, string Discriminator)>();
        foreach (var attr in attrs)
        {
            // Attributes with no derived type are skipped silently instead of failing the whole
            // run.
            if (attr.DerivedType == null)
            {
                continue;
            }

            // Only string discriminators are accepted. An integer discriminator, or a blank or
            // whitespace string, throws, because the value becomes a definition name and a const.
            if (attr.TypeDiscriminator is not string discriminator || string.IsNullOrWhiteSpace(discriminator))
            {
                throw new InvalidOperationException(
                    $"Invalid TypeDiscriminator on {baseType.FullName}: expected non-empty string.");
            }

            result.Add((attr.DerivedType, discriminator));
        }

        return result;
    }

    private static void AddDefinition(
        JsonObject definitions,
        string name,
        Type type,
        Type widgetBase,
        List<(Type, string)> derivedWidgets)
    {
        // Helper types are generated with the same widget base, so a property typed as the base,
        // or as a list of it, still refers to Control.
        var properties = GenerateProperties(type, widgetBase, derivedWidgets, false);
        var required = new JsonArray();
        // Required names are the mapped JSON names of members marked with RequiredMemberAttribute,
        // which the required modifier produces.
        foreach (var req in GetRequiredPropertyNames(type))
        {
            required.Add(req);
        }

        definitions[name] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false
        };
    }

    private static JsonObject GenerateProperties(Type type, Type widgetBase, List<(Type, string)> derivedWidgets, bool includeTypeDiscriminator)
    {
        var props = new JsonObject();
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in properties)
        {
            // Indexers and write-only properties cannot appear as JSON keys, so they are skipped.
            if (prop.GetIndexParameters().Length > 0 || !prop.CanRead)
            {
                continue;
            }

            var ignoreAttr = prop.GetCustomAttribute<JsonIgnoreAttribute>();
            // Only an unconditional JsonIgnore drops a property. Conditional forms such as
            // WhenWritingNull still allow the key when reading, so they stay in the schema.
            if (ignoreAttr != null && ignoreAttr.Condition == JsonIgnoreCondition.Always)
            {
                continue;
            }

            if (!includeTypeDiscriminator && string.Equals(prop.Name, "Type", StringComparison.Ordinal))
            {
                continue;
            }

            var jsonNames = GetJsonNames(prop);
            // The schema is chosen from the CLR name and type, not the JSON name. Name-based rules
            // such as Width or Margin therefore follow the C# property name.
            var schema = GetTypeSchema(prop.Name, prop.PropertyType, widgetBase, derivedWidgets);

            foreach (var jsonName in jsonNames)
            {
                // A JsonNode can have only one parent, so each alias needs its own deep copy of
                // the schema.
                props[jsonName] = schema.DeepClone();
            }
        }

        return props;
    }

    /// <summary>
    /// Produces every key accepted for a property. For example, Title with
    /// JsonPropertyName("title") yields {Title, title}, and Foo with JsonPropertyName("bar") yields
    /// {Foo, bar, Bar}.
    /// </summary>
    private static IEnumerable<string> GetJsonNames(PropertyInfo property)
    {
        var names = new HashSet<string>(StringComparer.Ordinal)
        {
            property.Name
        };

        var attr = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (attr != null && !string.IsNullOrWhiteSpace(attr.Name))
        {
            names.Add(attr.Name);

            // Adds a capitalised variant of a lower-case custom name. When that variant equals the
            // CLR name, the set keeps a single entry.
            if (attr.Name.Length > 0 && char.IsLower(attr.Name[0]))
            {
                names.Add(char.ToUpperInvariant(attr.Name[0]) + attr.Name[1..]);
            }
        }

        return names;
    }

    private static IEnumerable<string> GetRequiredPropertyNames(Type type)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in properties)
        {
            if (prop.GetIndexParameters().Length > 0 || !prop.CanRead)
            {
                continue;
            }

            if (prop.GetCustomAttribute<RequiredMemberAttribute>() == null)
            {
                continue;
            }

            var mappedName = prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name;
            // A missing or blank custom name falls back to the CLR name, which matches the first
            // entry GetJsonNames always adds.
            if (string.IsNullOrWhiteSpace(mappedName))
            {
                mappedName = prop.Name;
            }

            foreach (var name in GetJsonNames(prop))
            {
                // Only the mapped JSON name (the custom name if set, else the CLR name) is
                // reported as required, so one name satisfies the requirement.
                if (string.Equals(name, mappedName, StringComparison.Ordinal))
                {
                    yield return name;
                    break;
                }
            }
        }
    }

    private static JsonNode GetTypeSchema(
        string propertyName,
        Type type,
        Type widgetBase,
        List<(Type, string)> derivedWidgets)
    {
        // Icon is tested before the primitive cases and accepts either a plain string or an object
        // of the form {"Type":"Asset","Id":...} with no other keys.
        if (type == typeof(Icon))
        {
            return new JsonObject
            {
                ["oneOf"] = new JsonArray
                {
                    new JsonObject { ["type"] = "string", ["description"] = "Unicode glyph" },
                    new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["Type"] = new JsonObject { ["const"] = "Asset" },
                            ["Id"] = new JsonObject { ["type"] = "string" }
                        },
                        ["required"] = new JsonArray { "Type", "Id" },
                        ["additionalProperties"] = false
                    }
                }
            };
        }

        if (type == typeof(string))
        {
            // String properties may be narrowed to shared formats by property name. For example, a
            // string Width becomes a Size reference, while an int Width stays an integer.
            return SchemaForKnownString(propertyName);
        }

        if (type == typeof(bool))
        {
            return new JsonObject { ["type"] = "boolean" };
        }

        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
        {
            var schema = new JsonObject { ["type"] = "integer" };
            ApplyNumericConstraints(propertyName, schema);
            return schema;
        }

        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            var schema = new JsonObject { ["type"] = "number" };
            ApplyNumericConstraints(propertyName, schema);
            return schema;
        }

        // Enums are listed by member name, so numeric enum values do not validate.
        if (type.IsEnum)
        {
            var enumValues = new JsonArray();
            foreach (var name in Enum.GetNames(type))
            {
                enumValues.Add(name);
            }
            return new JsonObject { ["type"] = "string", ["enum"] = enumValues };
        }

        // This branch handles nullable value types only. For example, int? becomes anyOf [integer,
        // null], and a nullable enum reaches this branch because Nullable<T> itself is not an
        // enum. Reference types are never wrapped.
        var nullableType = Nullable.GetUnderlyingType(type);
        if (nullableType != null)
        {
            return new JsonObject
            {
                ["anyOf"] = new JsonArray
                {
                    GetTypeSchema(propertyName, nullableType, widgetBase, derivedWidgets),
                    new JsonObject { ["type"] = "null" }
                }
            };
        }

        if (type == typeof(object))
        {
            // An empty schema accepts any JSON value.
            return new JsonObject();
        }

        if (type.IsArray)
        {
            var elementType = type.GetElementType() ?? typeof(object);
            return new JsonObject
            {
                ["type"] = "array",
                ["items"] = GetTypeSchema(propertyName, elementType, widgetBase, derivedWidgets)
            };
        }

        // Only the concrete List<> type is recognised here. Other collection interfaces fall
        // through to the plain object schema at the end.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var itemType = type.GetGenericArguments()[0];

            // A list of the widget base becomes an array of Control references, which is how child
            // controls nest recursively.
            if (itemType == widgetBase)
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/Control" }
                };
            }

            if (itemType == typeof(BindingDefinition))
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/Binding" }
                };
            }

            if (itemType == typeof(TreeNodeDefinition))
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/TreeNode" }
                };
            }

            if (itemType == typeof(SelectOptionDefinition))
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/SelectOption" }
                };
            }

            if (itemType == typeof(DataGridColumnDefinition))
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/DataGridColumn" }
                };
            }

            if (itemType == typeof(BreadcrumbItemDefinition))
            {
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/definitions/BreadcrumbItem" }
                };
            }

            // Lists of any other element type recurse on that element type, for example List<int>
            // becomes an array of integers.
            return new JsonObject
            {
                ["type"] = "array",
                ["items"] = GetTypeSchema(propertyName, itemType, widgetBase, derivedWidgets)
            };
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            var argTypes = type.GetGenericArguments();
            // Only string-keyed dictionaries map to an object with typed values. Any other key
            // type falls through to the plain object schema.
            if (argTypes[0] == typeof(string))
            {
                var valueType = argTypes[1];
                return new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = GetTypeSchema(propertyName, valueType, widgetBase, derivedWidgets)
                };
            }
        }

        if (type == typeof(BindingDefinition))
        {
            return new JsonObject { ["$ref"] = "#/definitions/Binding" };
        }

        if (type == typeof(TreeNodeDefinition))
        {
            return new JsonObject { ["$ref"] = "#/definitions/TreeNode" };
        }

        if (type == typeof(SelectOptionDefinition))
        {
            return new JsonObject { ["$ref"] = "#/definitions/SelectOption" };
        }

        if (type == typeof(DataGridColumnDefinition))
        {
            return new JsonObject { ["$ref"] = "#/definitions/DataGridColumn" };
        }

        if (type == typeof(BreadcrumbItemDefinition))
        {
            return new JsonObject { ["$ref"] = "#/definitions/BreadcrumbItem" };
        }

        if (type == widgetBase)
        {
            return new JsonObject { ["$ref"] = "#/definitions/Control" };
        }

        // Unrecognised types become an unconstrained object, with no property list and no
        // additionalProperties limit.
        return new JsonObject { ["type"] = "object" };
    }

    private static JsonNode SchemaForKnownString(string propertyName)
    {
        // The EndsWith tests also catch names such as MinWidth, MaxHeight or BorderWidth.
        if (string.Equals(propertyName, "Width", StringComparison.Ordinal)
            || string.Equals(propertyName, "Height", StringComparison.Ordinal)
            || propertyName.EndsWith("Width", StringComparison.Ordinal)
            || propertyName.EndsWith("Height", StringComparison.Ordinal)
            || string.Equals(propertyName, "Left", StringComparison.Ordinal)
            || string.Equals(propertyName, "Top", StringComparison.Ordinal))
        {
            return new JsonObject { ["$ref"] = "#/definitions/Size" };
        }

        if (string.Equals(propertyName, "Margin", StringComparison.Ordinal)
            || string.Equals(propertyName, "Padding", StringComparison.Ordinal))
        {
            return new JsonObject { ["$ref"] = "#/definitions/Thickness" };
        }

        if (string.Equals(propertyName, "HorizontalAlignment", StringComparison.Ordinal)
            || string.Equals(propertyName, "VerticalAlignment", StringComparison.Ordinal))
        {
            return new JsonObject { ["$ref"] = "#/definitions/Alignment" };
        }

        if (string.Equals(propertyName, "Background", StringComparison.Ordinal)
            || string.Equals(propertyName, "Foreground", StringComparison.Ordinal)
            || string.Equals(propertyName, "Color", StringComparison.Ordinal)
            || string.Equals(propertyName, "Stroke", StringComparison.Ordinal))
        {
            return new JsonObject { ["$ref"] = "#/definitions/Color" };
        }

        // Any other string property is left as an unconstrained string.
        return new JsonObject { ["type"] = "string" };
    }

    private static void ApplyNumericConstraints(string propertyName, JsonObject schema)
    {
        if (string.Equals(propertyName, "Grid.Row", StringComparison.Ordinal)
            || string.Equals(propertyName, "Grid.Column", StringComparison.Ordinal))
        {
            schema["minimum"] = 0;
        }

        if (string.Equals(propertyName, "Grid.RowSpan", StringComparison.Ordinal)
            || string.Equals(propertyName, "Grid.ColumnSpan", StringComparison.Ordinal))
        {
            schema["minimum"] = 1;
        }
    }

    /// <summary>
    /// Each value is deep-copied so that the same source can be merged into several targets. Keys
    /// already in the target are overwritten.
    /// </summary>
    private static void MergeInto(JsonObject target, JsonObject source)
    {
        foreach (var kvp in source)
        {
            target[kvp.Key] = kvp.Value?.DeepClone();
        }
    }

    private static string EscapeRef(string definitionName)
    {
        // Applies JSON Pointer escaping. '~' must be replaced before '/'; otherwise 'a/b' would
        // become 'a~1b' and then 'a~01b'. With this order, 'Chart/Line' becomes 'Chart~1Line'.
        return definitionName.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    }
}
