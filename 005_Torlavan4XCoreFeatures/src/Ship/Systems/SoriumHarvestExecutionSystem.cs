/*
 * Each tick, turns Sorium from gas-giant deposits into fuel for every ship whose class has a
 * positive Sorium harvest rate and whose fleet is at a harvestable body. Update first rebuilds two
 * lookups, body to Sorium deposit and the list of ship ids. It then walks the ships, finds each
 * fleet's body by orbit or by matching position, draws Sorium scaled by rate, elapsed time and
 * deposit accessibility, and stores the resulting fuel up to capacity. Fuel that does not fit
 * becomes wealth income for the owning race. A per-ship flag follows the 90%-full mark so that a
 * warning event is published once each time the tank crosses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Converts mined gas-giant Sorium into FF fuel for harvester ships each tick.
    /// Consumes Sorium from gas giant deposits according to the class harvest throughput setting.
    /// </summary>
    [ModSystem(SystemGroup.Mechanics)]
    [RunPhase(SystemRunPhase.PostOrders)]
    [RunOrder(15)]
    public sealed class SoriumHarvestExecutionSystem : ISystem
    {
        /// <summary>
        /// Looked up through the industry templates to get the numeric handle that deposits use for
        /// their MineralId.
        /// </summary>
        private const string SoriumResourceId = "p4x.sorium";
        /// <summary>
        /// One unit of Sorium yields 2000 fuel, and harvest rates divided by this value give Sorium
        /// per year.
        /// </summary>
        private const double FuelPerSorium = 2000.0;
        private const double SecondsPerYear = 86400.0 * 365.0;
        /// <summary>
        /// Wealth gained per unit of fuel that did not fit in the tank.
        /// </summary>
        private const double ExcessFuelToWealthRate = 0.00002;
        private const double HarvesterWarningThreshold = 0.90;
        /// <summary>
        /// Allowed gap on each of X and Y separately when matching a fleet position to a body
        /// position.
        /// </summary>
        private const double FleetPositionToleranceKm = 0.01;

        private readonly IndustryTemplateProvider _templates;
        /// <summary>
        /// Rebuilt on every Update. If a body has several Sorium deposits, the last one seen in
        /// ForEach order is kept.
        /// </summary>
        private readonly Dictionary<EntityId, EntityId> _soriumDepositsByBody = new();
        /// <summary>
        /// Ship ids are gathered first and processed afterwards in a plain loop, so the per-ship
        /// work, which sets components and reads other entities, runs outside any ForEach.
        /// </summary>
        private readonly List<EntityId> _shipIds = new();
        private readonly IEventBus? _eventBus;
        /// <summary>
        /// Stays -1 until the template lookup succeeds, and the lookup is retried each tick while
        /// it is negative.
        /// </summary>
        private int _soriumHandle = -1;

        public SoriumHarvestExecutionSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null)
        {
            ArgumentNullException.ThrowIfNull(templates);
            _templates = templates;
            _eventBus = eventBus;
        }

        public void Update(IWorld world, GameTime time)
        {
            // A zero or negative time step does nothing, not even a rebuild of the lookups.
            if (time.DeltaTime <= 0)
                return;

            if (_soriumHandle < 0)
                _soriumHandle = _templates.GetResourceHandle(SoriumResourceId);
            if (_soriumHandle < 0)
                return;

            BuildSoriumDepositLookup(world);
            CollectShipIds(world);

            for (var index = 0; index < _shipIds.Count; index++)
            {
                var shipId = _shipIds[index];
                var shipEntity = world.GetEntity(shipId);
                if (shipEntity == null)
                    continue;

                // CollectShipIds only gathers entities with ShipInstance, so this Get has a
                // component to read.
                ref var instance = ref shipEntity.Get<ShipInstance>();
                if (instance.Destroyed)
                    continue;

                if (!ShipFuelSupport.TryResolveFuelProfile(world, shipEntity, out var profile))
                    continue;

                // The class is resolved again here because SoriumHarvestRate is not part of
                // ShipFuelProfile.
                var classEntityId = ShipFuelSupport.NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId);
                var classEntity = world.GetEntity(classEntityId);
                if (classEntity == null || !classEntity.Has<ShipClassStats>())
                    continue;

                var harvestRatePerYear = Math.Max(0.0, classEntity.Get<ShipClassStats>().SoriumHarvestRate);
                if (harvestRatePerYear <= 0)
                    continue;

                ref readonly var fleetRef = ref shipEntity.Get<ShipFleetRef>();
                if (!TryResolveHarvestBody(world, fleetRef, out var fleetEntity, out var bodyEntity))
                    continue;

                // Each skip after the body is found calls ResetHarvesterWarning, so a ship that
                // stops harvesting can be warned again on a later crossing once its fuel is at or
                // below 90%.
                if (!IsHarvestableBodyType(bodyEntity.Get<CelestialBodyComponent>().Type))
                {
                    ResetHarvesterWarning(shipEntity, profile.FuelCapacity, profile.Fuel);
                    continue;
                }

                // The key is normalized the same way as in BuildSoriumDepositLookup so that the
                // two ids match.
                var bodyId = NormalizeEntityId(bodyEntity.Id);
                if (!_soriumDepositsByBody.TryGetValue(bodyId, out var depositId))
                {
                    ResetHarvesterWarning(shipEntity, profile.FuelCapacity, profile.Fuel);
                    continue;
                }

                var depositEntity = world.GetEntity(depositId);
                if (depositEntity == null || !depositEntity.Has<MineralDepositComponent>())
                {
                    ResetHarvesterWarning(shipEntity, profile.FuelCapacity, profile.Fuel);
                    continue;
                }

                ref var deposit = ref depositEntity.Get<MineralDepositComponent>();
                var availableSorium = Math.Max(0.0, deposit.CurrentAmount);
                if (availableSorium <= 0)
                {
                    ResetHarvesterWarning(shipEntity, profile.FuelCapacity, profile.Fuel);
                    continue;
                }

                // Example: a rate of 100000 per year gives 50 Sorium per year, and a one-day step
                // (86400 s, 1/365 of a year) requests about 0.137 Sorium. With accessibility 0.5
                // that is about 0.0685 Sorium, or about 137 fuel.
                var requestedSorium = harvestRatePerYear / FuelPerSorium * (time.DeltaTime / SecondsPerYear);
                requestedSorium *= Math.Max(0.0, deposit.Accessibility);
                var harvestedSorium = Math.Min(requestedSorium, availableSorium);
                if (harvestedSorium <= 0)
                {
                    ResetHarvesterWarning(shipEntity, profile.FuelCapacity, profile.Fuel);
                    continue;
                }

                var harvestedFuel = harvestedSorium * FuelPerSorium;
                var fuelBefore = profile.Fuel;
                ref var resources = ref shipEntity.Get<ShipResources>();
                // Uses the live fuel value. If fuel already exceeds capacity, the remaining space
                // is 0 and all harvested fuel becomes excess. Example: capacity 1000 and fuel 950
                // with 137 harvested stores 50 and leaves 87 as excess.
                var capacityRemaining = Math.Max(0.0, profile.FuelCapacity - resources.Fuel);
                var storedFuel = Math.Min(harvestedFuel, capacityRemaining);
                var excessFuel = Math.Max(0.0, harvestedFuel - storedFuel);

                if (storedFuel > 0)
                    resources.Fuel += storedFuel;

                if (excessFuel > 0)
                {
                    // The race comes from the fleet first, with the ship's own race as a fallback
                    // when the fleet has none.
                    var raceId = ShipFuelSupport.NormalizeEntityId(fleetEntity.Get<FleetComponent>().RaceEntityId);
                    if (raceId == EntityId.Invalid && shipEntity.Has<ShipInstance>())
                        raceId = ShipFuelSupport.NormalizeEntityId(shipEntity.Get<ShipInstance>().RaceEntityId);

                    AddExcessFuelWealth(world, raceId, excessFuel, time.TotalTime);
                }

                // The deposit loses the whole harvested amount, including the share that was
                // turned into wealth.
                deposit.CurrentAmount = Math.Max(0.0, deposit.CurrentAmount - harvestedSorium);
                UpdateHarvesterWarning(world, shipEntity, fleetEntity, profile, fuelBefore, resources.Fuel, time.TotalTime);
            }
        }

        /// <summary>
        /// Maps each body to its Sorium deposit entity, skipping other minerals and deposits whose
        /// body id is not positive.
        /// </summary>
        private void BuildSoriumDepositLookup(IWorld world)
        {
            _soriumDepositsByBody.Clear();

            world.ForEach<MineralDepositComponent>((id, ref deposit) =>
            {
                if (deposit.MineralId != _soriumHandle)
                    return;

                var bodyId = NormalizeEntityId(deposit.BodyId);
                if (bodyId == EntityId.Invalid)
                    return;

                _soriumDepositsByBody[bodyId] = id;
            });
        }

        /// <summary>
        /// Only entities carrying ShipInstance, ShipClassRef and ShipFleetRef together are
        /// collected.
        /// </summary>
        private void CollectShipIds(IWorld world)
        {
            _shipIds.Clear();

            world.ForEach<ShipInstance, ShipClassRef, ShipFleetRef>((shipId, ref _, ref __, ref ___) =>
            {
                _shipIds.Add(shipId);
            });
        }

        /// <summary>
        /// Finds the fleet entity and the body it is at. The fleet's OrbitBodyId wins when it
        /// resolves to a celestial body. Otherwise the first body in the fleet's system within the
        /// per-axis tolerance of the fleet position is used. The outputs are null unless the method
        /// returns true.
        /// </summary>
        private static bool TryResolveHarvestBody(
            IWorld world,
            in ShipFleetRef fleetRef,
            out IEntityRef fleetEntity,
            out IEntityRef bodyEntity)
        {
            fleetEntity = null!;
            bodyEntity = null!;

            var fleetId = ShipFuelSupport.NormalizeEntityId(fleetRef.FleetEntityId);
            var fleetRefEntity = ResolveEntity(world, fleetId);
            if (fleetRefEntity == null || !fleetRefEntity.Has<FleetComponent>())
                return false;

            var fleet = fleetRefEntity.Get<FleetComponent>();
            var orbitBodyId = ShipFuelSupport.NormalizeEntityId(fleet.OrbitBodyId);
            if (orbitBodyId != EntityId.Invalid)
            {
                var orbitBodyEntity = ResolveEntity(world, orbitBodyId);
                if (orbitBodyEntity != null && orbitBodyEntity.Has<CelestialBodyComponent>())
                {
                    fleetEntity = fleetRefEntity;
                    bodyEntity = orbitBodyEntity;
                    return true;
                }
            }

            var fleetSystemId = ShipFuelSupport.NormalizeEntityId(fleet.SystemEntityId);
            if (fleetSystemId == EntityId.Invalid)
                return false;

            var fleetX = fleet.X;
            var fleetY = fleet.Y;
            // A PositionComponent on the fleet takes precedence over the X and Y stored in
            // FleetComponent.
            if (fleetRefEntity.Has<PositionComponent>())
            {
                var fleetPosition = fleetRefEntity.Get<PositionComponent>();
                fleetX = fleetPosition.X;
                fleetY = fleetPosition.Y;
            }

            var matchedBodyId = EntityId.Invalid;
            world.ForEach<CelestialBodyComponent, PositionComponent>((id, ref body, ref position) =>
            {
                if (matchedBodyId != EntityId.Invalid)
                    return;

                // A body counts as in the system only when its orbit chain reaches a star whose id
                // equals the fleet's SystemEntityId. This walk runs for every body each time a
                // ship reaches this fallback.
                if (ResolveSystemEntityId(world, id) != fleetSystemId)
                    return;

                // Example: a fleet at (100, 0) matches a body at (100.005, 0) but not one at
                // (100.02, 0).
                if (Math.Abs(position.X - fleetX) > FleetPositionToleranceKm
                    || Math.Abs(position.Y - fleetY) > FleetPositionToleranceKm)
                {
                    return;
                }

                matchedBodyId = NormalizeEntityId(id);
            });

            if (matchedBodyId == EntityId.Invalid)
                return false;

            var resolvedBodyEntity = ResolveEntity(world, matchedBodyId);
            if (resolvedBodyEntity == null || !resolvedBodyEntity.Has<CelestialBodyComponent>())
                return false;

            fleetEntity = fleetRefEntity;
            bodyEntity = resolvedBodyEntity;
            return true;
        }

        /// <summary>
        /// Follows OrbitComponent parents upward and returns the first parent that is a star.
        /// Example: moon, then gas giant, then star returns the star after two steps. Any break in
        /// the chain, such as a missing entity, missing orbit or parent id 0, gives Invalid, and so
        /// does a chain longer than 16 steps.
        /// </summary>
        private static EntityId ResolveSystemEntityId(IWorld world, EntityId entityId)
        {
            var currentId = NormalizeEntityId(entityId);
            if (currentId == EntityId.Invalid)
                return EntityId.Invalid;

            for (var depth = 0; depth < 16; depth++)
            {
                var current = ResolveEntity(world, currentId);
                if (current == null || !current.Has<OrbitComponent>())
                    return EntityId.Invalid;

                var orbit = current.Get<OrbitComponent>();
                var parentId = NormalizeEntityId(orbit.Parent);
                if (parentId == EntityId.Invalid)
                    return EntityId.Invalid;

                var parent = ResolveEntity(world, parentId);
                if (parent == null)
                    return EntityId.Invalid;

                if (parent.Has<CelestialBodyComponent>()
                    && parent.Get<CelestialBodyComponent>().Type == CelestialType.Star)
                {
                    return NormalizeEntityId(parent.Id);
                }

                currentId = NormalizeEntityId(parent.Id);
            }

            return EntityId.Invalid;
        }

        private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
        {
            return entityId == EntityId.Invalid ? null : world.GetEntity(entityId);
        }

        /// <summary>
        /// Rebuilds the id with a second part of 0 so that ids differing only there compare equal,
        /// and treats an id of 0 as Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(EntityId entityId)
        {
            return entityId != EntityId.Invalid && entityId.Id != 0
                ? new EntityId(entityId.Id, 0)
                : EntityId.Invalid;
        }

        /// <summary>
        /// Only gas giants and superjovians can be harvested. A fleet at any other body type skips
        /// the harvest.
        /// </summary>
        private static bool IsHarvestableBodyType(CelestialType bodyType)
        {
            return bodyType == CelestialType.GasGiant || bodyType == CelestialType.Superjovian;
        }

        private static void AddExcessFuelWealth(IWorld world, EntityId raceId, double excessFuel, double totalTime)
        {
            if (excessFuel <= 0)
                return;

            // No income is applied when no wealth entity can be obtained for the race.
            var wealthEntity = WealthEntityResolver.EnsureForRace(world, raceId);
            if (wealthEntity == null)
                return;

            // Example: 87 excess fuel times 0.00002 adds 0.00174 wealth.
            WealthLedger.ApplyIncome(
                wealthEntity,
                WealthUseCategory.ExcessFuelConversion,
                excessFuel * ExcessFuelToWealthRate,
                WealthLedger.ToTimestamp(totalTime));
        }

        /// <summary>
        /// Publishes a warning only when this tick's harvest moved fuel from at or below 90% of
        /// capacity to above it and the ship is not already flagged. Example: with capacity 1000,
        /// going from 880 to 910 warns, but going from 910 to 950 does not. The flag is set
        /// whenever fuel ends above the threshold, even if nothing was published, so later ticks
        /// stay quiet until fuel drops back to 900 or below.
        /// </summary>
        private void UpdateHarvesterWarning(
            IWorld world,
            IEntityRef shipEntity,
            IEntityRef fleetEntity,
            in ShipFuelProfile profile,
            double fuelBefore,
            double fuelAfter,
            double timestamp)
        {
            if (profile.FuelCapacity <= 0)
            {
                ResetHarvesterWarning(shipEntity, profile.FuelCapacity, fuelAfter);
                return;
            }

            // The warning state is created the first time a ship with positive capacity harvests.
            if (!shipEntity.Has<FuelWarningState>())
                shipEntity.Set(new FuelWarningState());

            ref var warning = ref shipEntity.Get<FuelWarningState>();
            var warningThreshold = profile.FuelCapacity * HarvesterWarningThreshold;
            if (fuelAfter <= warningThreshold)
            {
                warning.HarvesterNearlyFullWarned = false;
                return;
            }

            var crossedFullToParThreshold = fuelBefore <= warningThreshold && fuelAfter > warningThreshold;
            if (_eventBus != null && crossedFullToParThreshold && !warning.HarvesterNearlyFullWarned)
                PublishHarvesterWarning(world, shipEntity, fleetEntity, timestamp);

            warning.HarvesterNearlyFullWarned = true;
        }

        /// <summary>
        /// Clears the flag when fuel is at or below 90% or capacity is not positive. For a ship
        /// without the state, it only creates one, already flagged, when fuel is above 90%, so a
        /// ship that starts out nearly full is treated as already warned.
        /// </summary>
        private static void ResetHarvesterWarning(IEntityRef shipEntity, double fuelCapacity, double fuel)
        {
            if (!shipEntity.Has<FuelWarningState>())
            {
                if (fuelCapacity <= 0 || fuel <= fuelCapacity * HarvesterWarningThreshold)
                    return;

                shipEntity.Set(new FuelWarningState { HarvesterNearlyFullWarned = true });
                return;
            }

            ref var warning = ref shipEntity.Get<FuelWarningState>();
            if (fuelCapacity <= 0 || fuel <= fuelCapacity * HarvesterWarningThreshold)
                warning.HarvesterNearlyFullWarned = false;
        }

        private void PublishHarvesterWarning(
            IWorld world,
            IEntityRef shipEntity,
            IEntityRef fleetEntity,
            double timestamp)
        {
            if (_eventBus == null)
                return;

            var fleet = fleetEntity.Get<FleetComponent>();
            var raceId = ShipFuelSupport.NormalizeEntityId(fleet.RaceEntityId);
            if (raceId == EntityId.Invalid && shipEntity.Has<ShipInstance>())
                raceId = ShipFuelSupport.NormalizeEntityId(shipEntity.Get<ShipInstance>().RaceEntityId);

            // Message, race, system and position are taken from the fleet component, not from the
            // fleet's PositionComponent.
            var shipName = ResolveShipName(shipEntity);
            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = 114,
                Message = $"Fuel storage for harvester {shipName} is more than 90% full",
                RaceId = raceId,
                SystemId = ShipFuelSupport.NormalizeEntityId(fleet.SystemEntityId),
                PopulationId = EntityId.Invalid,
                CommanderId = EntityId.Invalid,
                FleetId = fleetEntity.Id,
                Category = EventCategory.Ship,
                X = fleet.X,
                Y = fleet.Y,
                IsSmOnly = false,
                Timestamp = timestamp,
                ToastAction = null,
                Persistent = false,
                NotificationLevel = "toast_warning",
                EventDescription = "Harvester Fuel Storage Nearly Full",
                DefaultBgColor = "#2a180f",
                DefaultFgColor = "#ffbf7f"
            });
        }

        /// <summary>
        /// Tries the custom name, then the ship instance name, then the metadata name, and uses the
        /// first that is not blank after trimming.
        /// </summary>
        private static string ResolveShipName(IEntityRef shipEntity)
        {
            if (shipEntity.Has<CustomNameComponent>())
            {
                var customName = shipEntity.Get<CustomNameComponent>().CustomName.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(customName))
                    return customName;
            }

            if (shipEntity.Has<ShipInstance>())
            {
                var instanceName = shipEntity.Get<ShipInstance>().ShipName.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(instanceName))
                    return instanceName;
            }

            if (shipEntity.Has<MetadataComponent>())
            {
                var metadataName = shipEntity.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(metadataName))
                    return metadataName;
            }

            // The last fallback uses the numeric part of the ship's id.
            return $"Ship {shipEntity.Id.Id}";
        }
    }
}
