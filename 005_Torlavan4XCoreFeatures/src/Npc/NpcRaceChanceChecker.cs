/*
 * Rolls percentage chances from game settings to decide whether exploration spawns a new NPC race
 * and which starting level that race gets.
 */
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Npc;

public static class NpcRaceChanceChecker
{
    public static bool ShouldGenerateNprFromPlayerExploration(
        GameSettingsComponent settings,
        System.Random random)
    {
        // Both exploration triggers return false whenever new races are not set to generate as
        // NPRs, without consuming a random number.
        if (!settings.GenerateNewRacesAsNPRs)
            return false;

        return RollChance(settings.NPRGenerationChanceByPlayer, random);
    }

    public static bool ShouldGenerateNprFromNprExploration(
        GameSettingsComponent settings,
        System.Random random)
    {
        if (!settings.GenerateNewRacesAsNPRs)
            return false;

        return RollChance(settings.NPRGenerationChanceByNPR, random);
    }

    /// <summary>
    /// Uses one roll from 0 to 99 against cumulative thresholds. With pre-industrial 10,
    /// conventional 20 and minor 30, rolls 0-9, 10-29 and 30-59 map to those levels and rolls 60-99
    /// to Spacefaring.
    /// </summary>
    public static RaceStartingLevel DetermineStartingLevel(
        GameSettingsComponent settings,
        System.Random random)
    {
        int roll = random.Next(100);

        if (roll < settings.PreIndustrialNPRChance)
            return RaceStartingLevel.PreIndustrial;

        if (roll < settings.PreIndustrialNPRChance + settings.ConventionalNPRChance)
            return RaceStartingLevel.ConventionalNPR;

        double cumulative = settings.PreIndustrialNPRChance + settings.ConventionalNPRChance + settings.MinorTransNewtonianNPRChance;
        if (roll < cumulative)
            return RaceStartingLevel.MinorTransNewtonian;

        return RaceStartingLevel.Spacefaring;
    }

    /// <summary>
    /// Chances are percentages: 0 or less never passes and 100 or more always passes, neither using
    /// a roll. A chance of 25 passes when Next(100) returns 0 to 24.
    /// </summary>
    private static bool RollChance(double chancePercent, System.Random random)
    {
        if (chancePercent <= 0)
            return false;

        if (chancePercent >= 100)
            return true;

        return random.Next(100) < chancePercent;
    }
}
