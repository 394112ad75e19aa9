/*
 * Reads npc_design_philosophies.json from an Assets/Data folder beside the running assembly on
 * first use. It keeps the definitions in two static views: the list in file order and a read-only
 * dictionary keyed by Id. Every public accessor, and Initialize, goes through EnsureLoaded, so
 * once a load has succeeded the file is not read again. ResetForTests clears the cached state, and
 * the next call then reads the file again. LoadAsset builds the path with GetAssetRootPath and
 * deserializes the wrapper type NpcDesignPhilosophyAsset.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// Loads and resolves JSON-defined design philosophy templates used when NPCs
/// create new ship designs. Mirrors the pattern used by
/// <c>NpcOperationalGroupRegistry</c>.
/// </summary>
public static class NpcDesignPhilosophyRegistry
{
    /// <summary>
    /// Guards both the load and the reset, so only one thread reads the file and swaps the cached
    /// collections at a time.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Web defaults make property matching case-insensitive; the explicit snake_case
    /// JsonPropertyName attributes set the keys, and Skip lets the asset file contain JSON
    /// comments.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Set only after both collections are built, so a load that throws leaves it false and the
    /// next call tries again.
    /// </summary>
    private static bool _isLoaded;
    private static IReadOnlyList<NpcDesignPhilosophyDefinition> _entries = Array.Empty<NpcDesignPhilosophyDefinition>();
    private static IReadOnlyDictionary<string, NpcDesignPhilosophyDefinition> _entriesById = new ReadOnlyDictionary<string, NpcDesignPhilosophyDefinition>(new Dictionary<string, NpcDesignPhilosophyDefinition>());

    /// <summary>Returns every loaded design philosophy definition.</summary>
    public static IReadOnlyList<NpcDesignPhilosophyDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    /// <summary>Returns the definition with the matching id.</summary>
    public static NpcDesignPhilosophyDefinition GetById(string id)
    {
        EnsureLoaded();
        // Throws KeyNotFoundException for an id absent from the asset; use TryGetById when the id
        // may be unknown.
        return _entriesById[id];
    }

    /// <summary>
    /// Try-get variant of <see cref="GetById"/>. Returns false when the id is not registered.
    /// </summary>
    public static bool TryGetById(string id, [NotNullWhen(true)] out NpcDesignPhilosophyDefinition? definition)
    {
        EnsureLoaded();
        return _entriesById.TryGetValue(id, out definition);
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
            _entries = Array.Empty<NpcDesignPhilosophyDefinition>();
            _entriesById = new ReadOnlyDictionary<string, NpcDesignPhilosophyDefinition>(new Dictionary<string, NpcDesignPhilosophyDefinition>());
        }
    }

    private static void EnsureLoaded()
    {
        // Fast path that skips the lock once loading has completed.
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Rechecked inside the lock because another thread may have finished loading while
            // this one waited.
            if (_isLoaded)
            {
                return;
            }

            NpcDesignPhilosophyAsset asset = LoadAsset<NpcDesignPhilosophyAsset>("npc_design_philosophies.json");
            _entries = asset.NpcDesignPhilosophies;
            // ToDictionary throws ArgumentException if two entries share an Id, so duplicate ids
            // make the whole load fail.
            _entriesById = new ReadOnlyDictionary<string, NpcDesignPhilosophyDefinition>(
                _entries.ToDictionary(d => d.Id));

            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        string filePath = Path.Combine(GetAssetRootPath(), fileName);
        using FileStream stream = File.OpenRead(filePath);
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize NPC design philosophy asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // A null or blank directory cannot anchor the asset path, so loading stops with an
        // exception here.
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve the NPC design philosophy asset directory.");
        }

        // With the assembly in /game/bin, the assets resolve to /game/bin/Assets/Data/<fileName>.
        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class NpcDesignPhilosophyAsset
    {
        /// <summary>
        /// Maps the top-level array; if the key is absent, the list stays empty and the registry
        /// loads with no entries.
        /// </summary>
        [JsonPropertyName("npc_design_philosophies")]
        public List<NpcDesignPhilosophyDefinition> NpcDesignPhilosophies { get; init; } = new();
    }
}
