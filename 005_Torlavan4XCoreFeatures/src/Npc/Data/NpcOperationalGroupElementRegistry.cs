/*
 * Defines the record that ties a ship design template to an operational group, and a registry that
 * loads all such records from npc_operational_group_elements.json beside the running assembly. On
 * first use EnsureLoaded keeps the records in file order and also groups them by
 * OperationalGroupId, so GetByOperationalGroup returns a group's elements without scanning. Unlike
 * the id-keyed registries, several records may share a key, and lookups for unknown groups yield
 * an empty list rather than throwing. ResetForTests drops the cache so the next call reads the
 * file again.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// A ship-design element (template plus count / chance / key-element logic) that
/// contributes ships to an NPC operational group. Source rows:
/// DM_ARRAY_MASTER_SHIP_ELE (original game rows).
/// </summary>
public sealed class NpcOperationalGroupElementDefinition
{
    [JsonPropertyName("operational_group_id")]
    public string OperationalGroupId { get; init; } = string.Empty;

    [JsonPropertyName("ship_design_template_id")]
    public string ShipDesignTemplateId { get; init; } = string.Empty;

    [JsonPropertyName("num_ships")]
    public int NumShips { get; init; }

    [JsonPropertyName("random_num_ships")]
    public int RandomNumShips { get; init; }

    /// <summary>
    /// Defaults to 100 when the record omits it; the other numeric fields default to 0 and
    /// KeyElement to false.
    /// </summary>
    [JsonPropertyName("chance_of_element")]
    public int ChanceOfElement { get; init; } = 100;

    [JsonPropertyName("key_element")]
    public bool KeyElement { get; init; }
}

public static class NpcOperationalGroupElementRegistry
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static bool _isLoaded;
    private static IReadOnlyList<NpcOperationalGroupElementDefinition> _entries = Array.Empty<NpcOperationalGroupElementDefinition>();
    /// <summary>
    /// Each value is the List built at load time; keys come from OperationalGroupId, so records
    /// without one are grouped under the empty string.
    /// </summary>
    private static IReadOnlyDictionary<string, List<NpcOperationalGroupElementDefinition>> _byGroupId = new ReadOnlyDictionary<string, List<NpcOperationalGroupElementDefinition>>(new Dictionary<string, List<NpcOperationalGroupElementDefinition>>());

    /// <summary>Returns all elements in deterministic package order.</summary>
    public static IReadOnlyList<NpcOperationalGroupElementDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    public static IReadOnlyList<NpcOperationalGroupElementDefinition> GetByOperationalGroup(string groupId)
    {
        EnsureLoaded();
        // An unknown group id gives an empty array instead of a KeyNotFoundException, so callers
        // can iterate the result directly.
        return _byGroupId.TryGetValue(groupId, out var elements) ? elements : Array.Empty<NpcOperationalGroupElementDefinition>();
    }

    /// <summary>
    /// Loads the asset eagerly during engine setup so asset mistakes surface early.
    /// Safe to call multiple times.
    /// </summary>
    public static void Initialize()
    {
        EnsureLoaded();
    }

    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcOperationalGroupElementDefinition>();
            _byGroupId = new ReadOnlyDictionary<string, List<NpcOperationalGroupElementDefinition>>(new Dictionary<string, List<NpcOperationalGroupElementDefinition>>());
        }
    }

    private static void EnsureLoaded()
    {
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Second check inside the lock, so a thread that waited here returns once it sees the
            // flag set by the thread that loaded.
            if (_isLoaded)
            {
                return;
            }

            NpcOperationalGroupElementAsset asset = LoadAsset<NpcOperationalGroupElementAsset>("npc_operational_group_elements.json");
            _entries = asset.Elements;
            // GroupBy keeps the first-appearance order of keys and the file order inside each
            // group: records [A:x, B:y, A:z] give A → [x, z] and B → [y].
            _byGroupId = new ReadOnlyDictionary<string, List<NpcOperationalGroupElementDefinition>>(
                _entries
                    .GroupBy(e => e.OperationalGroupId)
                    .ToDictionary(g => g.Key, g => g.ToList()));

            // Set only after grouping succeeds; an exception from the load keeps it false so a
            // later call retries.
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        string filePath = Path.Combine(GetAssetRootPath(), fileName);
        using FileStream stream = File.OpenRead(filePath);
        // A JSON document that is just null becomes an InvalidOperationException naming the file.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve asset directory.");
        }

        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class NpcOperationalGroupElementAsset
    {
        /// <summary>
        /// An absent top-level key leaves the empty list, giving a registry with no elements.
        /// </summary>
        [JsonPropertyName("npc_operational_group_elements")]
        public List<NpcOperationalGroupElementDefinition> Elements { get; init; } = new();
    }
}
