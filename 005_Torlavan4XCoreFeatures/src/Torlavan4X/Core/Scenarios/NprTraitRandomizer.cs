namespace Torlavan4X.Core.Scenarios;

/// <summary>
/// Random number generator for NPR behavioral traits and species modifiers.
/// </summary>
public static class NprTraitRandomizer
{
    /// <summary>
    /// Generates random behavioral traits for an NPR species.
    /// Each trait is the sum of 4 random rolls of 1d25.
    /// </summary>
    public static NprBehavioralTraits RandomizeBehavioralTraits(Random random)
    {
        return new NprBehavioralTraits
        {
            Determination = SumOfFour(random),
            Diplomacy = SumOfFour(random),
            Expansionism = SumOfFour(random),
            Militancy = SumOfFour(random),
            Trade = SumOfFour(random),
            Xenophobia = SumOfFour(random)
        };
    }

    /// <summary>
    /// Generates random species modifiers for an NPR species.
    /// Each modifier falls into a high tier, a medium-high tier, a low tier,
    /// or otherwise stays at 1.0.
    /// </summary>
    public static NprSpeciesModifiers RandomizeSpeciesModifiers(Random random)
    {
        return new NprSpeciesModifiers
        {
            GrowthModifier = RandomizeModifier(random, 0.25, 2.0, 30, 0.1, 1.0, 10, 0.1, 5),
            DensityModifier = RandomizeModifier(random, 0.25, 2.0, 30, 0.1, 1.0, 10, 0.1, 5),
            ResearchRateModifier = RandomizeModifier(random, 0.1, 1.0, 10, 0.2, 1.0, 5, 0.0, 0),
            ProductionRateModifier = RandomizeModifier(random, 0.1, 1.0, 10, 0.2, 1.0, 5, 0.0, 0)
        };
    }

    /// <summary>
    /// Sums 4 random rolls of 1d25 (results in 4-100 range).
    /// </summary>
    private static int SumOfFour(Random random)
    {
        // The upper bound is exclusive, so each roll is 1 to 25 and the sum is 4 to 100.
        return random.Next(1, 26) + random.Next(1, 26) + random.Next(1, 26) + random.Next(1, 26);
    }

    /// <summary>
    /// Randomizes a single modifier value using the weighted distribution.
    /// </summary>
    private static double RandomizeModifier(
        Random random,
        double highChance, double highBase, int highRange,
        double mediumHighChance, double mediumHighBase, int mediumHighRange,
        double lowChance, int lowRange)
    {
        var roll = random.NextDouble(); // 0.0 <= x < 1.0

        // High bonus
        if (roll < highChance)
        {
            var range = random.Next(0, highRange + 1);
            return highBase + range * 0.1;
        }
        // Each tier's chance is subtracted from the single roll, so the chances stack. For growth,
        // 25% land in the high tier, 10% in the medium tier and 10% in the low tier.
        roll -= highChance;

        // Medium-high bonus
        if (roll < mediumHighChance)
        {
            var range = random.Next(0, mediumHighRange + 1);
            return mediumHighBase + range * 0.1;
        }
        roll -= mediumHighChance;

        // Low penalty
        if (roll < lowChance)
        {
            var range = random.Next(0, lowRange + 1);
            // Penalties count down from mediumHighBase. With a lowChance of 0.0 the research and
            // production modifiers never receive a penalty.
            return mediumHighBase - range * 0.1;
        }

        // Default: no modifier (1.0)
        return 1.0;
    }
}
