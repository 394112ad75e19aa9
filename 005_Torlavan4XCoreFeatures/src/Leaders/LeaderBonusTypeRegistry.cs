using System.Collections.Generic;
using System.Linq;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Bonus type ids that the code names directly. The other ids come from the data file only.
/// </summary>
public enum LeaderBonusTypeId
{
    ResearchRate = 3,
    AdministrationRating = 27,
    ResearchShipBonus = 29,
}

/// <summary>
/// One kind of leader bonus. Percentage bonuses are multipliers around 1.0 (1.15 is +15%); the
/// others are flat ratings. A leader without the bonus has DefaultValue, and progression never
/// raises it past MaximumBonus.
/// </summary>
public sealed class LeaderBonusTypeDefinition
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public float DefaultValue { get; init; } = 1f;
    public float MaximumBonus { get; init; } = float.MaxValue;
    public bool IsPercentage { get; init; } = true;

    /// <summary>
    /// The leader types that have this bonus.
    /// </summary>
    public List<LeaderType> LeaderTypes { get; init; } = new();

    /// <summary>
    /// Ability names of the older ability system that mean this bonus, e.g. "Crew_Training".
    /// </summary>
    public List<string> LegacyAbilityIds { get; init; } = new();
}

/// <summary>
/// The leader bonus types, loaded from Assets/Data/leader_bonus_types.json on first use and kept
/// for the process lifetime. An id the file does not list reads as a neutral percentage bonus:
/// default 1.0, no maximum.
/// </summary>
public static class LeaderBonusTypeRegistry
{
    private static readonly object SyncRoot = new();
    private static List<LeaderBonusTypeDefinition>? _definitions;
    private static Dictionary<int, LeaderBonusTypeDefinition> _byId = new();

    public static LeaderBonusTypeDefinition? Get(int bonusTypeId)
    {
        EnsureLoaded();
        return _byId.GetValueOrDefault(bonusTypeId);
    }

    public static float GetDefaultValue(int bonusTypeId) => Get(bonusTypeId)?.DefaultValue ?? 1f;

    public static float GetMaximumBonus(int bonusTypeId) => Get(bonusTypeId)?.MaximumBonus ?? float.MaxValue;

    public static bool IsPercentage(int bonusTypeId) => Get(bonusTypeId)?.IsPercentage ?? true;

    public static string GetDisplayName(int bonusTypeId) => Get(bonusTypeId)?.Name ?? $"Bonus {bonusTypeId}";

    /// <summary>
    /// The bonus types of a leader type, in the order of the data file.
    /// </summary>
    public static IEnumerable<LeaderBonusTypeDefinition> GetOrderedFor(LeaderType leaderType)
    {
        EnsureLoaded();
        return _definitions!.Where(definition => definition.LeaderTypes.Contains(leaderType));
    }

    internal static IReadOnlyList<LeaderBonusTypeDefinition> GetAll()
    {
        EnsureLoaded();
        return _definitions!;
    }

    private static void EnsureLoaded()
    {
        if (_definitions is not null)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_definitions is not null)
            {
                return;
            }

            var asset = LeaderDataAssets.Load<LeaderBonusTypeAsset>("leader_bonus_types.json");
            // ToDictionary throws on a repeated id, so a bad file fails the load and is retried.
            _byId = asset.LeaderBonusTypes.ToDictionary(definition => definition.Id);
            _definitions = asset.LeaderBonusTypes;
        }
    }

    private sealed class LeaderBonusTypeAsset
    {
        public List<LeaderBonusTypeDefinition> LeaderBonusTypes { get; init; } = new();
    }
}
