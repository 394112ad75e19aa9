/*
 * Each tick, recomputes every research project assignment's annual research points (RP), its
 * remaining RP and an estimated completion date on the game's calendar. Annual RP is the colony's
 * yearly research output split by the project's share of the colony's labs. That share is
 * multiplied by scientist, ancient-construct, faction-field and strategic-directive multipliers,
 * then truncated to an int. Colony lookups retry with the same Id and 0 as the second EntityId
 * argument when the exact id finds nothing. The AnnualRP stored here is the value
 * ResearchProgressSystem scales by elapsed time and ResearchSystem sums per colony.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Ruins;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Recalculates annual research points and simulated completion dates for active research projects.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PostSimulate)]
[RunOrder(0)]
public sealed class ResearchCalculationSystem : ISystem
{
    /// <summary>
    /// Passed to CalculateScientistBonus so field tokens can be matched through ResearchRegistry
    /// equivalences.
    /// </summary>
    private readonly IGameRegistry _registry;

    public ResearchCalculationSystem(IGameRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        // The game's own date, counted from 1 January of its starting year as the HUD does.
        var simulationDate = GameTimeHelper.SecondsToDateTime(world, time.TotalTime);
        // Every assignment is visited, inactive ones included, so AnnualRP and RPRemaining stay
        // current even while a project waits in a queue; only the completion date depends on
        // IsActive.
        world.ForEach<ResearchProjectAssignment>((EntityId _, ref ResearchProjectAssignment project) =>
        {
            project.AnnualRP = CalculateAnnualRP(world, _registry, in project);
            int annualRP = project.AnnualRP;
            // Clamped so progress that overshoots the cost yields 0 rather than a negative
            // remainder.
            int remainingRP = Math.Max(0, project.TotalCostRP - project.ProgressRP);
            project.RPRemaining = remainingRP;

            if (project.IsActive && annualRP > 0 && project.RPRemaining > 0)
            {
                // Years left converted to days, e.g. 1000 RP remaining at 500 RP/year gives 2 ×
                // 365.25 = 730.5 days.
                double daysRemaining = (double)project.RPRemaining / annualRP * 365.25;
                // AddDays throws if the result passes DateTime.MaxValue, so a tiny rate against a
                // large remainder is capped at the last representable date.
                double maxDaysUntilMax = (DateTime.MaxValue - simulationDate).TotalDays;
                if (daysRemaining > maxDaysUntilMax)
                {
                    daysRemaining = maxDaysUntilMax;
                }

                project.CompletionDate = simulationDate.AddDays(daysRemaining);
            }
            else
            {
                // The default DateTime marks a project with no estimate: inactive, zero rate or
                // nothing left to do.
                project.CompletionDate = default;
            }
        });
    }

    /// <summary>
    /// Returns 0 when the colony reports no population, has no labs, the project holds no labs, or
    /// the colony produces nothing. Example: colony output 200 RP/year with the project holding 3
    /// of 4 labs gives 150; a matching scientist without leader bonuses (×4.0) and neutral other
    /// multipliers give 600.
    /// </summary>
    public static int CalculateAnnualRP(IWorld world, IGameRegistry registry, in ResearchProjectAssignment project)
    {
        if (ColonyHasNoPopulation(world, project.ColonyId))
        {
            return 0;
        }

        int totalLabs = GetColonyLabCount(world, project.ColonyId);
        if (project.LabCount <= 0 || totalLabs <= 0)
        {
            return 0;
        }

        double colonyAnnualOutput = GetColonyResearchRate(world, project.ColonyId, totalLabs);
        if (colonyAnnualOutput <= 0.0)
        {
            return 0;
        }

        // A resolved field id of 0 or less makes the construct and faction bonuses fall back to
        // 1.0.
        var projectFieldId = RuinQueries.ResolveResearchFieldId(project.Field.ToString());
        double rpFromProject = colonyAnnualOutput * (project.LabCount / (double)totalLabs);
        double scientistBonus = CalculateScientistBonus(world, registry, project.AssignedScientist, project.Field.ToString());
        double constructBonus = ResolveConstructProjectBonus(world, project.ColonyId, projectFieldId);
        double factionFieldBonus = ResolveFactionFieldBonus(world, project.ColonyId, projectFieldId);
        double nprBonus = ResolveNprResearchMultiplier(world, project.RaceId);

        // The cast truncates toward zero, so 149.9 becomes 149.
        return (int)(rpFromProject * scientistBonus * constructBonus * factionFieldBonus * nprBonus);
    }

    /// <summary>
    /// With no scientist, or a scientist without a specialization, the result is 1.0. A matching
    /// field without leader bonuses gives 4.0. With a leader research bonus b, a match gives 4b − 3
    /// and a mismatch gives b, e.g. b = 1.25 gives 2.0 or 1.25.
    /// </summary>
    public static double CalculateScientistBonus(IWorld world, IGameRegistry registry, EntityId scientistId, string projectField)
    {
        if (scientistId == EntityId.Invalid)
        {
            return 1.0;
        }

        var scientist = world.GetEntity(scientistId);
        if (scientist == null || !scientist.Has<ResearchSpecializationComponent>())
        {
            return 1.0;
        }

        var specialization = scientist.Get<ResearchSpecializationComponent>().Field.ToString();
        // A match is either a case-insensitive equal string or a pair the registry treats as
        // equivalent tokens.
        bool matchesProjectField =
            string.Equals(specialization, projectField, StringComparison.OrdinalIgnoreCase)
            || ResearchRegistry.AreEquivalentFieldTokens(registry, specialization, projectField);

        if (!scientist.Has<LeaderBonusesComponent>())
        {
            return matchesProjectField ? 4.0 : 1.0;
        }

        float bonus = LeaderBonusLookup.GetBonus(world, scientistId, (int)LeaderBonusTypeId.ResearchRate);
        return matchesProjectField ? bonus * 4.0 - 3.0 : bonus;
    }

    /// <summary>
    /// True only when the colony exists, carries a PopulationComponent and that component reports
    /// no population; an invalid id, a missing colony or no component all count as populated here.
    /// </summary>
    private static bool ColonyHasNoPopulation(IWorld world, EntityId colonyId)
    {
        if (colonyId == EntityId.Invalid)
        {
            return false;
        }

        IEntityRef? colony = world.GetEntity(colonyId) ?? world.GetEntity(new EntityId(colonyId.Id, 0));
        return colony != null && colony.Has<PopulationComponent>() && !PopulationStatus.HasPopulation(in colony.Get<PopulationComponent>());
    }

    private static int GetColonyLabCount(IWorld world, EntityId colonyId)
    {
        IEntityRef? colony = world.GetEntity(colonyId) ?? world.GetEntity(new EntityId(colonyId.Id, 0));
        if (colony == null)
        {
            return 0;
        }

        // The industry capacity lab count takes priority over the research component's count;
        // negatives are clamped to 0.
        if (colony.Has<ColonyIndustryCapacityComponent>())
        {
            return Math.Max(0, colony.Get<ColonyIndustryCapacityComponent>().ResearchLabCount);
        }

        return colony.Has<ColonyResearchComponent>()
            ? Math.Max(0, colony.Get<ColonyResearchComponent>().LabCount)
            : 0;
    }

    private static double GetColonyResearchRate(IWorld world, EntityId colonyId, int totalLabCount)
    {
        IEntityRef? colony = world.GetEntity(colonyId) ?? world.GetEntity(new EntityId(colonyId.Id, 0));
        if (colony == null)
        {
            return 0.0;
        }

        // A positive explicit colony research rate is used as is. Otherwise the whole colony's
        // labs × the race rate × the colony's research multiplier is used, which CalculateAnnualRP
        // then divides by the project's lab share.
        var colonyRates = ColonyProductionRates.FromEntity(colony);
        if (colonyRates.ResearchRate > 0.0f)
        {
            return colonyRates.ResearchRate;
        }

        RaceProductionRates raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyId);
        var modifiers = ColonyProductionModifiers.FromEntity(colony);
        return totalLabCount * raceRates.ResearchRate * modifiers.GetResearchMultiplier();
    }

    /// <summary>
    /// Research multiplier from the active ancient construct on the colony body when its research field
    /// matches the project field. 1.0 when none active or no match.
    /// </summary>
    private static double ResolveConstructProjectBonus(IWorld world, EntityId colonyId, int projectFieldId)
    {
        // No resolvable field means the construct bonus is neutral.
        if (projectFieldId <= 0)
        {
            return 1.0;
        }

        IEntityRef? colonyBody = RuinQueries.GetColonyBody(world, colonyId);
        if (colonyBody == null || !colonyBody.Has<AncientConstructComponent>())
        {
            return 1.0;
        }

        AncientConstructComponent construct = colonyBody.Get<AncientConstructComponent>();
        if (!construct.IsActive || construct.ResearchField != projectFieldId)
        {
            return 1.0;
        }

        return construct.ResearchBonus;
    }

    /// <summary>
    /// Faction-level multiplier for the project's field, taken from the colony's owning race.
    /// 1.0 when the colony has no owner race or no bonus for the field.
    /// </summary>
    private static double ResolveFactionFieldBonus(IWorld world, EntityId colonyId, int projectFieldId)
    {
        // No resolvable field means no faction bonus applies.
        if (projectFieldId <= 0)
        {
            return 1.0;
        }

        IEntityRef? colony = world.GetEntity(colonyId) ?? world.GetEntity(new EntityId(colonyId.Id, 0));
        if (colony == null || !colony.Has<ColonyComponent>())
        {
            return 1.0;
        }

        EntityId ownerRaceId = colony.Get<ColonyComponent>().OwnerRaceId;
        if (ownerRaceId == EntityId.Invalid)
        {
            return 1.0;
        }

        IEntityRef? race = world.GetEntity(ownerRaceId);
        if (race == null || !race.Has<FactionFieldBonusComponent>())
        {
            return 1.0;
        }

        // The bonus comes from the owner race's per-field table for the project's field id.
        return race.Get<FactionFieldBonusComponent>().GetFieldBonus(projectFieldId);
    }

    /// <summary>
    /// <see cref="Torlavan4X.Core.Features.Npc.StrategicDirectiveComponent.ResearchMultiplier"/> on the race.
    /// Absent component or ≤ 0 → 1.0.
    /// </summary>
    private static double ResolveNprResearchMultiplier(IWorld world, int raceId)
    {
        // Race entities are addressed as (raceId, 0); ids of 0 or less get the neutral 1.0.
        if (raceId <= 0)
        {
            return 1.0;
        }

        IEntityRef? race = world.GetEntity(new EntityId(raceId, 0));
        if (race == null || !race.Has<StrategicDirectiveComponent>())
        {
            return 1.0;
        }

        float nprMultiplier = race.Get<StrategicDirectiveComponent>().ResearchMultiplier;
        // A non-positive directive multiplier is ignored so it cannot zero out or invert the
        // project's output.
        return nprMultiplier > 0.0f ? nprMultiplier : 1.0;
    }
}
