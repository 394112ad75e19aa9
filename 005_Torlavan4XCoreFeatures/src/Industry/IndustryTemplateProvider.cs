/*
 * Serves industry templates from the game registry through a lazily built cache, and resolves
 * resource and template handles to names. EnsureCache runs on each template query. It loads all
 * templates once into an alias dictionary keyed by raw, namespaced and dotted ids, and into a
 * sorted list that keeps one entry per normalised id. InvalidateCache drops both so the next query
 * rebuilds them, while resource and handle lookups go to the registry on every call.
 */
namespace Torlavan4X.Core.Features.Industry;

using Torlavan.Api.Data;

public sealed class IndustryTemplateProvider
{
    /// <summary>
    /// GetCategories yields these first, in this order and with this spelling, when any buildable
    /// template uses them. Any other categories follow alphabetically.
    /// </summary>
    private static readonly string[] CategoryOrder =
    {
        "Construction",
        "Mining",
        "Ordnance",
        "Fighter",
        "Refinery",
        "Maintenance",
        "Infrastructure",
        "Components",
        "Space Station"
    };

    private readonly IGameRegistry _registry;
    private readonly ICatalog _catalog;
    private Dictionary<string, IndustryTemplateDefinition>? _templatesById;
    private List<IndustryTemplateDefinition>? _templates;

    public IndustryTemplateProvider(IGameRegistry registry, ICatalog catalog)
    {
        _registry = registry;
        _catalog = catalog;
    }

    /// <summary>
    /// Needed after registry contents change; until then queries keep returning the cached
    /// templates.
    /// </summary>
    public void InvalidateCache()
    {
        _templatesById = null;
        _templates = null;
    }

