using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// One mineral entry in a ship's cargo hold.
/// Attached as a many-to-one child component — the ECS child-component pattern.
/// </summary>
[ModComponent("torlavan4x.core.ship_cargo_entry")]
public struct ShipCargoEntry : IComponent
{
    /// <summary>
    /// Many entries can point to one ship. Sum Amount per ResourceHandle to get cargo totals.
    /// </summary>
    public EntityId ShipEntityId;
    public int ResourceHandle;
    public double Amount;
}
