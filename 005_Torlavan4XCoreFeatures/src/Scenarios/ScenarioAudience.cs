/*
 * Two audiences a scenario can target, written to and read from JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Scenarios;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScenarioAudience
{
    Standard,
    Development
}
