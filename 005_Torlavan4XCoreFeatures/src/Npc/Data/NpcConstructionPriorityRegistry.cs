/*
 * Loads NPC construction priority entries from a JSON asset next to the executing assembly and
 * serves them either as one list or grouped by priority set. Every public query calls EnsureLoaded
 * first, so the file is read on first use and then held in static fields for the life of the
 * process. Initialize only forces that first load to happen early. Grouping keys come from each
 * entry's PrioritySet, which falls back to "default" when the JSON omits it.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public sealed class NpcConstructionPriorityDefinition
{
    [JsonPropertyName("priority")]
    public int Priority { get; init; }

    [JsonPropertyName("target_ratio")]
    public double TargetRatio { get; init; }

    [JsonPropertyName("priority_set")]
    public string PrioritySet { get; init; } = "default";

    [JsonPropertyName("installation_type")]
    public string InstallationType { get; init; } = string.Empty;

    [JsonPropertyName("condition")]
    public string Condition { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;
}

public static class NpcConstructionPriorityRegistry
{
    private static readonly object SyncRoot = new();
    private static bool _isLoaded;
    /// <summary>
    /// Web defaults make property-name matching case-insensitive, and the explicit JsonPropertyName
    /// attributes set the snake_case keys. Comments inside the asset file are skipped rather than
    /// rejected.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static IReadOnlyList<NpcConstructionPriorityDefinition> _entries = Array.Empty<NpcConstructionPriorityDefinition>();
    private static IReadOnlyDictionary<string, List<NpcConstructionPriorityDefinition>> _bySet = new ReadOnlyDictionary<string, List<NpcConstructionPriorityDefinition>>(
        new Dictionary<string, List<NpcConstructionPriorityDefinition>>());

    public static IReadOnlyList<NpcConstructionPriorityDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    public static IReadOnlyList<NpcConstructionPriorityDefinition> GetByPrioritySet(string prioritySet)
    {
        EnsureLoaded();
        // An unknown set name returns an empty list rather than throwing. Lookup is case-sensitive
        // because the dictionary is built with the default string comparer.
        return _bySet.TryGetValue(prioritySet, out var list) ? list : Array.Empty<NpcConstructionPriorityDefinition>();
    }

    public static IReadOnlyList<string> GetPrioritySetNames()
    {
        EnsureLoaded();
        // Returns a fresh copy of the keys, so callers can't change the cached map. The order of
        // the names is not defined.
        return _bySet.Keys.ToList();
    }

    public static void Initialize()
    {
        EnsureLoaded();
    }

    /// <summary>
    /// Clears the cache under the same lock that EnsureLoaded uses, so the next query reads the
    /// file from disk again.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcConstructionPriorityDefinition>();
            _bySet = new ReadOnlyDictionary<string, List<NpcConstructionPriorityDefinition>>(
                new Dictionary<string, List<NpcConstructionPriorityDefinition>>());
        }
    }

    private static void EnsureLoaded()
    {
        // This check skips the lock once loading has finished. The second check inside the lock
        // stops two threads that both got past this point from loading twice.
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_isLoaded)
            {
                return;
            }

            // A missing file or a failed parse throws out of this method and leaves _isLoaded
            // false, so the next query tries again.
            _entries = LoadAsset<NpcConstructionPriorityAsset>("npc_construction_priorities.json").Priorities;
            // Each set is sorted by Priority ascending, then by TargetRatio. For example, entries
            // (2, 0.5), (1, 0.9) and (1, 0.3) end up ordered (1, 0.3), (1, 0.9), (2, 0.5).
            _bySet = new ReadOnlyDictionary<string, List<NpcConstructionPriorityDefinition>>(
                _entries.GroupBy(e => e.PrioritySet)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderBy(e => e.Priority).ThenBy(e => e.TargetRatio).ToList()));

            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName)
        where TAsset : class
    {
        using var stream = File.OpenRead(Path.Combine(GetAssetRootPath(), fileName));
        var payload = JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions);
        // A JSON document that is the literal null deserializes to null and is turned into this
        // exception.
        if (payload == null)
        {
            throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
        }

        return payload;
    }

    private static string GetAssetRootPath()
    {
        // When the assembly Location is empty, the directory comes back null or empty and the
        // method throws instead of building a relative path.
        var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrWhiteSpace(baseDir))
        {
            return Path.Combine(baseDir, "Assets", "Data");
        }

        throw new InvalidOperationException("Unable to resolve asset directory.");
    }

    private sealed class NpcConstructionPriorityAsset
    {
        [JsonPropertyName("npc_construction_priorities")]
        public List<NpcConstructionPriorityDefinition> Priorities { get; init; } = new();
    }
}
