using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Stores remaining delay time for processed cargo transfer orders.
/// Attached to a ship entity while a transfer is paused.
/// </summary>
[ModComponent("torlavan4x.core.cargo_delay_state")]
public struct CargoDelayState : IComponent
{
    /// <summary>
    /// Attached only while a transfer is paused, so the component's presence itself marks a paused
    /// transfer.
    /// </summary>
    public double DelayRemaining;
}
