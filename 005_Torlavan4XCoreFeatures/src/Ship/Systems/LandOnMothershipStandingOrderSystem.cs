/*
 * Each tick with positive elapsed time, this finds fleets that hold at least one standing order of
 * type 31 and asks the naval organization hierarchy to land them. Candidate fleets come from a
 * scan of FleetStandingOrder components. Each fleet must then resolve to an entity with
 * FleetComponent, must not have IgnoreStandingOrders set, and must contain at least one ship with
 * a nonzero mothership reference. Only then is NavalOrganizationHierarchy.LandAll called for it,
 * with the fleet's race. No state is kept between updates.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Issues a parasite land order through the naval organization hierarchy for fleets that
    /// carry a land-on-mothership standing order and contain a ship assigned to a mothership.
    /// </summary>
    [ModSystem(group: SystemGroup.Pipeline)]
    [RunPhase(SystemRunPhase.PreSim)]
    [RunOrder(7)]
    public sealed class LandOnMothershipStandingOrderSystem : ISystem
    {
        public void Update(IWorld world, GameTime time)
        {
            // A zero or negative step issues nothing, so landing requests are not sent while time
            // is not advancing.
            if (time.DeltaTime <= 0.0)
                return;

            // Keys are fleet ids, so a fleet with several matching orders appears once and gets at
            // most one LandAll call per update.
            Dictionary<long, int> bestByFleet = new Dictionary<long, int>();
            world.ForEach((EntityId _, ref FleetStandingOrder order) =>
            {
                if (order.StandingOrderType != 31)
                    return;

                int currentBest;
                // Ties on OrderIndex keep the first order seen.
                if (bestByFleet.TryGetValue(order.FleetEntityId, out currentBest)
                    && order.OrderIndex >= currentBest)
                    return;

                bestByFleet[order.FleetEntityId] = order.OrderIndex;
            });

            if (bestByFleet.Count == 0)
                return;

            foreach (long fleetId in bestByFleet.Keys)
            {
                // A fleet id can fail to resolve or lack FleetComponent; such fleets are skipped
                // rather than failing the update.
                IEntityRef fleetRef = world.GetEntity(new EntityId(fleetId));
                if (fleetRef == null || !fleetRef.Has<FleetComponent>())
                    continue;

                ref readonly FleetComponent fleet = ref fleetRef.Get<FleetComponent>();
                if (fleet.IgnoreStandingOrders)
                    continue;

                // A fleet with no ship tied to a mothership has nothing to land, so no call is
                // made for it.
                if (!FleetHasAssignableParasite(world, fleetId))
                    continue;

                NavalOrganizationSelection fleetSel = new NavalOrganizationSelection(
                    NavalOrganizationNodeType.Fleet,
                    new EntityId(fleetId));

                NavalOrganizationHierarchy.LandAll(
                    world,
                    new EntityId(fleet.RaceEntityId),
                    fleetSel);
            }
        }

        private static bool FleetHasAssignableParasite(IWorld world, long fleetId)
        {
            bool found = false;
            // Every ship carrying both refs is visited, and a single match is enough because later
            // ships never reset the flag.
            world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef, ref ShipMothershipRef mothershipRef) =>
            {
                if (fleetRef.FleetEntityId == fleetId && mothershipRef.MothershipEntityId != 0L)
                    found = true;
            });
            return found;
        }
    }
}
