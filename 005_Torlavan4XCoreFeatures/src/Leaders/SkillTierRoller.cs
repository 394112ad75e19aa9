/*
 * Rolls leader bonus values: each roll draws 1–100, adds a commandant-derived modifier, caps at
 * 100 and is resolved through the registry's tier definition. RollInitialBonuses repeats this for
 * each category the catalog lists for a leader type, while the flat helpers roll one fixed
 * category and fall back to a given value when no tier exists or the roll resolves to null.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

internal static class SkillTierRoller
{
    internal static LeaderBonusesComponent RollInitialBonuses(
        IWorld world,
        LeaderType leaderType,
        Random rng,
        EntityId commandantId = default)
    {
        LeaderBonusesComponent result = default;

        ReadOnlySpan<int> categories = LeaderBonusCatalog.GetCategoriesForLeaderType(leaderType);
        for (int i = 0; i < categories.Length; i++)
        {
            int category = categories[i];

            // Categories without a registered tier are skipped and stay unset in the result.
            if (!LeaderSkillTierRegistry.TryGet(leaderType, category, out var tierDef))
                continue;

            int modifier = Academy.Systems.CommandantSkillInheritanceSystem.GetRollModifier(
                world, commandantId, leaderType, category);

            // Next(1, 101) gives 1..100; a roll of 95 with modifier 10 caps at 100, while only the
            // top is clamped.
            int roll = Math.Min(100, rng.Next(1, 101) + modifier);

            float? value = tierDef.ResolveValue(roll);
            if (value.HasValue)
                result.SetBonus(category, value.Value);
        }

        return result;
    }

    internal static int RollColonyAdministration(IWorld world, Random rng, EntityId commandantId = default)
    {
        // The int cast truncates the float result toward zero.
        return (int)RollFlatCategory(world, LeaderType.CivilianAdministrator, 25, rng, commandantId, fallbackValue: 1f);
    }

    internal static int RollResearchAdmin(IWorld world, Random rng, EntityId commandantId = default)
    {
        return (int)RollFlatCategory(world, LeaderType.Scientist, 27, rng, commandantId, fallbackValue: 5f);
    }

    private static float RollFlatCategory(
        IWorld world,
        LeaderType leaderType,
        int categoryId,
        Random rng,
        EntityId commandantId,
        float fallbackValue)
    {
        if (!LeaderSkillTierRegistry.TryGet(leaderType, categoryId, out var tierDef))
            return fallbackValue;

        int modifier = Academy.Systems.CommandantSkillInheritanceSystem.GetRollModifier(
            world, commandantId, leaderType, categoryId);

        int roll = Math.Min(100, rng.Next(1, 101) + modifier);
        return tierDef.ResolveValue(roll) ?? fallbackValue;
    }
}
