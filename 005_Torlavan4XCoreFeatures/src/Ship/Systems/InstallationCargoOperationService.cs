/*
 * Moves transportable installations between a ship's installation cargo and a colony's
 * installation counts, for a single ship or for a whole fleet. Every per-ship entry point goes
 * through ValidateOrExecute, which checks ship, fleet, colony, race, system, optional orbit,
 * shuttle access and transportability. It then builds a plan of type and quantity entries and
 * writes it into the components only when asked to. Validate variants skip the orbit check and
 * change nothing, while Try variants require orbit and write through component refs. Fleet
 * variants run the per-ship call over the fleet's ships in ascending id order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Transfers transportable installation types between a ship's cargo bay and a co-orbital colony's
/// infrastructure installation pool.
/// </summary>
internal static class InstallationCargoOperationService
{
    /// <summary>
    /// True when any ship whose fleet ref matches has positive free cargo space; a fleet with no
    /// ships gives false, and whether the colony has anything loadable is not considered.
    /// </summary>
    public static bool FleetHasInstallationCargoCapacity(IWorld world, EntityId fleetId)
    {
        return CollectFleetShips(world, fleetId).Any(shipId =>
            CargoCapacityCalculator.FreeSpace(world, shipId) > 0d);
    }

    /// <summary>
    /// Ships without a cargo component count as empty, so this is true only if some ship has the
    /// component with a nonzero Count.
    /// </summary>
    public static bool FleetHasLoadedInstallations(IWorld world, EntityId fleetId)
    {
        return CollectFleetShips(world, fleetId).Any(shipId =>
        {
            ShipInstallationCargo? cargo = GetShipInstallationCargo(world, shipId);
            return cargo.HasValue && cargo.Value.Count > 0;
        });
    }

    /// <summary>
    /// Dry run of a load: it makes the same checks as TryLoadInstallation except orbit and changes
    /// no component. A null type means every transportable type, and a null or nonpositive quantity
    /// means no limit.
    /// </summary>
    public static InstallationTransferResult ValidateLoadInstallation(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        InstallationType? installationType = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(
            world,
            shipId,
            colonyId,
            installationType,
            requestedQuantity,
            isLoad: true,
            applyChanges: false,
            requireOrbit: false);
    }

    /// <summary>
    /// Requires the fleet to orbit the colony body, then moves the planned units. The result
    /// reports the plan's total quantity.
    /// </summary>
    public static InstallationTransferResult TryLoadInstallation(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        InstallationType? installationType = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(
            world,
            shipId,
            colonyId,
            installationType,
            requestedQuantity,
            isLoad: true,
            applyChanges: true,
            requireOrbit: true);
    }

    /// <summary>
    /// Dry run of an unload, with orbit not required and nothing changed.
    /// </summary>
    public static InstallationTransferResult ValidateUnloadInstallation(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        InstallationType? installationType = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(
            world,
            shipId,
            colonyId,
            installationType,
            requestedQuantity,
            isLoad: false,
            applyChanges: false,
            requireOrbit: false);
    }

    /// <summary>
    /// Requires orbit, then moves cargo entries back into the colony's counts.
    /// </summary>
    public static InstallationTransferResult TryUnloadInstallation(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        InstallationType? installationType = null,
        int? requestedQuantity = null)
    {
        return ValidateOrExecute(
            world,
            shipId,
            colonyId,
            installationType,
            requestedQuantity,
            isLoad: false,
            applyChanges: true,
            requireOrbit: true);
    }

    /// <summary>
    /// Succeeds as soon as one ship, in id order, validates; otherwise it returns the last ship's
    /// failure. No type filter or quantity is passed.
    /// </summary>
    public static InstallationTransferResult ValidateLoadFleetInstallations(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ValidateFleetOperation(world, fleetId, shipId =>
            ValidateLoadInstallation(world, shipId, colonyId));
    }

    /// <summary>
    /// Runs a load on every ship in turn. Each call reads the colony component again, so later
    /// ships only see what earlier ships left behind.
    /// </summary>
    public static InstallationTransferResult TryLoadFleetInstallations(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ExecuteFleetOperation(world, fleetId, shipId =>
            TryLoadInstallation(world, shipId, colonyId), "Loaded");
    }

    /// <summary>
    /// The same quantity is passed to each ship, so it limits every ship separately rather than the
    /// fleet total; with 5 requested and three ships, up to 15 units can move.
    /// </summary>
    public static InstallationTransferResult TryLoadFleetInstallations(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId,
        InstallationType? installationType,
        int? requestedQuantity)
    {
        return ExecuteFleetOperation(world, fleetId, shipId =>
            TryLoadInstallation(world, shipId, colonyId, installationType, requestedQuantity), "Loaded");
    }

    /// <summary>
    /// Like the load variant: the first ship that can unload makes the whole validation succeed.
    /// </summary>
    public static InstallationTransferResult ValidateUnloadFleetInstallations(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ValidateFleetOperation(world, fleetId, shipId =>
            ValidateUnloadInstallation(world, shipId, colonyId));
    }

    /// <summary>
    /// Unloads every ship with no type or quantity limit and sums the units.
    /// </summary>
    public static InstallationTransferResult TryUnloadFleetInstallations(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        return ExecuteFleetOperation(world, fleetId, shipId =>
            TryUnloadInstallation(world, shipId, colonyId), "Unloaded");
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing message is returned: context, then shuttle
    /// access, then transportability, then the direction-specific plan.
    /// </summary>
    private static InstallationTransferResult ValidateOrExecute(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        InstallationType? installationType,
        int? requestedQuantity,
        bool isLoad,
        bool applyChanges,
        bool requireOrbit)
    {
        // Validation passes requireOrbit as false, so a fleet elsewhere in the colony's system
        // still validates.
        if (!TryResolveShipTransferContext(world, shipId, colonyId, out ShipTransferContext context, out string errorMessage, requireOrbit))
        {
            return InstallationTransferResult.Fail(errorMessage);
        }

        if (!CargoShuttleCheck.HasShuttleAccess(world, context.ShipId, context.ColonyId))
        {
            return InstallationTransferResult.Fail("Ship needs cargo transfer capability or the colony needs shuttle infrastructure.");
        }

        // Checked only when a type is named; with a null type the load plan uses the registry's
        // transportable list and the unload plan takes whatever the cargo holds.
        if (installationType != null && !InstallationCargoPointRegistry.IsTransportable(installationType.Value))
        {
            return InstallationTransferResult.Fail(
                $"Installation type {installationType.Value} is not transportable.");
        }

        if (isLoad)
        {
            return ValidateOrApplyLoad(world, context, installationType, requestedQuantity, applyChanges);
        }

        return ValidateOrApplyUnload(world, context, installationType, requestedQuantity, applyChanges);
    }

    private static InstallationTransferResult ValidateOrApplyLoad(
        IWorld world,
        in ShipTransferContext context,
        InstallationType? installationType,
        int? requestedQuantity,
        bool applyChanges)
    {
        // The context already checked for ColonyComponent; loading also needs the industry
        // capacity component that holds the installation counts.
        IEntityRef colony = world.GetEntity(context.ColonyId);
        if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
        {
            return InstallationTransferResult.Fail("Colony has no installation storage state.");
        }

        InstallationLoadPlan plan = BuildLoadPlan(
            world,
            colony.Get<ColonyIndustryCapacityComponent>(),
            context.ShipId,
            installationType,
            requestedQuantity);
        if (plan.TotalQuantity <= 0)
        {
            // A plan with zero total normally carries its own message; the fallback covers a plan
            // that has none.
            return InstallationTransferResult.Fail(plan.ErrorMessage ?? "No transportable installations are available to load.");
        }

        if (applyChanges)
        {
            // Taken by ref so that the count changes write into the colony's stored component.
            ref ColonyIndustryCapacityComponent capacity = ref colony.Get<ColonyIndustryCapacityComponent>();
            ApplyLoadPlan(world, context.ShipId, ref capacity, plan.Entries);
        }

        return InstallationTransferResult.Ok(
            $"Loaded {FormatUnits(plan.TotalQuantity)} of installations.",
            plan.TotalQuantity);
    }

    private static InstallationTransferResult ValidateOrApplyUnload(
        IWorld world,
        in ShipTransferContext context,
        InstallationType? installationType,
        int? requestedQuantity,
        bool applyChanges)
    {
        // Unloading checks the ship's cargo first. The colony's capacity component is only checked
        // when changes are applied, so a validate call does not depend on it.
        IEntityRef ship = world.GetEntity(context.ShipId);
        if (ship == null || !ship.Has<ShipInstallationCargo>())
        {
            return InstallationTransferResult.Fail("Ship is not carrying any installations.");
        }

        // The plain local is a copy of the struct used only for planning; the mutable ref is taken
        // again below.
        ShipInstallationCargo cargo = ship.Get<ShipInstallationCargo>();
        InstallationLoadPlan plan = BuildUnloadPlan(cargo, installationType, requestedQuantity);
        if (plan.TotalQuantity <= 0)
        {
            return InstallationTransferResult.Fail(plan.ErrorMessage ?? "Ship is not carrying the requested installations.");
        }

        if (applyChanges)
        {
            IEntityRef colony = world.GetEntity(context.ColonyId);
            if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
            {
                return InstallationTransferResult.Fail("Colony has no installation storage state.");
            }

            // Both components are taken by ref so that removals and additions land in the stored
            // state.
            ref ShipInstallationCargo workingCargo = ref ship.Get<ShipInstallationCargo>();
            ref ColonyIndustryCapacityComponent capacity = ref colony.Get<ColonyIndustryCapacityComponent>();
            ApplyUnloadPlan(ref workingCargo, ref capacity, plan.Entries);
        }

        return InstallationTransferResult.Ok(
            $"Unloaded {FormatUnits(plan.TotalQuantity)} of installations.",
            plan.TotalQuantity);
    }

    /// <summary>
    /// Builds a greedy plan over the candidate types in list order. Each type takes as many units
    /// as fit the remaining free space, limited by the colony's stock and the remaining request.
    /// For example, with 10 free space, type A at 3 points with 5 available and type B at 4 points:
    /// A fits floor(10/3)=3, takes 3, leaves 1, and B fits 0, giving a total of 3.
    /// </summary>
    private static InstallationLoadPlan BuildLoadPlan(
        IWorld world,
        in ColonyIndustryCapacityComponent capacity,
        EntityId shipId,
        InstallationType? installationType,
        int? requestedQuantity)
    {
        double freeSpace = CargoCapacityCalculator.FreeSpace(world, shipId);
        if (freeSpace <= 0d)
        {
            return InstallationLoadPlan.Fail("Ship cargo is already full.");
        }

        // The pattern matches only a non-null value, so zero or a negative request is treated the
        // same as no limit.
        if (requestedQuantity is <= 0)
        {
            requestedQuantity = null;
        }

        IReadOnlyList<InstallationType> candidates = installationType is { } only
            ? new[] { only }
            : InstallationCargoPointRegistry.GetTransportableTypes();
        if (candidates.Count == 0)
        {
            return InstallationLoadPlan.Fail("No transportable installation definitions are available.");
        }

        double availableSpace = freeSpace;
        // int.MaxValue stands for unlimited; the value only decreases, so it cannot overflow.
        int remainingRequest = requestedQuantity ?? int.MaxValue;
        var entries = new List<InstallationTransferEntry>();
        int candidateIndex = 0;

        while (candidateIndex < candidates.Count && availableSpace > 0d && remainingRequest > 0)
        {
            InstallationType candidate = candidates[candidateIndex];
            int points = InstallationCargoPointRegistry.GetCargoPoints(candidate);
            // Types with zero or negative points are skipped, which also keeps the division below
            // from dividing by zero.
            if (points > 0)
            {
                int available = IndustryInstallationCounter.GetInstallationCount(capacity, candidate);
                if (available > 0)
                {
                    // Floor division gives whole units, for example 7.5 space at 2 points is 3.
                    int fitCount = (int)Math.Floor(availableSpace / points);
                    if (fitCount > 0)
                    {
                        int take = Math.Min(available, Math.Min(fitCount, remainingRequest));
                        if (take > 0)
                        {
                            entries.Add(new InstallationTransferEntry(candidate, take));
                            // Because take is at most fitCount, take*points never exceeds
                            // availableSpace, so the space stays at zero or above.
                            availableSpace -= take * points;
                            remainingRequest -= take;
                        }
                    }
                }
            }

            candidateIndex++;
        }

        // No entries means no type had stock that fit; the message names the type only when one
        // was requested.
        if (entries.Count == 0)
        {
            return InstallationLoadPlan.Fail(installationType is { } requested
                ? $"Colony has no available {requested} installations that fit in the ship cargo bay."
                : "No transportable installations are available to load.");
        }

        return InstallationLoadPlan.Success(entries);
    }

    /// <summary>
    /// Ignores cargo space and walks the cargo's slots in index order, skipping unreadable or empty
    /// ones and filtering by type. For example, with cargo A:4 and B:2 and a request of 5 with no
    /// type, the plan is A 4, then B 1.
    /// </summary>
    private static InstallationLoadPlan BuildUnloadPlan(
        in ShipInstallationCargo cargo,
        InstallationType? installationType,
        int? requestedQuantity)
    {
        if (requestedQuantity is <= 0)
        {
            requestedQuantity = null;
        }

        int remainingRequest = requestedQuantity ?? int.MaxValue;
        var entries = new List<InstallationTransferEntry>();
        for (int i = 0; i < cargo.Count && remainingRequest > 0; i++)
        {
            if (!cargo.TryGetEntry(i, out InstallationType type, out int available) || available <= 0)
            {
                continue;
            }

            if (installationType == null || installationType == type)
            {
                int take = Math.Min(available, remainingRequest);
                if (take > 0)
                {
                    entries.Add(new InstallationTransferEntry(type, take));
                    remainingRequest -= take;
                }
            }
        }

        if (entries.Count == 0)
        {
            return InstallationLoadPlan.Fail(installationType is { } requested
                ? $"Ship is not carrying any {requested} installations."
                : "Ship is not carrying any installations.");
        }

        return InstallationLoadPlan.Success(entries);
    }

    /// <summary>
    /// Creates a default cargo component when none exists so that the ref fetch below has something
    /// to write into. Each entry lowers the colony count and then adds the same quantity to the
    /// cargo.
    /// </summary>
    private static void ApplyLoadPlan(
        IWorld world,
        EntityId shipId,
        ref ColonyIndustryCapacityComponent capacity,
        IReadOnlyList<InstallationTransferEntry> entries)
    {
        IEntityRef ship = world.GetEntity(shipId);
        // If the ship entity is gone, neither the colony nor the cargo is changed.
        if (ship == null)
        {
            return;
        }

        if (!ship.Has<ShipInstallationCargo>())
        {
            ship.Set(default(ShipInstallationCargo));
        }

        ref ShipInstallationCargo cargo = ref ship.Get<ShipInstallationCargo>();
        foreach (InstallationTransferEntry entry in entries)
        {
            IndustryInstallationCounter.AddInstallationCount(ref capacity, entry.InstallationType, -entry.Quantity);
            cargo.TryAddInstallation(entry.InstallationType, entry.Quantity);
        }
    }

    /// <summary>
    /// The colony is credited only with the amount RemoveInstallation reports, so the colony's gain
    /// matches the cargo's loss even when that is less than planned.
    /// </summary>
    private static void ApplyUnloadPlan(
        ref ShipInstallationCargo cargo,
        ref ColonyIndustryCapacityComponent capacity,
        IReadOnlyList<InstallationTransferEntry> entries)
    {
        foreach (InstallationTransferEntry entry in entries)
        {
            int removed = cargo.RemoveInstallation(entry.InstallationType, entry.Quantity);
            if (removed > 0)
            {
                IndustryInstallationCounter.AddInstallationCount(ref capacity, entry.InstallationType, removed);
            }
        }
    }

    /// <summary>
    /// Returns a copy of the cargo, or null when the ship or its component is absent.
    /// </summary>
    private static ShipInstallationCargo? GetShipInstallationCargo(IWorld world, EntityId shipId)
    {
        IEntityRef ship = world.GetEntity(shipId);
        if (ship == null || !ship.Has<ShipInstallationCargo>())
        {
            return null;
        }

        return ship.Get<ShipInstallationCargo>();
    }

    /// <summary>
    /// Checks in this order and stops at the first failure: a ship with fleet and class refs, a
    /// fleet with FleetComponent, a colony with ColonyComponent, the same race, the same system,
    /// and orbit if required.
    /// </summary>
    private static bool TryResolveShipTransferContext(
        IWorld world,
        EntityId shipId,
        EntityId colonyId,
        out ShipTransferContext context,
        out string errorMessage,
        bool requireOrbit)
    {
        context = default;
        errorMessage = string.Empty;
        IEntityRef ship = world.GetEntity(shipId);
        if (ship == null || !ship.Has<ShipFleetRef>() || !ship.Has<ShipClassRef>())
        {
            errorMessage = $"Ship {shipId.Id} was not found.";
            return false;
        }

        ShipFleetRef fleetRef = ship.Get<ShipFleetRef>();
        // A fleet id of zero or less means no fleet; otherwise the EntityId is built with its
        // second argument fixed at 0.
        EntityId fleetId = fleetRef.FleetEntityId <= 0 ? EntityId.Invalid : new EntityId(fleetRef.FleetEntityId, 0);
        IEntityRef fleet = fleetId == EntityId.Invalid ? null : world.GetEntity(fleetId);
        if (fleet == null || !fleet.Has<FleetComponent>())
        {
            errorMessage = $"Fleet for ship {shipId.Id} was not found.";
            return false;
        }

        IEntityRef colonyRef = world.GetEntity(colonyId);
        if (colonyRef == null || !colonyRef.Has<ColonyComponent>())
        {
            errorMessage = $"Colony {colonyId.Id} was not found.";
            return false;
        }

        FleetComponent fleetComponent = fleet.Get<FleetComponent>();
        ColonyComponent colony = colonyRef.Get<ColonyComponent>();
        // A fleet race id of zero or less fails even when the colony owner id matches it.
        if (fleetComponent.RaceEntityId <= 0 || fleetComponent.RaceEntityId != colony.OwnerRaceId.Id)
        {
            errorMessage = "Fleet and colony must belong to the same race for installation transfer.";
            return false;
        }

        // The colony's system is resolved through FleetFactory and compared by raw Id with the
        // fleet's system.
        EntityId colonySystemId = FleetFactory.ResolveSystemEntityId(world, colonyId);
        if (colonySystemId == EntityId.Invalid || fleetComponent.SystemEntityId != colonySystemId.Id)
        {
            errorMessage = "Ship fleet and colony must be in the same system for installation transfer.";
            return false;
        }

        // The fleet's orbit body is compared directly with the colony's entity Id.
        if (requireOrbit && fleetComponent.OrbitBodyId != colonyId.Id)
        {
            errorMessage = "Fleet must be orbiting the colony body to transfer installations.";
            return false;
        }

        context = new ShipTransferContext(shipId, fleetId, colonyId);
        return true;
    }

    /// <summary>
    /// Scans every ShipFleetRef in the world and sorts by Id. This fixes which ship validates first
    /// and the order in which fleet loads draw from the colony.
    /// </summary>
    private static List<EntityId> CollectFleetShips(IWorld world, EntityId fleetId)
    {
        var ships = new List<EntityId>();
        world.ForEach<ShipFleetRef>((shipEntityId, ref fleetRef) =>
        {
            if (fleetRef.FleetEntityId == fleetId.Id)
            {
                ships.Add(shipEntityId);
            }
        });

        ships.Sort((left, right) => left.Id.CompareTo(right.Id));
        return ships;
    }

    /// <summary>
    /// Shared by the fleet validate variants; it returns the first success and does not look at
    /// later ships.
    /// </summary>
    private static InstallationTransferResult ValidateFleetOperation(
        IWorld world,
        EntityId fleetId,
        Func<EntityId, InstallationTransferResult> validator)
    {
        List<EntityId> ships = CollectFleetShips(world, fleetId);
        if (ships.Count == 0)
        {
            return InstallationTransferResult.Fail($"Fleet {fleetId.Id} has no ships.");
        }

        InstallationTransferResult? lastFailure = null;
        foreach (EntityId shipId in ships)
        {
            InstallationTransferResult result = validator(shipId);
            if (result.Success)
            {
                return result;
            }

            lastFailure = result;
        }

        // The fallback is reached only when no ship produced a failure, which the empty check
        // above already rules out.
        return lastFailure ?? InstallationTransferResult.Fail("Fleet has no ships that can perform the installation cargo operation.");
    }

    /// <summary>
    /// Every ship is attempted. Per-ship failures do not stop the loop, and any positive total
    /// makes the fleet result succeed, dropping those failures.
    /// </summary>
    private static InstallationTransferResult ExecuteFleetOperation(
        IWorld world,
        EntityId fleetId,
        Func<EntityId, InstallationTransferResult> executor,
        string verb)
    {
        List<EntityId> ships = CollectFleetShips(world, fleetId);
        if (ships.Count == 0)
        {
            return InstallationTransferResult.Fail($"Fleet {fleetId.Id} has no ships.");
        }

        int totalTransfer = 0;
        InstallationTransferResult? lastFailure = null;
        foreach (EntityId shipId in ships)
        {
            InstallationTransferResult result = executor(shipId);
            if (result.Success)
            {
                totalTransfer += result.TransferAmount;
            }
            else
            {
                lastFailure = result;
            }
        }

        if (totalTransfer > 0)
        {
            return InstallationTransferResult.Ok(
                $"{verb} {FormatUnits(totalTransfer)} for fleet {fleetId.Id}.",
                totalTransfer);
        }

        // When nothing moved, the last ship's failure explains why; the fallback applies only if
        // no ship reported one.
        return lastFailure ?? InstallationTransferResult.Fail("Fleet has no ships that can perform the installation cargo operation.");
    }

    /// <summary>
    /// Formatting with the invariant culture keeps the number text the same whatever the current
    /// locale.
    /// </summary>
    private static string FormatUnits(int quantity)
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{quantity} units");
    }

    /// <summary>
    /// Holds the ids resolved by TryResolveShipTransferContext; only ShipId and ColonyId are read
    /// in the code shown.
    /// </summary>
    private readonly record struct ShipTransferContext(EntityId ShipId, EntityId FleetId, EntityId ColonyId);
    private readonly record struct InstallationTransferEntry(InstallationType InstallationType, int Quantity);
    /// <summary>
    /// A plan with a failure has no entries and a total of 0. Callers test TotalQuantity rather
    /// than the message.
    /// </summary>
    private readonly record struct InstallationLoadPlan(
        IReadOnlyList<InstallationTransferEntry> Entries,
        int TotalQuantity,
        string? ErrorMessage)
    {
        /// <summary>
        /// The total is summed from the entries, so it always matches what the apply methods will
        /// iterate.
        /// </summary>
        public static InstallationLoadPlan Success(IReadOnlyList<InstallationTransferEntry> entries)
        {
            int total = entries.Sum(entry => entry.Quantity);
            return new InstallationLoadPlan(entries, total, null);
        }

        public static InstallationLoadPlan Fail(string message)
        {
            return new InstallationLoadPlan(Array.Empty<InstallationTransferEntry>(), 0, message);
        }
    }
}
