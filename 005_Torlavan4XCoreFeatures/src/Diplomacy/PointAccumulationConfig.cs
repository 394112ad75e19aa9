/*
 * Holds JSON-configurable point accumulation settings, each with a default. Treaty and
 * relationship bonus rates are nested sub-objects created with their own defaults.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class PointAccumulationConfig
{
    /// <summary>
    /// Twice the 15768000-tick communication cooldown default.
    /// </summary>
    [JsonPropertyName("ticksPerYear")]
    public long TicksPerYear { get; set; } = 31536000;

    [JsonPropertyName("treatyBonusRates")]
    public TreatyBonuses TreatyBonuses { get; set; } = new();

    [JsonPropertyName("relationshipBonusRates")]
    public RelationshipBonuses RelationshipBonuses { get; set; } = new();

    [JsonPropertyName("diplomacyModuleBonusMultiplier")]
    public double DiplomacyModuleBonusMultiplier { get; set; } = 100.0;

    [JsonPropertyName("xenophobiaFactorMinimum")]
    public double XenophobiaFactorMinimum { get; set; } = 0.1;
}
