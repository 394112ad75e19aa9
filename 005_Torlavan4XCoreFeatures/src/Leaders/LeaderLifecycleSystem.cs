/*
 * Simulates leader careers in game time. Update adds each frame's elapsed seconds to an
 * accumulator and runs one yearly pass for each whole year collected. Each yearly pass ages every
 * leader who is neither retired nor deceased, then may retire them or roll for death. Static entry
 * points handle combat results and manual retirement. Death, retirement and capture all go through
 * shared helpers that mark the leader inactive and clear their assignments; death and retirement
 * also report the freed rank to the promotion system.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Systems;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Lifecycle system: ages leaders in game-time, applies age-based retirement and death chances,
/// and resolves combat outcomes for leaders.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
public sealed class LeaderLifecycleSystem : ISystem
{
    private const double SecondsPerYear = 31_557_600.0; // 365.25 days
    private const int MinimumRetirementServiceYears = 10;
    private const int OldAgeStart = 90;
    private const int PoorHealthStart = 55;
    /// <summary>
    /// From age 55 every living, uncaptured leader has this 0.1% yearly death roll; from age 90 the
    /// old-age roll is added after it.
    /// </summary>
    private const double PoorHealthYearlyDeathChance = 0.001;
    private const double OldAgeYearlyDeathChance = 0.01;

    /// <summary>
    /// Random source in [0, 1) for the yearly retirement and death rolls; it can be injected so
    /// those rolls are repeatable.
    /// </summary>
    private readonly Func<double> _nextDouble;
    /// <summary>
    /// Game-time seconds not yet counted toward a full year; it stays below SecondsPerYear after
    /// each Update.
    /// </summary>
    private double _yearAccumulatorSeconds;

    public LeaderLifecycleSystem(Func<double>? nextDouble = null)
    {
        _nextDouble = nextDouble ?? Random.Shared.NextDouble;
        _yearAccumulatorSeconds = 0;
    }

    public void Update(IWorld world, GameTime time)
    {
        var dt = time.DeltaTime;
        // Zero or negative steps are ignored, so time never runs backward in the accumulator.
        if (dt <= 0)
        {
            return;
        }

        _yearAccumulatorSeconds += dt;

        // A large step can cover several years. For example, a step of 2.5 years runs ProcessYear
        // twice and carries half a year forward.
        while (_yearAccumulatorSeconds >= SecondsPerYear)
        {
            _yearAccumulatorSeconds -= SecondsPerYear;
            ProcessYear(world);
        }
    }

    private void ProcessYear(IWorld world)
    {
        // Runs once per game year, before any leader on this pass is aged or removed.
        LeaderPromotionSystem.IncrementYearsSincePromotion(world);

        world.ForEach<LeaderComponent, LeaderLifecycleComponent>((EntityId entityId, ref LeaderComponent leader, ref LeaderLifecycleComponent lifecycle) =>
        {
            if (lifecycle.IsDeceased || lifecycle.IsRetired)
            {
                return;
            }

            lifecycle.Age++;
            lifecycle.AgeSeconds += SecondsPerYear;
            // Recomputed every year so that a rank change since the last pass shifts the
            // retirement age.
            lifecycle.RetirementAge = CalculateRetirementAge(leader.Type, leader.RankLevel);

            // Retirement is checked before the death rolls, so an eligible leader who retires this
            // year cannot also die this year. The 1.0 passes one elapsed year, matching one call
            // per year.
            if (lifecycle.DeathCause != LeaderDeathCause.Captured && ShouldRetire(world, entityId, leader.Type, in lifecycle, 1.0))
            {
                RetireLeader(world, entityId, leader.Type, leader.RankLevel, ref leader, ref lifecycle);
                return;
            }

            // Captured leaders are not deceased or retired, so they still age each year, but they
            // skip the retirement and death rolls.
            if (lifecycle.DeathCause == LeaderDeathCause.Captured)
            {
                return;
            }

            if (lifecycle.Age >= PoorHealthStart && _nextDouble() < PoorHealthYearlyDeathChance)
            {
                KillLeader(world, entityId, leader.Type, leader.RankLevel, ref leader, ref lifecycle, LeaderDeathCause.PoorHealth);
                return;
            }

            if (lifecycle.Age >= OldAgeStart && _nextDouble() < OldAgeYearlyDeathChance)
            {
                KillLeader(world, entityId, leader.Type, leader.RankLevel, ref leader, ref lifecycle, LeaderDeathCause.OldAge);
            }
        });
    }

    public static void HandleCombatDeath(IWorld world, EntityId leaderId)
    {
        HandleCombatDeath(world, leaderId, EntityId.Invalid);
    }

    public static void HandleCombatDeath(IWorld world, EntityId leaderId, EntityId capturingEmpire)
    {
        var entity = world.GetEntity(leaderId);
        if (entity == null)
        {
            return;
        }

        if (!entity.Has<LeaderComponent>() || !entity.Has<LeaderLifecycleComponent>())
        {
            return;
        }

        ref var leader = ref entity.Get<LeaderComponent>();
        ref var lifecycle = ref entity.Get<LeaderLifecycleComponent>();

        if (!leader.IsActive || lifecycle.IsDeceased || lifecycle.IsRetired)
        {
            return;
        }

        // This static path uses Random.Shared, so the injected source has no effect here. Rolls
        // below 0.70 (70%) only clear assignments, 0.70 to 0.90 (20%) kill the leader, and the
        // remaining 10% captures them.
        var roll = Random.Shared.NextDouble();
        if (roll < 0.70)
        {
            ClearAssignments(world, leaderId);
            return;
        }

        if (roll < 0.90)
        {
            KillLeader(world, leaderId, leader.Type, leader.RankLevel, ref leader, ref lifecycle, LeaderDeathCause.Combat);
            return;
        }

        CaptureLeader(world, leaderId, ref leader, ref lifecycle, capturingEmpire);
    }

    /// <summary>
    /// Civilian administrators and scientists get a fixed age of 65 and 70. For commanders, if
    /// GetMaxRankLevel returned 5 and the leader held level 3, ranksFromTop is 2, so a naval
    /// commander's age is 60 + 2 × 5 = 70. Math.Max keeps the bonus from going negative.
    /// </summary>
    internal static int CalculateRetirementAge(LeaderType leaderType, int currentRankLevel)
    {
        var baseRetirementAge = leaderType switch
        {
            LeaderType.NavalCommander => 60,
            LeaderType.GroundForceCommander => 60,
            LeaderType.CivilianAdministrator => 65,
            LeaderType.Scientist => 70,
            _ => 65
        };

        if (leaderType is LeaderType.CivilianAdministrator or LeaderType.Scientist)
        {
            return baseRetirementAge;
        }

        var ranksFromTop = Math.Max(0, RankHelper.GetMaxRankLevel(leaderType) - currentRankLevel);
        return baseRetirementAge + (ranksFromTop * 5);
    }

    /// <summary>
    /// Returns a threshold on the 1 to 10000 scale used by ShouldRetire. For age 62 with a base of
    /// 60, one year and an assigned leader, the result is 2 × 20 × 1 × 100 = 4000, which is about a
    /// 40% chance; an unassigned leader doubles it to 8000. From five years past the base, the
    /// result reaches 10000, so retirement is certain.
    /// </summary>
    internal static double CalculateRetirementChance(int age, int baseRetirementAge, bool isAssigned, double yearsElapsed)
    {
        if (yearsElapsed <= 0 || age < MinimumRetirementServiceYears || age < baseRetirementAge)
        {
            return 0;
        }

        var chance = (age - baseRetirementAge) * 20.0 * yearsElapsed * 100.0;
        if (!isAssigned)
        {
            chance *= 2.0;
        }

        return chance;
    }

    private bool ShouldRetire(IWorld world, EntityId leaderId, LeaderType leaderType, in LeaderLifecycleComponent lifecycle, double yearsElapsed)
    {
        var isAssigned = LeaderPromotionSystem.IsLeaderAssigned(world, leaderId, leaderType);
        var chance = CalculateRetirementChance(lifecycle.Age, lifecycle.RetirementAge, isAssigned, yearsElapsed);
        if (chance <= 0)
        {
            return false;
        }

        // Maps the roll onto [1, 10000), the scale that CalculateRetirementChance returns.
        var roll = _nextDouble() * 9999.0 + 1.0;
        return roll < chance;
    }

    /// <summary>
    /// The leader's state is marked before assignments are cleared and the rank vacancy is raised,
    /// so later steps see the leader as already inactive.
    /// </summary>
    private static void KillLeader(
        IWorld world,
        EntityId leaderId,
        LeaderType leaderType,
        int vacatedRankLevel,
        ref LeaderComponent leader,
        ref LeaderLifecycleComponent lifecycle,
        LeaderDeathCause cause)
    {
        leader.IsActive = false;
        lifecycle.IsDeceased = true;
        lifecycle.DeathCause = cause;
        lifecycle.TimeSinceDeathSeconds = 0;

        ClearAssignments(world, leaderId);
        LeaderPromotionSystem.HandleRankVacancy(world, leaderType, vacatedRankLevel);
    }

    /// <summary>
    /// Unlike death and retirement, capture raises no rank vacancy. The leader stays not deceased,
    /// with the capturing empire recorded, which may be EntityId.Invalid when none was given.
    /// </summary>
    private static void CaptureLeader(
        IWorld world,
        EntityId leaderId,
        ref LeaderComponent leader,
        ref LeaderLifecycleComponent lifecycle,
        EntityId capturingEmpire)
    {
        leader.IsActive = false;
        lifecycle.IsDeceased = false;
        lifecycle.DeathCause = LeaderDeathCause.Captured;
        lifecycle.CapturedByEmpire = capturingEmpire;
        lifecycle.TimeSinceDeathSeconds = 0;

        ClearAssignments(world, leaderId);
    }

    internal static void RetireLeader(
        IWorld world,
        EntityId leaderId,
        LeaderType leaderType,
        int vacatedRankLevel,
        ref LeaderComponent leader,
        ref LeaderLifecycleComponent lifecycle)
    {
        leader.IsActive = false;
        lifecycle.IsRetired = true;
        lifecycle.IsDeceased = false;
        lifecycle.DeathCause = LeaderDeathCause.Retired;
        lifecycle.TimeSinceDeathSeconds = 0;

        ClearAssignments(world, leaderId);
        LeaderPromotionSystem.HandleRankVacancy(world, leaderType, vacatedRankLevel);
    }

    /// <summary>
    /// Returns false when the entity or either component is missing, or when the leader is already
    /// inactive, retired or deceased. Captured leaders are inactive, so they cannot be retired this
    /// way.
    /// </summary>
    public static bool RetireLeaderPublic(IWorld world, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>() || !entity.Has<LeaderLifecycleComponent>())
        {
            return false;
        }

        ref var leader = ref entity.Get<LeaderComponent>();
        ref var lifecycle = ref entity.Get<LeaderLifecycleComponent>();

        if (!leader.IsActive || lifecycle.IsRetired || lifecycle.IsDeceased)
        {
            return false;
        }

        RetireLeader(world, leaderId, leader.Type, leader.RankLevel, ref leader, ref lifecycle);
        return true;
    }

    /// <summary>
    /// Unassigns the leader from their general post, resets any LeaderAssignmentComponent on the
    /// entity, then frees every research project that names this leader as its scientist.
    /// </summary>
    private static void ClearAssignments(IWorld world, EntityId leaderId)
    {
        LeaderAssignmentSystem.UnassignLeader(world, leaderId);

        var leaderEntity = world.GetEntity(leaderId);
        if (leaderEntity is not null && leaderEntity.Has<LeaderAssignmentComponent>())
        {
            ref var assignment = ref leaderEntity.Get<LeaderAssignmentComponent>();
            assignment.CurrentAssignment = EntityId.Invalid;
            assignment.AssignmentType = (FixedString32)string.Empty;
            assignment.AssignmentDurationSeconds = 0;
        }

        // Project IDs are collected first, so that UnassignScientist does not change the world
        // while ForEach is still iterating.
        var projectsToUnassign = new List<EntityId>();
        world.ForEach<ResearchProjectAssignment>((EntityId projectId, ref ResearchProjectAssignment assignment) =>
        {
            if (assignment.AssignedScientist == leaderId)
            {
                projectsToUnassign.Add(projectId);
            }
        });

        foreach (var projectId in projectsToUnassign)
        {
            ScientistAssignmentSystem.UnassignScientist(world, projectId);
        }
    }

    /// <summary>
    /// Stateless helpers for promotion eligibility and death-cause text that need no
    /// lifecycle-system instance.
    /// </summary>
    public static class LeaderLifecycleService
    {
        public static bool CanPromoteToRank(IWorld world, EntityId leaderId, int targetRank)
        {
            var entity = world.GetEntity(leaderId);
            if (entity is null || !entity.Has<LeaderComponent>() || !entity.Has<LeaderExperienceComponent>())
            {
                return false;
            }

            ref var experience = ref entity.Get<LeaderExperienceComponent>();
            var leader = entity.Get<LeaderComponent>();

            // Only a target exactly one level number below the current RankLevel is accepted.
            // Skipping levels or moving the other way returns false.
            if (targetRank != leader.RankLevel - 1)
            {
                return false;
            }

            // Eligibility depends on experience alone. Active, retired or deceased status is not
            // checked here.
            return experience.ExperienceProgress >= experience.ExperienceThreshold;
        }

        public static string GetDeathCauseDisplayName(LeaderDeathCause cause)
        {
            // Any enum value not listed falls back to "Unknown". None is shown as "Active".
            return cause switch
            {
                LeaderDeathCause.None => "Active",
                LeaderDeathCause.Combat => "Killed in Action",
                LeaderDeathCause.PoorHealth => "Died of Illness",
                LeaderDeathCause.OldAge => "Died of Old Age",
                LeaderDeathCause.Captured => "Captured",
                LeaderDeathCause.Retired => "Retired",
                _ => "Unknown"
            };
        }
    }
}
