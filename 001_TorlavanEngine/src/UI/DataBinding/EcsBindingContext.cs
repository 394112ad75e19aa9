/*
 * Reads and writes members of ECS components on one entity through two-part paths of the form
 * "Component.Member", resolved by reflection. TryResolvePath finds the component type by name
 * across all loaded assemblies, picks a public instance field or property, and closes IEntityRef's
 * generic Get and Set over that type. Successful resolutions go into a static cache shared by
 * every instance. GetValue fetches the component and reads the member. SetValue converts the
 * value, writes the member and hands the component back through Set, so a boxed value-type
 * component reaches the entity. Paths starting "Sys." or "Sys:" are answered from a version
 * provider before any component lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torlavan.Api;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.DataBinding;

public class EcsBindingContext : IBindingContext
{
    /// <summary>
    /// Keyed by the full path. Holds the component type, the member, and the closed Get and Set
    /// methods. Only successful lookups are stored, so a failing path rescans every assembly on
    /// each call.
    /// </summary>
    private static readonly Dictionary<string, (Type type, MemberInfo member, MethodInfo getter, MethodInfo setter)> _reflectionCache = new();
    private static readonly object _reflectionCacheLock = new();
    
    /// <summary>
    /// Sets the version provider for Sys.* binding resolution.
    /// </summary>
    public static void SetVersionProvider(IVersionProvider provider)
    {
        // A null provider is ignored and the current one is kept, which starts as the default
        // VersionProvider.
        if (provider != null)
            _versionProvider = provider;
    }

    private readonly IEntityRef _entity;
    
    public EntityId EntityId => _entity.Id;

    public EcsBindingContext(IEntityRef entity)
    {
        _entity = entity;
    }

    /// <summary>
    /// Resolves a binding path prefix (e.g. "LibraryModsPanel.SelectedModId") to the ECS component
    /// type using reflection.
    /// </summary>
    internal static bool TryGetComponentTypeFromPath(string path, out Type? componentType)
    {
        componentType = null;
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Exactly two parts are required, so "A.B.C" or "A" fails. Unlike TryResolvePath, this
        // does not check that the member exists and does not use the cache.
        var parts = path.Split('.');
        if (parts.Length != 2) return false;
        string componentName = parts[0];

        // "LibraryModsPanel.SelectedModId" matches the first type named LibraryModsPanel or
        // LibraryModsPanelComponent, in assembly enumeration order.
        componentType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => GetLoadableTypes(a))
            .FirstOrDefault(t => t.Name == componentName || t.Name == componentName + "Component");

        return componentType != null;
    }

    public object? GetValue(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;

        // Checked first so that a two-part path such as "Sys.Version" is not looked up as a
        // component named Sys while a version is available.
        if (TryGetSysValue(path, out var sysValue))
            return sysValue;

        if (!TryResolvePath(path, out var ctx))
            return null;

        try
        {
            // Any exception thrown by the reflective calls lands in the catch and yields null, the
            // same result as an unresolved path.
            object? component = ctx.getter.Invoke(_entity, null);
            object? value = null;
            if (ctx.member is FieldInfo field)
                value = field.GetValue(component);
            else if (ctx.member is PropertyInfo prop)
                value = prop.GetValue(component);

            return value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool SetValue(string path, object? value)
    {
        if (string.IsNullOrEmpty(path)) return false;

        // Sys.* properties (Version, ApiVersion, etc.) are read-only — cannot be set
        if (path.StartsWith("Sys.", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryResolvePath(path, out var ctx))
            return false;

        try
        {
            object? component = ctx.getter.Invoke(_entity, null);
            // A null component returns false, and Set is not called.
            if (component == null) return false;

            // The cast holds because TryResolvePath stores only fields or properties.
            Type targetType = ctx.member is FieldInfo field ? field.FieldType : ((PropertyInfo)ctx.member).PropertyType;
            // Conversion runs before any write, so a failed conversion leaves the component
            // untouched and ends in the catch with false.
            object? convertedValue = ConvertValue(value, targetType);

            if (ctx.member is FieldInfo fieldInfo)
                fieldInfo.SetValue(component, convertedValue);
            else if (ctx.member is PropertyInfo propInfo)
                propInfo.SetValue(component, convertedValue);

            // The member was written on the object returned by Get. Passing that object to Set
            // stores the change on the entity even when the component is a boxed copy.
            ctx.setter.Invoke(_entity, new[] { component });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For example, "3" bound to an int? member is not an instance of int? or int and is not an
    /// enum, so Convert.ChangeType yields 3. For an enum, a string is parsed by name and any other
    /// value goes through Enum.ToObject.
    /// </summary>
    private object? ConvertValue(object? value, Type targetType)
    {
        if (value == null) return null;
        if (targetType.IsInstanceOfType(value)) return value;

        Type underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (underlyingType.IsInstanceOfType(value)) return value;
        if (underlyingType.IsEnum)
            return value is string s ? Enum.Parse(underlyingType, s) : Enum.ToObject(underlyingType, value);

        return Convert.ChangeType(value, underlyingType);
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Returns the types that did load and drops the null entries for those that failed, so
            // one broken assembly does not hide the rest.
            return ex.Types.Where(t => t != null).Select(t => t!);
        }
    }

    private bool TryResolvePath(string path, out (Type type, MemberInfo member, MethodInfo getter, MethodInfo setter) ctx)
    {
        lock (_reflectionCacheLock)
        {
            // The lock covers only the lookup and the store. The assembly scan runs outside it, so
            // two callers may resolve the same path, and the later store overwrites the earlier
            // one with an equivalent entry.
            if (_reflectionCache.TryGetValue(path, out ctx))
                return true;
        }
        ctx = default;

        string[] parts = path.Split('.');
        if (parts.Length != 2) return false;

        string componentName = parts[0];
        string memberName = parts[1];

        // Dynamically find component type by name using reflection
        Type? compType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => GetLoadableTypes(a))
            .FirstOrDefault(t => t.Name == componentName || t.Name == componentName + "Component");

        if (compType == null) return false;

        // Only public instance members are found. The field lookup runs first and the property
        // lookup is the fallback.
        MemberInfo? member = compType.GetField(memberName, BindingFlags.Public | BindingFlags.Instance)
                          as MemberInfo
                          ?? compType.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance)
                          as MemberInfo;

        if (member == null) return false;

        Type entityRefType = typeof(IEntityRef);
        // Picks the parameterless generic Get<T>() and the one-parameter generic Set<T>(T) among
        // any overloads. Both must exist or the path fails.
        var getMethod = entityRefType.GetMethods().FirstOrDefault(m => m.Name == nameof(IEntityRef.Get) && m.IsGenericMethod && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 0);
        var setMethod = entityRefType.GetMethods().FirstOrDefault(m => m.Name == nameof(IEntityRef.Set) && m.IsGenericMethod && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 1);

        if (getMethod == null || setMethod == null) return false;

        var realGetMethod = getMethod.MakeGenericMethod(compType);
        var realSetMethod = setMethod.MakeGenericMethod(compType);

        ctx = (compType, member, realGetMethod, realSetMethod);

        lock (_reflectionCacheLock)
        {
            _reflectionCache[path] = ctx;
        }
        return true;
    }

    private static IVersionProvider _versionProvider = new VersionProvider();

    /// <summary>
    /// Matching is case-insensitive and the key is trimmed, so "sys: apiversion" gives "apiversion"
    /// and returns ApiVersion.
    /// </summary>
    private static bool TryGetSysValue(string path, out object? value)
    {
        value = null;
        string key;
        if (path.StartsWith("Sys.", StringComparison.OrdinalIgnoreCase))
            key = path["Sys.".Length..].Trim();
        else if (path.StartsWith("Sys:", StringComparison.OrdinalIgnoreCase))
            key = path["Sys:".Length..].Trim();
        else
            return false;

        if (key.Equals("Version", StringComparison.OrdinalIgnoreCase)
            || key.Equals("EngineVersion", StringComparison.OrdinalIgnoreCase))
        {
            value = _versionProvider.EngineVersion;
            // A null version returns false, and GetValue then tries "Sys.Version" as an ordinary
            // component path.
            return value != null;
        }
        if (key.Equals("ApiVersion", StringComparison.OrdinalIgnoreCase))
        {
            value = _versionProvider.ApiVersion;
            return value != null;
        }
        if (key.Equals("CoreModVersion", StringComparison.OrdinalIgnoreCase))
        {
            value = _versionProvider.CoreModVersion;
            return value != null;
        }
        return false;
    }
}
