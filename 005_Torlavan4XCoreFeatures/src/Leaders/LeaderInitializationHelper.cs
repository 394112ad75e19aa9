using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Gives a newly created leader (one that already carries its LeaderComponent) everything the
/// leader systems read: skills and rolled bonuses, a scientist's specialization, the naming and
/// rank profiles of the owner race, an empty assignment, age, profile, promotion record and a
/// first history entry. Initial seeding, academies and leader training all create leaders this
/// way.
/// </summary>
public static class LeaderInitializationHelper
{
    private const double SecondsPerYear = 365.25 * 24.0 * 3600.0;
    private const int MinimumStartingAge = 25;
    private const int StartingAgeSpread = 16;

    /// <param name="managerId">The academy commandant whose skills shape the rolls; default for none.</param>
    public static void InitializeLeaderEntity(
        IWorld world,
        IEntityRef leader,
        Random random,
        EntityId ownerRaceId,
        LeaderType leaderType,
        int rankLevel,
        EntityId managerId = default,
        double gameTimeSeconds = 0,
        EntityId homeworldId = default)
    {
        var bonuses = SkillTierRoller.RollInitialBonuses(world, leaderType, random, managerId);
        leader.Set(bonuses);

        switch (leaderType)
        {
            case LeaderType.Scientist:
            {
                // One of the ten research areas.
                var researchArea = (ScientistResearchCategory)random.Next(0, 10);
                int adminRating = Math.Max(1, SkillTierRoller.RollResearchAdmin(world, random, managerId));
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = researchArea,
                    AdministrationRating = adminRating,
                    IsSectorGovernor = false,
                });
                SetScientistSpecialization(leader, researchArea, adminRating, in bonuses);
                break;
            }

            case LeaderType.CivilianAdministrator:
                leader.Set(new LeaderSkillsComponent
                {
                    ResearchArea = ScientistResearchCategory.PowerAndPropulsion,
                    AdministrationRating = Math.Max(1, SkillTierRoller.RollColonyAdministration(world, random, managerId)),
                    IsSectorGovernor = false,
                });
                break;
        }

        SetNamingProfile(world, leader, ownerRaceId);
        SetRankProfile(world, leader, ownerRaceId, leaderType, rankLevel);

        int age = MinimumStartingAge + random.Next(0, StartingAgeSpread);
        leader.Set(new LeaderAssignmentComponent { CurrentAssignment = EntityId.Invalid });
        leader.Set(new LeaderLifecycleComponent
        {
            Age = age,
            AgeSeconds = age * SecondsPerYear,
            RetirementAge = LeaderLifecycleSystem.CalculateRetirementAge(leaderType, rankLevel),
            DeathCause = LeaderDeathCause.None,
            CapturedByEmpire = EntityId.Invalid,
        });
        // A leader given no homeworld (one trained at an academy) comes from its race's homeworld.
        if (homeworldId == EntityId.Invalid)
            homeworldId = InitialLeaderSeedingSystem.FindRaceHomeworld(world, ownerRaceId);

        leader.Set(new LeaderProfileComponent
        {
            HomeworldId = homeworldId,
            EducationColonyId = homeworldId,
            CommissionDateSeconds = gameTimeSeconds,
        });
        leader.Set(new LeaderPromotionScoreComponent());

        AddHistoryEntry(world, leader.Id, gameTimeSeconds, "Commissioned");
    }

    /// <summary>
    /// Records one line of a leader's career as its own entity, which the leader details list by
    /// game time.
    /// </summary>
    public static void AddHistoryEntry(IWorld world, EntityId leaderId, double gameTimeSeconds, string eventText)
    {
        world.CreateEntity().Set(new LeaderHistoryEntryComponent
        {
            LeaderId = leaderId,
            GameTimeSeconds = gameTimeSeconds,
            EventText = eventText,
        });
    }

    /// <summary>
    /// The research bonus above 1.0 becomes the specialization percent (0 to 50), and each admin
    /// level above 1 adds 1000 research admin bonus (up to 5000) and one lab (1 to 10).
    /// </summary>
    private static void SetScientistSpecialization(
        IEntityRef leader,
        ScientistResearchCategory researchArea,
        int adminRating,
        in LeaderBonusesComponent bonuses)
    {
        float researchBonus = bonuses.GetBonus(
            (int)LeaderBonusTypeId.ResearchRate,
            LeaderBonusTypeRegistry.GetDefaultValue((int)LeaderBonusTypeId.ResearchRate));

        leader.Set(new ResearchSpecializationComponent
        {
            Field = RankHelper.GetResearchFieldId(researchArea),
            BonusPercent = Math.Clamp((int)Math.Floor((researchBonus - 1f) * 100f), 0, 50),
            MaxLabs = Math.Clamp(adminRating, 1, 10),
            ResearchAdminBonus = Math.Clamp((adminRating - 1) * 1000, 0, 5000),
            Seniority = 0,
        });
    }

    private static void SetNamingProfile(IWorld world, IEntityRef leader, EntityId ownerRaceId)
    {
        // Without race defaults the theme handles stay 0 and sequential naming is off.
        int firstThemeHandle = 0;
        int lastThemeHandle = 0;
        bool useSequential = false;

        IEntityRef? ownerRace = world.GetEntity(ownerRaceId);
        if (ownerRace is not null && ownerRace.Has<FactionLeaderNamingDefaultsComponent>())
        {
            var namingDefaults = ownerRace.Get<FactionLeaderNamingDefaultsComponent>();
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

    private static void SetRankProfile(IWorld world, IEntityRef leader, EntityId ownerRaceId, LeaderType leaderType, int rankLevel)
    {
        int rankThemeHandle = 0;
        IEntityRef? ownerRace = world.GetEntity(ownerRaceId);
        if (ownerRace is not null && ownerRace.Has<FactionRankProfileComponent>())
        {
            rankThemeHandle = ownerRace.Get<FactionRankProfileComponent>().RankThemeHandle;
        }

        // Only naval commanders use the naval ladder.
        leader.Set(new RankProfileComponent
        {
            RankThemeHandle = rankThemeHandle,
            RankLevel = rankLevel,
            IsNaval = leaderType == LeaderType.NavalCommander,
        });
    }
}
