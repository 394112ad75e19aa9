/*
 * JSON-configurable friendly and allied bonus rates; the allied default doubles the friendly one.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy;

[Serializable]
public class RelationshipBonuses
{
    [JsonPropertyName("friendly")]
    public double Friendly { get; set; } = 100.0;

    [JsonPropertyName("allied")]
    public double Allied { get; set; } = 200.0;
}
