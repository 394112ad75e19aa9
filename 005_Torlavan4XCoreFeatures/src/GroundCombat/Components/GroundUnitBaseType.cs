/*
 * Orders ground unit base types by weight class; the converter writes member names, so renaming a
 * member changes the JSON.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GroundUnitBaseType
{
    Infantry = 0,
    LightVehicle = 1,
    MediumVehicle = 2,
    HeavyVehicle = 3,
    SuperHeavyVehicle = 4,
    UltraHeavyVehicle = 5,
    Static = 6,
}
