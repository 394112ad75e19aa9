using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Keeps the leaders' promotion scores and fills rank vacancies. Each month a leader's score is
/// the sum of its bonuses above their defaults (percentage bonuses in points, so +15% counts 15)
/// plus its years since the last promotion. When a leader leaves a rank, the best scored active
/// leader of the same type one rank below moves up, and the rank that leader left is filled the
/// same way, down to the entry rank.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunInterval(2_592_000.0)]
public sealed class LeaderPromotionSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var unscored = new List<EntityId>();
        world.ForEach<LeaderComponent>((EntityId leaderId, ref LeaderComponent leader) =>
        {
            IEntityRef? entity = world.GetEntity(leaderId);
            if (entity is null || !leader.IsActive)
            {
                return;
            }

            if (!entity.Has<LeaderPromotionScoreComponent>())
            {
                unscored.Add(leaderId);
                return;
            }

            ref LeaderPromotionScoreComponent score = ref entity.Get<LeaderPromotionScoreComponent>();
            score.Score = CalculateScore(world, leaderId, leader.Type, score.YearsSincePromotion);
        });

        // Leaders made before scores existed get a record once the walk is over.
        foreach (EntityId leaderId in unscored)
        {
            IEntityRef? entity = world.GetEntity(leaderId);
            if (entity is null)
            {
                continue;
            }

            LeaderType type = entity.Get<LeaderComponent>().Type;
            entity.Set(new LeaderPromotionScoreComponent { Score = CalculateScore(world, leaderId, type, 0) });
        }
    }

    /// <summary>
    /// Called once a game year: every active leader has served one more year since promotion.
    /// </summary>
    public static void IncrementYearsSincePromotion(IWorld world)
    {
        world.ForEach<LeaderComponent, LeaderPromotionScoreComponent>((EntityId _, ref LeaderComponent leader, ref LeaderPromotionScoreComponent score) =>
        {
            if (leader.IsActive)
            {
                score.YearsSincePromotion++;
            }
        });
    }

    /// <summary>
    /// Fills a rank that a leader of the type has left by promoting from the rank below, and so on
    /// down the ladder until a rank has no one to promote or the entry rank is reached.
    /// </summary>
    public static void HandleRankVacancy(IWorld world, LeaderType leaderType, int vacatedRankLevel)
    {
        int maxRankLevel = RankHelper.GetMaxRankLevel(leaderType);
        for (int rank = vacatedRankLevel; rank >= 1 && rank < maxRankLevel; rank++)
        {
            EntityId candidate = FindPromotionCandidate(world, leaderType, rank + 1);
            if (candidate == EntityId.Invalid)
            {
                return;
            }

            Promote(world, candidate, rank);
        }
    }

    /// <summary>
    /// A scientist counts as assigned while it leads a research project; every other leader while
    /// it holds a post.
    /// </summary>
    public static bool IsLeaderAssigned(IWorld world, EntityId leaderId, LeaderType leaderType)
    {
        IEntityRef? entity = world.GetEntity(leaderId);
        if (entity is not null && entity.Has<LeaderAssignmentComponent>())
        {
            EntityId post = entity.Get<LeaderAssignmentComponent>().CurrentAssignment;
            if (post != EntityId.Invalid && post.Id > 0)
            {
                return true;
            }
        }

        if (leaderType != LeaderType.Scientist)
        {
            return false;
        }

        bool leadsProject = false;
        world.ForEach<ResearchProjectAssignment>((EntityId _, ref ResearchProjectAssignment project) =>
        {
            if (project.IsActive && project.AssignedScientist != EntityId.Invalid && project.AssignedScientist.Id == leaderId.Id)
            {
                leadsProject = true;
            }
        });
        return leadsProject;
    }

    private static float CalculateScore(IWorld world, EntityId leaderId, LeaderType leaderType, int yearsSincePromotion)
    {
        float score = yearsSincePromotion;
        foreach (int bonusTypeId in LeaderBonusCatalog.GetCategoriesForLeaderType(leaderType))
        {
            float gain = LeaderBonusLookup.GetBonus(world, leaderId, bonusTypeId) - LeaderBonusTypeRegistry.GetDefaultValue(bonusTypeId);
            score += LeaderBonusTypeRegistry.IsPercentage(bonusTypeId) ? gain * 100f : gain;
        }

        return score;
    }

    /// <summary>
    /// The highest scored active leader of the type at the rank level who may be promoted; ties go
    /// to the longer serving leader, then to the lower entity id.
    /// </summary>
    private static EntityId FindPromotionCandidate(IWorld world, LeaderType leaderType, int rankLevel)
    {
        EntityId best = EntityId.Invalid;
        float bestScore = float.MinValue;
        int bestYears = int.MinValue;
        world.ForEach<LeaderComponent>((EntityId leaderId, ref LeaderComponent leader) =>
        {
            if (!leader.IsActive || leader.Type != leaderType || leader.RankLevel != rankLevel)
            {
                return;
            }

            IEntityRef? entity = world.GetEntity(leaderId);
            if (entity is null
                || (entity.Has<LeaderProfileComponent>() && entity.Get<LeaderProfileComponent>().DoNotPromote))
            {
                return;
            }

            LeaderPromotionScoreComponent score = entity.Has<LeaderPromotionScoreComponent>()
                ? entity.Get<LeaderPromotionScoreComponent>()
                : default;
            bool better = score.Score > bestScore
                || (score.Score == bestScore && score.YearsSincePromotion > bestYears)
                || (score.Score == bestScore && score.YearsSincePromotion == bestYears && leaderId.Id < best.Id);
            if (best == EntityId.Invalid || better)
            {
                best = leaderId;
                bestScore = score.Score;
                bestYears = score.YearsSincePromotion;
            }
        });
        return best;
    }

    /// <summary>
    /// Only existing components are changed, so this is safe while the caller walks the leaders.
    /// </summary>
    private static void Promote(IWorld world, EntityId leaderId, int newRankLevel)
    {
        IEntityRef entity = world.GetEntity(leaderId)!;
        ref LeaderComponent leader = ref entity.Get<LeaderComponent>();
        leader.RankLevel = newRankLevel;

        if (entity.Has<RankProfileComponent>())
        {
            entity.Get<RankProfileComponent>().RankLevel = newRankLevel;
        }

        if (entity.Has<LeaderPromotionScoreComponent>())
        {
            entity.Get<LeaderPromotionScoreComponent>().YearsSincePromotion = 0;
        }

        if (entity.Has<LeaderLifecycleComponent>())
        {
            entity.Get<LeaderLifecycleComponent>().RetirementAge =
                LeaderLifecycleSystem.CalculateRetirementAge(leader.Type, newRankLevel);
        }
    }
}
