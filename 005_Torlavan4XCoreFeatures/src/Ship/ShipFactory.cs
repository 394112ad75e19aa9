/*
 * Builds a ship entity from a ship class and puts it into a fleet. CreateShip normalizes the
 * incoming ids and bumps the class build counter to get a hull number. It then resolves a fleet,
 * either reusing the requested one or creating a new one under an admin command, and attaches the
 * ship's components, including optional colonist cargo. Finally it re-derives fleet speed and
 * links a mothership if one is found. Both class and fleet components are mutated through ref
 * access, so calling this has side effects beyond the new entity.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.SystemView;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Ship;

public static class ShipFactory
{
    /// <summary>
    /// Returns the new ship's id with generation 0. A null or missing class entity still yields a
    /// ship, with hull number 0 and zero MSP values.
    /// </summary>
    public static EntityId CreateShip(
        IWorld world,
        IGameRegistry? registry,
        EntityId raceEntityId,
        EntityId classEntityId,
        EntityId colonyEntityId,
        string shipName,
        double constructedGameTime,
        EntityId fleetEntityId = default,
        EntityId adminCommandEntityId = default)
    {
        ArgumentNullException.ThrowIfNull(world);

        // Every id is reduced to generation 0 before use, so a caller passing an id with a nonzero
        // generation still resolves the same entity.
        var normalizedRaceEntityId = NormalizeEntityId(raceEntityId);
        var normalizedClassEntityId = NormalizeEntityId(classEntityId);
        var normalizedColonyEntityId = NormalizeEntityId(colonyEntityId);
        var normalizedFleetEntityId = NormalizeEntityId(fleetEntityId);
        var normalizedAdminCommandEntityId = NormalizeEntityId(adminCommandEntityId);

        var shipClassEntity = world.GetEntity(normalizedClassEntityId);
        // The counter is incremented before the ship exists, so the first ship of a class gets
        // hull number 1.
        var hullNumber = IncrementTotalBuilt(shipClassEntity);
        var classMspRate = ResolveClassMspRate(shipClassEntity);
        // This already increments the chosen fleet's ShipCount, so the count is raised before the
        // ship's ShipFleetRef is attached.
        var resolvedFleetEntityId = ResolveFleetEntityId(
            world,
            registry,
            normalizedRaceEntityId,
            normalizedClassEntityId,
            normalizedColonyEntityId,
            shipName,
            normalizedFleetEntityId,
            normalizedAdminCommandEntityId);

        var shipEntity = world.CreateEntity();
        shipEntity.Set(new ShipInstance
        {
            ShipName = shipName,
            HullNumber = hullNumber,
            RaceEntityId = normalizedRaceEntityId.Id,
            SpeciesEntityId = normalizedRaceEntityId.Id,
            ConstructedGameTime = constructedGameTime,
            Destroyed = false
        });
        shipEntity.Set(new ShipClassRef { ClassEntityId = normalizedClassEntityId.Id });
        shipEntity.Set(new ShipFleetRef { FleetEntityId = resolvedFleetEntityId.Id });
        shipEntity.Set(new ShipMaintenanceState
        {
            State = ShipMaintenanceState.Normal,
            ClassMspRate = classMspRate,
            OverhaulFactor = 1.0,
            DamageCost = 0
        });
        shipEntity.Set(new ShipTrainingState { TFPoints = 0 });
        // The ship starts with the class's stored maintenance supply points, or 0 when the class
        // has no ShipClassStats.
        var classMspStored = shipClassEntity is not null && shipClassEntity.Has<ShipClassStats>()
            ? shipClassEntity.Get<ShipClassStats>().MSPStored
            : 0.0;
        shipEntity.Set(new ShipResources { MaintSupplyPoints = classMspStored });
        shipEntity.Set(default(ShipSignature));
        shipEntity.Set(SensorCapabilitySupport.Aggregate(world, normalizedClassEntityId));
        shipEntity.Set(new SensorSettings());
        shipEntity.Set(new AutoRefuelMode());
        shipEntity.Set(new RefuelPriority());
        shipEntity.Set(new ShipTimestamps
        {
            LastLaunchGameTime = constructedGameTime,
            LastOverhaulGameTime = constructedGameTime,
            LastShoreLeaveGameTime = constructedGameTime
        });
        shipEntity.Set(new MetadataComponent { Name = ToMetadataName(shipName) });
        shipEntity.Set(new CustomNameComponent { CustomName = shipName });
        AttachColonistCargo(world, shipEntity, normalizedClassEntityId, normalizedRaceEntityId);
        // Component instances are created only after every base component above is set.
        ShipComponentInstantiationSystem.InitializeShip(world, shipEntity.Id, normalizedClassEntityId);

        // Auto-derive fleet speed from ship class stats.
        var fleetEntity = world.GetEntity(resolvedFleetEntityId);
        if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
        {
            var derivedSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, resolvedFleetEntityId);
            // A non-positive result leaves the fleet's existing speed untouched rather than
            // setting it to zero.
            if (derivedSpeed > 0)
            {
                fleetEntity.Get<FleetComponent>().Speed = derivedSpeed;
            }
        }

        // Set mothership reference if this is a fighter/shuttle from a carrier.
        if (shipClassEntity is not null && shipClassEntity.Has<ShipClass>())
        {
            // A value of 0 means the class has no mothership class, so no search is made.
            var mshipClassId = shipClassEntity.Get<ShipClass>().MothershipClassEntityId;
            if (mshipClassId != 0L)
            {
                // When no co-located ship of that class exists, the ship simply gets no
                // ShipMothershipRef.
                var motherShipId = FindCoLocatedShipOfClass(world, resolvedFleetEntityId, mshipClassId);
                if (motherShipId != EntityId.Invalid)
                {
                    shipEntity.Set(new ShipMothershipRef { MothershipEntityId = motherShipId.Id });
                }
            }
        }

        return NormalizeEntityId(shipEntity.Id);
    }

    /// <summary>
    /// Returns the first ship of the given class whose fleet sits in the same system as the given
    /// fleet, within 0.01 on both X and Y. Returns Invalid if the given fleet lacks a
    /// FleetComponent or nothing matches.
    /// </summary>
    private static EntityId FindCoLocatedShipOfClass(IWorld world, EntityId fleetId, long classId)
    {
        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return EntityId.Invalid;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        var found = EntityId.Invalid;

        world.ForEach<ShipFleetRef, ShipClassRef>(
            (shipId, ref fleetRef, ref classRef) =>
            {
                // ForEach visits every ship regardless, so this flag makes later visits no-ops
                // once a match is stored.
                if (found != EntityId.Invalid)
                {
                    return;
                }

                if (classRef.ClassEntityId != classId)
                {
                    return;
                }

                // Fleet refs hold only the raw id, so the lookup rebuilds an EntityId with
                // generation 0, matching the normalization used elsewhere.
                var shipFleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
                if (shipFleetEntity is not null && shipFleetEntity.Has<FleetComponent>())
                {
                    var shipFleet = shipFleetEntity.Get<FleetComponent>();
                    // Position is compared with a 0.01 tolerance instead of exact equality, so
                    // fleets at effectively the same point count as co-located.
                    if (shipFleet.SystemEntityId == fleet.SystemEntityId &&
                        Math.Abs(shipFleet.X - fleet.X) < 0.01 &&
                        Math.Abs(shipFleet.Y - fleet.Y) < 0.01)
                    {
                        found = shipId;
                    }
                }
            });

        return found;
    }

    /// <summary>
    /// A requested fleet is reused only if it exists and has a FleetComponent. Otherwise a new
    /// fleet is created, and in both paths that fleet's ShipCount goes up by one.
    /// </summary>
    private static EntityId ResolveFleetEntityId(
        IWorld world,
        IGameRegistry? registry,
        EntityId raceEntityId,
        EntityId classEntityId,
        EntityId colonyEntityId,
        string shipName,
        EntityId requestedFleetEntityId,
        EntityId requestedAdminCommandEntityId)
    {
        if (requestedFleetEntityId != EntityId.Invalid)
        {
            var existingFleet = world.GetEntity(requestedFleetEntityId);
            if (existingFleet is not null && existingFleet.Has<FleetComponent>())
            {
                IncrementFleetShipCount(world, existingFleet);
                return requestedFleetEntityId;
            }
        }

        var adminCommandEntityId = requestedAdminCommandEntityId;
        // An invalid, missing or non-admin-command id falls back to the race's root admin command,
        // created if needed.
        if (adminCommandEntityId == EntityId.Invalid || world.GetEntity(adminCommandEntityId) is null || !world.GetEntity(adminCommandEntityId)!.Has<NavalAdminCommand>())
        {
            adminCommandEntityId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceEntityId, colonyEntityId);
        }

        // The hull abbreviation is empty when no registry, class or hull entry is available.
        var fleetName = FleetNamingService.GenerateFleetName(
            ResolveHullAbbreviation(registry, world.GetEntity(classEntityId)),
            shipName);

        var fleetEntityId = FleetFactory.CreateFleet(world, fleetName, raceEntityId, adminCommandEntityId, colonyEntityId);
        var createdFleetEntity = world.GetEntity(fleetEntityId);
        if (createdFleetEntity is not null && createdFleetEntity.Has<FleetComponent>())
        {
            IncrementFleetShipCount(world, createdFleetEntity);
        }

        return fleetEntityId;
    }

    /// <summary>
    /// Returns the incremented TotalBuilt. For example, 4 becomes 5 and 5 is returned; a missing
    /// class returns 0 and changes nothing.
    /// </summary>
    private static int IncrementTotalBuilt(IEntityRef? shipClassEntity)
    {
        if (shipClassEntity is null || !shipClassEntity.Has<ShipClass>())
        {
            return 0;
        }

        // The ref local writes the increment back into the stored component instead of a copy.
        ref var shipClass = ref shipClassEntity.Get<ShipClass>();
        shipClass.TotalBuilt++;
        return shipClass.TotalBuilt;
    }

    private static void IncrementFleetShipCount(IWorld world, IEntityRef fleetEntity)
    {
        _ = world;
        // Ref access makes the increment persist on the fleet entity; the caller must ensure a
        // FleetComponent is present.
        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        fleet.ShipCount++;
    }

    private static double ResolveClassMspRate(IEntityRef? shipClassEntity)
    {
        if (shipClassEntity is null || !shipClassEntity.Has<ShipClassStats>())
        {
            return 0.0;
        }

        // Negative yearly costs are clamped to 0.
        return Math.Max(0.0, shipClassEntity.Get<ShipClassStats>().OneYearCost);
    }

    private static string ResolveHullAbbreviation(IGameRegistry? registry, IEntityRef? shipClassEntity)
    {
        if (registry is null || shipClassEntity is null || !shipClassEntity.Has<ShipClass>())
        {
            return string.Empty;
        }

        var hullDescriptionId = (int)shipClassEntity.Get<ShipClass>().HullDescriptionId;
        // The class stores the hull id as a wider type, which is cast to int for the registry
        // lookup.
        return HullDescriptionRegistry.GetByAuroraId(registry, hullDescriptionId)?.HullAbbr ?? string.Empty;
    }

    /// <summary>
    /// Keeps Invalid as is and drops the generation of any other id, so (42, 3) becomes (42, 0).
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Null or whitespace names give an empty string, and names longer than 32 characters are cut
    /// to their first 32.
    /// </summary>
    private static string ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 32
            ? value
            : value[..32];
    }

    /// <summary>
    /// Ships whose class yields no positive colonist capacity get no ColonistCargoComponent at all.
    /// When cargo is added, the species is taken from the race id.
    /// </summary>
    private static void AttachColonistCargo(IWorld world, IEntityRef shipEntity, EntityId classEntityId, EntityId raceEntityId)
    {
        var colonistCapacity = ResolveColonistCargoCapacity(world, classEntityId);
        if (colonistCapacity <= 0)
        {
            return;
        }

        shipEntity.Set(new ColonistCargoComponent
        {
            Capacity = colonistCapacity,
            CurrentLoad = 0,
            SourceColonyId = EntityId.Invalid,
            SpeciesId = raceEntityId
        });
    }

    /// <summary>
    /// Sums capacity over class component designs that are typed transport_colonist or carry a
    /// colonist_capacity stat. If that sum is not positive, it falls back to the class stats value.
    /// </summary>
    private static int ResolveColonistCargoCapacity(IWorld world, EntityId classEntityId)
    {
        var classComponents = ClassComponentRegistry.GetClassComponentDesigns(world, classEntityId);
        long colonistCapacity = 0;

        foreach (var (_, design, count) in classComponents)
        {
            // The type check is case-insensitive, and the stats JSON is parsed here only for
            // designs whose type does not match.
            if (!string.Equals(design.ComponentType.ToString(), "transport_colonist", StringComparison.OrdinalIgnoreCase)
                && !ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString()).ContainsKey("colonist_capacity"))
            {
                continue;
            }

            var statsMap = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            var designCapacity = ShipClassCalculator.NormalizeColonistCapacity(
                statsMap.TryGetValue("colonist_capacity", out var capacity) ? capacity : 0);

            // Each design contributes its normalized capacity times its count, rounded away from
            // zero. For example, 2.5 times 3 gives 7.5, which adds 8. Summing in a long keeps
            // large totals from wrapping.
            colonistCapacity += (long)Math.Round(designCapacity * count, MidpointRounding.AwayFromZero);
        }

        // A zero or negative design total falls back to ShipClassStats.ColonistCapacity, rounded
        // the same way.
        if (colonistCapacity <= 0)
        {
            var shipClass = world.GetEntity(classEntityId);
            if (shipClass is not null && shipClass.Has<ShipClassStats>())
            {
                var stats = shipClass.Get<ShipClassStats>();
                colonistCapacity = (long)Math.Round(stats.ColonistCapacity, MidpointRounding.AwayFromZero);
            }
        }

        // Totals above int.MaxValue are clamped to it, and non-positive totals become 0.
        return colonistCapacity > 0
            ? colonistCapacity <= int.MaxValue ? (int)colonistCapacity : int.MaxValue
            : 0;
    }
}