    /// <summary>
    /// Because this is an iterator, EnsureCache and filtering run on first enumeration, not at the
    /// call. For example, buildable categories "mining", "Alpha" and "Construction" yield
    /// "Construction", "Mining" (the list's spelling), then "Alpha". NoBuild templates and blank
    /// categories are excluded.
    /// </summary>
    public IEnumerable<string> GetCategories()
    {
        EnsureCache();
        var categories = _templates!
            .Where(template => !template.NoBuild && !string.IsNullOrWhiteSpace(template.Category))
            .Select(template => template.Category)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var category in CategoryOrder)
        {
            if (categories.RemoveAll(existing => string.Equals(existing, category, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                yield return category;
            }
        }

        foreach (var category in categories.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            yield return category;
        }
    }

    /// <summary>
    /// Returns the cached list itself, sorted by category then name, including NoBuild templates.
    /// </summary>
    public IEnumerable<IndustryTemplateDefinition> GetAllTemplates()
    {
        EnsureCache();
        return _templates!;
    }

    /// <summary>
    /// The case-insensitive alias dictionary is tried first, then the parsed id's namespaced and
    /// dotted forms. On failure template is set to null despite its non-nullable type.
    /// </summary>
    public bool TryGet(string id, out IndustryTemplateDefinition template)
    {
        EnsureCache();
        if (_templatesById!.TryGetValue(id, out template!))
        {
            return true;
        }

        // Ids that parse without a namespace skip the extra forms and fail here.
        if (NamespacedIdentifier.TryParse(id, out var parsed) && parsed.HasNamespace)
        {
            var withNamespace = parsed.ToString(includeNamespaceWhenPresent: true);
            if (_templatesById.TryGetValue(withNamespace, out template!))
            {
                return true;
            }

            var legacyDotted = $"{parsed.Namespace}.{parsed.Id}";
            if (_templatesById.TryGetValue(legacyDotted, out template!))
            {
                return true;
            }
        }

        template = null!;
        return false;
    }

    /// <summary>
    /// Returns -1 when no form of the id matches. The lookup tries the id in the module's p4x
    /// namespace, where the minerals are, first, then the normalised namespaced id, then the
    /// dotted legacy form.
    /// </summary>
    public int GetResourceHandle(string resourceId)
    {
        var resourceRegistry = _registry.Get<GameResource>();
        var directHandle = resourceRegistry.GetIndex(resourceId, "p4x");
        if (directHandle >= 0)
        {
            return directHandle;
        }


        var parsed = NamespacedIdentifier.TryParse(resourceId, out var identifier, defaultNamespace: "p4x");
        if (parsed)
        {
            var normalized = identifier!.ToString(includeNamespaceWhenPresent: true);
            directHandle = resourceRegistry.GetIndex(normalized);
            if (directHandle >= 0)
            {
                return directHandle;
            }

            if (identifier.HasNamespace)
            {
                var legacyDotted = $"{identifier.Namespace}.{identifier.Id}";
                directHandle = resourceRegistry.GetIndex(legacyDotted);
                if (directHandle >= 0)
                {
                    return directHandle;
                }
            }
        }

        return -1;
    }


    /// <summary>
    /// Passes "Core" where GetResourceHandle passes "p4x", and falls back to returning the id
    /// itself when no resource is found.
    /// </summary>
    public string GetResourceName(string resourceId)
    {
        var registry = _registry.Get<GameResource>();
        return registry.TryGet(resourceId, "Core", out var resource) ? resource.Name : resourceId;
    }

    /// <summary>
    /// Linear scan that asks the registry for each resource's index until one equals the handle.
    /// Unknown handles give "Resource N".
    /// </summary>
    public string GetResourceName(int resourceHandle)
    {
        var registry = _registry.Get<GameResource>();
        foreach (var resource in registry.GetAll())
        {
            if (registry.GetIndex(resource.Id) == resourceHandle)
            {
                return resource.Name;
            }
        }

        return $"Resource {resourceHandle}";
    }


    /// <summary>
    /// Null when the resource is not found or has an empty colour.
    /// </summary>
    public string? GetResourceColor(string resourceId)
    {
        var registry = _registry.Get<GameResource>();
        return registry.TryGet(resourceId, "Core", out var resource) && !string.IsNullOrEmpty(resource.Color)
            ? resource.Color
            : null;
    }

    /// <summary>
    /// Not cached: each call asks the registry, passing "Core".
    /// </summary>
    public int GetTemplateHandle(string templateId)
    {
        return _registry.Get<IndustryTemplateDefinition>().GetIndex(templateId, "Core");
    }


    /// <summary>
    /// Scans cached templates, resolving each handle through the registry, so the cost grows with
    /// template count. The first match wins, and unknown handles give "Template N".
    /// </summary>
    public string GetTemplateName(int templateHandle)
    {
        EnsureCache();
        foreach (var template in _templates!)
        {
            if (GetTemplateHandle(template.Id) == templateHandle)
            {
                return template.Name;
            }
        }

        return $"Template {templateHandle}";
    }

    private void EnsureCache()
    {
        // Rebuilds whenever either cache is null, so both are always replaced together.
        if (_templatesById is not null && _templates is not null)
        {
            return;
        }

        // Both dictionaries ignore case, so ids differing only in case share one entry.
        var byId = new Dictionary<string, IndustryTemplateDefinition>(StringComparer.OrdinalIgnoreCase);
        var normalized = new Dictionary<string, IndustryTemplateDefinition>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var registryTemplates = _registry.Get<IndustryTemplateDefinition>().GetAll();
            foreach (var template in registryTemplates)
            {
                if (string.IsNullOrWhiteSpace(template.Id))
                {
                    continue;
                }

                // Later registry entries overwrite earlier ones with the same key, so with
                // duplicate ids the last one wins.
                byId[template.Id] = template;

                var normalizedId = template.Id;
                if (NamespacedIdentifier.TryParse(template.Id, out var namespaced))
                {
                    if (namespaced.HasNamespace)
                    {
                        normalizedId = namespaced.ToString(includeNamespaceWhenPresent: true);
                    }
                }
                // Keyed by normalised id, so templates whose ids normalise to the same string
                // collapse to one entry in the sorted list.
                normalized[normalizedId] = template;

                if (NamespacedIdentifier.TryParse(template.Id, out var parsed))
                {
                    if (parsed.HasNamespace)
                    {
                        // Registers both spellings as aliases so TryGet finds a template by either
                        // form.
                        var withNamespace = parsed.ToString(includeNamespaceWhenPresent: true);
                        var legacyDotted = $"{parsed.Namespace}.{parsed.Id}";
                        byId[withNamespace] = template;
                        byId[legacyDotted] = template;
                    }
                }


            }
        }
        catch
        {
        }

        // Any exception while reading the registry is swallowed by the empty catch above. Whatever
        // was gathered, possibly nothing, is then cached until InvalidateCache is called.
        _templatesById = byId;
        // Null categories and names sort as empty strings, placing them first.
        _templates = normalized.Values
            .OrderBy(t => t.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

}
