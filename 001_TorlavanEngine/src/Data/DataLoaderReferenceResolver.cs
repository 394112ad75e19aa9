/*
 * Walks every component of every catalog blueprint and rewrites fields marked [RegistryId] to the
 * canonical registry id. It also fills the matching [RegistryHandle] int field with that item's
 * registry index. Each blueprint's default namespace comes from the map the blueprint loader
 * filled, falling back to "Core". Registries are reached by reflection through
 * IGameRegistry.Get<T>, and then through TryGet, GetIndex and GetAll on the returned registry
 * object. A reference that cannot be resolved gets its handle set to -1 while its id string stays
 * as authored.
 */
using System.Reflection;
using Torlavan.Api;
using Torlavan.Api.Data;

namespace Torlavan.Engine.Data;

/// <summary>
/// Resolves [RegistryId]/[RegistryHandle] references and self-healing.
/// </summary>
internal sealed class DataLoaderReferenceResolver
{
    private readonly IGameRegistry _registry;
    private readonly ICatalog _catalog;
    private readonly IGameLogger _logger;

    public DataLoaderReferenceResolver(IGameRegistry registry, ICatalog catalog, IGameLogger logger)
    {
        _registry = registry;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// blueprintNamespaces is keyed by blueprint id, as filled by DataLoaderBlueprintLoader into
    /// DataLoaderBlueprintContext.BlueprintNamespaces.
    /// </summary>
    public void ResolveReferences(IDictionary<string, string> blueprintNamespaces)
    {
        _logger.Debug("DataLoader", "Resolving references...");

        // We iterate over ALL blueprints
        foreach (var blueprintId in _catalog.GetAllBlueprintIds())
        {
            var entity = _catalog.GetBlueprint(blueprintId);

            // Get the namespace of the blueprint being processed, defaulting to "Core"
            string defaultNamespace = blueprintNamespaces.TryGetValue(blueprintId, out var ns) && !string.IsNullOrWhiteSpace(ns)
                ? ns
                : "Core";

            foreach (var component in entity.GetAllComponents())
            {
                ResolveComponentReferences(blueprintId, component, entity, defaultNamespace);
            }
        }
    }

    /// <summary>
    /// Scans public and private instance fields of the component's runtime type. The component
    /// object is then written back to the entity whether or not any field changed.
    /// </summary>
    private void ResolveComponentReferences(string blueprintId, object component, IEntityRef entity, string defaultNamespace)
    {
        var type = component.GetType();
        // Include NonPublic fields to support C# 'private' for fat components
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        foreach (var field in fields)
        {
            // Fields without [RegistryId] are ignored. Null or empty id strings are left alone,
            // and their handle fields keep their current values.
            var idAttr = field.GetCustomAttribute<RegistryIdAttribute>();
            if (idAttr != null)
            {
                var currentIdValue = field.GetValue(component) as string;

                if (!string.IsNullOrEmpty(currentIdValue))
                {
                    // 1. Resolve Reference (Returns: "Core:gun_9mm", 5)
                    var (resolvedId, handle) = ResolveId(currentIdValue, idAttr.RegistryType, defaultNamespace);

                    // The handle field is the first field whose [RegistryHandle] names the same
                    // registry type, so two id fields for one registry type share a single handle
                    // field. Handles are written only when that field is an int.
                    var handleField = fields.FirstOrDefault(f =>
                        f.GetCustomAttribute<RegistryHandleAttribute>()?.RegistryType == idAttr.RegistryType);

                    if (resolvedId == null)
                    {
                        // 🚑 Self-Healing: Clear the broken reference
                        _logger.Warn("DataLoader", $"[Self-Healing] Missing reference '{currentIdValue}' in {blueprintId}.{type.Name}.{field.Name}. Skipping.");

                        if (handleField != null && handleField.FieldType == typeof(int))
                        {
                            // Only the handle is cleared here; the unresolved id string remains on
                            // the component.
                            handleField.SetValue(component, -1);
                        }
                    }
                    else
                    {
                        // 🚀 SYNC THE ID: Only update the C# field if it normalized to a different canonical ID.
                        // Alias inputs remain authored in content files, but runtime components should hold the
                        // canonical registry ID (e.g. Core:csharp_programer) to preserve stable references.
                        if (resolvedId != currentIdValue)
                        {
                            _logger.Info("DataLoader", $"Resolved alias: {currentIdValue} -> {resolvedId}");
                            field.SetValue(component, resolvedId);
                        }

                        // 🚀 SYNC THE HANDLE: Write the O(1) pointer if a handle field exists
                        if (handleField != null && handleField.FieldType == typeof(int))
                        {
                            handleField.SetValue(component, handle);
                        }
                    }
                }
            }
        }

        // Writes the component, including any fields changed above, back through IEntityRef.Set<T>
        // closed over its runtime type. This runs for every component, even one with no reference
        // fields.
        var setMethod = typeof(IEntityRef).GetMethod("Set")?.MakeGenericMethod(type);
        setMethod?.Invoke(entity, new[] { component });
    }

    // Returns a tuple containing the resolved ID and its handle
    private (string? Id, int Handle) ResolveId(string id, Type registryType, string defaultNamespace)
    {
        // Lookup order is the namespace-normalized id, then the raw id, then item aliases; the
        // first hit returns. For "gun_9mm" under the default namespace "Core", the normalized form
        // is tried before the bare string. If IGameRegistry.Get returns null for the registry
        // type, the result is (null, -1).
        var registry = _registry.GetType().GetMethod("Get")?.MakeGenericMethod(registryType).Invoke(_registry, null);

        if (registry == null)
            return (null, -1);

        var normalizedId = NamespacedIdentifier.Parse(id, defaultNamespace).ToString(true);

        if (TryResolveExactId(registry, normalizedId, out var normalizedHandle))
            return (normalizedId, normalizedHandle);

        if (TryResolveExactId(registry, id, out var rawHandle))
            return (id, rawHandle);

        if (TryResolveAlias(registry, id, normalizedId, out var aliasId, out var aliasHandle))
            return (aliasId, aliasHandle);

        return (null, -1);
    }

    /// <summary>
    /// Invokes the registry's TryGet(id, out item) by reflection and uses only its bool result.
    /// GetIndex is then called with the same id to obtain the handle.
    /// </summary>
    private static bool TryResolveExactId(object registry, string id, out int handle)
    {
        var tryGet = registry.GetType().GetMethod("TryGet");
        var tryGetArgs = new object?[] { id, null };
        var exists = (bool)tryGet!.Invoke(registry, tryGetArgs)!;

        if (!exists)
        {
            handle = -1;
            return false;
        }

        var getIndex = registry.GetType().GetMethod("GetIndex");
        handle = (int)getIndex!.Invoke(registry, new object[] { id })!;
        return true;
    }

    private static bool TryResolveAlias(object registry, string id, string normalizedId, out string? aliasId, out int aliasHandle)
    {
        // Performs a linear scan over GetAll. Items that are not IRegistryItem, or that have null
        // Aliases, are skipped. The first item whose Aliases contain the raw id, or contain the
        // normalized id when that differs from the raw id ignoring case, yields its canonical Id
        // and that Id's index.
        var getAll = registry.GetType().GetMethod("GetAll")?.Invoke(registry, null) as System.Collections.IEnumerable;
        if (getAll == null)
        {
            aliasId = null;
            aliasHandle = -1;
            return false;
        }

        foreach (var item in getAll)
        {
            if (item is not IRegistryItem regItem || regItem.Aliases == null)
                continue;

            if (!regItem.Aliases.Contains(id) &&
                !(!string.Equals(normalizedId, id, StringComparison.OrdinalIgnoreCase) && regItem.Aliases.Contains(normalizedId)))
            {
                continue;
            }

            var getIndex = registry.GetType().GetMethod("GetIndex");
            var h = (int)getIndex!.Invoke(registry, new object[] { regItem.Id })!;
            aliasId = regItem.Id;
            aliasHandle = h;
            return true;
        }

        aliasId = null;
        aliasHandle = -1;
        return false;
    }
}
