/*
 * Political status definitions and two ways to look them up by AuroraId.
 * PoliticalStatusDefinitions searches a given registry linearly, while PoliticalStatusRegistry
 * loads a JSON array once from a file beside the assembly and serves it from a cached array and
 * dictionary. In both, GetByAuroraId throws KeyNotFoundException and TryGetByAuroraId returns
 * false when no entry matches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Colony.Data;

public sealed class PoliticalStatusDefinition : IRegistryItem
{
    [JsonPropertyName("aurora_id")]
    public int AuroraId { get; set; }

    /// <summary>
    /// Id, Name and Aliases carry no explicit JSON names; under PoliticalStatusRegistry's web
    /// serializer defaults they bind to camel-case keys, matched case-insensitively.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The production, wealth and protection modifiers default to 1.0 when their keys are absent;
    /// the other numeric fields default to 0.
    /// </summary>
    [JsonPropertyName("production_mod")]
    public double ProductionMod { get; set; } = 1.0;

    [JsonPropertyName("wealth_mod")]
    public double WealthMod { get; set; } = 1.0;

    [JsonPropertyName("sp_required")]
    public int StatusPointsRequired { get; set; }

    [JsonPropertyName("next_status_id")]
    public int NextStatusAuroraId { get; set; }

    [JsonPropertyName("occupation_force_mod")]
    public double OccupationForceMod { get; set; }

    [JsonPropertyName("protection_required")]
    public double ProtectionRequired { get; set; } = 1.0;

    public string[] Aliases { get; set; } = [];
}

internal static class PoliticalStatusDefinitions
{
    internal static PoliticalStatusDefinition GetByAuroraId(IRegistry<PoliticalStatusDefinition> registry, int auroraId)
    {
        if (TryGetByAuroraId(registry, auroraId, out PoliticalStatusDefinition? definition))
        {
            return definition;
        }

        throw new KeyNotFoundException($"Political status with Aurora id {auroraId} was not found.");
    }

    /// <summary>
    /// Returns the first entry in registry order with a matching id, so any later duplicates are
    /// never reached; on a miss definition is null despite its non-nullable type.
    /// </summary>
    internal static bool TryGetByAuroraId(IRegistry<PoliticalStatusDefinition> registry, int auroraId, out PoliticalStatusDefinition definition)
    {
        foreach (PoliticalStatusDefinition entry in registry.GetAll())
        {
            if (entry.AuroraId != auroraId)
            {
                continue;
            }

            definition = entry;
            return true;
        }

        definition = null!;
        return false;
    }
}

internal static class PoliticalStatusRegistry
{
    private const string DataFilePath = "Assets/Data/political_statuses.json";

    private static readonly object LoadLock = new();
    /// <summary>
    /// Web defaults give camel-case, case-insensitive property matching, and comments in the data
    /// file are skipped instead of failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Both caches stay null until the first load and are filled under LoadLock; EnsureLoaded
    /// treats the data as loaded only when both are set.
    /// </summary>
    private static PoliticalStatusDefinition[]? _entries;
    private static Dictionary<int, PoliticalStatusDefinition>? _entriesByAuroraId;

    internal static IReadOnlyList<PoliticalStatusDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries ?? Array.Empty<PoliticalStatusDefinition>();
    }

    internal static PoliticalStatusDefinition GetByAuroraId(int auroraId)
    {
        EnsureLoaded();
        if (_entriesByAuroraId is not null && _entriesByAuroraId.TryGetValue(auroraId, out PoliticalStatusDefinition? entry))
        {
            return entry;
        }

        throw new KeyNotFoundException($"Political status with Aurora id {auroraId} was not found.");
    }

    internal static bool TryGetByAuroraId(int auroraId, out PoliticalStatusDefinition definition)
    {
        EnsureLoaded();
        if (_entriesByAuroraId is not null && _entriesByAuroraId.TryGetValue(auroraId, out definition!))
        {
            return true;
        }

        definition = null!;
        return false;
    }

    internal static void ResetForTests()
    {
        // Clearing both caches under the lock makes the next read load the file again.
        lock (LoadLock)
        {
            _entries = null;
            _entriesByAuroraId = null;
        }
    }

    /// <summary>
    /// Checks first without the lock for the common loaded case, then again inside it so concurrent
    /// first callers read the file only once.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_entries is not null && _entriesByAuroraId is not null)
        {
            return;
        }

        lock (LoadLock)
        {
            if (_entries is not null && _entriesByAuroraId is not null)
            {
                return;
            }

            // The data path is resolved against the assembly's directory, not the working
            // directory; an unresolvable directory throws.
            string? assemblyDirectory = Path.GetDirectoryName(typeof(PoliticalStatusRegistry).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                throw new InvalidOperationException("Unable to resolve the political status asset directory.");
            }

            string dataPath = Path.Combine(assemblyDirectory, DataFilePath);

            using FileStream stream = File.OpenRead(dataPath);
            // A JSON null literal is turned into an exception; a missing file or malformed JSON
            // throws from File.OpenRead or the serializer, leaving the caches unset so the next
            // call tries again.
            PoliticalStatusDefinition[] entries = JsonSerializer.Deserialize<PoliticalStatusDefinition[]>(stream, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize political status definitions.");

            _entries = entries;
            // Duplicate AuroraId values make ToDictionary throw; _entries is already set by then
            // but the dictionary is not, so EnsureLoaded still treats the data as unloaded.
            _entriesByAuroraId = entries.ToDictionary(entry => entry.AuroraId);
        }
    }
}
