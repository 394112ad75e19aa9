using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Reads a leader's bonus values. A leader that is missing, or that lacks the bonus, has the bonus
/// type's default value.
/// </summary>
public static class LeaderBonusLookup
{
    public static float GetBonus(IWorld world, EntityId leaderId, int bonusTypeId)
    {
        float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue(bonusTypeId);
        IEntityRef? leader = world.GetEntity(leaderId);
        if (leader is null || !leader.Has<LeaderBonusesComponent>())
        {
            return defaultValue;
        }

        return leader.Get<LeaderBonusesComponent>().GetBonus(bonusTypeId, defaultValue);
    }

    /// <summary>
    /// The bonus taken at a reduced strength: only the 1/strength share of its distance from the
    /// default counts. For example a sector commander's 1.20 at strength 4 gives 1.05. A strength of
    /// 1 or less gives the full bonus.
    /// </summary>
    public static float GetBonusAtStrength(IWorld world, EntityId leaderId, int bonusTypeId, float strength)
    {
        float bonus = GetBonus(world, leaderId, bonusTypeId);
        if (strength <= 1f)
        {
            return bonus;
        }

        float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue(bonusTypeId);
        return defaultValue + (bonus - defaultValue) / strength;
    }
}
