using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Industry.Systems;

/// <summary>
/// Once a tick, gives each colony entity that lacks a ColonyOrdnanceStockpile the default
/// stockpile. Colonies that already have one are never touched.
/// </summary>
[ModSystem(SystemGroup.Universe)]
[RunOrder(-86)]
public sealed class ColonyOrdnanceStockpileBootstrapSystem : ISystem
{
    private readonly List<EntityId> _missingColonyIds = new();

    public void Update(IWorld world, GameTime time)
    {
        // The buffer is a reused field, so it must be cleared each tick or stale ids would be set
        // again.
        _missingColonyIds.Clear();
        world.ForEach((EntityId colonyId, ref ColonyComponent _) =>
        {
            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null || colonyEntity.Has<ColonyOrdnanceStockpile>())
                return;

            _missingColonyIds.Add(colonyId);
        });

        // Components are set only after ForEach has finished, so the set being iterated is not
        // changed during the walk.
        for (var index = 0; index < _missingColonyIds.Count; index++)
        {
            world.GetEntity(_missingColonyIds[index])
                ?.Set(ColonyOrdnanceStockpile.CreateDefault());
        }
    }
}
