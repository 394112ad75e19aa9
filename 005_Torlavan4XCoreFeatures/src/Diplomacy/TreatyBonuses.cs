/*
 * JSON-configurable bonus rates for the four treaty kinds; trade, geo and grav default to 100 and
 * tech to 200.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class TreatyBonuses
{
    [JsonPropertyName("trade")]
    public double Trade { get; set; } = 100.0;

    [JsonPropertyName("geo")]
    public double Geo { get; set; } = 100.0;

    [JsonPropertyName("grav")]
    public double Grav { get; set; } = 100.0;

    [JsonPropertyName("tech")]
    public double Tech { get; set; } = 200.0;
}
