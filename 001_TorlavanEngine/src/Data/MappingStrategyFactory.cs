/*
 * Applies a mapping rule to an entity by setting one member of one component through reflection,
 * with the strategy name choosing where the value comes from. The factory keys strategies by name;
 * "default" and "fixed" are preset, and Register can overwrite them. Both strategies resolve the
 * component type from the ComponentRegistry and start from the entity's current component or a new
 * instance. They set the named field or property, then pass the result to the entity's generic
 * Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Data;

public class MappingStrategyFactory
{
    private readonly Dictionary<string, IMappingStrategy> _strategies = new();

    public MappingStrategyFactory()
    {
        _strategies["default"] = new PropertyMappingStrategy();
        _strategies["fixed"] = new FixedValueStrategy();
    }

    public void Register(string name, IMappingStrategy strategy)
    {
        _strategies[name] = strategy;
    }

    /// <summary>
    /// A null or empty name picks "default". Other names match case-sensitively, and an unknown one
    /// throws KeyNotFoundException.
    /// </summary>
    public IMappingStrategy Get(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return _strategies["default"];
        }
        
        if (_strategies.TryGetValue(name, out var strategy))
        {
            return strategy;
        }

        throw new KeyNotFoundException($"MappingStrategy '{name}' not found.");
    }
}

public class PropertyMappingStrategy : IMappingStrategy
{
    /// <summary>
    /// Reads the entity's component (or builds a fresh one when it has none), sets one member,
    /// and stores it with the entity's Set, so members that earlier rules mapped are kept.
    /// </summary>
    public void Apply(IEntityRef entity, JsonElement jsonRoot, MappingRule rule, ComponentRegistry registry)
    {
        // Rules missing a component or field, or naming a component type the registry does not
        // resolve, are skipped without touching the entity.
        if (string.IsNullOrEmpty(rule.ComponentId) || string.IsNullOrEmpty(rule.ComponentField))
        {
            return;
        }

        // Get Component Type from Registry
        var type = registry.GetType(rule.ComponentId);
        if (type == null) return;

        var entityType = typeof(IEntityRef);
        object? component = GetOrCreateComponent(entity, type);
        
        // 1. Get Value from JSON
        JsonElement? valueElement = default;
        // With no JSON path, valueElement stays null and the rule's DefaultValue is used. The same
        // happens when the path is absent from the document.
        if (!string.IsNullOrEmpty(rule.JsonField))
        {
            valueElement = NavigateJson(jsonRoot, rule.JsonField);
        }

        // 2. Set Value
        object? val = rule.DefaultValue;
        if (valueElement.HasValue)
        {
            // The member type comes from a field first, then a property. When neither exists it is
            // null, and ParseValue falls back to raw text.
            var type2 = type.GetField(rule.ComponentField)?.FieldType;
            type2 ??= type.GetProperty(rule.ComponentField)?.PropertyType;

            val = ParseValue(valueElement.Value, type2); // Need target type for casting
        }

        // Set Field
        SetMemberValue(component!, rule.ComponentField, val);

        // Save back
        var setMethod = entityType.GetMethod("Set")?.MakeGenericMethod(type);
        // The component is a boxed object, so the member change lives in that box and reaches the
        // entity only through this Set call. If no Set method is found, nothing is stored.
        setMethod?.Invoke(entity, new[] { component });
    }

    private JsonElement? NavigateJson(JsonElement root, string path)
    {
        // Each dot-separated segment must be a property of a JSON object, e.g. "stats.mass" on
        // {"stats":{"mass":5}} gives the element 5. A missing segment, or a non-object along the
        // way, gives null.
        var parts = path.Split('.');
        var current = root;
        foreach (var part in parts)
        {
            if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(part, out var val))
            {
                current = val;
            }
            else
            {
                return null;
            }
        }
        return current;
    }

    /// <summary>
    /// The entity's component of that type, or a fresh one when it has none.
    /// </summary>
    internal static object? GetOrCreateComponent(IEntityRef entity, Type type)
    {
        // Unless Has<T> returns true, a new default instance from Activator.CreateInstance is
        // used.
        return typeof(IEntityRef).GetMethod("Has")?.MakeGenericMethod(type).Invoke(entity, null) is true
            ? typeof(IEntityRef).GetMethod("Get")?.MakeGenericMethod(type).Invoke(entity, null)
            : Activator.CreateInstance(type);
    }

    private void SetMemberValue(object target, string memberName, object? value)
    {
        // A null value leaves the member as the component held it.
        if (value == null) return;
        var type = target.GetType();
        var field = type.GetField(memberName);
        var prop = type.GetProperty(memberName);
        MemberInfo? member = field ?? (MemberInfo?)prop;
        if (member == null) return;

        // Handle implicit conversion (e.g. string -> FixedString32) which Convert.ChangeType fails on
        Type targetType = field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        object? convertedValue = null;
        
        try
        {
            // If ConvertValue throws, Convert.ChangeType is tried once more, and an exception from
            // that leaves Apply.
            convertedValue = ConvertValue(value, targetType);
        }
        catch
        {
            // Fallback to Convert.ChangeType
            convertedValue = Convert.ChangeType(value, targetType);
        }

        // A property without a setter is left unchanged.
        if (field != null) field.SetValue(target, convertedValue);
        else if (prop != null && prop.CanWrite) prop.SetValue(target, convertedValue);
    }

    private object? ConvertValue(object value, Type targetType)
    {
        if (value == null) return null;
        if (targetType.IsInstanceOfType(value)) return value;

        // Handle Enums
        if (targetType.IsEnum)
        {
            // Names match ignoring case; raw JSON text "3" is also a string and parses as the
            // value 3. Non-strings go through int.
            if (value is string s) return Enum.Parse(targetType, s, true);
            return Enum.ToObject(targetType, Convert.ChangeType(value, typeof(int))); // Try int fallback
        }

        // Handle FixedString32 (Name="FixedString32")
        if (targetType.Name == "FixedString32")
        {
            if (value is string s)
            {
                // The type is matched by name and its implicit conversion from string is invoked;
                // without one, Convert.ChangeType is tried.
                var impl = targetType.GetMethod("op_Implicit", new[] { typeof(string) });
                if (impl != null) return impl.Invoke(null, new object[] { s });
            }
        }

        // Default standard conversion
        return Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Only int, float, double, string and bool are read natively, and these getters throw when the
    /// JSON kind does not match. Any other target, such as an enum, receives the element's text,
    /// unquoted for a JSON string, which ConvertValue then turns into the member type.
    /// </summary>
    private object? ParseValue(JsonElement element, Type? targetType)
    {
        // Basic natural types
        if (targetType == typeof(int)) return element.GetInt32();
        if (targetType == typeof(float)) return element.GetSingle();
        if (targetType == typeof(double)) return element.GetDouble();
        if (targetType == typeof(string)) return element.GetString();
        if (targetType == typeof(bool)) return element.GetBoolean();
        
        // Fallback: raw JSON text
        return element.ToString();
    }
}

public class FixedValueStrategy : IMappingStrategy
{
    public void Apply(IEntityRef entity, JsonElement jsonRoot, MappingRule rule, ComponentRegistry registry)
    {
       // Similar to property, but ignores JSON and uses FixedValue
       if (string.IsNullOrEmpty(rule.ComponentId) || string.IsNullOrEmpty(rule.ComponentField) || rule.FixedValue == null) return;

       var type = registry.GetType(rule.ComponentId);
       if (type == null) return;

       // The entity's existing component is read, so members that earlier rules mapped are kept.
       object? component = PropertyMappingStrategy.GetOrCreateComponent(entity, type);
       
       var fieldInfo = type.GetField(rule.ComponentField);
       var propInfo = type.GetProperty(rule.ComponentField);
       Type? ftype = fieldInfo?.FieldType ?? propInfo?.PropertyType;
       if (ftype == null) return;

       object? val = rule.FixedValue;
       // A FixedValue deserialized into object arrives as a JsonElement, so it is first read
       // according to the member's type.
       if (val is JsonElement elem)
       {
           if (ftype == typeof(int)) val = elem.GetInt32();
           else if (ftype == typeof(float)) val = elem.GetSingle();
           else if (ftype == typeof(double)) val = elem.GetDouble();
           else if (ftype == typeof(string)) val = elem.GetString();
           else if (ftype == typeof(bool)) val = elem.GetBoolean();
           else val = elem.ToString();
       }

       // Unlike the default strategy, there is no fallback here: a failed conversion throws out of
       // Apply, and a read-only property stays as it was.
       if (fieldInfo != null) fieldInfo.SetValue(component, ConvertFixed(val, fieldInfo.FieldType));
       else if (propInfo != null && propInfo.CanWrite) propInfo.SetValue(component, ConvertFixed(val, propInfo.PropertyType));

       var setMethod = typeof(IEntityRef).GetMethod("Set")?.MakeGenericMethod(type);
        setMethod?.Invoke(entity, new[] { component });
    }

    private static object? ConvertFixed(object? val, Type targetType)
    {
        if (val == null || targetType.IsInstanceOfType(val)) return val;
        if (targetType.IsEnum)
        {
            if (val is string s) return Enum.Parse(targetType, s, true);
            // A non-string value must be of a type that Enum.ToObject accepts.
            return Enum.ToObject(targetType, val);
        }
        if (targetType.Name == "FixedString32" && val is string str)
        {
            var impl = targetType.GetMethod("op_Implicit", new[] { typeof(string) });
            if (impl != null) return impl.Invoke(null, new object[] { str });
        }
        return Convert.ChangeType(val, targetType);
    }
}
