using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>
/// Read-only, lazily loaded lookup of the NPR ground formation templates, their elements and the
/// deployment rules by population band, from ground_npr_data.json.
/// </summary>
public static class GroundNprDataRegistry
{
    private static readonly object SyncRoot = new();
    private static bool _isLoaded;
    private static IReadOnlyList<GroundNprTemplateDefinition> _templates = [];
    private static Dictionary<string, GroundNprTemplateDefinition> _templatesById = new(StringComparer.Ordinal);
    private static Dictionary<string, List<GroundNprTemplateElementDefinition>> _elementsByTemplate = new(StringComparer.Ordinal);
    private static Dictionary<int, List<GroundNprDeploymentRule>> _rulesByPopulationValue = new();

    /// <summary>All templates in file order.</summary>
    public static IEnumerable<GroundNprTemplateDefinition> Templates
    {
        get
        {
            EnsureLoaded();
            return _templates;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an id the file does not hold.
    /// </summary>
    public static GroundNprTemplateDefinition GetTemplate(string templateId)
    {
        EnsureLoaded();
        return _templatesById[templateId];
    }

    /// <summary>
    /// The template's elements in file order; empty for an unknown template.
    /// </summary>
    public static IReadOnlyList<GroundNprTemplateElementDefinition> GetElements(string templateId)
    {
        EnsureLoaded();
        return _elementsByTemplate.TryGetValue(templateId, out var elements) ? elements : [];
    }

    /// <summary>
    /// The rules of a population band in file order; empty when the band has none.
    /// </summary>
    public static IReadOnlyList<GroundNprDeploymentRule> GetDeploymentRules(int populationValue)
    {
        EnsureLoaded();
        return _rulesByPopulationValue.TryGetValue(populationValue, out var rules) ? rules : [];
    }

    public static void Initialize() => EnsureLoaded();

    private static void EnsureLoaded()
    {
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Re-checked under the lock so concurrent first callers load only once.
            if (_isLoaded)
            {
                return;
            }

            var asset = GroundCombatDataAssets.Load<GroundNprDataAsset>("ground_npr_data.json");
            // A duplicate template id makes ToDictionary throw, so a bad file fails the load.
            _templatesById = asset.Templates.ToDictionary(t => t.Id, StringComparer.Ordinal);
            _elementsByTemplate = asset.Elements
                .GroupBy(e => e.TemplateId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            _rulesByPopulationValue = asset.DeploymentRules
                .GroupBy(r => r.PopulationValue)
                .ToDictionary(g => g.Key, g => g.ToList());
            _templates = asset.Templates;
            // Published last so unlocked readers never see the flag before the tables.
            _isLoaded = true;
        }
    }

    private sealed class GroundNprDataAsset
    {
        [JsonPropertyName("templates")]
        public List<GroundNprTemplateDefinition> Templates { get; init; } = [];

        [JsonPropertyName("template_elements")]
        public List<GroundNprTemplateElementDefinition> Elements { get; init; } = [];

        [JsonPropertyName("deployment_rules")]
        public List<GroundNprDeploymentRule> DeploymentRules { get; init; } = [];
    }
}
