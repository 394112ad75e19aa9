/*
 * Each tick, turns seed requests on race entities into that many new leader entities and then
 * deletes the requests so they are handled once. Requests are first gathered inside ForEach and
 * only acted on afterwards, because world changes are deferred. For each race, the homeworld is
 * looked up first. Each leader's type is then rolled from cumulative probabilities. SpawnLeader
 * attaches a LeaderComponent and passes the rest of the setup, including the homeworld, to
 * LeaderInitializationHelper.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Seeds leader entities for newly initialized races from InitialLeaderSeedRequestComponent.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
public sealed class InitialLeaderSeedingSystem : ISystem
{
    /// <summary>
    /// These four shares add up to 1.0 and are checked as running totals in RollDefaultLeaderType,
    /// so changing one changes the range left for the types after it.
    /// </summary>
    private const double DefaultNavalProbability = 0.64;
    private const double DefaultGroundProbability = 0.28;
    private const double DefaultGovernorProbability = 0.04;
    private const double DefaultScientistProbability = 0.04;
    private const double SecondsPerYear = 365.25 * 24.0 * 3600.0;

    /// <summary>
    /// Static, so every instance of the system shares one counter, and it is bumped with
    /// Interlocked. IDs made in the same tick therefore still differ.
    /// </summary>
    private static long _leaderIdSequence;

    private readonly System.Random _random;

    public InitialLeaderSeedingSystem(System.Random? random = null)
    {
        // Passing a seeded Random makes the type, gender and skill rolls repeatable, for example
        // in tests.
        _random = random ?? Random.Shared;
    }

    public void Update(IWorld world, GameTime time)
    {
        double gameTimeSeconds = time.TotalTime;

        // Phase 1: Seed leaders from InitialLeaderSeedRequestComponent.
        // ECS mutations (Set/Remove) are deferred, so the world does NOT reflect
        // pending changes within ForEach. Collect everything first, then apply.
        var toSeed = new System.Collections.Generic.List<(EntityId raceId, int count)>();
        var toRemove = new System.Collections.Generic.List<EntityId>();

        world.ForEach<InitialLeaderSeedRequestComponent>((EntityId raceId, ref InitialLeaderSeedRequestComponent req) =>
        {
            // A negative count is clamped to 0, so the request is just removed and no leaders are
            // spawned.
            int count = Math.Max(0, req.Count);
            if (count <= 0)
            {
                toRemove.Add(raceId);
                return;
            }

            toSeed.Add((raceId, count));
        });

        for (int i = 0; i < toSeed.Count; i++)
        {
            var (raceId, count) = toSeed[i];

            // Look up the race homeworld BEFORE any ECS mutations.
            EntityId homeworldId = FindRaceHomeworld(world, raceId);

            for (int leaderIndex = 0; leaderIndex < count; leaderIndex++)
            {
                var leaderType = RollDefaultLeaderType();
                SpawnLeader(world, raceId, leaderType, gameTimeSeconds, homeworldId);
            }

            // Queued for removal after spawning so the same request is not seeded again on the
            // next tick.
            toRemove.Add(raceId);
        }

        // Phase 2: Remove seed request components (now safe — collection is done).
        for (int i = 0; i < toRemove.Count; i++)
        {
            var entity = world.GetEntity(toRemove[i]);
            // The race entity may no longer exist, in which case there is nothing to remove.
            entity?.Remove<InitialLeaderSeedRequestComponent>();
        }
    }

    private LeaderType RollDefaultLeaderType()
    {
        // NextDouble is in [0, 1). For example, 0.70 passes 0.64 but is below about 0.92, so it
        // gives a ground commander. 0.95 is below about 0.96, so it gives an administrator. 0.97
        // falls through to Scientist.
        double roll = _random.NextDouble();

        if (roll < DefaultNavalProbability)
            return LeaderType.NavalCommander;

        if (roll < DefaultNavalProbability + DefaultGroundProbability)
            return LeaderType.GroundForceCommander;

        if (roll < DefaultNavalProbability + DefaultGroundProbability + DefaultGovernorProbability)
            return LeaderType.CivilianAdministrator;

        return LeaderType.Scientist;
    }

    private void SpawnLeader(IWorld world, EntityId ownerRaceId, LeaderType leaderType, double gameTimeSeconds, EntityId homeworldId)
    {
        IEntityRef leader = world.CreateEntity();

        // The same rank level goes into LeaderComponent and to the helper, so the two stay in
        // step.
        const int startingRankLevel = 11;

        // Set core leader component
        leader.Set(new LeaderComponent
        {
            Type = leaderType,
            LeaderId = GenerateLeaderId(),
            RankLevel = startingRankLevel,
            IsActive = true,
            Gender = _random.Next(0, 2) == 0 ? LeaderGender.Male : LeaderGender.Female,
        });

        LeaderInitializationHelper.InitializeLeaderEntity(
            world, leader, _random, ownerRaceId, leaderType, startingRankLevel,
            managerId: default, gameTimeSeconds, homeworldId: homeworldId);
    }

    internal static EntityId FindRaceHomeworld(IWorld world, EntityId raceId)
    {
        EntityId homeworld = EntityId.Invalid;
        // The first colony owned by the race wins. Later matches are ignored, but the scan still
        // visits every HomeworldTag entity.
        world.ForEach<HomeworldTag>((EntityId id, ref HomeworldTag _) =>
        {
            if (homeworld != EntityId.Invalid)
                return;

            IEntityRef? entity = world.GetEntity(id);
            if (entity is not null && entity.Has<ColonyComponent>())
            {
                if (entity.Get<ColonyComponent>().OwnerRaceId == raceId)
                    homeworld = id;
            }
        });
        return homeworld;
    }

    private ScientistResearchCategory SetLeaderSkills(IEntityRef leader, LeaderType type)
    {
        // Types other than Scientist keep this default category. Only Scientist and
        // CivilianAdministrator get a skills component.
        var category = ScientistResearchCategory.PowerAndPropulsion;
        switch (type)
        {
            case LeaderType.Scientist:
                // Next(0, 10) yields 0 to 9, cast directly to a research category.
                category = (ScientistResearchCategory)_random.Next(0, 10);
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = category,
                    AdministrationRating = 1 + _random.Next(0, 5),
                    IsSectorGovernor = false,
                });
                break;

            // AdministrationRating is 1 to 5 here, the same range as for scientists.
            case LeaderType.CivilianAdministrator:
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = category,
                    AdministrationRating = 1 + _random.Next(0, 5),
                    IsSectorGovernor = false,
                });
                break;
        }

        return category;
    }

    private void SetScientistSpecialization(IEntityRef leader, ScientistResearchCategory researchArea)
    {
        // A leader without skills counts as rating 1, which yields an admin bonus of 0.
        int adminRating = leader.Has<LeaderSkillsComponent>()
            ? leader.Get<LeaderSkillsComponent>().AdministrationRating
            : 1;
        // Expects LeaderAbilitiesComponent to already be on the leader.
        var abilities = leader.Get<LeaderAbilitiesComponent>();

        // Map abilities to specialization.
        // PrimaryBonus (1.0-1.5) maps to 0-50% bonus.
        int specializationBonus = (int)Math.Floor((abilities.PrimaryBonus - 1.0f) * 100);
        specializationBonus = Math.Clamp(specializationBonus, 0, 50);

        // Admin rating maps to admin bonus (0-5000).
        int adminBonus = (adminRating - 1) * 1000;
        adminBonus = Math.Clamp(adminBonus, 0, 5000);

        // Lab cap grows with admin skill and traits.
        int maxLabs = adminRating + (int)Math.Floor((abilities.SecondaryBonus - 1.0f) * 10);
        maxLabs = Math.Clamp(maxLabs, 1, 10);

        int seniority = 0;

        leader.Set(new ResearchSpecializationComponent
        {
            Field = RankHelper.GetResearchFieldId(researchArea),
            BonusPercent = specializationBonus,
            MaxLabs = maxLabs,
            ResearchAdminBonus = adminBonus,
            Seniority = seniority,
        });
    }

    private static void SetNamingProfile(IWorld world, IEntityRef leader, EntityId ownerRaceId)
    {
        // Handles stay 0 and sequential naming stays off when the race has no naming defaults.
        int firstThemeHandle = 0;
        int lastThemeHandle = 0;
        bool useSequential = false;

        IEntityRef? ownerRace = world.GetEntity(ownerRaceId);
        if (ownerRace is not null && ownerRace.Has<FactionLeaderNamingDefaultsComponent>())
        {
            // Read by ref, so the three fields are copied from the stored component itself.
            ref var namingDefaults = ref ownerRace.Get<FactionLeaderNamingDefaultsComponent>();
            firstThemeHandle = namingDefaults.FirstNameThemeHandle;
            lastThemeHandle = namingDefaults.LastNameThemeHandle;
            useSequential = namingDefaults.UseSequential;
        }

        leader.Set(new LeaderNamingProfileComponent
        {
            FirstNameThemeHandle = firstThemeHandle,
            LastNameThemeHandle = lastThemeHandle,
            UseSequential = useSequential,
            FirstNextIndex = 0,
            LastNextIndex = 0,
        });
    }

    /// <summary>
    /// The race's rank theme handle is used if it has one and 0 otherwise. The given rank level is
    /// stored alongside it.
    /// </summary>
    private static void SetRankProfile(IWorld world, IEntityRef leader, EntityId ownerRaceId,
        LeaderType leaderType, int rankLevel)
    {
        int rankThemeHandle = 0;

        IEntityRef? ownerRace = world.GetEntity(ownerRaceId);
        if (ownerRace is not null && ownerRace.Has<FactionRankProfileComponent>())
            rankThemeHandle = ownerRace.Get<FactionRankProfileComponent>().RankThemeHandle;

        // Only naval commanders get the naval rank flag; every other type uses the non-naval
        // ranks.
        bool isNaval = leaderType == LeaderType.NavalCommander;

        leader.Set(new RankProfileComponent
        {
            RankThemeHandle = rankThemeHandle,
            RankLevel = rankLevel,
            IsNaval = isNaval,
        });
    }

    private static string GenerateLeaderId()
    {
        long index = System.Threading.Interlocked.Increment(ref _leaderIdSequence);
        // Joins the current UTC tick count and the sequence number, both in hex. For example,
        // index 26 appears as 1A after the tick part.
        return $"LDR_{DateTime.UtcNow.Ticks:X}_{index:X}";
    }
}
