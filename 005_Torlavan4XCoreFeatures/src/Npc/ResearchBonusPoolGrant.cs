namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Computes the Research Bonus Pool seed for a newly allocated colony, so a fresh
/// colony starts with a stockpile of BP proportional to the colony's initial lab
/// count. Applied identically at three call sites (NPR starting empire, NPR
/// expansion-ship colonisation, player starting colony) to keep Aurora-parity
/// intact across races.
/// </summary>
public static class ResearchBonusPoolGrant
{
    /// <summary>
    /// Aurora's rule: every new colony gets
    /// ResearchLabs * (20 + BonusResearchYears) * 200 * DifficultyModifier(%).
    /// Negative lab counts clamp to 0; results below NprBonusFloor are raised to it.
    /// </summary>
    public const int AuroraBonusMultiplier = 200;
    public const double NprBonusFloor = 150000.0;
    public const double AuroraYearOffset = 20.0;
    public const double DefaultRaceFactor = 1.0;

    public static double Compute(int researchLabs, double bonusResearchYears, double difficultyModifier, double raceFactor = DefaultRaceFactor)
    {
        if (researchLabs < 0)
            researchLabs = 0;
        // Example: 10 labs, 5 bonus years, difficulty 100, factor 1 gives 10 × 25 × 200 × 1 =
        // 50,000, raised to the 150,000 floor.
        var bonus = researchLabs * (AuroraYearOffset + bonusResearchYears) * AuroraBonusMultiplier * (difficultyModifier / 100.0) * raceFactor;
        // The floor applies to every result, so zero labs still yields 150,000.
        return bonus < NprBonusFloor ? NprBonusFloor : bonus;
    }
}
