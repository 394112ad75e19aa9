/*
 * Holds JSON-configurable roll cut points keyed by band name. The defaults descend from 90 to -50,
 * with None at 0.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class RollThresholds
{
    /// <summary>
    /// None sits at zero, between Slight (25) and Bad (-25).
    /// </summary>
    [JsonPropertyName("none")]
    public double None { get; set; } = 0.0;

    [JsonPropertyName("veryGood")]
    public double VeryGood { get; set; } = 90.0;

    [JsonPropertyName("good")]
    public double Good { get; set; } = 80.0;

    [JsonPropertyName("moderate")]
    public double Moderate { get; set; } = 70.0;

    [JsonPropertyName("fair")]
    public double Fair { get; set; } = 50.0;

    [JsonPropertyName("slight")]
    public double Slight { get; set; } = 25.0;

    [JsonPropertyName("bad")]
    public double Bad { get; set; } = -25.0;

    [JsonPropertyName("veryBad")]
    public double VeryBad { get; set; } = -50.0;
}
