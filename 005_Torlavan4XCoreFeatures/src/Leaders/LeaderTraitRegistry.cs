using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Leader traits by numeric trait id, loaded from Assets/Data/leader_traits.json on first use and
/// kept for the process lifetime.
/// </summary>
public static class LeaderTraitRegistry
{
    private static readonly object SyncRoot = new();
    private static Dictionary<int, LeaderTraitDefinition>? _byTraitId;

    /// <summary>
    /// The trait's name, or "Trait {id}" for an id the file does not list.
    /// </summary>
    public static string GetName(int traitId)
    {
        EnsureLoaded();
        return _byTraitId!.TryGetValue(traitId, out var trait) && !string.IsNullOrWhiteSpace(trait.Name)
            ? trait.Name
            : $"Trait {traitId}";
    }

    private static void EnsureLoaded()
    {
        if (_byTraitId is not null)
        {
            return;
        }

        lock (SyncRoot)
        {
            _byTraitId ??= LeaderDataAssets.Load<LeaderTraitAsset>("leader_traits.json")
                .LeaderTraits.ToDictionary(trait => trait.TraitId);
        }
    }

    private sealed class LeaderTraitAsset
    {
        public List<LeaderTraitDefinition> LeaderTraits { get; init; } = new();
    }
}
