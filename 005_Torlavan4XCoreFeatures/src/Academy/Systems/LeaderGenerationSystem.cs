/*
 * Turns academy capacity into new leader entities. Each update adds progress to every colony that
 * has colony, industry-capacity and academy components, turns the whole units of progress into
 * leaders, and creates those leaders only after the colony pass ends. Each leader's type is rolled
 * from a distribution that depends on the commandant. A LeaderComponent is then set and
 * LeaderInitializationHelper fills in the rest. The private helpers for skills, research
 * specialization, naming and rank each write one component to a given leader.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Academy.Systems;

/// <summary>
/// Generates new leaders at academy colonies based on academy capacity.
/// Leaders are generated every 36.53 days per academy building.
/// </summary>
public sealed class LeaderGenerationSystem : ISystem
{
    /// <summary>
    /// Every type, gender and helper roll made by this instance draws from this source, and a
    /// seeded instance can be passed to the constructor.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// This field is static, so one sequence is shared by all instances of this class and keeps
    /// rising for the life of the process.
    /// </summary>
    private static long _leaderIdSequence;
    /// <summary>
    /// 365.25 days of 86,400 seconds each, which is 31,557,600 seconds.
    /// </summary>
    private const double SecondsPerYear = 365.25 * 24 * 3600;
    private const int LeadersPerAcademyLevelPerYear = 10;
    /// <summary>
    /// About 3.17e-7 leaders per second per academy building; the double denominator makes this a
    /// floating-point division. One academy over an 86,400-second day adds about 0.0274, so a
    /// leader completes every 36.525 days, and two academies halve that time.
    /// </summary>
    private const double ProgressPerSecondPerLevel = LeadersPerAcademyLevelPerYear / SecondsPerYear;
    /// <summary>
    /// RollDefaultLeaderType compares against the cumulative thresholds 0.64, 0.92 and 0.96, which
    /// leaves 0.04 for scientists.
    /// </summary>
    private const double DefaultNavalProbability = 0.64;
    private const double DefaultGroundProbability = 0.28;
    private const double DefaultGovernorProbability = 0.04;
    private const double DefaultScientistProbability = 0.04;

    public LeaderGenerationSystem(Random? random = null)
    {
        _random = random ?? new Random();
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step adds no progress and creates nothing.
        double dt = time.DeltaTime;
        if (dt <= 0)
            return;

        // Leaders are gathered here and created only after ForEach returns, so no entity is
        // created while colonies are being iterated.
        var leaderGenerationQueue = new List<(EntityId ownerRaceId, ColonyAcademyComponent academy)>();

        world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent, ColonyAcademyComponent>(
            (colonyId, ref colony, ref capacity, ref academy) =>
            {
                // Negative counts are treated as 0, and colonies without academy buildings
                // accumulate nothing.
                int academyBuildingCount = Math.Max(0, capacity.AcademyCount);
                if (academyBuildingCount <= 0)
                    return;

                // Accumulate progress based on academy count
                academy.LeaderGenerationAccumulator += ProgressPerSecondPerLevel * academyBuildingCount * dt;

                // Process completed leaders
                int leadersGenerated = (int)Math.Floor(academy.LeaderGenerationAccumulator);
                if (leadersGenerated <= 0)
                    return;

                // Only the whole part is removed, so the fraction carries over to later updates.
                // For example, an accumulator of 2.3 yields two leaders and keeps 0.3.
                academy.LeaderGenerationAccumulator -= leadersGenerated;
                academy.TotalLeadersGenerated += leadersGenerated;

                // This struct copy is taken after the counters change, and only its commandant id
                // and type are read later.
                var academySnapshot = academy;
                for (int i = 0; i < leadersGenerated; i++)
                {
                    leaderGenerationQueue.Add((colony.OwnerRaceId, academySnapshot));
                }
            });

        for (int i = 0; i < leaderGenerationQueue.Count; i++)
        {
            (EntityId ownerRaceId, ColonyAcademyComponent academy) = leaderGenerationQueue[i];
            GenerateLeader(world, ownerRaceId, academy);
        }
    }

    private void GenerateLeader(IWorld world, EntityId ownerRaceId, ColonyAcademyComponent academy)
    {
        var leaderType = RollLeaderType(academy);
        
        var leaderEntity = world.CreateEntity();
        // Rank 11 matches the rank passed to the helper below. Gender comes from Next(0, 2), which
        // yields 0 or 1.
        leaderEntity.Set(new LeaderComponent
        {
            Type = leaderType,
            LeaderId = (FixedString32)GenerateLeaderId(),
            RankLevel = 11,
            IsActive = true,
            Gender = _random.Next(0, 2) == 0 ? LeaderGender.Male : LeaderGender.Female
        });

        LeaderInitializationHelper.InitializeLeaderEntity(
            world,
            leaderEntity,
            _random,
            ownerRaceId,
            leaderType,
            rankLevel: 11,
            academy.CommandantId);
    }

    /// <summary>
    /// A commandant id of 0 selects the default distribution. Any other id lets the commandant's
    /// type choose the weights.
    /// </summary>
    private LeaderType RollLeaderType(ColonyAcademyComponent academy)
    {
        // Default distribution: 64% Naval, 28% Ground, 4% Governor, 4% Scientist
        if (academy.CommandantId.Id == 0)
            return RollDefaultLeaderType();

        return RollLeaderTypeWithCommandant(academy.CommandantType);
    }

    /// <summary>
    /// One NextDouble draw in [0, 1) is compared against rising cumulative thresholds. For example,
    /// 0.93 is above 0.92 and below 0.96, so it gives a civilian administrator.
    /// </summary>
    private LeaderType RollDefaultLeaderType()
    {
        double roll = _random.NextDouble();
        
        if (roll < DefaultNavalProbability)
            return LeaderType.NavalCommander;
        if (roll < DefaultNavalProbability + DefaultGroundProbability)
            return LeaderType.GroundForceCommander;
        if (roll < DefaultNavalProbability + DefaultGroundProbability + DefaultGovernorProbability)
            return LeaderType.CivilianAdministrator;
        return LeaderType.Scientist;
    }

    /// <summary>
    /// Each case sets the first three weights, and the scientist share is whatever remains of 1.
    /// That is 0.008 under a naval commandant, 0.02 under a ground commandant (cumulative 0.32,
    /// 0.96, 0.98), 0.0368 under a civilian administrator and 0.1168 under a scientist. Any other
    /// commandant type falls back to the default roll.
    /// </summary>
    private LeaderType RollLeaderTypeWithCommandant(LeaderType commandantType)
    {
        double naval;
        double ground;
        double governor;
        switch (commandantType)
        {
            case LeaderType.NavalCommander:
                naval = 0.928;
                ground = 0.056;
                governor = 0.008;
                break;
            case LeaderType.GroundForceCommander:
                naval = 0.32;
                ground = DefaultNavalProbability;
                governor = 0.02;
                break;
            case LeaderType.CivilianAdministrator:
                naval = 0.5888;
                ground = 0.2576;
                governor = 0.1168;
                break;
            case LeaderType.Scientist:
                naval = 0.5888;
                ground = 0.2576;
                governor = 0.0368;
                break;
            default:
                return RollDefaultLeaderType();
        }

        double roll = _random.NextDouble();
        
        if (roll < naval)
            return LeaderType.NavalCommander;
        if (roll < naval + ground)
            return LeaderType.GroundForceCommander;
        if (roll < naval + ground + governor)
            return LeaderType.CivilianAdministrator;
        return LeaderType.Scientist;
    }

    private ScientistResearchCategory SetLeaderSkills(IEntityRef leader, LeaderType type)
    {
        ScientistResearchCategory scientistResearchArea = ScientistResearchCategory.PowerAndPropulsion;
        // Only scientists and civilian administrators receive a skills component, with an
        // administration rating of 1 to 5. Scientists get a category from Next(0, 10), which is 0
        // to 9 cast straight to the enum. Any other type writes nothing and gets
        // PowerAndPropulsion back.
        switch (type)
        {
            case LeaderType.Scientist:
                // Random research area for scientists
                scientistResearchArea = (ScientistResearchCategory)_random.Next(0, 10);
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = scientistResearchArea,
                    AdministrationRating = 1 + _random.Next(0, 5),
                    IsSectorGovernor = false
                });
                break;
            case LeaderType.CivilianAdministrator:
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = scientistResearchArea,
                    AdministrationRating = 1 + _random.Next(0, 5),
                    IsSectorGovernor = false
                });
                break;
        }

        return scientistResearchArea;
    }

    private void SetScientistSpecialization(IEntityRef leader, ScientistResearchCategory researchArea)
    {
        // A leader without a skills component is treated as administration level 1, while the
        // abilities component is read without a Has check.
        int researchAdminLevel = leader.Has<LeaderSkillsComponent>()
            ? leader.Get<LeaderSkillsComponent>().AdministrationRating
            : 1;

        var abilities = leader.Get<LeaderAbilitiesComponent>();
        // PrimaryBonus is read as a multiplier: 1.25 becomes 25 percent, and the result is kept
        // within 0 to 50.
        int bonusPercent = (int)Math.Floor((abilities.PrimaryBonus - 1f) * 100f);
        bonusPercent = Math.Clamp(bonusPercent, 0, 50);

        // Each administration level above 1 adds 1000, up to 5000, so level 3 gives 2000.
        int researchAdminBonus = (researchAdminLevel - 1) * 1000;
        researchAdminBonus = Math.Clamp(researchAdminBonus, 0, 5000);

        // The lab count is the administration level plus the tenths of SecondaryBonus above 1,
        // kept within 1 to 10. Level 3 with a SecondaryBonus of 1.5 gives 3 + 5 = 8 labs.
        int maxLabs = researchAdminLevel + (int)Math.Floor((abilities.SecondaryBonus - 1f) * 10f);
        maxLabs = Math.Clamp(maxLabs, 1, 10);

        int seniority = 0;

        leader.Set(new ResearchSpecializationComponent
        {
            Field = RankHelper.GetResearchFieldId(researchArea),
            BonusPercent = bonusPercent,
            MaxLabs = maxLabs,
            ResearchAdminBonus = researchAdminBonus,
            Seniority = seniority
        });
    }

    private void SetNamingProfile(IWorld world, IEntityRef leader, EntityId ownerRaceId)
    {
        int firstThemeHandle = 0;
        int lastThemeHandle = 0;
        bool useSequential = false;

        // Without a race entity or its naming defaults, the profile keeps theme handles of 0 and
        // non-sequential naming.
        var ownerRaceRef = world.GetEntity(ownerRaceId);
        if (ownerRaceRef is not null && ownerRaceRef.Has<FactionLeaderNamingDefaultsComponent>())
        {
            ref readonly var defaults = ref ownerRaceRef.Get<FactionLeaderNamingDefaultsComponent>();
            firstThemeHandle = defaults.FirstNameThemeHandle;
            lastThemeHandle = defaults.LastNameThemeHandle;
            useSequential = defaults.UseSequential;
        }

        leader.Set(new LeaderNamingProfileComponent
        {
            FirstNameThemeHandle = firstThemeHandle,
            LastNameThemeHandle = lastThemeHandle,
            UseSequential = useSequential,
            FirstNextIndex = 0,
            LastNextIndex = 0
        });
    }

    private void SetRankProfile(IEntityRef leader, EntityId ownerRaceId, LeaderType leaderType)
    {
        int rankThemeHandle = 0;
        
        // Scientists and Governors are civilian (not naval)
        bool isNaval = leaderType == LeaderType.NavalCommander;

        // Only naval commanders are marked naval. The rank theme handle stays 0, and rank 11
        // matches the leader component.
        leader.Set(new RankProfileComponent
        {
            RankThemeHandle = rankThemeHandle,
            RankLevel = 11,
            IsNaval = isNaval
        });
    }

    private string GenerateLeaderId()
    {
        // Interlocked makes the increment atomic across threads. The id joins the current UTC tick
        // count and the sequence, both in hex, so sequence 26 appears as 1A.
        long sequence = System.Threading.Interlocked.Increment(ref _leaderIdSequence);
        return $"LDR_{DateTime.UtcNow.Ticks:X}_{sequence:X}";
    }
}
