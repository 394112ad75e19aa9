/*
 * Marked as a simulation-group mod system, this turns academy capacity into new leader entities
 * and announces each batch on the event bus. Each update adds progress to every colony with
 * colony, industry-capacity and academy components, takes whole leaders out of the accumulator one
 * at a time, and records one spawn request per colony with the owner race, commandant and count.
 * After the colony pass, each request creates its leaders through a commandant-based type roll, a
 * LeaderComponent and LeaderInitializationHelper. It then publishes one LeaderRecruitedEvent when
 * a bus was supplied.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.AutoPause;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Academy.Systems;

[ModSystem(SystemGroup.Simulation)]
public sealed class LeaderTrainingSystem : ISystem
{
    /// <summary>
    /// Type, gender and helper rolls all draw from this source, and a seeded instance can be passed
    /// to the constructor.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// This field is static, so it is shared by all instances of this system and is separate from
    /// the counter in LeaderGenerationSystem.
    /// </summary>
    private static long _leaderIdSequence;
    private const double SecondsPerYear = 365.25 * 24 * 3600;
    private const int LeadersPerAcademyLevelPerYear = 10;
    /// <summary>
    /// 10 / 31,557,600 is about 3.17e-7 leaders per second per academy building, or one leader
    /// every 36.525 days for a single academy.
    /// </summary>
    private const double ProgressPerSecondPerLevel = LeadersPerAcademyLevelPerYear / SecondsPerYear;
    private const double DefaultNavalProbability = 0.64;
    private const double DefaultGroundProbability = 0.28;
    private const double DefaultGovernorProbability = 0.04;
    private const double DefaultScientistProbability = 0.04;

    /// <summary>
    /// When this is null, leaders are still created but no recruitment event is published.
    /// </summary>
    private readonly IEventBus? _events;

    public LeaderTrainingSystem(Random? random = null, IEventBus? events = null)
    {
        _random = random ?? new Random();
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        double dt = time.DeltaTime;
        if (dt <= 0)
            return;

        // Track spawns outside the ForEach lambda to avoid structural changes during iteration
        var spawnRequests = new List<(EntityId ownerRaceId, EntityId commandantId, LeaderType commandantType, int count)>();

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
                int completedLeaders = 0;
                // Each pass removes one unit and leaves the fraction for later updates. An
                // accumulator of 2.3 yields two leaders and keeps 0.3.
                while (academy.LeaderGenerationAccumulator >= 1.0)
                {
                    academy.LeaderGenerationAccumulator -= 1.0;
                    academy.TotalLeadersGenerated++;
                    completedLeaders++;
                }

                // A colony that completed no leaders adds no request, so no event is published for
                // it.
                if (completedLeaders > 0)
                {
                    spawnRequests.Add((colony.OwnerRaceId, academy.CommandantId, academy.CommandantType, completedLeaders));
                }
            });

        // Process spawns outside the iteration to avoid entity creation issues
        foreach (var request in spawnRequests)
        {
            // Only the commandant fields are filled in, because RollLeaderType and GenerateLeader
            // read nothing else from the academy.
            var tempAcademy = new ColonyAcademyComponent
            {
                CommandantId = request.commandantId,
                CommandantType = request.commandantType
            };
            
            for (int i = 0; i < request.count; i++)
            {
                GenerateLeader(world, request.ownerRaceId, tempAcademy);
            }

            // One event is published per colony request, however many leaders it produced. The
            // timestamp is total time in milliseconds, truncated to a long, so 12.3456 s becomes
            // 12345.
            _events?.Publish(new LeaderRecruitedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world, request.ownerRaceId.Id),
                (long)(time.TotalTime * 1000.0)));
        }
    }

    private void GenerateLeader(IWorld world, EntityId ownerRaceId, ColonyAcademyComponent academy)
    {
        // Determine leader type based on academy commandant preference
        var leaderType = RollLeaderType(academy);
        
        var leaderEntity = world.CreateEntity();
        leaderEntity.Set(new LeaderComponent
        {
            Type = leaderType,
            LeaderId = (FixedString32)GenerateLeaderId(),
            RankLevel = 11,
            IsActive = true,
            Gender = _random.Next(0, 2) == 0 ? LeaderGender.Male : LeaderGender.Female
        });

        // Set type-specific components using helper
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
    /// The draw is compared against the cumulative thresholds 0.64, 0.92 and 0.96, so a draw of
    /// 0.95 gives a civilian administrator.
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
    /// The scientist share is whatever remains of 1: 0.008 under a naval commandant, 0.02 under a
    /// ground commandant (cumulative 0.32, 0.96, 0.98), 0.0368 under a civilian administrator and
    /// 0.1168 under a scientist. Any other type uses the default roll.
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

    private void SetLeaderSkills(IEntityRef leader, LeaderType type)
    {
        switch (type)
        {
            // Next(0, 9) yields a research category from 0 to 8. Both handled types get an
            // administration rating of 1 to 5, and other types get no skills component.
            case LeaderType.Scientist:
                // Random research area for scientists
                var researchArea = (ScientistResearchCategory)_random.Next(0, 9);
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = researchArea,
                    AdministrationRating = 1 + _random.Next(0, 5), // Random 1-5
                    IsSectorGovernor = false
                });
                break;
            case LeaderType.CivilianAdministrator:
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = ScientistResearchCategory.PowerAndPropulsion, // Default
                    AdministrationRating = 1 + _random.Next(0, 5), // Random 1-5
                    IsSectorGovernor = false
                });
                break;
        }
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
        // Scientists and Governors are civilian (not naval)
        bool isNaval = leaderType == LeaderType.NavalCommander;

        // Only naval commanders are marked naval, and rank 11 matches the leader component.
        leader.Set(new RankProfileComponent
        {
            RankThemeHandle = 0, // Default theme
            RankLevel = 11,
            IsNaval = isNaval
        });
    }

    private string GenerateLeaderId()
    {
        // Interlocked makes the increment atomic. The id joins the UTC tick count and the sequence
        // in hex, so sequence 26 appears as 1A.
        long sequence = System.Threading.Interlocked.Increment(ref _leaderIdSequence);
        return $"LDR_{DateTime.UtcNow.Ticks:X}_{sequence:X}";
    }
}
