using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Names of the scientists' research areas and the rank ladder's bounds.
/// </summary>
public static class RankHelper
{
    /// <summary>
    /// New leaders of every type start at this rank level, the most junior; lower levels are more
    /// senior.
    /// </summary>
    private const int EntryRankLevel = 11;

    /// <summary>
    /// The most junior rank level of the leader type, where new leaders start.
    /// </summary>
    public static int GetMaxRankLevel(LeaderType leaderType) => EntryRankLevel;

    public static string GetResearchCategoryName(ScientistResearchCategory category) => category switch
    {
        ScientistResearchCategory.PowerAndPropulsion => "Power and Propulsion",
        ScientistResearchCategory.SensorsAndControlSystems => "Sensors and Control Systems",
        ScientistResearchCategory.DirectFireWeapons => "Direct Fire Weapons",
        ScientistResearchCategory.Missiles => "Missiles",
        ScientistResearchCategory.ConstructionProduction => "Construction / Production",
        ScientistResearchCategory.Logistics => "Logistics",
        ScientistResearchCategory.DefensiveSystems => "Defensive Systems",
        ScientistResearchCategory.BiologyGenetics => "Biology / Genetics",
        ScientistResearchCategory.GroundCombat => "Ground Combat",
        ScientistResearchCategory.ComponentCreation => "Component Creation",
        _ => category.ToString(),
    };

    /// <summary>
    /// The research field id of the area, e.g. "Core:PowerAndPropulsion"; the research registry
    /// knows every field under this spelling.
    /// </summary>
    public static FixedString32 GetResearchFieldId(ScientistResearchCategory category) => "Core:" + category;
}
