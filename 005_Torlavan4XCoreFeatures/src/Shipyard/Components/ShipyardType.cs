/*
 * Shipyard categories with explicit values 0 to 2, written to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Shipyard.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShipyardType
{
    Naval = 0,
    Commercial = 1,
    Repair = 2,
}
