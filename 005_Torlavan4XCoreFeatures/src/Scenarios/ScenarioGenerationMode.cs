/*
 * Two ways a scenario can be produced, fixed or procedural, stored in JSON by name.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Scenarios;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScenarioGenerationMode
{
    Static,
    Procedural
}
