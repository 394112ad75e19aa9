/*
 * Holds JSON-configurable amounts keyed by the same band names as RollThresholds, each with a
 * default. The five upper bands default to gains from 10 down to 1.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class CommModifierChanges
{
    [JsonPropertyName("veryGood")]
    public double VeryGood { get; set; } = 10.0;

    [JsonPropertyName("good")]
    public double Good { get; set; } = 5.0;

    [JsonPropertyName("moderate")]
    public double Moderate { get; set; } = 3.0;

    [JsonPropertyName("fair")]
    public double Fair { get; set; } = 2.0;

    [JsonPropertyName("slight")]
    public double Slight { get; set; } = 1.0;

    /// <summary>
    /// From here down the defaults turn negative, deepening from -1 to -3.
    /// </summary>
    [JsonPropertyName("bad")]
    public double Bad { get; set; } = -1.0;

    [JsonPropertyName("veryBad")]
    public double VeryBad { get; set; } = -2.0;

    [JsonPropertyName("critical")]
    public double Critical { get; set; } = -3.0;
}
