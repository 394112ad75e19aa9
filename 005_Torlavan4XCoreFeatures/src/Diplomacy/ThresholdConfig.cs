/*
 * Holds JSON-configurable point thresholds, each with a default. Status cut points default to
 * -100, 800 and 4000, and treaty thresholds rise from 200 to 6000.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class ThresholdConfig
{
    [JsonPropertyName("hostileBelow")]
    public double HostileBelow { get; set; } = -100.0;

    [JsonPropertyName("friendlyAbove")]
    public double FriendlyAbove { get; set; } = 800.0;

    [JsonPropertyName("alliedAbove")]
    public double AlliedAbove { get; set; } = 4000.0;

    [JsonPropertyName("tradeTreatyThreshold")]
    public double TradeTreatyThreshold { get; set; } = 200.0;

    /// <summary>
    /// Its default equals FriendlyAbove, 800.
    /// </summary>
    [JsonPropertyName("geoTreatyThreshold")]
    public double GeoTreatyThreshold { get; set; } = 800.0;

    [JsonPropertyName("gravTreatyThreshold")]
    public double GravTreatyThreshold { get; set; } = 2400.0;

    /// <summary>
    /// The highest default, above the 4000 allied cut point.
    /// </summary>
    [JsonPropertyName("techTreatyThreshold")]
    public double TechTreatyThreshold { get; set; } = 6000.0;
}
