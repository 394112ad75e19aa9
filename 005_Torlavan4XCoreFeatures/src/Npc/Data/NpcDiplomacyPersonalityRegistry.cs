/*
 * Defines the diplomacy personality record and a registry that loads every record from
 * npc_diplomacy_personalities.json in an Assets/Data folder next to the running assembly. The
 * first call to any accessor or to Initialize runs EnsureLoaded. It deserializes the wrapper
 * NpcDiplomacyPersonalityAsset, keeps its list as the file-ordered view and indexes it by Id.
 * Later calls reuse those cached collections until ResetForTests returns the registry to its
 * unloaded state. Fields missing from a JSON record keep the defaults set on the properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// Package-owned diplomacy personalities from OG race psych text records: war
/// threshold, xenophobia, aggression, automatic contact, fleet recall on attack,
/// combat engagement ratio, generous treaties, and treaty threshold multiplier.
/// </summary>
public sealed class NpcDiplomacyPersonalityDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Defaults when a record omits keys: -100 here, 1.0 for xenophobia and for both ratio and
    /// multiplier fields, 50 for aggression, and true for all four flags; an object with only id
    /// and name gets exactly these values.
    /// </summary>
    [JsonPropertyName("war_declaration_threshold")]
    public double WarDeclarationThreshold { get; init; } = -100;

    [JsonPropertyName("xenophobia_factor")]
    public double XenophobiaFactor { get; init; } = 1.0;

    [JsonPropertyName("aggression_level")]
    public int AggressionLevel { get; init; } = 50;

    [JsonPropertyName("auto_first_contact")]
    public bool AutoFirstContact { get; init; } = true;

    [JsonPropertyName("recall_fleets_on_attack")]
    public bool RecallFleetsOnAttack { get; init; } = true;

    [JsonPropertyName("combat_engagement_ratio")]
    public double CombatEngagementRatio { get; init; } = 1.0;

    [JsonPropertyName("generous_treaties")]
    public bool GenerousTreaties { get; init; } = true;

    [JsonPropertyName("treaty_threshold_multiplier")]
    public double TreatyThresholdMultiplier { get; init; } = 1.0;
}

public static class NpcDiplomacyPersonalityRegistry
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Written last in the load, after both collections are set; a load that throws leaves it
    /// false, so the next accessor retries.
    /// </summary>
    private static bool _isLoaded;
    private static IReadOnlyList<NpcDiplomacyPersonalityDefinition> _entries =
        Array.Empty<NpcDiplomacyPersonalityDefinition>();
    private static IReadOnlyDictionary<string, NpcDiplomacyPersonalityDefinition> _byId =
        new ReadOnlyDictionary<string, NpcDiplomacyPersonalityDefinition>(
            new Dictionary<string, NpcDiplomacyPersonalityDefinition>());

    /// <summary>Returns all personalities in deterministic OG catalog order.</summary>
    public static IReadOnlyList<NpcDiplomacyPersonalityDefinition> GetAll()
    {
        EnsureLoaded();
        // Same list instance as the deserialized asset, so the order matches the entries in the
        // file.
        return _entries;
    }

    public static NpcDiplomacyPersonalityDefinition GetById(string id)
    {
        EnsureLoaded();
        // Throws KeyNotFoundException when the id is not registered.
        return _byId[id];
    }

    /// <summary>Try-get variant of <see cref="GetById"/>.</summary>
    public static bool TryGetById(
        string id,
        [NotNullWhen(true)] out NpcDiplomacyPersonalityDefinition? personality)
    {
        EnsureLoaded();
        return _byId.TryGetValue(id, out personality);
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
            // Clearing the flag makes the next accessor read the file again instead of returning
            // the emptied collections.
            _isLoaded = false;
            _entries = Array.Empty<NpcDiplomacyPersonalityDefinition>();
            _byId = new ReadOnlyDictionary<string, NpcDiplomacyPersonalityDefinition>(
                new Dictionary<string, NpcDiplomacyPersonalityDefinition>());
        }
    }

    private static void EnsureLoaded()
    {
        // Checked once outside the lock for the common already-loaded case, and again inside it so
        // concurrent first callers load only once.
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

            // A missing file, unreadable JSON or a document that is just null all surface here as
            // exceptions from LoadAsset.
            NpcDiplomacyPersonalityAsset asset =
                LoadAsset<NpcDiplomacyPersonalityAsset>("npc_diplomacy_personalities.json");
            _entries = asset.Personalities;
            // Duplicate ids make ToDictionary throw ArgumentException, which aborts the load with
            // the flag still false.
            _byId = new ReadOnlyDictionary<string, NpcDiplomacyPersonalityDefinition>(
                _entries.ToDictionary(p => p.Id));

            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        string filePath = Path.Combine(GetAssetRootPath(), fileName);
        using FileStream stream = File.OpenRead(filePath);
        // Deserialize returns null for a JSON document that is just null; that case becomes an
        // InvalidOperationException naming the file.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        string? assemblyDirectory =
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve asset directory.");
        }

        // For an assembly in /game/bin this yields /game/bin/Assets/Data.
        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class NpcDiplomacyPersonalityAsset
    {
        /// <summary>
        /// If the top-level key is absent, the initializer's empty list remains and the registry
        /// holds no personalities.
        /// </summary>
        [JsonPropertyName("npc_diplomacy_personalities")]
        public List<NpcDiplomacyPersonalityDefinition> Personalities { get; init; } = new();
    }
}
