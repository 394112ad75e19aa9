/*
 * Component asking for a number of initial leaders to be created, given by Count.
 */
using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Leaders;

[ModComponent("torlavan4x.core.initial_leader_seed_request")]
public struct InitialLeaderSeedRequestComponent : IComponent
{
    public int Count;
}
