/*
 * Holds a body's colony cost and population capacity for one owning species.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Economy.Components;

[ModComponent("torlavan4x.core.colony_cost")]
public struct ColonyCostComponent : IComponent
{
	public double ColonyCost;
	public double PopulationCapacity;
	public EntityId OwnerSpeciesId;
}
