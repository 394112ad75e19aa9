using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Tracks a ship's colonist cargo bay (passengers).
/// </summary>
[ModComponent("torlavan4x.core.colonist_cargo")]
public struct ColonistCargoComponent : IComponent
{
    public int Capacity;
    /// <summary>
    /// CurrentLoad should stay within 0..Capacity. Source and species describe the loaded
    /// colonists.
    /// </summary>
    public int CurrentLoad;
    public EntityId SourceColonyId;
    public EntityId SpeciesId;
}
