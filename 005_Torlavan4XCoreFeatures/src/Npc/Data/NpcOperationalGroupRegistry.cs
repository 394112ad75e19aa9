using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// A role-based group of NPC ships (main function + standing order), gated by a
/// propulsion/fuel tech. Source rows: DM_ARRAY_MASTER_OP_GROUP (original game rows).
/// </summary>
public sealed class NpcOperationalGroupDefinition
{
    /// <summary>
    /// Must be unique across the file; the lookup dictionary rejects duplicates.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("main_function")]
    public int MainFunction { get; init; }

    [JsonPropertyName("avoid_danger")]
    public bool AvoidDanger { get; init; }

    [JsonPropertyName("mobile_military")]
    public bool MobileMilitary { get; init; }

    [JsonPropertyName("offensive_force")]
    public bool OffensiveForce { get; init; }

    [JsonPropertyName("static_force")]
    public bool StaticForce { get; init; }

    [JsonPropertyName("primary_standing_order")]
    public int PrimaryStandingOrder { get; init; }

    [JsonPropertyName("secondary_standing_order")]
    public int SecondaryStandingOrder { get; init; }

    [JsonPropertyName("change_standing_to_refuel")]
    public bool ChangeStandingToRefuel { get; init; }

    [JsonPropertyName("main_function_priority")]
    public int MainFunctionPriority { get; init; }

    /// <summary>
    /// Empty when the key is absent.
    /// </summary>
    [JsonPropertyName("tech_requirement")]
    public string TechRequirement { get; init; } = string.Empty;
}

public static class NpcOperationalGroupRegistry
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static bool _isLoaded;
    private static IReadOnlyList<NpcOperationalGroupDefinition> _entries = Array.Empty<NpcOperationalGroupDefinition>();
    private static IReadOnlyDictionary<string, NpcOperationalGroupDefinition> _entriesById = new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(new Dictionary<string, NpcOperationalGroupDefinition>());

    /// <summary>Returns all operational groups in deterministic package order.</summary>
    public static IReadOnlyList<NpcOperationalGroupDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    public static NpcOperationalGroupDefinition GetById(string id)
    {
        EnsureLoaded();
        // Throws KeyNotFoundException for an unknown id; this registry has no try-get form.
        return _entriesById[id];
    }

    /// <summary>
    /// Loads the asset eagerly during engine setup so asset mistakes surface early.
    /// Safe to call multiple times.
    /// </summary>
    public static void Initialize()
    {
        EnsureLoaded();
    }

    /// <summary>
    /// Returns to the unloaded state so the next access reads the file again.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcOperationalGroupDefinition>();
            _entriesById = new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(new Dictionary<string, NpcOperationalGroupDefinition>());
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
            // Rechecked under the lock so concurrent first callers load only once.
            if (_isLoaded)
            {
                return;
            }

            NpcOperationalGroupAsset asset = LoadAsset<NpcOperationalGroupAsset>("npc_operational_groups.json");
            _entries = asset.OperationalGroups;
            // A duplicate id makes ToDictionary throw, so the load fails and no entries are kept.
            _entriesById = new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(
                _entries.ToDictionary(g => g.Id));

            // Assigned after the collections so the unlocked fast path sees a complete registry.
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        string filePath = Path.Combine(GetAssetRootPath(), fileName);
        using FileStream stream = File.OpenRead(filePath);
        // A literal null document throws instead of producing a null asset.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // An assembly without a file location leaves no directory to resolve.
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve asset directory.");
        }

        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class NpcOperationalGroupAsset
    {
        [JsonPropertyName("npc_operational_groups")]
        public List<NpcOperationalGroupDefinition> OperationalGroups { get; init; } = new();
    }
}
