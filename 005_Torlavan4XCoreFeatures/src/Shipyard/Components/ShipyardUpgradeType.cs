/*
 * Shipyard upgrade choices. JSON stores the member name, so renaming a member breaks text that was
 * already written.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Shipyard.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShipyardUpgradeType
{
    None,
    AddSlipway,
    Add500,
    Add1000,
    Add2000,
    Add5000,
    Add10000,
    Retool,
    Continual,
    CustomCapacity,
}
