using System.Collections.Generic;
using System.Linq;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ClassDesign.Data;

/// <summary>
/// Cached lookups over the game registry's <see cref="HullDescription"/> entries (seeded by
/// <see cref="HullCatalog"/>, plus hulls that players add). Call <see cref="InvalidateCaches"/>
/// after adding a hull so the next lookup reads the registry again.
/// </summary>
public static class HullDescriptionRegistry
{
    private static readonly object CacheLock = new();
    private static IGameRegistry? _cachedRegistry;
    private static List<HullDescription>? _all;
    private static Dictionary<int, HullDescription>? _byAuroraId;

    /// <summary>All hull descriptions in registry order.</summary>
    public static List<HullDescription> GetAll(IGameRegistry registry)
    {
        lock (CacheLock)
        {
            EnsureLoaded(registry);
            // A copy, so callers may sort or filter without touching the cache.
            return new List<HullDescription>(_all!);
        }
    }

    /// <summary>The hull with the given HullDescriptionId, or null when none is registered.</summary>
    public static HullDescription? GetByAuroraId(IGameRegistry registry, int hullDescriptionId)
    {
        lock (CacheLock)
        {
            EnsureLoaded(registry);
            return _byAuroraId!.TryGetValue(hullDescriptionId, out var hull) ? hull : null;
        }
    }

    /// <summary>Drops the cached lists so the next lookup reads the registry again.</summary>
    public static void InvalidateCaches()
    {
        lock (CacheLock)
        {
            _cachedRegistry = null;
            _all = null;
            _byAuroraId = null;
        }
    }

    private static void EnsureLoaded(IGameRegistry registry)
    {
        if (_all is not null && ReferenceEquals(_cachedRegistry, registry))
            return;

        var all = registry.Get<HullDescription>().GetAll().ToList();
        var byId = new Dictionary<int, HullDescription>();
        foreach (var hull in all)
            byId.TryAdd(hull.HullDescriptionId, hull);

        _cachedRegistry = registry;
        _all = all;
        _byAuroraId = byId;
    }
}
