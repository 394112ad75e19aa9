/*
 * Defines registry data for leader abilities and traits, a simulation system that grows leader
 * bonuses as game time passes, and helpers that read those values back as multipliers. On each run
 * the system measures game time elapsed since its previous run and converts it to years. For every
 * active leader with an assignment, it adds yearly rates, adjusted by the assignment kind, to that
 * leader's bonuses. Leaders with LeaderBonusesComponent use numeric bonus categories that are
 * clamped to a registry maximum. Leaders with only LeaderAbilitiesComponent use an older path with
 * four fixed slots and no clamp. The service methods fall back to 1.0 in several missing-data
 * cases.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

public sealed class LeaderAbilityDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();

    public LeaderType? ApplicableType { get; set; }
}

public sealed class LeaderTraitDefinition : IRegistryItem
{
    public int TraitId { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int GroupId { get; set; } = 2;
    public string[] Aliases { get; set; } = Array.Empty<string>();
}

/// <summary>
/// The interval of 2,592,000 equals 30 days of 86,400 seconds, so a regular run adds about
/// 30/365.25 ≈ 0.082 of a year's growth.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunInterval(2_592_000.0)]
public sealed class LeaderAbilityProgressionSystem : ISystem
{
    /// <summary>
    /// 365.25 days of 86,400 seconds, used to turn elapsed seconds into fractional years.
    /// </summary>
    private const double SecondsPerYear = 31_557_600.0;

    /// <summary>
    /// Each rate is the amount added per year of elapsed time, before any assignment multiplier.
    /// For example, 0.015 per year over one 30-day run adds about 0.00123.
    /// </summary>
    private const float NavalCrewTrainingRate = 0.015f;
    private const float NavalReactionRate = 0.012f;
    private const float NavalTacticalRate = 0.010f;
    private const float NavalLogisticsRate = 0.008f;
    private const float NavalEngineeringRate = 0.008f;
    private const float NavalFleetTrainingRate = 0.009f;

    private const float GroundTrainingRate = 0.015f;
    private const float GroundOffenceRate = 0.012f;
    private const float GroundDefenceRate = 0.012f;
    private const float GroundLogisticsRate = 0.009f;

    private const float AdminProductionRate = 0.012f;
    private const float AdminShipbuildingRate = 0.012f;
    private const float AdminMiningRate = 0.012f;
    private const float AdminWealthRate = 0.010f;
    private const float AdminPopulationGrowthRate = 0.008f;
    private const float AdminTerraformingRate = 0.007f;
    private const float AdminGroundConstructionRate = 0.010f;

    private const float ScientistResearchRate = 0.015f;
    /// <summary>
    /// This rate is applied to category 27 at 0.50 per year, so one 30-day run adds about 0.041.
    /// </summary>
    private const float ScientistResearchAdminRate = 0.50f;

    /// <summary>
    /// MinValue marks that the system has not run yet, so the first update has no previous
    /// timestamp to subtract.
    /// </summary>
    private double _lastProgressTotalTime = double.MinValue;

    public LeaderAbilityProgressionSystem(IGameRegistry registry)
    {
    }

    public void Update(IWorld world, GameTime time)
    {
        double dt;
        // On the first run there is no stored timestamp, so only the current frame delta counts.
        if (_lastProgressTotalTime == double.MinValue)
        {
            dt = time.DeltaTime;
        }
        else
        {
            // Between interval runs the elapsed time is the difference in total time, so growth
            // covers the whole gap rather than a single frame.
            dt = time.TotalTime - _lastProgressTotalTime;
            // If total time has moved backwards, the code falls back to the frame delta instead of
            // using a negative span.
            if (dt < 0)
            {
                dt = time.DeltaTime;
            }
        }

        // The timestamp is stored before the zero check, so a run with no elapsed time still
        // resets the baseline.
        _lastProgressTotalTime = time.TotalTime;
        if (dt <= 0)
        {
            return;
        }

        world.ForEach<LeaderComponent, LeaderAssignmentComponent>((entityId, ref leader, ref assignment) =>
        {
            // Leaders that are inactive, or whose current assignment id is zero or below, get no
            // growth for this span.
            if (!leader.IsActive || assignment.CurrentAssignment.Id <= 0)
            {
                return;
            }

            // The entity is fetched again because the bonus and ability components are not part of
            // the ForEach query.
            IEntityRef? entity = world.GetEntity(entityId);
            if (entity is null)
            {
                return;
            }

            // Preferred path: LeaderBonusesComponent (new bonus system).
            if (entity.Has<LeaderBonusesComponent>())
            {
                ref LeaderBonusesComponent bonuses = ref entity.Get<LeaderBonusesComponent>();
                // The assignment enum is passed as its name string, and the per-type methods match
                // on that text.
                ProgressBonuses(leader.Type, assignment.AssignmentType.ToString(), ref bonuses, dt);
                // Returning here means a leader that carries both components progresses only on
                // the bonuses path.
                return;
            }

            // Legacy path: LeaderAbilitiesComponent.
            if (entity.Has<LeaderAbilitiesComponent>())
            {
                ref LeaderAbilitiesComponent abilities = ref entity.Get<LeaderAbilitiesComponent>();
                ProgressLegacyAbilities(leader.Type, ref assignment, ref abilities, dt);
            }
        });
    }

    private static void ProgressBonuses(LeaderType leaderType, string assignmentType, ref LeaderBonusesComponent bonuses, double dt)
    {
        // For example, dt = 2,592,000 gives years ≈ 0.0821.
        double years = dt / SecondsPerYear;

        // Leader types not listed here get no progression.
        switch (leaderType)
        {
            case LeaderType.NavalCommander:
                ProgressNavalBonuses(ref bonuses, assignmentType, years);
                break;

            case LeaderType.GroundForceCommander:
                ProgressGroundBonuses(ref bonuses, assignmentType, years);
                break;

            case LeaderType.Scientist:
                ProgressScientistBonuses(ref bonuses, assignmentType, years);
                break;

            case LeaderType.CivilianAdministrator:
                ProgressAdminBonuses(ref bonuses, assignmentType, years);
                break;
        }
    }

    private static void ProgressNavalBonuses(ref LeaderBonusesComponent bonuses, string assignmentType, double years)
    {
        float crewTrainingRate = NavalCrewTrainingRate;
        float reactionRate = NavalReactionRate;
        float tacticalRate = NavalTacticalRate;
        float logisticsRate = NavalLogisticsRate;
        float engineeringRate = NavalEngineeringRate;
        float fleetTrainingRate = NavalFleetTrainingRate;

        // Only Fleet and Ship change the rates; any other assignment uses the base values. For
        // example, on a Fleet the reaction rate becomes 0.012 × 1.3 = 0.0156 per year.
        if (assignmentType.Equals("Fleet", StringComparison.OrdinalIgnoreCase))
        {
            crewTrainingRate *= 0.8f;
            reactionRate *= 1.3f;
            tacticalRate *= 1.1f;
            logisticsRate *= 1.2f;
            fleetTrainingRate *= 1.3f;
        }
        else if (assignmentType.Equals("Ship", StringComparison.OrdinalIgnoreCase))
        {
            crewTrainingRate *= 1.2f;
            reactionRate *= 1.1f;
            engineeringRate *= 1.15f;
        }

        // The integers are bonus category ids shared by LeaderBonusTypeRegistry and the component;
        // each one receives the rate on the same line.
        IncreaseBonus(ref bonuses, 1, crewTrainingRate, years);
        IncreaseBonus(ref bonuses, 13, reactionRate, years);
        IncreaseBonus(ref bonuses, 21, tacticalRate, years);
        IncreaseBonus(ref bonuses, 24, logisticsRate, years);
        IncreaseBonus(ref bonuses, 28, engineeringRate, years);
        IncreaseBonus(ref bonuses, 37, fleetTrainingRate, years);
    }

    private static void ProgressGroundBonuses(ref LeaderBonusesComponent bonuses, string assignmentType, double years)
    {
        // An empty name is rejected. Contains("Ground") also matches "GroundUnit", so any name
        // with "Ground" in it qualifies.
        if (assignmentType.Length == 0)
        {
            return;
        }

        if (assignmentType.Equals("GroundUnit", StringComparison.OrdinalIgnoreCase) ||
            assignmentType.Contains("Ground", StringComparison.OrdinalIgnoreCase))
        {
            IncreaseBonus(ref bonuses, 12, GroundTrainingRate, years);
            IncreaseBonus(ref bonuses, 30, GroundOffenceRate, years);
            IncreaseBonus(ref bonuses, 10, GroundDefenceRate, years);
            IncreaseBonus(ref bonuses, 33, GroundLogisticsRate, years);
        }
    }

    private static void ProgressAdminBonuses(ref LeaderBonusesComponent bonuses, string assignmentType, double years)
    {
        if (assignmentType.Length == 0)
        {
            return;
        }

        // The match is exact for Colony, Sector and Admin, and by substring for any name
        // containing "Governor", ignoring case.
        if (assignmentType.Equals("Colony", StringComparison.OrdinalIgnoreCase) ||
            assignmentType.Equals("Sector", StringComparison.OrdinalIgnoreCase) ||
            assignmentType.Contains("Governor", StringComparison.OrdinalIgnoreCase) ||
            assignmentType.Equals("Admin", StringComparison.OrdinalIgnoreCase))
        {
            IncreaseBonus(ref bonuses, 5, AdminProductionRate, years);
            IncreaseBonus(ref bonuses, 4, AdminShipbuildingRate, years);
            IncreaseBonus(ref bonuses, 6, AdminMiningRate, years);
            IncreaseBonus(ref bonuses, 20, AdminWealthRate, years);
            IncreaseBonus(ref bonuses, 8, AdminPopulationGrowthRate, years);
            IncreaseBonus(ref bonuses, 9, AdminTerraformingRate, years);
            IncreaseBonus(ref bonuses, 11, AdminGroundConstructionRate, years);
        }
    }

    private static void ProgressScientistBonuses(ref LeaderBonusesComponent bonuses, string assignmentType, double years)
    {
        // Contains("Research") already covers "ResearchProject", so any name with "Research" in it
        // qualifies.
        if (!assignmentType.Equals("ResearchProject", StringComparison.OrdinalIgnoreCase) &&
            !assignmentType.Contains("Research", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        IncreaseBonus(ref bonuses, 3, ScientistResearchRate, years);
        IncreaseBonus(ref bonuses, 27, ScientistResearchAdminRate, years);
    }

    /// <summary>
    /// Adds a yearly bonus increment to a bonus, starting from the registry
    /// default when unset and clamped to the registry maximum. Growth is
    /// linear across the year by the yearly rate.
    /// </summary>
    private static void IncreaseBonus(ref LeaderBonusesComponent bonuses, int categoryId, float yearlyRate, double years)
    {
        // The first time a category is raised, this default is the starting value.
        float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue(categoryId);
        float current = bonuses.GetBonus(categoryId, defaultValue);
        float maximum = LeaderBonusTypeRegistry.GetMaximumBonus(categoryId);
        // The product is computed in double and then narrowed to float. For example, current 1.0,
        // rate 0.015 and years 0.0821 give 1.00123. A current value already above the maximum is
        // pulled down to the maximum.
        float updated = MathF.Min(maximum, current + (float)(yearlyRate * years));
        bonuses.SetBonus(categoryId, updated);
    }

    /// <summary>
    /// Legacy ability progression for leaders that carry only
    /// <see cref="LeaderAbilitiesComponent"/> primary/secondary/tertiary/
    /// quaternary bonus values.
    /// </summary>
    private static void ProgressLegacyAbilities(LeaderType leaderType, ref LeaderAssignmentComponent assignment, ref LeaderAbilitiesComponent abilities, double dt)
    {
        double years = dt / SecondsPerYear;
        string assignmentType = assignment.AssignmentType.ToString();

        switch (leaderType)
        {
            case LeaderType.NavalCommander:
                // The checks run in order: exact "Fleet", then any name containing "Carrier", then
                // exact "Ship". On a Fleet, the secondary rate becomes 0.30 × 1.4 = 0.42 per year.
                float primaryRate = 0.50f;
                float secondaryRate = 0.30f;
                float tertiaryRate = 0.40f;
                if (assignmentType.Equals("Fleet", StringComparison.OrdinalIgnoreCase))
                {
                    primaryRate *= 0.8f;
                    secondaryRate *= 1.4f;
                }
                else if (assignmentType.Contains("Carrier", StringComparison.OrdinalIgnoreCase))
                {
                    tertiaryRate *= 1.6f;
                }
                else if (assignmentType.Equals("Ship", StringComparison.OrdinalIgnoreCase))
                {
                    primaryRate *= 1.2f;
                    tertiaryRate *= 0.7f;
                }

                // Unlike IncreaseBonus, these additions have no default or maximum, so the slots
                // grow for as long as the leader stays assigned.
                abilities.PrimaryBonus += (float)(primaryRate * years);
                abilities.SecondaryBonus += (float)(secondaryRate * years);
                abilities.TertiaryBonus += (float)(tertiaryRate * years);
                break;

            // The ground, scientist and administrator cases ignore the assignment type and use
            // fixed yearly rates.
            case LeaderType.GroundForceCommander:
                abilities.PrimaryBonus += (float)(0.50f * years);
                abilities.SecondaryBonus += (float)(0.30f * years);
                break;

            case LeaderType.Scientist:
                abilities.PrimaryBonus += (float)(0.30f * years);
                break;

            case LeaderType.CivilianAdministrator:
                abilities.PrimaryBonus += (float)(0.40f * years);
                abilities.SecondaryBonus += (float)(0.40f * years);
                abilities.TertiaryBonus += (float)(0.3f * years);
                abilities.QuaternaryBonus += (float)(0.2f * years);
                break;
        }
    }
}

/// <summary>
/// Read-side helpers that turn stored leader data into multipliers for callers.
/// </summary>
public static class LeaderAbilityService
{
    /// <summary>
    /// Returns a multiplier for a legacy ability keyed by name. Resolves to
    /// the numeric bonus-type id via the catalog's legacy mapping and reads
    /// the leader's bonus for it. Returns 1.0 when the ability cannot be
    /// mapped.
    /// </summary>
    public static float GetAbilityBonus(IWorld world, EntityId leaderId, string abilityId)
    {
        IEntityRef? entity = world.GetEntity(leaderId);
        // The leader type is null when the entity or its LeaderComponent is absent, and the
        // mapping is still attempted with null.
        LeaderType? leaderType = entity?.Has<LeaderComponent>() == true
            ? entity.Get<LeaderComponent>().Type
            : null;

        if (!LeaderBonusCatalog.TryMapLegacyAbility(abilityId, leaderType, out int bonusTypeId))
        {
            return 1.0f;
        }

        // The lookup's value is returned unchanged, with no further scaling.
        return LeaderBonusLookup.GetBonus(world, leaderId, bonusTypeId);
    }

    /// <summary>
    /// Returns the research subject multiplier for a scientist working in a
    /// given research category. Returns 1.0 if the leader is missing or is
    /// not a scientist.
    /// </summary>
    public static float GetScientistBonus(IWorld world, EntityId leaderId, string researchCategory)
    {
        IEntityRef? entity = world.GetEntity(leaderId);
        if (entity is null)
        {
            return 1.0f;
        }

        // Both components are needed, since the research area comes from LeaderSkillsComponent.
        if (!entity.Has<LeaderComponent>() || !entity.Has<LeaderSkillsComponent>())
        {
            return 1.0f;
        }

        ref readonly LeaderComponent leader = ref entity.Get<LeaderComponent>();
        ref readonly LeaderSkillsComponent skills = ref entity.Get<LeaderSkillsComponent>();
        if (leader.Type != LeaderType.Scientist)
        {
            return 1.0f;
        }

        string researchAreaName = RankHelper.GetResearchCategoryName(skills.ResearchArea);
        // The match is a case-insensitive substring test, so an empty researchCategory matches
        // every area.
        bool isMatch = researchAreaName.Contains(researchCategory, StringComparison.OrdinalIgnoreCase);

        if (entity.Has<LeaderBonusesComponent>())
        {
            // Category 3 is the one that scientist progression raises while on research
            // assignments.
            float raw = LeaderBonusLookup.GetBonus(world, leaderId, 3);
            if (!isMatch)
            {
                return raw;
            }

            // This stretches the raw bonus for the leader's own field while keeping 1.0 fixed. For
            // example, raw 1.25 gives 2.0 and raw 1.75 gives 4.0. Outside the field, the raw value
            // is returned unchanged.
            return raw * 4.0f - 3.0f;
        }

        // Without a bonuses component, the result is a flat 4.0 in the leader's field and 1.0
        // elsewhere.
        return isMatch ? 4.0f : 1.0f;
    }

    /// <summary>
    /// Returns the administration bonus for a civilian administrator.
    /// Returns 1.0 if the leader is missing or is not an administrator.
    /// </summary>
    public static float GetAdminBonus(IWorld world, EntityId leaderId)
    {
        IEntityRef? entity = world.GetEntity(leaderId);
        if (entity is null)
        {
            return 1.0f;
        }

        if (!entity.Has<LeaderComponent>() || !entity.Has<LeaderSkillsComponent>())
        {
            return 1.0f;
        }

        ref readonly LeaderComponent leader = ref entity.Get<LeaderComponent>();
        // The result is linear in the rating with no clamp: rating 0 gives 0.5, 1 gives 0.9 and 2
        // gives 1.3.
        ref readonly LeaderSkillsComponent skills = ref entity.Get<LeaderSkillsComponent>();
        if (leader.Type != LeaderType.CivilianAdministrator)
        {
            return 1.0f;
        }

        // Map admin rating to the bonus.
        return 0.5f + skills.AdministrationRating * 0.4f;
    }
}
