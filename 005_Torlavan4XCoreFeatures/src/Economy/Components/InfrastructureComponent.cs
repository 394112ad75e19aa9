/*
 * Tracks current infrastructure against the amount needed, both as doubles.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Economy.Components;

[ModComponent("torlavan4x.core.infrastructure")]
public struct InfrastructureComponent : IComponent
{
	public double Current;
	public double Needed;
}
