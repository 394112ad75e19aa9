/*
 * Helpers for missile combat: a hit chance worked out from speeds and modifiers, an agility
 * modifier read from a design's stats, and one roll per missile against that chance.
 */
using System.Text.Json;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

internal static class MissileHitProbability
{
    private const double HitConstant = 10.0;

    /// <summary>
    /// Example: missile speed 20000, target speed 5000, crew grade 1, agility 1, ECCM 1 gives 4 ×
    /// 10 = 40, which divided by 100 is 0.4. Crew grade and ECCM below zero count as zero, and
    /// agility below 1 counts as 1.
    /// </summary>
    internal static double ResolveHitChance(
        double missileSpeed,
        double targetSpeed,
        double crewGrade,
        double agilityMod,
        double eccmFactor)
    {
        if (missileSpeed <= 0.0)
            return 0.0;

        if (targetSpeed <= 0.0)
            return 1.0;

        double probability = (missileSpeed / targetSpeed)
            * HitConstant
            * Math.Max(0.0, crewGrade)
            * Math.Max(1.0, agilityMod)
            * Math.Max(0.0, eccmFactor);

        return Math.Clamp(probability / 100.0, 0.0, 1.0);
    }

    internal static double ResolveAgilityModifier(in OrdnanceDesign design)
    {
        // The result is 1 without ATG or when atg_modifier is absent, and a stored value below 1
        // is raised to 1.
        if (!design.HasAtg)
            return 1.0;

        FixedString512 statsJson = design.StatsJson;
        Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(statsJson.ToString());
        return stats.TryGetValue("atg_modifier", out double value) ? Math.Max(1.0, value) : 1.0;
    }

    /// <summary>
    /// A roll at or below hitChance hits; a failed roll is taken by a decoy while any remain and is
    /// otherwise a miss. With chance 0.4, rolls 0.2, 0.7 and 0.9 against one decoy give one hit,
    /// one decoy hit and one miss.
    /// </summary>
    internal static MissileImpactRollResult ResolveImpactRolls(
        int missileCount,
        int decoyCount,
        double hitChance,
        Func<double> nextDouble)
    {
        int hits = 0;
        int decoysHit = 0;
        int missMissiles = 0;
        int remainingDecoys = Math.Max(0, decoyCount);

        for (int i = 0; i < Math.Max(0, missileCount); i++)
        {
            double roll = nextDouble();
            if (roll <= hitChance)
            {
                hits++;
                continue;
            }

            if (remainingDecoys > 0)
            {
                remainingDecoys--;
                decoysHit++;
                continue;
            }

            missMissiles++;
        }

        return new MissileImpactRollResult(hits, decoysHit, missMissiles);
    }
}
