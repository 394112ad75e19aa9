/*
 * Deletes fleets whose ships are all destroyed. It first sorts every fleet reference into a live
 * set and a destroyed set. It then removes each fleet that has a destroyed ship, no live ship and
 * no shipyard task.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Removes fleet entities that no longer have any live ships and have no active
/// shipyard task keeping fleet mode stable.
/// </summary>
[RunInterval(2.0)]
[RunOrder(10)]
public sealed class EmptyFleetCleanupSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var liveFleetIds = new HashSet<long>();
        var fleetsWithDestroyedShips = new HashSet<long>();
        world.ForEach<ShipFleetRef, ShipInstance>((_, ref fleetRef, ref ship) =>
        {
            // Ships with no positive fleet id belong to no fleet and are ignored.
            if (fleetRef.FleetEntityId <= 0)
                return;

            if (ship.Destroyed)
                fleetsWithDestroyedShips.Add(fleetRef.FleetEntityId);
            else
                liveFleetIds.Add(fleetRef.FleetEntityId);
        });

        var toRemove = new List<EntityId>();
        world.ForEach<FleetComponent>((fleetId, ref _) =>
        {
            if (liveFleetIds.Contains(fleetId.Id))
                return;

            // A fleet that no ship references at all is kept; only fleets that have lost ships are
            // removed.
            if (!fleetsWithDestroyedShips.Contains(fleetId.Id))
                return;

            if (NavalOrganizationQueries.HasShipyardTaskForFleet(world, fleetId))
                return;

            toRemove.Add(fleetId);
        });

        // Removal runs after the FleetComponent query has finished, which keeps entity removal out
        // of its callback.
        for (var i = 0; i < toRemove.Count; i++)
            NavalOrganizationService.RemoveEmptyFleet(world, toRemove[i]);
    }
}
