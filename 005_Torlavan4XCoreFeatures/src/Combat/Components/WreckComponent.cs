using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Wreck left behind by a destroyed ship (SPEC BR p.360-361).
/// </summary>
[ModComponent("torlavan4x.core.wreck")]
public struct WreckComponent : IComponent
{
    /// <summary>System where the wreck sits.</summary>
    public long SystemEntityId;

    /// <summary>The destroyed ship's original race owner.</summary>
    public long OriginalRaceEntityId;

    /// <summary>Ship's total tonnage.</summary>
    public double Tonnage;
}
