using Torlavan.Api;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Academy.Systems;

/// <summary>
/// Helper class for commandant-based leader generation
/// Handles the logic for applying commandant bonus and Training category modifier
/// </summary>
public static class CommandantSkillInheritanceSystem
{
    /// <summary>
    /// Check if a commandant contributes a bonus to a graduate's Training roll
    /// Returns the Training modifier from the commandant (+10 when it has mastery in the category, otherwise 0)
    /// </summary>
    public static int GetRollModifier(
        IWorld world,
        EntityId commandantId,
        LeaderType graduateType,
        int categoryId)
    {
        var commandantRef = world.GetEntity(commandantId);
        if (commandantRef is null || !commandantRef.Has<LeaderComponent>())
        {
            return 0;
        }

        ref var commandantLeader = ref commandantRef.Get<LeaderComponent>();

        // Check if commandant type matches graduate type
        if (commandantLeader.Type != graduateType)
        {
            return 0;
        }

        // Check if commandant has sufficient mastery in the category.
        float masteryBonus = LeaderBonusLookup.GetBonus(world, commandantId, categoryId);
        // A mastery bonus of at least 1.2 in the category earns the flat +10. Anything below gives
        // 0, with no partial scaling.
        const float masteryThreshold = 1.2f;
        
        if (masteryBonus >= masteryThreshold)
        {
            return 10;
        }

        return 0;
    }
}
