/*
 * Loads NPC research progression tracks from a JSON file and answers "what comes next" queries.
 * Each entry belongs to one progression type and has a fractional order within it. On first use
 * the file is read from Assets/Data next to the assembly. Its entries are then grouped by type
 * into lists sorted by order, and every query reads those cached lists. The merged queries join
 * several types and sort them again by order, then by type. The next-target queries pick the first
 * entry whose TechId is set and not yet done.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// One row of a progression track; the JSON property names are snake_case as given in each
/// attribute.
/// </summary>
public sealed class NpcTechProgressionDefinition
{
    [JsonPropertyName("progression_type")]
    public int ProgressionType { get; init; }

    [JsonPropertyName("progression_order")]
    public double ProgressionOrder { get; init; }

    [JsonPropertyName("tech_id")]
    public string TechId { get; init; } = string.Empty;

    [JsonPropertyName("aurora_tech_type_id")]
    public int AuroraTechTypeId { get; init; }

    [JsonPropertyName("research_field")]
    public int ResearchField { get; init; }

    [JsonPropertyName("estimated_rp")]
    public int EstimatedRp { get; init; }

    [JsonPropertyName("category_id")]
    public int CategoryId { get; init; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }
}

public static class NpcTechProgressionRegistry
{
    private static readonly object SyncRoot = new();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static IReadOnlyList<NpcTechProgressionDefinition> _entries = Array.Empty<NpcTechProgressionDefinition>();
    /// <summary>
    /// Maps each progression type to its entries, already sorted by ProgressionOrder when loaded.
    /// </summary>
    private static IReadOnlyDictionary<int, List<NpcTechProgressionDefinition>> _byType
        = new ReadOnlyDictionary<int, List<NpcTechProgressionDefinition>>(new Dictionary<int, List<NpcTechProgressionDefinition>>());
    private static bool _isLoaded;

    /// <summary>
    /// Returns every loaded progression entry.
    /// </summary>
    public static IReadOnlyList<NpcTechProgressionDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    /// <summary>
    /// Returns the progression track for the given type, ordered by ProgressionOrder.
    /// </summary>
    public static IReadOnlyList<NpcTechProgressionDefinition> GetByProgressionType(int progressionType)
    {
        EnsureLoaded();
        // An unknown type returns an empty list rather than null or an exception.
        return _byType.TryGetValue(progressionType, out var list) ? list : Array.Empty<NpcTechProgressionDefinition>();
    }

    /// <summary>
    /// Returns only mandatory entries for the given progression type, ordered by order.
    /// </summary>
    public static IReadOnlyList<NpcTechProgressionDefinition> GetMandatory(int progressionType)
    {
        EnsureLoaded();
        // Where keeps the sorted order, so mandatory entries come back in track order.
        return _byType.TryGetValue(progressionType, out var list)
            ? list.Where(e => e.Mandatory).ToList()
            : Array.Empty<NpcTechProgressionDefinition>();
    }

    /// <summary>
    /// Returns the next research target for the NPC: the first entry in
    /// ProgressionOrder that has a non-empty TechId and is not in the
    /// completedTechIds set. Returns null if all entries are researched or unmapped.
    /// </summary>
    public static NpcTechProgressionDefinition? GetNextUnresearched(int progressionType, HashSet<string> completedTechIds)
    {
        EnsureLoaded();
        // completedTechIds must not be null once the type exists and has a mapped entry, because
        // Contains is called on it.
        if (!_byType.TryGetValue(progressionType, out var list))
            return null;

        foreach (var entry in list)
        {
            // Entries with no TechId are skipped, not returned, so an unmapped step never blocks
            // the steps after it.
            if (string.IsNullOrEmpty(entry.TechId))
                continue;
            if (completedTechIds.Contains(entry.TechId))
                continue;
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Returns all entries merged across multiple progression types,
    /// ordered by ProgressionOrder ascending (ties broken by ProgressionType).
    /// </summary>
    public static IReadOnlyList<NpcTechProgressionDefinition> GetMergedProgression(IEnumerable<int> progressionTypes)
    {
        EnsureLoaded();
        var all = new List<NpcTechProgressionDefinition>();
        // A type listed twice adds its entries twice. A type that is not loaded is silently
        // ignored.
        foreach (var type in progressionTypes)
        {
            if (_byType.TryGetValue(type, out var list))
                all.AddRange(list);
        }

        if (all.Count == 0)
            return Array.Empty<NpcTechProgressionDefinition>();

        // Example: type 2 at order 0.5, type 1 at order 1.0 and type 2 at order 1.0 sort as
        // 0.5/type 2, 1.0/type 1, 1.0/type 2.
        all.Sort((a, b) =>
        {
            var cmp = a.ProgressionOrder.CompareTo(b.ProgressionOrder);
            return cmp != 0 ? cmp : a.ProgressionType.CompareTo(b.ProgressionType);
        });
        return all;
    }

    /// <summary>
    /// Finds the next unresearched entry across the merged progression of the given types.
    /// </summary>
    public static NpcTechProgressionDefinition? GetNextUnresearchedMerged(IEnumerable<int> progressionTypes, HashSet<string> completedTechIds)
    {
        EnsureLoaded();
        var merged = new List<NpcTechProgressionDefinition>();
        foreach (var type in progressionTypes)
        {
            if (_byType.TryGetValue(type, out var list))
                merged.AddRange(list);
        }

        if (merged.Count == 0)
            return null;

        // Uses the same order-then-type rule as GetMergedProgression. If no requested type is
        // loaded, the method returns null before sorting.
        merged.Sort((a, b) =>
        {
            var cmp = a.ProgressionOrder.CompareTo(b.ProgressionOrder);
            return cmp != 0 ? cmp : a.ProgressionType.CompareTo(b.ProgressionType);
        });

        // Returns the first entry in merged order that has a TechId and is not in
        // completedTechIds. With types 1 and 2, a type 2 entry at order 0.5 comes before a type 1
        // entry at order 1.0.
        foreach (var entry in merged)
        {
            if (string.IsNullOrEmpty(entry.TechId))
                continue;
            if (completedTechIds.Contains(entry.TechId))
                continue;
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Returns unique progression type IDs present in the loaded data.
    /// </summary>
    public static IReadOnlyList<int> GetProgressionTypes()
    {
        EnsureLoaded();
        // The keys are copied into a new list, and no ordering is applied to them.
        return _byType.Keys.ToList();
    }

    /// <summary>
    /// Returns entries that have no TechId mapping yet for manual review.
    /// </summary>
    public static IReadOnlyList<NpcTechProgressionDefinition> GetUnmappedEntries(int progressionType)
    {
        EnsureLoaded();
        return _byType.TryGetValue(progressionType, out var list)
            ? list.Where(e => string.IsNullOrEmpty(e.TechId)).ToList()
            : Array.Empty<NpcTechProgressionDefinition>();
    }

/// <summary>
/// Has the same effect as any first query; it only forces the file read to happen earlier.
/// </summary>
public static void Initialize() => EnsureLoaded();

    /// <summary>
    /// Clears both caches under the lock so the next query reads the file again.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcTechProgressionDefinition>();
            _byType = new ReadOnlyDictionary<int, List<NpcTechProgressionDefinition>>(new Dictionary<int, List<NpcTechProgressionDefinition>>());
        }
    }

    /// <summary>
    /// Checks the flag both outside and inside the lock, so the file is read at most once while
    /// concurrent callers wait.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_isLoaded)
            return;

        lock (SyncRoot)
        {
            if (_isLoaded)
                return;

            var asset = LoadAsset<NpcTechProgressionAsset>("npc_tech_progressions.json");
            _entries = asset.Progression;
            // OrderBy is a stable sort, so entries with the same ProgressionOrder within one type
            // keep their order from the file.
            _byType = new ReadOnlyDictionary<int, List<NpcTechProgressionDefinition>>(
                _entries.GroupBy(e => e.ProgressionType)
                         .ToDictionary(g => g.Key, g => g.OrderBy(e => e.ProgressionOrder).ToList()));
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        var root = GetAssetRootPath();
        var payloadPath = Path.Combine(root, fileName);
        using var stream = File.OpenRead(payloadPath);
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    /// <summary>
    /// Resolves the same Assets/Data folder as the ship template registry and throws when the
    /// assembly location gives no directory.
    /// </summary>
    private static string GetAssetRootPath()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            return Path.Combine(assemblyDirectory, "Assets", "Data");

        throw new InvalidOperationException("Unable to resolve asset directory.");
    }

    private sealed class NpcTechProgressionAsset
    {
        [JsonPropertyName("npc_tech_progressions")]
        public List<NpcTechProgressionDefinition> Progression { get; init; } = new();
    }
}
