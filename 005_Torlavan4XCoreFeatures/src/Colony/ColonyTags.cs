using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Colony;

/// <summary>
/// Marks the colony body that is a race's homeworld. A homeworld cannot be abandoned.
/// </summary>
[ModComponent("torlavan4x.core.homeworld")]
public struct HomeworldTag : IComponent
{
}

/// <summary>
/// Marks a colony that has no population left; ColonyAbandonmentState keeps it in step.
/// </summary>
[ModComponent("torlavan4x.core.colony_abandoned")]
public struct AbandonedTag : IComponent
{
}
