/*
 * Groups JSON-configurable communication settings, each with a default. RollThresholds and
 * CommModifierChanges are nested sub-objects created with their own defaults, so a JSON document
 * that omits either section still yields default values.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class CommunicationConfig
{
    [JsonPropertyName("speciesBonus")]
    public int SpeciesBonus { get; set; } = 20;

    [JsonPropertyName("rollThresholdEstablished")]
    public double RollThresholdEstablished { get; set; } = 100.0;

    [JsonPropertyName("rollThresholds")]
    public RollThresholds RollThresholds { get; set; } = new();

    [JsonPropertyName("commModifierChanges")]
    public CommModifierChanges CommModifierChanges { get; set; } = new();

    [JsonPropertyName("impossibleCommModifier")]
    public double ImpossibleCommModifier { get; set; } = -500.0;

    [JsonPropertyName("establishedPointBonus")]
    public double EstablishedPointBonus { get; set; } = 10.0;

    [JsonPropertyName("impossiblePointPenalty")]
    public double ImpossiblePointPenalty { get; set; } = 100.0;

    /// <summary>
    /// Half of the 31536000 TicksPerYear default in PointAccumulationConfig, which matches the
    /// half-year note.
    /// </summary>
    [JsonPropertyName("commImpossibleCooldownTicks")]
    public long CommImpossibleCooldownTicks { get; set; } = 15768000; // 0.5 years
}
