/*
 * Moves colonists between a colony's population and the colonist cargo of the ships in a fleet.
 * The Validate methods check that the fleet and colony can be resolved, sit in the same system and
 * belong to the same race, and that cargo and species allow the move; they return the amount
 * without changing anything. The Try methods rerun that validation, change the colony's
 * PopulationComponent, then spread the amount across each ship whose ShipFleetRef points at the
 * fleet, in world iteration order. AnalyzeFleetCargo sums those ships' cargo for the checks, and
 * raw long references are turned into EntityId by NormalizeEntityId before any comparison.
 */
using System;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonistTransferCommand
{
    /// <summary>
    /// Population is stored as a number of people (PopulationComponent.Count), so one unit is one
    /// colonist, as cargo loads count them.
    /// </summary>
    private const double IndividualsPerPopulationUnit = 1d;

    public static bool FleetHasColonistCargo(IWorld world, EntityId fleetId)
    {
        var analysis = AnalyzeFleetCargo(world, fleetId);
        // True as soon as one ship with a ColonistCargoComponent is assigned to the fleet, even if
        // that ship has zero capacity or is already full.
        return analysis.CargoShipCount > 0;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure is returned. The amount is the
    /// smallest of the request (or the free capacity when none is given), the colony's whole
    /// individuals and the free capacity. For example, with no request, 500 free and 300 people it
    /// gives 300; with a request of 1000, 500 free and 800 people it gives 500.
    /// </summary>
    public static ColonistTransferResult ValidateLoadColonists(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId,
        long? requestedIndividuals = null)
    {
        if (!TryResolveTransferContext(
                world,
                fleetId,
                colonyId,
                requirePopulationComponent: true,
                out var fleetEntity,
                out var fleet,
                out var colonyEntity,
                out var colonyPopulation,
                out var errorMessage))
        {
            return ColonistTransferResult.Fail(errorMessage);
        }

        // The fleet stores its race as a raw long; a value of zero or less becomes
        // EntityId.Invalid before the comparison with the colony owner.
        if (NormalizeEntityId(fleet.RaceEntityId) != colonyEntity.Get<ColonyComponent>().OwnerRaceId)
        {
            return ColonistTransferResult.Fail("Fleet and colony must belong to the same race to load colonists.");
        }

        var cargo = AnalyzeFleetCargo(world, fleetEntity.Id);
        if (cargo.CargoShipCount == 0)
        {
            return ColonistTransferResult.Fail("Fleet has no colonist transport capacity.");
        }

        if (cargo.AvailableCapacity <= 0)
        {
            return ColonistTransferResult.Fail("Fleet colonist cargo is already full.");
        }

        if (!PopulationStatus.HasPopulation(colonyPopulation))
        {
            return ColonistTransferResult.Fail("Source colony has no population available to load.");
        }

        var colonySpeciesId = ResolveSpeciesId(world, colonyEntity);
        if (cargo.HasMixedSpecies)
        {
            return ColonistTransferResult.Fail("Fleet carries mixed colonist species and must unload before loading more.");
        }

        // A species mismatch is rejected only when the fleet already holds colonists and both
        // species are known, so an empty fleet or an unresolved species passes.
        if (cargo.CurrentLoad > 0 &&
            cargo.SpeciesId != EntityId.Invalid &&
            colonySpeciesId != EntityId.Invalid &&
            cargo.SpeciesId != colonySpeciesId)
        {
            return ColonistTransferResult.Fail("Fleet already carries a different colonist species.");
        }

        // The pattern does not match null, so a null request passes here and later means "as many
        // as fit".
        if (requestedIndividuals is <= 0)
        {
            return ColonistTransferResult.Fail("Requested colonist transfer amount must be greater than zero.");
        }

        var availableIndividuals = ResolvePopulationIndividuals(colonyPopulation);
        var transferAmount = Math.Min(
            requestedIndividuals ?? cargo.AvailableCapacity,
            Math.Min(availableIndividuals, cargo.AvailableCapacity));
        if (transferAmount <= 0)
        {
            return ColonistTransferResult.Fail("No colonists are available to load into the fleet.");
        }

        var colonyName = ColonyValidation.GetEntityName(colonyEntity, $"Colony {colonyEntity.Id.Id}");
        return ColonistTransferResult.Ok(
            $"Loaded {transferAmount} colonists from {colonyName}.",
            transferAmount);
    }

    public static ColonistTransferResult TryLoadColonists(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId,
        long? requestedIndividuals = null)
    {
        // Validation is rerun here, so the amount that gets applied is always the one that was
        // just checked against current state.
        var validation = ValidateLoadColonists(world, fleetId, colonyId, requestedIndividuals);
        if (!validation.Success)
        {
            return validation;
        }

        var colonyEntity = ColonyValidation.ResolveEntity(world, colonyId);
        // The individuals are turned into population units before subtracting, e.g. loading
        // 250,000 removes 250,000 people.
        ApplyPopulationDelta(ref colonyEntity.Get<PopulationComponent>(), -(validation.TransferAmount / IndividualsPerPopulationUnit));
        // The tag is synced after the subtraction because loading can take the colony's population
        // down to zero.
        ColonyAbandonmentState.SyncAbandonedTag(colonyEntity);

        var speciesId = ResolveSpeciesId(world, colonyEntity);
        var remaining = validation.TransferAmount;

        // Cargo is filled greedily in iteration order, and the captured remaining is shared across
        // calls. For example, with ships that have 100 and 300 free and a transfer of 250, the
        // first ship takes 100 and the second takes 150.
        world.ForEach<ShipFleetRef, ColonistCargoComponent>((_, ref fleetRef, ref cargo) =>
        {
            if (remaining <= 0)
            {
                return;
            }

            if (NormalizeEntityId(fleetRef.FleetEntityId) != fleetId)
            {
                return;
            }

            var capacity = Math.Max(0, cargo.Capacity - cargo.CurrentLoad);
            if (capacity <= 0)
            {
                return;
            }

            // assigned never exceeds this ship's free space, which comes from its own cargo
            // fields.
            var assigned = (int)Math.Min(capacity, remaining);
            cargo.CurrentLoad += assigned;
            cargo.SourceColonyId = colonyEntity.Id;
            // When the colony's species cannot be resolved, the owner race id is stored as the
            // cargo species instead.
            cargo.SpeciesId = speciesId == EntityId.Invalid
                ? colonyEntity.Get<ColonyComponent>().OwnerRaceId
                : speciesId;
            remaining -= assigned;
        });

        return validation;
    }

    /// <summary>
    /// Unloading has no requested amount at this stage; the validated amount is always the fleet's
    /// whole current load.
    /// </summary>
    public static ColonistTransferResult ValidateUnloadColonists(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId)
    {
        // Only the presence of a PopulationComponent matters for unloading, so its value is
        // discarded.
        if (!TryResolveTransferContext(
                world,
                fleetId,
                colonyId,
                requirePopulationComponent: true,
                out var fleetEntity,
                out var fleet,
                out var colonyEntity,
                out _,
                out var errorMessage))
        {
            return ColonistTransferResult.Fail(errorMessage);
        }

        if (NormalizeEntityId(fleet.RaceEntityId) != colonyEntity.Get<ColonyComponent>().OwnerRaceId)
        {
            return ColonistTransferResult.Fail("Fleet and destination colony must belong to the same race to unload colonists.");
        }

        var cargo = AnalyzeFleetCargo(world, fleetEntity.Id);
        if (cargo.CargoShipCount == 0)
        {
            return ColonistTransferResult.Fail("Fleet has no colonist transport capacity.");
        }

        if (cargo.CurrentLoad <= 0)
        {
            return ColonistTransferResult.Fail("Fleet is not carrying any colonists.");
        }

        if (cargo.HasMixedSpecies)
        {
            return ColonistTransferResult.Fail("Fleet carries mixed colonist species and cannot unload as a single population transfer.");
        }

        // Either species being unknown lets the unload through.
        var colonySpeciesId = ResolveSpeciesId(world, colonyEntity);
        if (colonySpeciesId != EntityId.Invalid &&
            cargo.SpeciesId != EntityId.Invalid &&
            cargo.SpeciesId != colonySpeciesId)
        {
            return ColonistTransferResult.Fail("Destination colony species does not match the transported colonists.");
        }

        var colonyName = ColonyValidation.GetEntityName(colonyEntity, $"Colony {colonyEntity.Id.Id}");
        return ColonistTransferResult.Ok(
            $"Unloaded {cargo.CurrentLoad} colonists at {colonyName}.",
            cargo.CurrentLoad);
    }

    public static ColonistTransferResult TryUnloadColonists(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId,
        long? maxIndividuals = null)
    {
        var validation = ValidateUnloadColonists(world, fleetId, colonyId);
        if (!validation.Success)
        {
            return validation;
        }

        // This check comes after validation, so failures about the fleet or colony are reported
        // before a bad amount.
        if (maxIndividuals is <= 0)
        {
            return ColonistTransferResult.Fail("Requested colonist transfer amount must be greater than zero.");
        }

        // The amount is capped by the fleet load. For example, with a load of 500, a maximum of
        // 200 unloads 200 and a maximum of 800 unloads 500.
        var transferAmount = maxIndividuals.HasValue && maxIndividuals.Value < validation.TransferAmount
            ? maxIndividuals.Value
            : validation.TransferAmount;

        var colonyEntity = ColonyValidation.ResolveEntity(world, colonyId);
        // The colony gains the population before the cargo is emptied, and the same amount is
        // applied to both.
        ApplyPopulationDelta(
            ref colonyEntity.Get<PopulationComponent>(),
            transferAmount / IndividualsPerPopulationUnit);
        ColonyAbandonmentState.SyncAbandonedTag(colonyEntity);

        var remaining = transferAmount;

        // Once a ship is emptied, its source and species are cleared. This lets AnalyzeFleetCargo
        // ignore the ship and lets a later load set a new species.
        world.ForEach<ShipFleetRef, ColonistCargoComponent>((_, ref fleetRef, ref cargo) =>
        {
            if (remaining <= 0 || NormalizeEntityId(fleetRef.FleetEntityId) != fleetId || cargo.CurrentLoad <= 0)
            {
                return;
            }

            var removed = (int)Math.Min(cargo.CurrentLoad, remaining);
            cargo.CurrentLoad -= removed;
            remaining -= removed;
            if (cargo.CurrentLoad <= 0)
            {
                cargo.SourceColonyId = EntityId.Invalid;
                cargo.SpeciesId = EntityId.Invalid;
            }
        });

        // Unlike the validation message, this message does not name the colony.
        return ColonistTransferResult.Ok($"Unloaded {transferAmount} colonists.", transferAmount);
    }

    /// <summary>
    /// Checks run in order: fleet, colony, population storage, then shared system. The out values
    /// start as defaults, but the fleet and colony outs are already set when the system check
    /// fails.
    /// </summary>
    private static bool TryResolveTransferContext(
        IWorld world,
        EntityId fleetId,
        EntityId colonyId,
        bool requirePopulationComponent,
        out IEntityRef fleetEntity,
        out FleetComponent fleet,
        out IEntityRef colonyEntity,
        out PopulationComponent colonyPopulation,
        out string errorMessage)
    {
        fleetEntity = null!;
        fleet = default;
        colonyEntity = null!;
        colonyPopulation = default;
        errorMessage = string.Empty;

        var resolvedFleetId = ColonyValidation.ResolveEntityId(world, fleetId);
        var resolvedFleet = resolvedFleetId == EntityId.Invalid ? null : world.GetEntity(resolvedFleetId);
        if (resolvedFleet is null || !resolvedFleet.Has<FleetComponent>())
        {
            // The message reports the id the caller passed, not the resolved one.
            errorMessage = $"Fleet {fleetId.Id} was not found.";
            return false;
        }

        var resolvedColonyEntity = ColonyValidation.ResolveEntity(world, colonyId);
        if (resolvedColonyEntity is null || !resolvedColonyEntity.Has<ColonyComponent>())
        {
            errorMessage = $"Colony {colonyId.Id} was not found.";
            return false;
        }

        if (requirePopulationComponent && !resolvedColonyEntity.Has<PopulationComponent>())
        {
            errorMessage = "Destination colony does not have population storage state.";
            return false;
        }

        fleetEntity = resolvedFleet;
        fleet = resolvedFleet.Get<FleetComponent>();
        colonyEntity = resolvedColonyEntity;
        colonyPopulation = requirePopulationComponent
            ? resolvedColonyEntity.Get<PopulationComponent>()
            : default;

        var fleetSystemId = NormalizeEntityId(fleet.SystemEntityId);
        var colonySystemId = FleetFactory.ResolveSystemEntityId(world, resolvedColonyEntity.Id);
        // An unresolved system on either side fails the check, even when both sides are invalid
        // and so compare equal.
        if (fleetSystemId == EntityId.Invalid || colonySystemId == EntityId.Invalid || fleetSystemId != colonySystemId)
        {
            errorMessage = "Fleet and colony must be in the same system for colonist transfer.";
            return false;
        }

        return true;
    }

    private static long ResolvePopulationIndividuals(in PopulationComponent population)
    {
        // A negative population counts as none. Partial individuals are floored, e.g. 1.5 units
        // gives 1 individual.
        var populationUnits = Math.Max(0.0, PopulationStatus.GetTotalPopulation(population));
        return (long)Math.Floor(populationUnits * IndividualsPerPopulationUnit);
    }

    /// <summary>
    /// Writes the whole part of the new total to Count and the fraction to GrowthAccumulator, with
    /// the total clamped at zero. For example, 1000.25 plus -250 gives a Count of 750 and an
    /// accumulator of 0.25.
    /// </summary>
    private static void ApplyPopulationDelta(ref PopulationComponent population, double deltaPopulationUnits)
    {
        var updatedPopulation = Math.Max(0.0, PopulationStatus.GetTotalPopulation(population) + deltaPopulationUnits);
        var wholePopulation = (long)Math.Floor(updatedPopulation);
        var fraction = updatedPopulation - wholePopulation;
        // A fraction this close to one is treated as a whole person. For example, 999.9999999995
        // becomes a Count of 1000 with an accumulator of 0.
        if (fraction >= 0.999999999)
        {
            wholePopulation++;
            fraction = 0.0;
        }

        population.Count = wholePopulation;
        population.GrowthAccumulator = fraction;
    }

    private static EntityId ResolveSpeciesId(IWorld world, IEntityRef colonyEntity)
    {
        // Only the out value is used; the call's return value is ignored.
        PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out var speciesId);
        return speciesId;
    }

    /// <summary>
    /// Totals cover only ships assigned to the fleet. SpeciesId is the first species found on a
    /// loaded ship, and HasMixedSpecies is set when a later loaded ship carries a different one.
    /// </summary>
    internal readonly record struct FleetCargoAnalysis(
        int CargoShipCount,
        long TotalCapacity,
        long CurrentLoad,
        long AvailableCapacity,
        EntityId SpeciesId,
        bool HasMixedSpecies);

    internal static FleetCargoAnalysis AnalyzeFleetCargo(IWorld world, EntityId fleetId)
    {
        var cargoShipCount = 0;
        long totalCapacity = 0;
        long currentLoad = 0;
        EntityId speciesId = EntityId.Invalid;
        var hasMixedSpecies = false;

        world.ForEach<ShipFleetRef, ColonistCargoComponent>((_, ref fleetRef, ref cargo) =>
        {
            if (NormalizeEntityId(fleetRef.FleetEntityId) != fleetId)
            {
                return;
            }

            cargoShipCount++;
            // Negative capacity or load values count as zero in the sums.
            totalCapacity += Math.Max(0, cargo.Capacity);
            currentLoad += Math.Max(0, cargo.CurrentLoad);

            // Empty ships and ships with no species are left out of species detection, so a stale
            // species on an empty hold cannot mark the fleet as mixed.
            if (cargo.CurrentLoad <= 0 || cargo.SpeciesId == EntityId.Invalid)
            {
                return;
            }

            if (speciesId == EntityId.Invalid)
            {
                speciesId = cargo.SpeciesId;
            }
            else if (speciesId != cargo.SpeciesId)
            {
                hasMixedSpecies = true;
            }
        });

        return new FleetCargoAnalysis(
            cargoShipCount,
            totalCapacity,
            currentLoad,
            Math.Max(0, totalCapacity - currentLoad),
            speciesId,
            hasMixedSpecies);
    }

    /// <summary>
    /// Ids of zero or less become EntityId.Invalid, and positive ids are built with 0 as the second
    /// argument.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
        => entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;
}
