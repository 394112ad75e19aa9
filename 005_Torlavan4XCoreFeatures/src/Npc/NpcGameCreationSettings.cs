/*
 * Static helpers that turn game settings into NPC creation inputs: a creation config, an empire
 * radius in explored transits, the start-system cap and the bonus research point formula.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.Npc;

public static class NpcGameCreationSettings
{
    /// <summary>
    /// Returns fixed values whatever the settings hold: 500 million population and no bonus years.
    /// Every other config field keeps its default.
    /// </summary>
    public static NpcCreationConfig ToCreationConfig(GameSettingsComponent settings)
    {
        return new NpcCreationConfig
        {
            PopulationMillions = 500.0,
            BonusResearchYears = 0.0
        };
    }

    public static int CalculateEmpireRadius(GameSettingsComponent settings, System.Random random, string? philosophyId = null)
    {
        // Use GameSettings override if set; otherwise fall back to philosophy's ExplorationRulesDefinition.
        // Using the explicit field check avoids false positives where zero is the "use philosophy" sentinel.
        if (settings.NPRBaseExploredTransits <= 0 && settings.NPRRandomExploredTransits <= 0)
        {
            if (!string.IsNullOrEmpty(philosophyId) &&
                NpcExplorationRulesRegistry.TryGetByRuleSet(philosophyId, out var rulesDef) &&
                rulesDef is not null)
            {
                // Example: a rule set with base 2 and random 3 gives 2 plus Next(4), so 2 to 5
                // transits.
                int pr = rulesDef.BaseExploredTransits;
                if (rulesDef.RandomExploredTransits > 0)
                    pr += random.Next(rulesDef.RandomExploredTransits + 1);
                return pr;
            }
            return 0; // no rules found — no empire radius
        }

        // Reached when either settings field is positive. For example, base 0 and random 4 gives 0
        // to 4 transits, and the philosophy rules are ignored.
        int radius = settings.NPRBaseExploredTransits;
        if (settings.NPRRandomExploredTransits > 0)
            radius += random.Next(settings.NPRRandomExploredTransits + 1);
        return radius;
    }

    public static int GetMaxStartSystems(GameSettingsComponent settings)
    {
        return settings.NPRMaxStartSystems;
    }

    /// <summary>
    /// Uses the same formula CreateNpr applies inline. For example, 2 labs, year 10 and 5 bonus
    /// years give 2 * 35 * 300 = 21,000.
    /// </summary>
    public static double CalculateBonusResearchPoints(int researchLabs, int startingYear, double bonusYears = 0.0)
    {
        return researchLabs * ((double)startingYear + 20.0 + bonusYears) * 300.0;
    }
}
