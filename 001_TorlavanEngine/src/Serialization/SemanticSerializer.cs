/*
 * Serializes values to JSON, giving struct components special treatment. For a value type that
 * implements IComponent, the output is an object that starts with a "$semanticId" taken from the
 * component registry, followed by the public fields and then the readable public properties, with
 * camelCase names. Reading such JSON checks the id against the registry and fills a default struct
 * member by member through reflection. All other types go straight through System.Text.Json with
 * one shared options object.
 */
using System.Text.Json;
using System.IO;
using System.Text;
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Serialization;

public sealed class SemanticSerializer : ISerializer
{
    private readonly ComponentRegistry _registry;
    /// <summary>
    /// Indented output, null members skipped, camelCase names and fields included. The component
    /// path also uses these options for its own name conversion and for nested values.
    /// </summary>
    private readonly JsonSerializerOptions _options;

    public SemanticSerializer(ComponentRegistry registry)
    {
        _registry = registry;
        _options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            IncludeFields = true
        };
    }

    /// <summary>
    /// The branch depends on the static T. Serialize&lt;IComponent&gt;(component) therefore sees an
    /// interface, not a value type, and produces plain JSON without "$semanticId". The overload
    /// that takes a runtime Type avoids this.
    /// </summary>
    public string Serialize<T>(T value)
    {
        var type = typeof(T);
        
        // For value types implementing IComponent, include semantic ID
        if (type.IsValueType && typeof(IComponent).IsAssignableFrom(type))
        {
            return SerializeComponentWithSemanticId(value);
        }
        
        // For non-component types, serialize directly
        return JsonSerializer.Serialize(value, _options);
    }

    /// <summary>
    /// Callers that pass value.GetType(), such as WorldStateSerializer, get the semantic-id format
    /// for boxed struct components.
    /// </summary>
    public string Serialize(object value, Type valueType)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        if (valueType == null)
            throw new ArgumentNullException(nameof(valueType));
            
        // For value types implementing IComponent, include semantic ID
        if (valueType.IsValueType && typeof(IComponent).IsAssignableFrom(valueType))
        {
            return SerializeComponentWithSemanticId(value, valueType);
        }
        
        // For non-component types, serialize directly with the known type
        return JsonSerializer.Serialize(value, valueType, _options);
    }

    public T Deserialize<T>(string json)
    {
        var type = typeof(T);
        
        if (type.IsValueType && typeof(IComponent).IsAssignableFrom(type))
        {
            return DeserializeComponentWithSemanticId<T>(json);
        }
        
        var result = JsonSerializer.Deserialize<T>(json, _options);
        // A JSON literal null for a reference type lands here and throws a JsonException, instead
        // of returning null.
        if (result == null)
            throw new JsonException($"Failed to deserialize JSON to type {type.Name}");
            
        return result;
    }

    public object Deserialize(string json, Type targetType)
    {
        if (targetType.IsValueType && typeof(IComponent).IsAssignableFrom(targetType))
        {
            return DeserializeComponentWithSemanticId(json, targetType);
        }
        
        // Unlike the generic overload, a JSON null is returned as null here despite the
        // non-nullable signature.
        return JsonSerializer.Deserialize(json, targetType, _options)!;
    }

    /// <summary>
    /// Serializes a component with semantic ID by injecting "$semanticId" field and flattening public fields.
    /// Writes with Utf8JsonWriter.
    /// </summary>
    private string SerializeComponentWithSemanticId<T>(T value)
    {
        var type = typeof(T);
        return SerializeComponentWithSemanticId((object)value!, type);
    }

    private string SerializeComponentWithSemanticId(object value, Type type)
    {
        // When the registry has no key for the type, the "$semanticId" property is simply left
        // out.
        var semanticId = _registry.GetKey(type);
        
        // Use MemoryStream and Utf8JsonWriter
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = _options.WriteIndented });
        
        writer.WriteStartObject();
        
        // Inject semantic ID first
        if (semanticId != null)
        {
            writer.WriteString("$semanticId", semanticId);
        }
        
        // Serialize public fields directly
        var bindingFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        // Only public instance fields are read. Backing fields of auto-properties are not public,
        // so the property loop below covers those members.
        var fields = type.GetFields(bindingFlags);
        
        foreach (var field in fields)
        {
            var fieldValue = field.GetValue(value);
            // Null members are left out entirely, which matches the WhenWritingNull setting.
            if (fieldValue != null)
            {
                // For example, a field named MaxHealth is written as "maxHealth".
                // DeserializeStructFields uses the same camelCase conversion when reading.
                var propertyName = _options.PropertyNamingPolicy?.ConvertName(field.Name) ?? field.Name;
                writer.WritePropertyName(propertyName);
                
                // For primitive types, write directly
                switch (fieldValue)
                {
                    // Only int, float, double, string and bool are written directly. Other types,
                    // such as long, enums or nested structs, take the default branch.
                    case int intValue:
                        writer.WriteNumberValue(intValue);
                        break;
                    case float floatValue:
                        writer.WriteNumberValue(floatValue);
                        break;
                    case double doubleValue:
                        writer.WriteNumberValue(doubleValue);
                        break;
                    case string stringValue:
                        writer.WriteStringValue(stringValue);
                        break;
                    case bool boolValue:
                        writer.WriteBooleanValue(boolValue);
                        break;
                    default:
                        // For complex types, write raw JSON
                        var rawJson = JsonSerializer.Serialize(fieldValue, _options);
                        writer.WriteRawValue(rawJson);
                        break;
                }
            }
        }
        
        // Also handle public properties
        var properties = type.GetProperties(bindingFlags);
        foreach (var property in properties)
        {
            // Write-only properties are skipped because they cannot be read.
            if (property.CanRead)
            {
                var propValue = property.GetValue(value);
                if (propValue != null)
                {
                    var propertyName = _options.PropertyNamingPolicy?.ConvertName(property.Name) ?? property.Name;
                    writer.WritePropertyName(propertyName);
                    
                    // For primitive types, write directly
                    switch (propValue)
                    {
                        case int intValue:
                            writer.WriteNumberValue(intValue);
                            break;
                        case float floatValue:
                            writer.WriteNumberValue(floatValue);
                            break;
                        case double doubleValue:
                            writer.WriteNumberValue(doubleValue);
                            break;
                        case string stringValue:
                            writer.WriteStringValue(stringValue);
                            break;
                        case bool boolValue:
                            writer.WriteBooleanValue(boolValue);
                            break;
                        default:
                            // For complex types, write raw JSON
                            var rawJson = JsonSerializer.Serialize(propValue, _options);
                            writer.WriteRawValue(rawJson);
                            break;
                    }
                }
            }
        }
        
        writer.WriteEndObject();
        // Flushing is required before ToArray. Without it, bytes still buffered in the writer
        // would be missing from the returned string.
        writer.Flush();
        
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Deserializes a component and validates semantic ID when present.
    /// For value types, reads fields from the JsonElement.
    /// </summary>
    private T DeserializeComponentWithSemanticId<T>(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        
        // Check for semantic ID and validate
        if (root.TryGetProperty("$semanticId", out var semanticIdElement))
        {
            var expectedSemanticId = _registry.GetKey(typeof(T));
            var actualSemanticId = semanticIdElement.GetString();
            
            if (expectedSemanticId != null && actualSemanticId != expectedSemanticId)
            {
                throw new JsonException($"Semantic ID mismatch: expected '{expectedSemanticId}', got '{actualSemanticId}'");
            }
        }
        
        // Field-wise deserialization for value types (structs)
        if (typeof(T).IsValueType)
        {
            // Reflection is used because T has no struct constraint here but
            // DeserializeStructFields requires one. MethodInfo.Invoke wraps any exception thrown
            // inside, such as a failed number read, in a TargetInvocationException.
            return (T)typeof(SemanticSerializer)
                .GetMethod(nameof(DeserializeStructFields), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(typeof(T))
                .Invoke(this, new object[] { root })!;
        }
        
        // For reference types, use standard deserialization
        return JsonSerializer.Deserialize<T>(json, _options)!;
    }

    private object DeserializeComponentWithSemanticId(string json, Type targetType)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        
        // Check for semantic ID and validate
        if (root.TryGetProperty("$semanticId", out var semanticIdElement))
        {
            var expectedSemanticId = _registry.GetKey(targetType);
            var actualSemanticId = semanticIdElement.GetString();
            
            if (expectedSemanticId != null && actualSemanticId != expectedSemanticId)
            {
                throw new JsonException($"Semantic ID mismatch: expected '{expectedSemanticId}', got '{actualSemanticId}'");
            }
        }
        
        // Field-wise path for value types using MethodInfo
        if (targetType.IsValueType)
        {
            // Same reflective call as the generic overload, with the same wrapping of exceptions
            // in TargetInvocationException.
            return typeof(SemanticSerializer)
                .GetMethod(nameof(DeserializeStructFields), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(targetType)
                .Invoke(this, new object[] { root })!;
        }
        
        // For reference types, use standard deserialization
        return JsonSerializer.Deserialize(json, targetType, _options)!;
    }

    /// <summary>
    /// Deserialization of struct fields using JsonElement.
    /// </summary>
    private T DeserializeStructFields<T>(JsonElement root) where T : struct
    {
        // Starting from default(T) means members missing from the JSON keep their zero or null
        // value.
        var result = default(T);
        var fieldsFound = 0;
        var bindingFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        // Fixed to camelCase so that names match what SerializeComponentWithSemanticId writes
        // under the current options. JSON properties with no matching member, such as
        // "$semanticId" or "$type", are ignored.
        var namingPolicy = JsonNamingPolicy.CamelCase;
        
        // Deserialize fields
        foreach (var field in typeof(T).GetFields(bindingFlags))
        {
            var jsonName = namingPolicy.ConvertName(field.Name);
            if (root.TryGetProperty(jsonName, out var prop))
            {
                var value = ConvertJsonValue(prop, field.FieldType);
                fieldsFound++;
                // A null conversion result, for example a JSON null read into a string field,
                // leaves the default value in place.
                if (value is not null)
                {
                    // The struct is boxed once, changed through reflection, and unboxed again.
                    // Calling SetValue on result directly would box a temporary copy and lose the
                    // change.
                    object boxed = result;
                    field.SetValue(boxed, value);
                    result = (T)boxed;
                }
            }
        }
        
        // Also deserialize properties
        foreach (var property in typeof(T).GetProperties(bindingFlags))
        {
            // Read-only properties are skipped, so computed properties that were written during
            // serialization are ignored on the way back.
            if (property.CanWrite)
            {
                var jsonName = namingPolicy.ConvertName(property.Name);
                if (root.TryGetProperty(jsonName, out var prop))
                {
                    var value = ConvertJsonValue(prop, property.PropertyType);
                    if (value is not null)
                    {
                        object boxed = result;
                        property.SetValue(boxed, value);
                        result = (T)boxed;
                    }
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Converts JsonElement to specific type, with direct reads for primitives.
    /// </summary>
    private static object? ConvertJsonValue(JsonElement element, Type targetType)
    {
        // Fast path for primitives
        if (targetType == typeof(int))
            return element.GetInt32();
        // Each Get call throws InvalidOperationException when the JSON kind does not match the
        // target, such as a string for an int field. It throws FormatException when the number
        // does not fit, for example 300 read as a byte.
        if (targetType == typeof(float))
            return element.GetSingle();
        if (targetType == typeof(double))
            return element.GetDouble();
        if (targetType == typeof(decimal))
            return element.GetDecimal();
        if (targetType == typeof(long))
            return element.GetInt64();
        if (targetType == typeof(short))
            return element.GetInt16();
        if (targetType == typeof(byte))
            return element.GetByte();
        if (targetType == typeof(uint))
            return element.GetUInt32();
        if (targetType == typeof(ulong))
            return element.GetUInt64();
        if (targetType == typeof(ushort))
            return element.GetUInt16();
        if (targetType == typeof(sbyte))
            return element.GetSByte();
        // GetString returns null for a JSON null, and that null leaves the member at its default.
        if (targetType == typeof(string))
            return element.GetString();
        if (targetType == typeof(bool))
            return element.GetBoolean();
        
        // Fallback for complex types - raw JSON deserialization
        return JsonSerializer.Deserialize(element.GetRawText(), targetType, FallbackReadOptions);
    }
    
    /// <summary>
    /// Static, so one instance is shared by all serializers. It sets no write options because it is
    /// only used for reading.
    /// </summary>
    private static readonly JsonSerializerOptions FallbackReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = true
    };
}
