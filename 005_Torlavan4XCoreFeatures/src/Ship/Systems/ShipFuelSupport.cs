/*
 * Builds a per-ship fuel snapshot by joining a ship's own components with its class's design and
 * stats, and answers fleet-level questions about waypoints and delays. TryResolveFuelProfile is
 * the one place that turns raw components into a ShipFuelProfile. CollectFleetShipProfiles and
 * ShipFuelProfileCache both call it. The three waypoint queries each scan every FleetWaypoint in
 * the world and match the fleet by its numeric id. ShipFuelProfileCache keeps class-derived values
 * between calls but re-reads per-ship values on each hit, and it flushes only when MaybeFlush is
 * called.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Resolved per-ship fuel data, shared by the fuel profile resolution
    /// and fleet-level delay helpers.
    /// </summary>
    internal readonly struct ShipFuelProfile
    {
        public EntityId ShipId { get; }
        public double Fuel { get; }
        public double FuelCapacity { get; }
        public double EnginePower { get; }
        public double FuelEfficiency { get; }
        public double MaxSpeed { get; }
        public double RefuellingRate { get; }
        public double MinimumFuel { get; }
        public double TotalSize { get; }
        /// <summary>
        /// Defaults to 5 when the ship has no RefuelPriority component.
        /// </summary>
        public int ShipRefuelPriority { get; }
        /// <summary>
        /// A class priority of 0 is stored as 5, so 0 never reaches consumers.
        /// </summary>
        public int ClassRefuelPriority { get; }
        public AutoRefuelModeKind AutoRefuelMode { get; }
        /// <summary>
        /// Raw id of the ship's sub-fleet, or 0 when the ship has no ShipSubFleetRef.
        /// </summary>
        public long SubFleetEntityId { get; }
        public bool Commercial { get; }
        public bool Tanker { get; }
        /// <summary>
        /// True only when a ShipMaintenanceState exists and its OverhaulFactor is below 1.0.
        /// </summary>
        public bool InOverhaul { get; }

        public ShipFuelProfile(
            EntityId shipId,
            double fuel,
            double fuelCapacity,
            double enginePower,
            double fuelEfficiency,
            double maxSpeed,
            double refuellingRate,
            double minimumFuel,
            double totalSize,
            int shipRefuelPriority,
            int classRefuelPriority,
            AutoRefuelModeKind autoRefuelMode,
            long subFleetEntityId,
            bool commercial,
            bool tanker,
            bool inOverhaul)
        {
            ShipId = shipId;
            Fuel = fuel;
            FuelCapacity = fuelCapacity;
            EnginePower = enginePower;
            FuelEfficiency = fuelEfficiency;
            MaxSpeed = maxSpeed;
            RefuellingRate = refuellingRate;
            MinimumFuel = minimumFuel;
            TotalSize = totalSize;
            ShipRefuelPriority = shipRefuelPriority;
            ClassRefuelPriority = classRefuelPriority;
            AutoRefuelMode = autoRefuelMode;
            SubFleetEntityId = subFleetEntityId;
            Commercial = commercial;
            Tanker = tanker;
            InOverhaul = inOverhaul;
        }
    }

    /// <summary>
    /// Static helpers shared by fuel and harvest systems. None of them keep state between calls.
    /// </summary>
    internal static class ShipFuelSupport
    {
        /// <summary>
        /// Returns false, leaving profile at its default, unless the ship has both ShipClassRef and
        /// ShipResources and its class entity has both ShipClass and ShipClassStats. Fuel comes
        /// from the ship, while capacity, power, efficiency, speed, refuelling rate, minimum fuel
        /// and size come from the class.
        /// </summary>
        public static bool TryResolveFuelProfile(
            IWorld world,
            IEntityRef shipEntity,
            out ShipFuelProfile profile)
        {
            profile = default;
            if (!shipEntity.Has<ShipClassRef>() || !shipEntity.Has<ShipResources>())
                return false;

            var classRef = shipEntity.Get<ShipClassRef>();
            // A class id of 0 or below normalizes to Invalid and ends resolution here.
            var classId = NormalizeEntityId(classRef.ClassEntityId);
            if (classId == EntityId.Invalid)
                return false;

            var classEntity = world.GetEntity(classId);
            if (classEntity == null ||
                !classEntity.Has<ShipClass>() ||
                !classEntity.Has<ShipClassStats>())
                return false;

            var shipClass = classEntity.Get<ShipClass>();
            var stats = classEntity.Get<ShipClassStats>();
            var resources = shipEntity.Get<ShipResources>();

            var shipPriority = shipEntity.Has<RefuelPriority>()
                ? shipEntity.Get<RefuelPriority>().Priority
                : 5;

            // A missing AutoRefuelMode becomes raw value 0, which is then cast to the enum.
            var modeRaw = shipEntity.Has<AutoRefuelMode>()
                ? (int)shipEntity.Get<AutoRefuelMode>().Mode
                : 0;
            var autoRefuelMode = (AutoRefuelModeKind)modeRaw;

            var subFleetEntityId = shipEntity.Has<ShipSubFleetRef>()
                ? shipEntity.Get<ShipSubFleetRef>().SubFleetEntityId
                : 0L;

            var inOverhaul = shipEntity.Has<ShipMaintenanceState>() &&
                             shipEntity.Get<ShipMaintenanceState>().OverhaulFactor < 1.0;

            // The per-ship defaults here (priority 5, mode 0, sub-fleet 0, overhaul test) are
            // repeated in ShipFuelProfileCache.WithCurrentShipState, and both must change
            // together.
            profile = new ShipFuelProfile(
                shipEntity.Id,
                resources.Fuel,
                stats.FuelCapacity,
                stats.TotalEnginePower,
                stats.FuelEfficiency,
                stats.Speed,
                stats.RefuellingRate,
                stats.MinimumFuel,
                shipClass.TotalSize,
                shipPriority,
                shipClass.RefuelPriority == 0 ? 5 : shipClass.RefuelPriority,
                autoRefuelMode,
                subFleetEntityId,
                shipClass.Commercial,
                shipClass.Tanker,
                inOverhaul);
            return true;
        }

        /// <summary>
        /// Empties the caller-owned list and then fills it with one profile per ship whose
        /// ShipFleetRef points at the fleet. Ships whose profile cannot be resolved are left out
        /// silently, so the list can be shorter than the fleet.
        /// </summary>
        public static void CollectFleetShipProfiles(
            IWorld world,
            EntityId fleetId,
            List<ShipFuelProfile> shipProfiles)
        {
            shipProfiles.Clear();
            var fleetEntityId = fleetId.Id;
            world.ForEach<ShipFleetRef>((shipId, ref shipFleet) =>
            {
                // Only the numeric part of fleetId is compared, since FleetEntityId is matched
                // against fleetId.Id.
                if (shipFleet.FleetEntityId != fleetEntityId)
                    return;

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity != null && TryResolveFuelProfile(world, shipEntity, out var profile))
                {
                    shipProfiles.Add(profile);
                }
            });
        }

        /// <summary>
        /// True when any waypoint of the fleet has OrderIndex 0 or above. Negative indexes do not
        /// count as waypoints.
        /// </summary>
        public static bool HasWaypoint(IWorld world, EntityId fleetId)
        {
            var hasWaypoint = false;
            var fleetEntityId = fleetId.Id;
            world.ForEach<FleetWaypoint>((_, ref waypoint) =>
            {
                // The scan cannot stop early, so once a match is found the flag just ignores the
                // remaining waypoints.
                if (!hasWaypoint &&
                    waypoint.FleetEntityId == fleetEntityId &&
                    waypoint.OrderIndex >= 0)
                {
                    hasWaypoint = true;
                }
            });
            return hasWaypoint;
        }

        /// <summary>
        /// Picks the fleet's waypoint with the lowest OrderIndex, keeping the first one seen on
        /// ties, and reports a cargo delay only if that waypoint's entity has CargoDelayState.
        /// Example: waypoints with indexes 2 and 0 select index 0, and delays on index 2 are
        /// ignored.
        /// </summary>
        public static bool IsInCargoDelay(IWorld world, EntityId fleetId)
        {
            var fleetEntityId = fleetId.Id;
            // A waypoint whose OrderIndex is int.MaxValue can never beat this starting value, so
            // it is never selected.
            var bestOrderIndex = int.MaxValue;
            var bestWaypointId = EntityId.Invalid;

            world.ForEach<FleetWaypoint>((wpId, ref wp) =>
            {
                if (wp.FleetEntityId != fleetEntityId)
                    return;
                if (wp.OrderIndex < bestOrderIndex)
                {
                    bestOrderIndex = wp.OrderIndex;
                    bestWaypointId = wpId;
                }
            });

            if (bestWaypointId == EntityId.Invalid)
                return false;

            var bestEntity = world.GetEntity(bestWaypointId);
            return bestEntity != null && bestEntity.Has<CargoDelayState>();
        }

        /// <summary>
        /// Uses the same lowest-OrderIndex selection as IsInCargoDelay but copies the waypoint
        /// struct and tests its OrderDelayRemaining. found separates "no waypoint" from a selected
        /// waypoint with default fields.
        /// </summary>
        public static bool IsInOrderDelay(IWorld world, EntityId fleetId)
        {
            var fleetEntityId = fleetId.Id;
            var bestOrderIndex = int.MaxValue;
            FleetWaypoint bestWaypoint = default;
            var found = false;

            world.ForEach<FleetWaypoint>((_, ref wp) =>
            {
                if (wp.FleetEntityId != fleetEntityId)
                    return;
                if (wp.OrderIndex < bestOrderIndex)
                {
                    bestOrderIndex = wp.OrderIndex;
                    bestWaypoint = wp;
                    found = true;
                }
            });

            return found && bestWaypoint.OrderDelayRemaining > 0;
        }

        /// <summary>
        /// Positive raw ids become an EntityId with a second part of 0. Zero and negative ids
        /// become Invalid, which callers use as their "no reference" test.
        /// </summary>
        public static EntityId NormalizeEntityId(long entityId)
        {
            return entityId > 0
                ? new EntityId(entityId, 0)
                : EntityId.Invalid;
        }
    }

    /// <summary>
    /// Caches resolved ShipFuelProfile data per ship, avoiding redundant
    /// class ref + stats resolution on every fleet refuel evaluation.
    /// The cache is flushed periodically (every configurable time interval)
    /// since class designs change rarely.
    /// </summary>
    internal sealed class ShipFuelProfileCache
    {
        /// <summary>
        /// Keyed by the raw long ship id passed to TryGetOrResolve, not by a normalized EntityId.
        /// </summary>
        private readonly Dictionary<long, ShipFuelProfile> _cache = new();
        /// <summary>
        /// Starting at double.MinValue makes the first MaybeFlush call always clear the cache and
        /// set the baseline.
        /// </summary>
        private double _lastFlushSimTime = double.MinValue;
        private readonly double _flushIntervalSeconds;

        /// <summary>
        /// The default is 864000 seconds. Example: after a flush at time 0, the next call at 864000
        /// or later clears the cache again.
        /// </summary>
        public ShipFuelProfileCache(double flushIntervalSeconds = 10.0 * 86400.0) // default 10 days
        {
            _flushIntervalSeconds = flushIntervalSeconds;
        }

        /// <summary>
        /// Flush the cache if the simulation time has advanced past the interval.
        /// Call once per tick before processing fleets.
        /// </summary>
        public void MaybeFlush(double simTime)
        {
            if (simTime - _lastFlushSimTime >= _flushIntervalSeconds)
            {
                _cache.Clear();
                _lastFlushSimTime = simTime;
            }
        }

        /// <summary>
        /// Get or resolve a cached profile for a ship.
        /// </summary>
        public bool TryGetOrResolve(
            IWorld world,
            long shipId,
            out ShipFuelProfile profile)
        {
            // Cached profiles keep class data for up to one interval; per-ship state such as Fuel is
            // read fresh on each call, and failed resolutions are retried each call.
            var shipEntity = world.GetEntity(ShipFuelSupport.NormalizeEntityId(shipId));
            // The ShipResources check guards the Get inside WithCurrentShipState. Without it, the
            // code falls through to a full resolve, which also fails without ShipResources.
            if (_cache.TryGetValue(shipId, out var cached) &&
                shipEntity != null && shipEntity.Has<ShipResources>())
            {
                profile = WithCurrentShipState(cached, shipEntity);
                return true;
            }

            if (shipEntity != null && ShipFuelSupport.TryResolveFuelProfile(world, shipEntity, out profile))
            {
                // Only successful resolutions are stored, and an existing entry is overwritten.
                _cache[shipId] = profile;
                return true;
            }

            profile = default;
            return false;
        }

        /// <summary>
        /// Combines cached class values with fresh per-ship Fuel, ship priority, auto-refuel mode,
        /// sub-fleet and overhaul flag, using the same defaults as TryResolveFuelProfile.
        /// ClassRefuelPriority and the Commercial and Tanker flags stay as cached until the next
        /// flush.
        /// </summary>
        private static ShipFuelProfile WithCurrentShipState(ShipFuelProfile cached, IEntityRef shipEntity)
        {
            var shipPriority = shipEntity.Has<RefuelPriority>()
                ? shipEntity.Get<RefuelPriority>().Priority
                : 5;
            var modeRaw = shipEntity.Has<AutoRefuelMode>()
                ? (int)shipEntity.Get<AutoRefuelMode>().Mode
                : 0;
            var subFleetEntityId = shipEntity.Has<ShipSubFleetRef>()
                ? shipEntity.Get<ShipSubFleetRef>().SubFleetEntityId
                : 0L;
            var inOverhaul = shipEntity.Has<ShipMaintenanceState>() &&
                             shipEntity.Get<ShipMaintenanceState>().OverhaulFactor < 1.0;
            return new ShipFuelProfile(
                cached.ShipId,
                shipEntity.Get<ShipResources>().Fuel,
                cached.FuelCapacity,
                cached.EnginePower,
                cached.FuelEfficiency,
                cached.MaxSpeed,
                cached.RefuellingRate,
                cached.MinimumFuel,
                cached.TotalSize,
                shipPriority,
                cached.ClassRefuelPriority,
                (AutoRefuelModeKind)modeRaw,
                subFleetEntityId,
                cached.Commercial,
                cached.Tanker,
                inOverhaul);
        }
    }
}
