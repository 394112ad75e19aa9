using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Mining.Components;

/// <summary>
/// Marks a body whose mineral deposits have been generated, so generation runs once per body.
/// </summary>
[ModComponent("torlavan4x.core.mineral_deposits_generated")]
public struct MineralDepositsGeneratedComponent : IComponent
{
}

/// <summary>
/// Marks a colony whose civilian mining complexes sell their output to the government instead of
/// paying tax.
/// </summary>
[ModComponent("torlavan4x.core.civilian_mining_purchase_mode")]
public struct CivilianMiningPurchaseMode : IComponent
{
}

/// <summary>
/// Marks a colony founded by the civilian mining sector for its mining complexes.
/// </summary>
[ModComponent("torlavan4x.core.cmc_colony")]
public struct CmcColonyTag : IComponent
{
}

/// <summary>
/// Marks a body excluded from civilian mining complexes.
/// </summary>
[ModComponent("torlavan4x.core.cmc_excluded_bodies")]
public struct CmcExcludedBodiesComponent : IComponent
{
}
