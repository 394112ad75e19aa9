/*
 * Finds the string key for a component type and falls back to a name built from the type. The
 * first source is a non-blank ModComponentAttribute key. The second is a Key property, read by
 * reflection, on any directly applied attribute whose full name matches Friflo's component-key
 * attribute. Keys are trimmed.
 */
using System.Reflection;
using Torlavan.Api.Modding;

namespace Torlavan.Engine.ECS;

internal static class ComponentKeyResolver
{
    public static string? Resolve(Type componentType)
    {
        var modAttr = componentType.GetCustomAttribute<ModComponentAttribute>();
        if (!string.IsNullOrWhiteSpace(modAttr?.Key))
            return modAttr.Key.Trim();

        foreach (var attr in componentType.GetCustomAttributes(inherit: false))
        {
            var attrType = attr.GetType();
            if (!string.Equals(attrType.FullName, "Friflo.Engine.ECS.ComponentKeyAttribute", StringComparison.Ordinal))
                continue;

            var prop = attrType.GetProperty("Key", BindingFlags.Public | BindingFlags.Instance);
            if (prop?.GetValue(attr) is string key && !string.IsNullOrWhiteSpace(key))
                return key.Trim();
        }

        return null;
    }

    /// <summary>
    /// Uses the full type name with '+' replaced by '.', so a nested type Ns.Outer+Inner becomes
    /// Ns.Outer.Inner. The simple name is used only when FullName is null.
    /// </summary>
    public static string GetOrCreateFallback(Type componentType)
        => Resolve(componentType)
           ?? componentType.FullName?.Replace('+', '.')
           ?? componentType.Name;
}
