/*
 * Galaxy layout options with explicit values 0 to 2, written to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.SystemGeneration.Data;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalaxyLayoutShape
{
    Spiral = 0,
    Scatter = 1,
    Cluster = 2
}
