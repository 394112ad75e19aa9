using System.Collections.Generic;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// The roll tables of new leaders' bonuses, per leader type and bonus type, loaded from
/// Assets/Data/leader_skill_tiers.json on first use. The file maps each leader type name to its
/// list of tier tables.
/// </summary>
internal static class LeaderSkillTierRegistry
{
    private static readonly object SyncRoot = new();
    private static Dictionary<(LeaderType, int), LeaderSkillTierDefinition>? _tiers;

    internal static bool TryGet(LeaderType leaderType, int categoryId, out LeaderSkillTierDefinition definition)
    {
        EnsureLoaded();
        return _tiers!.TryGetValue((leaderType, categoryId), out definition!);
    }

    private static void EnsureLoaded()
    {
        if (_tiers is not null)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_tiers is not null)
            {
                return;
            }

            var asset = LeaderDataAssets.Load<LeaderSkillTierAsset>("leader_skill_tiers.json");
            var tiers = new Dictionary<(LeaderType, int), LeaderSkillTierDefinition>();
            foreach (var (leaderType, definitions) in asset.LeaderSkillTiers)
            {
                foreach (var definition in definitions)
                {
                    tiers[(leaderType, definition.CategoryId)] = definition;
                }
            }

            _tiers = tiers;
        }
    }

    private sealed class LeaderSkillTierAsset
    {
        public Dictionary<LeaderType, List<LeaderSkillTierDefinition>> LeaderSkillTiers { get; init; } = new();
    }
}
