/*
 * Lists the ten research fields a scientist can specialize in, serialized to JSON by name;
 * PowerAndPropulsion is 0.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScientistResearchCategory
{
    PowerAndPropulsion,
    SensorsAndControlSystems,
    DirectFireWeapons,
    Missiles,
    ConstructionProduction,
    Logistics,
    DefensiveSystems,
    BiologyGenetics,
    GroundCombat,
    ComponentCreation
}
