using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Which bonus types each leader type has, and which bonus type an older ability name means. Both
/// come from the bonus type registry.
/// </summary>
public static class LeaderBonusCatalog
{
    private static readonly object SyncRoot = new();
    private static Dictionary<LeaderType, int[]>? _categoriesByType;

    /// <summary>
    /// The bonus type ids of the leader type, in registry order.
    /// </summary>
    public static ReadOnlySpan<int> GetCategoriesForLeaderType(LeaderType leaderType)
    {
        var map = _categoriesByType;
        if (map is null)
        {
            lock (SyncRoot)
            {
                map = _categoriesByType ??= Enum.GetValues<LeaderType>().ToDictionary(
                    type => type,
                    type => LeaderBonusTypeRegistry.GetOrderedFor(type).Select(definition => definition.Id).ToArray());
            }
        }

        return map.TryGetValue(leaderType, out var categories) ? categories : ReadOnlySpan<int>.Empty;
    }

    /// <summary>
    /// Finds the bonus type an ability name of the older system stands for, matched without regard
    /// to case. When the leader type is known, a bonus type of that leader type is preferred.
    /// </summary>
    public static bool TryMapLegacyAbility(string abilityId, LeaderType? leaderType, out int bonusTypeId)
    {
        bonusTypeId = 0;
        if (string.IsNullOrWhiteSpace(abilityId))
        {
            return false;
        }

        LeaderBonusTypeDefinition? fallback = null;
        foreach (var definition in LeaderBonusTypeRegistry.GetAll())
        {
            if (!definition.LegacyAbilityIds.Contains(abilityId, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (leaderType is null || definition.LeaderTypes.Contains(leaderType.Value))
            {
                bonusTypeId = definition.Id;
                return true;
            }

            fallback ??= definition;
        }

        if (fallback is null)
        {
            return false;
        }

        bonusTypeId = fallback.Id;
        return true;
    }
}
