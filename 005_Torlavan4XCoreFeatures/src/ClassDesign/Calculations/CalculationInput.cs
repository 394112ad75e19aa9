using System.Collections.Generic;
using Torlavan4X.Core.Features.ClassDesign.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Calculations;

/// <summary>
/// Complete input for class stat calculation.
/// </summary>
public struct CalculationInput
{
    /// <summary>
    /// Class being calculated; the component list gives its parts.
    /// </summary>
    public ShipClass ShipClass;
    /// <summary>
    /// One entry per component design, each with its quantity and stats.
    /// </summary>
    public List<ComponentAggregate> Components;
    /// <summary>Shipbuilding rate tech multiplier (supplied by caller).</summary>
    public double ShipbuildingRateTech;
    /// <summary>Race shipbuilding modifier for tonnage build rate.</summary>
    public double RaceShipBuilding;
    /// <summary>Cargo shuttle load strength per hour.</summary>
    public double CargoShuttleStrength;
    /// <summary>Cargo shuttle load time modifier.</summary>
    public double CargoShuttleLoadModifier;
    /// <summary>Thermal reduction from installations.</summary>
    public double ThermalReductionModifier;
    /// <summary>Cloak reduction from active cloaking.</summary>
    public double CloakReduction;
    /// <summary>Armour price per HS.</summary>
    public double ArmourPerHS;
}
