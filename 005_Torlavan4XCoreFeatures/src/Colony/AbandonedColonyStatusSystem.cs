/*
 * Each frame, collects every entity that has both a colony and a population component, then calls
 * ColonyAbandonmentState.SyncAbandonedTag on each.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Colony;

/*
 * Syncs the abandoned tag of every populated colony through ColonyAbandonmentState.
 */
[ModSystem(SystemGroup.Economy)]
public sealed class AbandonedColonyStatusSystem : ISystem
{
    private readonly List<EntityId> _coloniesToSync = new List<EntityId>();

    public void Update(IWorld world, GameTime time)
    {
        // The ids are gathered during the ForEach, and the tags are synced only after that
        // iteration finishes.
        _coloniesToSync.Clear();
        world.ForEach((EntityId colonyId, ref ColonyComponent _, ref PopulationComponent __) =>
        {
            _coloniesToSync.Add(colonyId);
        });

        for (int i = 0; i < _coloniesToSync.Count; i++)
        {
            ColonyAbandonmentState.SyncAbandonedTag(world.GetEntity(_coloniesToSync[i]));
        }
    }
}
