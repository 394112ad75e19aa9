/*
 * Chooses the installation calculator for a starting level and optionally overlays a
 * government-type grant on its result. StartingInstallationSet is the mutable, dictionary-backed
 * container both steps write into. The short Calculate overload is the grant-free path.
 * ApplyPopulationModifier is separate and is not called by either overload, so callers decide
 * whether population is scaled before calculating.
 */
using System.Collections.Generic;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Government;

namespace Torlavan4X.Core.Features.Race;

public static class StartingInstallationCalculator
{
    public static StartingInstallationSet Calculate(
        double populationMillions,
        RaceStartingLevel startingLevel,
        bool isNpr) =>
        Calculate(populationMillions, startingLevel, isNpr, govTypeGrant: null);

    public static StartingInstallationSet Calculate(
        double populationMillions,
        RaceStartingLevel startingLevel,
        bool isNpr,
        GovernmentTypeInstallationGrant? govTypeGrant)
    {
        // Every level not listed, including Spacefaring and MinorTransNewtonian, uses the
        // Spacefaring calculator; PreIndustrial gets an empty set with zero shipyards and
        // stockpiles.
        var result = startingLevel switch
        {
            RaceStartingLevel.ConventionalPlayer =>
                ConventionalStartCalculator.Calculate(populationMillions, isNpr: false),
            RaceStartingLevel.ConventionalNPR =>
                ConventionalStartCalculator.Calculate(populationMillions, isNpr: true),
            RaceStartingLevel.PreIndustrial =>
                new StartingInstallationSet(),
            _ => SpacefaringStartCalculator.Calculate(populationMillions, isNpr),
        };

        if (govTypeGrant is not null)
            ApplyGovTypeGrant(result, govTypeGrant, startingLevel);

        return result;
    }

    public static double ApplyPopulationModifier(
        double populationMillions,
        RaceStartingLevel startingLevel)
    {
        // Example with 1000 million: ConventionalNPR and MinorTransNewtonian give 250,
        // PreIndustrial gives 125, and ConventionalPlayer stays at 1000.
        return startingLevel switch
        {
            RaceStartingLevel.ConventionalNPR     => populationMillions * 0.25,
            RaceStartingLevel.MinorTransNewtonian => populationMillions * 0.25,
            RaceStartingLevel.PreIndustrial        => populationMillions * 0.125,
            _                                      => populationMillions
        };
    }

    private static void ApplyGovTypeGrant(
        StartingInstallationSet result,
        GovernmentTypeInstallationGrant grant,
        RaceStartingLevel startingLevel)
    {
        // Grant values replace the level-driven counts; conventional industry applies to Conventional starts only.
        result.Shipyards = grant.Shipyards;
        // Set overwrites, so these keys take the grant's values even when smaller. Keys the grant
        // does not touch, such as MilitaryAcademy, keep the level's values, and so do both
        // stockpiles.
        result.Set(InstallationInstallType.ResearchFacility,     grant.Labs);
        result.Set(InstallationInstallType.ConstructionFactory,  grant.Construction);
        result.Set(InstallationInstallType.FuelRefinery,         (int)grant.Refineries);
        result.Set(InstallationInstallType.Mine,                 grant.Mines);
        result.Set(InstallationInstallType.DeepSpaceTrackingStation, grant.Sensors);

        // Outside Conventional starts no ConventionalIndustry entry is added, and Get reports 0
        // for it.
        if (startingLevel is RaceStartingLevel.ConventionalPlayer or RaceStartingLevel.ConventionalNPR)
            result.Set(InstallationInstallType.ConventionalIndustry, grant.ConventionalIndustry);
    }
}

/// <summary>
/// Container for calculated starting installations, keyed by <see cref="InstallationInstallType"/>.
/// </summary>
public sealed class StartingInstallationSet
{
    public Dictionary<InstallationInstallType, int> Installations { get; } = new();
    public int    Shipyards       { get; set; }
    public double FuelStockpile   { get; set; }
    public double MspStockpile    { get; set; }

    /// <summary>
    /// A missing key reads as 0, so absent and explicitly zero counts look the same.
    /// </summary>
    public int Get(InstallationInstallType type) =>
        Installations.TryGetValue(type, out var v) ? v : 0;

    public void Set(InstallationInstallType type, int count) =>
        Installations[type] = count;
}
