/*
 * Stores one integer count of missile engagements as a component.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

[ModComponent("torlavan4x.core.fleet_missile_engagements")]
public struct FleetMissileEngagements : IComponent
{
    public int Count;
}
