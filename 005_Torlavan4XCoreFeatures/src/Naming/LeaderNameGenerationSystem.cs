using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Naming;

/// <summary>
/// Names each leader that has a naming profile but no name yet, as
/// <see cref="NamingService.EnsureLeaderDisplayName"/> does, so new leaders have their names before
/// any screen asks for them.
/// </summary>
[ModSystem(group: SystemGroup.Simulation)]
public sealed class LeaderNameGenerationSystem : ISystem
{
    private readonly IGameRegistry _registry;

    public LeaderNameGenerationSystem(IGameRegistry registry)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        var unnamed = new List<EntityId>();
        world.ForEach((EntityId id, ref LeaderComponent _, ref LeaderNamingProfileComponent _) =>
        {
            if (NamingService.ResolveName(world, id).Length == 0)
                unnamed.Add(id);
        });

        foreach (var id in unnamed)
            NamingService.EnsureLeaderDisplayName(world, _registry, id);
    }
}
