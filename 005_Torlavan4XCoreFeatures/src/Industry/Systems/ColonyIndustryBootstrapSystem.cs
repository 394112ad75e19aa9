/*
 * Each update gives every colony entity without a ColonyIndustryCapacityComponent a starting
 * capacity from ColonyIndustryStartingLayout. Capacities are computed inside ForEach but set only
 * in a second loop afterwards.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Industry.Systems;

[ModSystem(SystemGroup.Universe)]
public sealed class ColonyIndustryBootstrapSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Built fresh each update and holds each id with its computed capacity.
        var toAdd = new List<(EntityId Id, ColonyIndustryCapacityComponent Capacity)>();
        world.ForEach((EntityId id, ref ColonyComponent _) =>
        {
            var entity = world.GetEntity(id);
            if (entity == null)
                return;

            // A colony that already has capacity is never recomputed, so a layout is applied once.
            if (entity.Has<ColonyIndustryCapacityComponent>())
                return;

            // No seed request is read here, so the layout follows the owner race's starting level.
            toAdd.Add((id, ColonyIndustryStartingLayout.CreateCapacity(world, entity, hasRequest: false, request: default)));
        });

        foreach (var (id, capacity) in toAdd)
        {
            // Looked up again after iteration; ids that no longer resolve are skipped.
            var entity = world.GetEntity(id);
            entity?.Set(capacity);
        }
    }
}
