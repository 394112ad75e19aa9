namespace Torlavan4X.Core.Components;

/// <summary>
/// Reads a colony's population. Count is a number of people; the growth accumulator holds the
/// fraction of a person not yet grown and is not counted.
/// </summary>
public static class PopulationStatus
{
    /// <summary>
    /// True while at least one person lives in the colony.
    /// </summary>
    public static bool HasPopulation(in PopulationComponent population) => population.Count > 0;

    /// <summary>
    /// The number of people.
    /// </summary>
    public static double GetTotalPopulation(in PopulationComponent population) => population.Count;
}
