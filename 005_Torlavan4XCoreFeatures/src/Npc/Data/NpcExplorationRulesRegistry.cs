using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// Exploration and survey rules per rule-set classification. MaxSystems is the number
/// of locations surveyed per ship, BaseExploredTransits is how many jump routes of an
/// arrival system are revealed already, RandomExploredTransits adds a random number of
/// known routes, SurveyBeforeColonize requires a survey before colonizing, and
/// AggressiveExploration marks an aggressive exploration outlook.
/// </summary>
public sealed class NpcExplorationRulesDefinition
{
    /// <summary>
    /// Missing keys fall back to "default", so two records without rule_set collide as duplicates.
    /// </summary>
    [JsonPropertyName("rule_set")]
    public string RuleSet { get; init; } = "default";

    /// <summary>
    /// Missing numeric keys default to 0.
    /// </summary>
    [JsonPropertyName("max_systems")]
    public int MaxSystems { get; init; }

    [JsonPropertyName("base_explored_transits")]
    public int BaseExploredTransits { get; init; }

    [JsonPropertyName("random_explored_transits")]
    public int RandomExploredTransits { get; init; }

    [JsonPropertyName("survey_before_colonize")]
    public bool SurveyBeforeColonize { get; init; }

    [JsonPropertyName("aggressive_exploration")]
    public bool AggressiveExploration { get; init; }

    /// <summary>
    /// Colony worthiness score an independent space species needs before it settles
    /// a world in its initial area.
    /// </summary>
    [JsonPropertyName("colony_worthiness_threshold")]
    public double ColonyWorthinessThreshold { get; init; } = 2.0;

    /// <summary>
    /// Years between NPC expansion pulses while the initial area still holds known
    /// open systems. Must be positive.
    /// </summary>
    [JsonPropertyName("expansion_interval_years")]
    public double ExpansionIntervalYears { get; init; } = 5;
}

public static class NpcExplorationRulesRegistry
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static bool _isLoaded;
    private static IReadOnlyList<NpcExplorationRulesDefinition> _entries = Array.Empty<NpcExplorationRulesDefinition>();
    private static IReadOnlyDictionary<string, NpcExplorationRulesDefinition> _byRuleSet = new ReadOnlyDictionary<string, NpcExplorationRulesDefinition>(new Dictionary<string, NpcExplorationRulesDefinition>());

    /// <summary>Returns all rules in deterministic package order.</summary>
    public static IReadOnlyList<NpcExplorationRulesDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    /// <summary>
    /// Returns the rules for a classification.
    /// </summary>
    public static NpcExplorationRulesDefinition GetByRuleSet(string ruleSet)
    {
        EnsureLoaded();
        // Throws KeyNotFoundException for an unknown rule set.
        return _byRuleSet[ruleSet];
    }

    public static bool TryGetByRuleSet(string ruleSet, out NpcExplorationRulesDefinition rules)
    {
        EnsureLoaded();
        // On a miss, rules is left null even though the out type is declared non-nullable.
        return _byRuleSet.TryGetValue(ruleSet, out rules);
    }

    /// <summary>Returns the known rule-set names in deterministic catalog order.</summary>
    public static IReadOnlyList<string> GetRuleSetNames()
    {
        EnsureLoaded();
        // Copies the keys into a new list on each call, so callers may change it freely.
        return _byRuleSet.Keys.ToList();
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
    /// Resets to empty under the lock; the next access rereads the file.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcExplorationRulesDefinition>();
            _byRuleSet = new ReadOnlyDictionary<string, NpcExplorationRulesDefinition>(new Dictionary<string, NpcExplorationRulesDefinition>());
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
            // Rechecked under the lock so only one thread performs the load.
            if (_isLoaded)
            {
                return;
            }

            NpcExplorationRulesAsset asset = LoadAsset<NpcExplorationRulesAsset>("npc_exploration_rules.json");
            _entries = asset.Rules;
            // Rule-set names must be unique; a duplicate makes ToDictionary throw and the load
            // fails.
            _byRuleSet = new ReadOnlyDictionary<string, NpcExplorationRulesDefinition>(
                _entries.ToDictionary(r => r.RuleSet));

            // Assigned after the collections so the lock-free check sees a complete registry.
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        string filePath = Path.Combine(GetAssetRootPath(), fileName);
        using FileStream stream = File.OpenRead(filePath);
        // A literal null document throws instead of storing null.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // No file location means no data directory can be derived.
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve asset directory.");
        }

        return Path.Combine(assemblyDirectory, "Assets", "Data");
    }

    private sealed class NpcExplorationRulesAsset
    {
        [JsonPropertyName("npc_exploration_rules")]
        public List<NpcExplorationRulesDefinition> Rules { get; init; } = new();
    }
}
