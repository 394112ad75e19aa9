/*
 * Plain struct of four double modifiers for growth, density, research rate and production rate.
 */
namespace Torlavan4X.Core.Scenarios;

public struct NprSpeciesModifiers
{
    public double GrowthModifier;
    public double DensityModifier;
    public double ResearchRateModifier;
    public double ProductionRateModifier;
}
