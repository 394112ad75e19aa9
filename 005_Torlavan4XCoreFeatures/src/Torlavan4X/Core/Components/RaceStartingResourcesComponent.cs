/*
 * Holds a race's starting tech and ship build points, its fuel and MSP stockpiles, and its ground
 * combat instant build points.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.race_starting_resources")]
public struct RaceStartingResourcesComponent : IComponent
{
    public double TechPoints;
    public double ShipBuildPoints;
    public double FuelStockpile;
    public double MspStockpile;
    public double GroundCombatInstantBuildPoints;
}
