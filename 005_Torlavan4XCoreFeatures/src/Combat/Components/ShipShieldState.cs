using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Shield state for a single ship (BR p.117).</summary>
[ModComponent("torlavan4x.core.ship_shield_state")]
public struct ShipShieldState : IComponent
{
    /// <summary>Current shield strength.</summary>
    public double CurrentStrength;

    /// <summary>Maximum shield strength for this ship.</summary>
    public double MaxStrength;

    /// <summary>Recharge rate — restored per game second.</summary>
    public double RechargeRate;

    /// <summary>
    /// True = shields raised (normal). False = dropped.
    /// </summary>
    public bool ShieldsRaised;
}
