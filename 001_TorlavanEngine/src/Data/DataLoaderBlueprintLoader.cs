/*
 * Builds catalog blueprints from content JSON in one of two ways: by running a mapping template's
 * rules through strategies from MappingStrategyFactory, or by deserializing a raw "components"
 * object straight into ECS components. Both entry paths create or recreate the blueprint in the
 * concrete Catalog and record the namespace of the file being loaded in the shared
 * DataLoaderBlueprintContext. Both also catch and log their own exceptions. Raw component payloads
 * are matched to types through ComponentRegistry and written with IEntityRef.Set<T> through
 * reflection.
 */
using System.Reflection;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Data;

/// <summary>
/// Loads blueprint/definition graph data.
/// </summary>
internal sealed class DataLoaderBlueprintLoader
{
    private readonly ICatalog _catalog;
    private readonly IGameLogger _logger;
    private readonly ComponentRegistry _componentRegistry;
    private readonly MappingStrategyFactory _strategies;

    // Cached options for raw Friflo component payload deserialization.
    // Blueprint components are already normalized by MappingStrategyFactory before this stage.
    private static readonly JsonSerializerOptions ComponentJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true
    };

    public DataLoaderBlueprintLoader(ICatalog catalog, IGameLogger logger, ComponentRegistry componentRegistry, MappingStrategyFactory strategies)
    {
        _catalog = catalog;
        _logger = logger;
        _componentRegistry = componentRegistry;
        _strategies = strategies;
    }

    /// <summary>
    /// Returns without throwing. If any mapping rule throws, the remaining rules are not applied
    /// and the error is logged, but the blueprint stays created with whatever components were set
    /// before the failure.
    /// </summary>
    public void CreateEntityFromTemplate(string id, JsonElement itemJson, MappingTemplate template, DataLoaderBlueprintContext context)
    {
        try
        {
            // Blueprint creation needs the concrete Catalog type; any other ICatalog
            // implementation makes the call return silently.
            if (_catalog is not Catalog catalogImpl)
                return;

            IEntityRef bp;
            // An existing id is left untouched unless the context allows replacement, in which
            // case RecreateBlueprint supplies the entity to fill.
            if (catalogImpl.BlueprintExists(id))
            {
                if (!context.ReplaceExistingBlueprints)
                    return;

                bp = catalogImpl.RecreateBlueprint(id);
            }
            else
            {
                bp = catalogImpl.CreateBlueprint(id);
            }

            // Track namespace of the file that defined this blueprint
            context.BlueprintNamespaces[id] = context.CurrentNamespace;

            // The namespace recorded just above is what DataLoaderReferenceResolver later uses as
            // the default for unqualified references in this blueprint. The rules then run in
            // template order against the same entity.
            foreach (var rule in template.Mappings)
            {
                // A rule with no strategy name uses "fixed" when it carries a FixedValue and
                // "default" otherwise. An explicit strategy name always wins, even when a
                // FixedValue is also present.
                var strategyKey = string.IsNullOrEmpty(rule.Strategy)
                    ? (rule.FixedValue != null ? "fixed" : "default")
                    : rule.Strategy;

                var strategy = _strategies.Get(strategyKey);
                strategy.Apply(bp, itemJson, rule, _componentRegistry);
            }

            _logger.Debug("DataLoader", $"Created Blueprint: {id}");
        }
        catch (Exception ex)
        {
            _logger.Error("DataLoader", $"Failed to create blueprint {id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Expects an object with a string "id" and an optional "components" object whose property
    /// names are component names and whose values are their payloads. A missing or empty id skips
    /// the entry.
    /// </summary>
    public void LoadRawEntityBlueprint(JsonElement json, DataLoaderBlueprintContext context)
    {
        // EntityCreator Strategy: Raw Injection
        if (!json.TryGetProperty("id", out var idProp)) return;
        string id = idProp.GetString()!;
        if (string.IsNullOrEmpty(id)) return;

        try
        {
            if (_catalog is not Catalog catalogImpl)
                return;

            IEntityRef bp;
            if (catalogImpl.BlueprintExists(id))
            {
                if (!context.ReplaceExistingBlueprints)
                    return;

                bp = catalogImpl.RecreateBlueprint(id);
            }
            else
            {
                bp = catalogImpl.CreateBlueprint(id);
            }

            // Track namespace of the file that defined this blueprint
            context.BlueprintNamespaces[id] = context.CurrentNamespace;
            _logger.Debug("DataLoader", $"Created Blueprint (Raw): {id}");

            // The blueprint is created and its namespace recorded before this check, so an entry
            // without "components" still yields an empty blueprint.
            if (!json.TryGetProperty("components", out var components)) return;

            // Each component is set independently. An unknown or failing component is logged
            // inside SetComponentRaw and does not stop the rest.
            foreach (var prop in components.EnumerateObject())
            {
                SetComponentRaw(bp, prop.Name, prop.Value);
            }
        }
        catch (Exception ex) { _logger.Error("DataLoader", $"Error creating blueprint {id}: {ex.Message}"); }
    }

    /// <summary>
    /// Never throws: an unresolved name logs a warning, and deserialization or Set failures log an
    /// error with the full exception.
    /// </summary>
    public void SetComponentRaw(IEntityRef entity, string componentName, JsonElement json)
    {
        var type = ResolveComponentType(componentName);

        if (type == null)
        {
            _logger.Warn("DataLoader", $"Unknown component type: {componentName}");
            return;
        }

        try
        {
            object? val = JsonSerializer.Deserialize(json.GetRawText(), type, ComponentJsonOptions);

            // A JSON null payload deserializes to null and is skipped without any log entry.
            if (val != null)
            {
                // Only value types implementing IComponent are accepted. Set is closed over the
                // runtime type with MakeGenericMethod because the component type is known only
                // from the JSON name.
                if (typeof(IComponent).IsAssignableFrom(type) && type.IsValueType)
                {
                    var method = typeof(IEntityRef).GetMethod("Set")?.MakeGenericMethod(type);
                    method?.Invoke(entity, new[] { val });
                }
                else
                {
                    _logger.Error("DataLoader", $"Component type {type.Name} must be an unmanaged struct implementing IComponent.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DataLoader", $"Failed to set component {componentName}: {ex}");
        }
    }

    // Resolve component names with a small explicit alias fallback so content can author
    // Stats/Ranks modifiers/affixes using slot names like Armor/Weapon without renaming component types.
    private Type? ResolveComponentType(string componentName)
    {
        // An exactly registered name is returned first, so only a miss falls back to the
        // lowercased "core." form (for example, "Weapon" becomes "core.weapon").
        var type = _componentRegistry.GetType(componentName);
        if (type != null) return type;

        // Common authoring alias: "Weapon"/"Armor" map to core.weapon/core.armor.
        return _componentRegistry.GetType($"core.{componentName.ToLowerInvariant()}");
    }
}
