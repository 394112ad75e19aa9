/*
 * Works out how long a fleet spends shuttling cargo at a waypoint. It first scans the waypoint's
 * actions to see whether any loading, unloading or colonist work is ordered. Then, for each ship
 * in the fleet, it turns that work into a delay using the CargoCapacityCalculator space figures
 * and the colonist cargo. Each ship's delay is divided by its shuttle strength at the body and
 * raised when maintenance supplies are short. The largest delay of any ship in the fleet is
 * returned.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Calculates the shuttle delay for a fleet waypoint with cargo actions.
/// The delay is the largest per-ship cargo workload, divided by that ship's shuttle strength.
/// </summary>
public static class CargoDelayCalculator
{
    public static double ComputeDelay(
        IWorld world,
        EntityId fleetId,
        EntityId waypointId,
        long bodyEntityId)
    {
        var hasLoadAction = false;
        var hasUnloadAction = false;
        var hasColonistLoad = false;
        var hasColonistUnload = false;

        // Actions are matched to the waypoint on the raw Id only.
        world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId != waypointId.Id)
                return;

            // Load and unload flags are taken only from actions in the Cargo category; the
            // colonist flags below are set from action types 6 and 7 whatever their category.
            if (ActionDefinition.GetCategory(action.ActionType) == ActionCategory.Cargo)
            {
                var actionType = action.ActionType;
                if (IsLoadAction(actionType)) hasLoadAction = true;
                if (IsUnloadAction(actionType)) hasUnloadAction = true;
            }

            if (action.ActionType == 6) hasColonistLoad = true;
            if (action.ActionType == 7) hasColonistUnload = true;
        });

        // With none of the four flags set, the method returns 0 without looking at any ship.
        if (!hasLoadAction && !hasUnloadAction && !hasColonistLoad && !hasColonistUnload)
            return 0.0;

        // The body id is treated as a colony id with generation 0 for the shuttle strength lookup.
        var colonyId = new EntityId(bodyEntityId, 0);
        var fleetDelay = 0.0;

        world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
                return;

            var delay = 0.0;
            var shipEntity = world.GetEntity(shipId);
            if (shipEntity is null)
                return;

            // Loading is charged on the space still free: 1,000 free cargo points add 20,000.
            if (hasLoadAction)
                delay += CargoCapacityCalculator.FreeSpace(world, shipId) * 20.0;

            if (hasUnloadAction)
            {
                // CalculateMineralSpace already doubles the mineral amount, so 100 units of
                // minerals add 400 here.
                delay += CargoCapacityCalculator.CalculateMineralSpace(world, shipId) * 2.0;
                delay += CargoCapacityCalculator.CalculateInstallationSpace(world, shipId);
                delay += CargoCapacityCalculator.CalculateComponentSpace(world, shipId);
            }

            if (shipEntity.Has<ColonistCargoComponent>())
            {
                var colonistCargo = shipEntity.Get<ColonistCargoComponent>();
                if (hasColonistLoad)
                {
                    // Loading colonists is charged on the free colonist capacity; unloading them
                    // is charged on the current load. Both cost 10 per unit.
                    var freeColonistSpace = colonistCargo.Capacity - colonistCargo.CurrentLoad;
                    delay += freeColonistSpace * 10.0;
                }
                if (hasColonistUnload)
                {
                    delay += colonistCargo.CurrentLoad * 10.0;
                }
            }

            // A ship with no workload is skipped, so it cannot affect the fleet's largest delay.
            if (delay <= 0.0)
                return;

            var shuttleStrength = CargoShuttleCheck.GetShuttleStrength(world, shipId, colonyId);
            // A shuttle strength of zero or less leaves the delay undivided.
            if (shuttleStrength > 0)
                delay /= shuttleStrength;

            if (shipEntity.Has<ShipResources>() && shipEntity.Has<ShipClassRef>())
            {
                var shipResources = shipEntity.Get<ShipResources>();
                var classRef = shipEntity.Get<ShipClassRef>();
                var classEntity = world.GetEntity(NormalizeEntityId(classRef.ClassEntityId));
                if (classEntity is not null && classEntity.Has<ShipClassStats>())
                {
                    double mspStored = classEntity.Get<ShipClassStats>().MSPStored;
                    // A ship with fewer maintenance supply points than its class stores has its
                    // delay scaled up in proportion. For example, 1,000 stored and 250 current
                    // gives a factor of 4. A ship with zero points is not scaled.
                    if (mspStored > 0 && shipResources.MaintSupplyPoints > 0
                        && shipResources.MaintSupplyPoints < mspStored)
                        delay *= mspStored / shipResources.MaintSupplyPoints;
                }
            }

            if (delay > fleetDelay) fleetDelay = delay;
        });

        return fleetDelay;
    }

    /// <summary>
    /// Only consulted for Cargo-category actions; any type listed here sets the load flag.
    /// </summary>
    private static bool IsLoadAction(int actionType)
        => actionType == 90 || actionType == 92 || actionType == 94
            || actionType == 96 || actionType == 155
            || actionType == 146 || actionType == 150
            || actionType == 151 || actionType == 152
            || actionType == 153 || actionType == 154;

    /// <summary>
    /// Only consulted for Cargo-category actions; any type listed here sets the unload flag.
    /// </summary>
    private static bool IsUnloadAction(int actionType)
        => actionType == 91 || actionType == 93 || actionType == 95
            || actionType == 54 || actionType == 97 || actionType == 156;

    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    private static EntityId NormalizeEntityId(long entityId)
        => entityId <= 0 ? EntityId.Invalid : new EntityId(entityId, 0);
}
