/*
 * Turns ECS component instances into JSON objects for replication by compiling one writer delegate
 * per component type on first use and reusing it afterwards. WriteComponent fetches or builds a
 * layout whose delegate writes each public instance field and readable property under a camel-case
 * name. Common primitives are written directly, and any other member type goes to
 * ReplicationMemberWriters.WriteComplex, which serializes it with FallbackOptions and inserts the
 * text as a raw value. A second cache holds a compiled reader for a public long SystemEntityId
 * field, or null when the type has none.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.State;

/// <summary>
/// Writes replicated ECS components using cached per-type serializers.
/// </summary>
internal sealed class ReplicationComponentWriter
{
    private readonly ComponentRegistry _registry;
    /// <summary>
    /// Keyed by runtime type; each entry is built once by Build and then reused for every later
    /// component of that type.
    /// </summary>
    private readonly Dictionary<Type, ComponentLayout> _layouts = new();
    /// <summary>
    /// Also stores null for types without a usable SystemEntityId field, so a failed lookup is
    /// cached and not repeated.
    /// </summary>
    private readonly Dictionary<Type, Func<object, long>> _systemIdCache = new();

    /// <summary>
    /// Used only by WriteComplex for member types the compiled writer does not handle itself; null
    /// properties are skipped and public fields are included, so nested structs serialize much like
    /// top-level members.
    /// </summary>
    internal static readonly JsonSerializerOptions FallbackOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public ReplicationComponentWriter(ComponentRegistry registry)
    {
        _registry = registry;
    }

    public string GetKey(Type type)
    {
        // The registry key wins, and ComponentKeyResolver supplies a fallback key only when the
        // registry returns null.
        return _registry.GetKey(type) ?? ComponentKeyResolver.GetOrCreateFallback(type);
    }

    /// <summary>
    /// Emits "key": { "$type": ..., "$semanticId": key, members... }, so the writer must be
    /// positioned where a property name is allowed.
    /// </summary>
    public void WriteComponent(Utf8JsonWriter writer, object component, Type type)
    {
        if (!_layouts.TryGetValue(type, out var layout))
        {
            layout = Build(type);
            _layouts[type] = layout;
        }

        writer.WritePropertyName(layout.Key);
        writer.WriteStartObject();
        writer.WriteString("$type", type.AssemblyQualifiedName);
        writer.WriteString("$semanticId", layout.Key);
        // Types with no public fields or readable properties produce only the two metadata
        // properties.
        if (layout.HasMembers)
        {
            layout.WriteMembers(writer, component);
        }
        writer.WriteEndObject();
    }

    public bool TryGetSystemEntityId(object component, Type type, out long systemEntityId)
    {
        if (!_systemIdCache.TryGetValue(type, out var accessor))
        {
            accessor = BuildSystemIdAccessor(type);
            _systemIdCache[type] = accessor;
        }

        // A cached null accessor means the type has no public long SystemEntityId field, which is
        // reported as false with an id of 0.
        if (accessor != null)
        {
            systemEntityId = accessor(component);
            return true;
        }

        systemEntityId = 0;
        return false;
    }

    private ComponentLayout Build(Type type)
    {
        var key = GetKey(type);
        // Fields are appended before properties, so all fields come first in the JSON output, each
        // group in reflection order.
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        var readableProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        PropertyInfo[] properties;
        if (readableProperties.Length == 0)
        {
            properties = Array.Empty<PropertyInfo>();
        }
        else
        {
            var filtered = new List<PropertyInfo>(readableProperties.Length);
            foreach (var prop in readableProperties)
            {
                // Write-only properties are dropped because the compiled body must read every
                // member it includes.
                if (prop.CanRead)
                {
                    filtered.Add(prop);
                }
            }
            properties = filtered.ToArray();
        }

        var wParam = Expression.Parameter(typeof(Utf8JsonWriter), "w");
        var objParam = Expression.Parameter(typeof(object), "o");
        // Value-type components arrive boxed, so they are unboxed, while reference types are cast.
        var typedObj = type.IsValueType
            ? Expression.Unbox(objParam, type)
            : Expression.Convert(objParam, type);

        var variables = new List<ParameterExpression>();
        var bodyExpressions = new List<Expression>();
        var hasMembers = false;

        foreach (var field in fields)
        {
            AppendMember(wParam, typedObj, field.Name, field.FieldType, Expression.Field(typedObj, field), variables, bodyExpressions, ref hasMembers);
        }

        foreach (var prop in properties)
        {
            AppendMember(wParam, typedObj, prop.Name, prop.PropertyType, Expression.Property(typedObj, prop), variables, bodyExpressions, ref hasMembers);
        }

        // When no member was appended, Compile is skipped and a shared no-op delegate is used
        // instead.
        Action<Utf8JsonWriter, object> writeMembers = bodyExpressions.Count == 0
            ? static (_, _) => { }
            : Expression.Lambda<Action<Utf8JsonWriter, object>>(Expression.Block(variables, bodyExpressions), wParam, objParam).Compile();

        return new ComponentLayout(key, writeMembers, hasMembers);
    }

    private static void AppendMember(
        ParameterExpression wParam,
        Expression instance,
        string memberName,
        Type memberType,
        Expression memberAccess,
        List<ParameterExpression> variables,
        List<Expression> body,
        ref bool hasMembers)
    {
        hasMembers = true;
        // For example, "MaxHealth" becomes "maxHealth".
        var jsonName = JsonNamingPolicy.CamelCase.ConvertName(memberName);
        // Each member gets its own block variable, so its getter runs once per write even though
        // the value is both null-checked and written.
        var valueVar = Expression.Variable(memberType, "v");
        variables.Add(valueVar);
        body.Add(Expression.Assign(valueVar, memberAccess));

        Expression writeValue = Expression.Block(
            Expression.Call(wParam, WritePropertyNameMethod, Expression.Constant(jsonName)),
            BuildWriteValue(wParam, valueVar, memberType));

        // Null reference-type members are omitted entirely, name included; value types,
        // Nullable<T> among them, are always written, and an empty Nullable<T> goes through
        // WriteComplex as null.
        if (!memberType.IsValueType)
        {
            writeValue = Expression.IfThen(
                Expression.NotEqual(valueVar, Expression.Constant(null, memberType)),
                writeValue);
        }

        body.Add(writeValue);
    }

    private static Expression BuildWriteValue(ParameterExpression wParam, Expression value, Type type)
    {
        if (type == typeof(double))
        {
            return Expression.Call(wParam, WriteNumberValueDoubleMethod, value);
        }

        // A float is widened to double before writing, so 0.1f comes out as 0.10000000149011612
        // rather than 0.1.
        if (type == typeof(float))
        {
            return Expression.Call(wParam, WriteNumberValueDoubleMethod, Expression.Convert(value, typeof(double)));
        }

        if (type == typeof(int))
        {
            return Expression.Call(wParam, WriteNumberValueIntMethod, value);
        }

        if (type == typeof(long))
        {
            return Expression.Call(wParam, WriteNumberValueLongMethod, value);
        }

        if (type == typeof(bool))
        {
            return Expression.Call(wParam, WriteBooleanValueMethod, value);
        }

        if (type == typeof(string))
        {
            return Expression.Call(wParam, WriteStringValueMethod, value);
        }

        if (type == typeof(decimal))
        {
            return Expression.Call(wParam, WriteNumberValueDecimalMethod, value);
        }

        // Any other type, such as enums, structs and collections, is boxed and serialized at run
        // time by WriteComplex.
        var boxed = Expression.Convert(value, typeof(object));
        return Expression.Call(
            typeof(ReplicationMemberWriters),
            nameof(ReplicationMemberWriters.WriteComplex),
            null,
            wParam,
            boxed,
            Expression.Constant(type));
    }

    private static Func<object, long>? BuildSystemIdAccessor(Type type)
    {
        // Only a public instance field of exactly type long named SystemEntityId qualifies; a
        // property, or a field of another numeric type, yields null.
        var field = type.GetField("SystemEntityId", BindingFlags.Public | BindingFlags.Instance);
        if (field == null || field.FieldType != typeof(long))
        {
            return null;
        }

        var objParam = Expression.Parameter(typeof(object), "o");
        var typedObj = type.IsValueType
            ? Expression.Unbox(objParam, type)
            : Expression.Convert(objParam, type);
        var fieldAccess = Expression.Field(typedObj, field);
        return Expression.Lambda<Func<object, long>>(fieldAccess, objParam).Compile();
    }

    /// <summary>
    /// The exact overloads are resolved once and embedded in every compiled writer.
    /// </summary>
    private static readonly MethodInfo WritePropertyNameMethod =
        typeof(Utf8JsonWriter).GetMethod("WritePropertyName", new[] { typeof(string) })!;
    private static readonly MethodInfo WriteNumberValueDoubleMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteNumberValue", new[] { typeof(double) })!;
    private static readonly MethodInfo WriteNumberValueIntMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteNumberValue", new[] { typeof(int) })!;
    private static readonly MethodInfo WriteNumberValueLongMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteNumberValue", new[] { typeof(long) })!;
    private static readonly MethodInfo WriteBooleanValueMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteBooleanValue", new[] { typeof(bool) })!;
    private static readonly MethodInfo WriteStringValueMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteStringValue", new[] { typeof(string) })!;
    private static readonly MethodInfo WriteNumberValueDecimalMethod =
        typeof(Utf8JsonWriter).GetMethod("WriteNumberValue", new[] { typeof(decimal) })!;

    /// <summary>
    /// Holds a type's JSON key, its compiled member writer, and whether any member was found.
    /// </summary>
    private readonly struct ComponentLayout
    {
        public readonly string Key;
        public readonly Action<Utf8JsonWriter, object> WriteMembers;
        public readonly bool HasMembers;

        public ComponentLayout(string key, Action<Utf8JsonWriter, object> writeMembers, bool hasMembers)
        {
            Key = key;
            WriteMembers = writeMembers;
            HasMembers = hasMembers;
        }
    }
}

internal static class ReplicationMemberWriters
{
    public static void WriteComplex(Utf8JsonWriter writer, object value, Type type)
    {
        var raw = JsonSerializer.Serialize(value, type, ReplicationComponentWriter.FallbackOptions);
        // With skipInputValidation false, the writer checks that the serialized text is valid JSON
        // before inserting it.
        writer.WriteRawValue(raw, skipInputValidation: false);
    }
}
