/*
 * Loads ruin type definitions once from Assets/Data/ruin_types.json beside the executing assembly
 * and serves them as a list and as an id lookup. Every public accessor calls EnsureLoaded, which
 * checks a flag before and after taking a lock, so the file is read only once; ResetForTests
 * clears the cache so the next access reads it again.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Ruins.Data;

public sealed class RuinTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("max_chance")]
    public int MaxChance { get; init; }

    [JsonPropertyName("factories_base")]
    public int FactoriesBase { get; init; }

    [JsonPropertyName("factories_random")]
    public int FactoriesRandom { get; init; }
}

public static class RuinTypeRegistry
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Web defaults make property matching case-insensitive, and comments in the JSON file are
    /// skipped instead of failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private static bool _isLoaded;
    private static IReadOnlyList<RuinTypeDefinition> _ruinTypes = Array.Empty<RuinTypeDefinition>();
    private static IReadOnlyDictionary<int, RuinTypeDefinition> _ruinTypeById
        = new ReadOnlyDictionary<int, RuinTypeDefinition>(new Dictionary<int, RuinTypeDefinition>());

    public static IReadOnlyList<RuinTypeDefinition> GetAll()
    {
        EnsureLoaded();
        return _ruinTypes;
    }

    public static RuinTypeDefinition GetById(int id)
    {
        EnsureLoaded();
        // An id that is absent from the file makes the dictionary indexer throw
        // KeyNotFoundException.
        return _ruinTypeById[id];
    }

    public static void Initialize()
    {
        EnsureLoaded();
    }

    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _ruinTypes = Array.Empty<RuinTypeDefinition>();
            _ruinTypeById = new ReadOnlyDictionary<int, RuinTypeDefinition>(new Dictionary<int, RuinTypeDefinition>());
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
            // Rechecked under the lock because another thread may have finished loading while this
            // one waited.
            if (_isLoaded)
            {
                return;
            }

            var asset = LoadAsset<RuinTypeAsset>("ruin_types.json");
            _ruinTypes = asset.RuinTypes;
            _ruinTypeById = new ReadOnlyDictionary<int, RuinTypeDefinition>(
                _ruinTypes.ToDictionary(definition => definition.Id));
            // Set last, so the unlocked check above skips loading only after both collections are
            // assigned.
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName)
        where TAsset : class
    {
        var assetPath = Path.Combine(GetAssetRootPath(), fileName);
        using var stream = File.OpenRead(assetPath);
        // A missing file throws from File.OpenRead, and a JSON null root becomes an
        // InvalidOperationException.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException("Failed to deserialize ruin asset '" + fileName + "'.");
    }

    private static string GetAssetRootPath()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve the ruin asset directory.");
        }

        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class RuinTypeAsset
    {
        /// <summary>
        /// If the key is absent, the list stays empty, and the registry counts as loaded with no
        /// types.
        /// </summary>
        [JsonPropertyName("ruin_types")]
        public List<RuinTypeDefinition> RuinTypes { get; init; } = new();
    }
}
