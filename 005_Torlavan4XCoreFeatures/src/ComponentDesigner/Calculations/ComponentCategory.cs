using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Each component category supplies its own calculator for stats and for development cost.
/// </summary>
public interface IComponentCalculator
{
    ComponentStats Calculate(CalculationInput input, IGameRegistry registry);

    // Development cost is computed separately from Calculate() and the
    // production fields it produces.
    double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry);
}

/// <summary>
/// Researched is the default value of this enum.
/// </summary>
public enum TechState
{
    Researched,
    Available,
    Locked
}
