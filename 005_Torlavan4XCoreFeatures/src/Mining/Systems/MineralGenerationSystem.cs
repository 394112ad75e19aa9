using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Each tick, rolls the mineral deposits of bodies that appeared without any (see
/// MineralGenerationRules).
/// </summary>
[ModSystem(SystemGroup.Simulation)]
public sealed class MineralGenerationSystem : ISystem
{
    private readonly IGameRegistry _registry;

    public MineralGenerationSystem(IGameRegistry registry)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        MineralGenerationRules.GenerateAllPendingDeposits(world, _registry);
    }
}
