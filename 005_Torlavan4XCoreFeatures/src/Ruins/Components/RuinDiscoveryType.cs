namespace Torlavan4X.Core.Features.Ruins.Components;

/// <summary>
/// Identifies what kind of cache a ruin contains. One type per ruin.
/// </summary>
public enum RuinDiscoveryType
{
    /// <summary>
    /// Values are explicit, so stored numbers survive reordering. Append new kinds at the end.
    /// </summary>
    Wealth = 0,
    Minerals = 1,
    Fuel = 2,
    MSP = 3,
    Installation = 4,
    ResearchPoints = 5,
}
