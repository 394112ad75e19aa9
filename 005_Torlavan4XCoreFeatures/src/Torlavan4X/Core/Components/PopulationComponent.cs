/*
 * Holds a whole population count and a fractional growth accumulator.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.population")]
public struct PopulationComponent : IComponent
{
    public long Count;
    public double GrowthAccumulator;
}
