using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Mining.Components;

/// <summary>
/// Amount and LastAmount hold the current and previous values. Their difference gives the change
/// since the last update.
/// </summary>
[ModComponent("torlavan4x.core.colony_stockpile")]
public struct ColonyStockpileComponent : IComponent
{
    public EntityId ColonyId;
    public int ResourceHandle;
    public double Amount;
    public double LastAmount;
    public double Reserve;
}

[ModComponent("torlavan4x.core.e2e_mineral_depletion_seed")]
public struct E2EMineralDepletionSeedComponent : IComponent
{
    public EntityId BodyId;
    public int WarningMineralHandle;
    public double WarningRatio;
    public int DangerMineralHandle;
}

/// <summary>
/// A mineral deposit on a planet body. Tracks original/current amounts
/// and accessibility for depletion mechanics.
/// </summary>
[ModComponent("torlavan4x.core.mineral_deposit")]
public struct MineralDepositComponent : IComponent
{
    /// <summary>
    /// MineralId is named apart from the ResourceHandle used by stockpiles and packets. The
    /// remaining fraction is CurrentAmount / OriginalAmount, so 500 left of 2,000 is 0.25.
    /// </summary>
    public EntityId BodyId;
    public int MineralId;

    /// <summary>Original deposit amount.</summary>
    public double OriginalAmount;

    /// <summary>Current remaining amount.</summary>
    public double CurrentAmount;

    /// <summary>Current accessibility 0-1.</summary>
    public double Accessibility;

    /// <summary>Original accessibility 0-1.</summary>
    public double OriginalAccessibility;
}
