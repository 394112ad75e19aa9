using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// An exact resource amount owned by a colony keyed by the canonical numeric
/// resource handle from <see cref="ResourceHandleRegistry"/>.
/// </summary>
[ModComponent("torlavan4x.core.industry_resource_amount")]
public struct IndustryResourceAmountComponent : IComponent
{
    /// <summary>
    /// An exact amount per colony and resource handle. It is a double, so fractional gains
    /// accumulate.
    /// </summary>
    public EntityId ColonyId;
    public int ResourceHandle;
    public double Amount;
}
