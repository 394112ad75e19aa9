/*
 * Moves minerals, installations or component cargo directly between two ships of the same fleet
 * while that fleet is in orbit. Each public method first validates the pair through
 * TryResolveTransferContext. It then sizes the move from the target's current free cargo space,
 * debits the source and credits the target. The result carries a message and the amount moved. A
 * move is capped by the request, the source's holdings and the target's space. When nothing moves,
 * the result is a failure.
 */
using System.Globalization;

using Torlavan.Api;

using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Shared ship-to-ship cargo transfer helper for direct barren-space swaps.
/// </summary>
internal static class TransferCargoService
{
    /// <summary>
    /// resourceHandle limits the move to one mineral and requestedAmount caps the tons; null means
    /// all minerals and as much as fits.
    /// </summary>
    public static ShipToShipTransferResult TryTransferMinerals(
        IWorld world,
        EntityId sourceShipId,
        EntityId targetShipId,
        int? resourceHandle = null,
        double? requestedAmount = null)
    {
        if (!TryResolveTransferContext(world, sourceShipId, targetShipId, out var fleet, out var error))
            return ShipToShipTransferResult.Fail(error);

        // Entries are sorted by ascending resource handle, so with no filter the lowest handles
        // are drained first.
        var sourceEntries = GetShipCargoEntries(world, sourceShipId)
            .Where(entry => entry.cargoEntry.Amount > 0.0 && (!resourceHandle.HasValue || entry.cargoEntry.ResourceHandle == resourceHandle.Value))
            .OrderBy(entry => entry.cargoEntry.ResourceHandle)
            .ToList();
        if (sourceEntries.Count == 0)
            return ShipToShipTransferResult.Fail("Source ship is not carrying the requested minerals.");

        // Minerals consume 2 cargo points per ton.
        var maxTons = Math.Floor(CargoCapacityCalculator.FreeSpace(world, targetShipId) / 2.0);
        if (maxTons <= 0.0)
            return ShipToShipTransferResult.Fail("Target ship has no free cargo space.");

        // A request larger than the space is cut to maxTons. A request of zero or less leaves the
        // loop idle, and the call fails below.
        var tons = Math.Min(maxTons, requestedAmount ?? maxTons);
        var transferred = 0.0;
        for (var i = 0; i < sourceEntries.Count && tons > 0.0; i++)
        {
            var entry = sourceEntries[i].cargoEntry;
            var transferAmount = Math.Min(entry.Amount, tons);
            if (transferAmount <= 0.0)
                continue;

            // For each entry the source is debited and the target credited with the same amount.
            CargoOperationService.AdjustShipCargoForTransfer(world, sourceShipId, entry.ResourceHandle, transferAmount, add: false);
            CargoOperationService.AdjustShipCargoForTransfer(world, targetShipId, entry.ResourceHandle, transferAmount, add: true);
            transferred += transferAmount;
            tons -= transferAmount;
        }

        if (transferred <= 0.0)
            return ShipToShipTransferResult.Fail("No minerals could be transferred.");

        return ShipToShipTransferResult.Ok(
            $"Transferred {transferred.ToString("0.##", CultureInfo.InvariantCulture)} tons of minerals.",
            transferred);
    }

    /// <summary>
    /// Moves installation copies, optionally of one type and up to requestedQuantity. Free space is
    /// read again for each entry, so cargo already added counts against later entries.
    /// </summary>
    public static ShipToShipTransferResult TryTransferInstallations(
        IWorld world,
        EntityId sourceShipId,
        EntityId targetShipId,
        InstallationType? installationType = null,
        int? requestedQuantity = null)
    {
        if (!TryResolveTransferContext(world, sourceShipId, targetShipId, out var fleet, out var error))
            return ShipToShipTransferResult.Fail(error);

        var sourceEntity = world.GetEntity(sourceShipId);
        if (sourceEntity is null || !sourceEntity.Has<ShipInstallationCargo>())
            return ShipToShipTransferResult.Fail("Source ship is not carrying any installations.");

        // A target without ShipInstallationCargo gets an empty one first, so it can be taken by
        // reference below.
        if (!world.GetEntity(targetShipId).Has<ShipInstallationCargo>())
            world.GetEntity(targetShipId).Set(new ShipInstallationCargo());

        ref var source = ref sourceEntity.Get<ShipInstallationCargo>();
        ref var target = ref world.GetEntity(targetShipId).Get<ShipInstallationCargo>();

        // With no quantity given, only cargo space and the source's holdings limit the move.
        var remaining = requestedQuantity ?? int.MaxValue;

        var transferred = 0;
        for (var index = 0; index < source.Count && remaining > 0; index++)
        {
            if (!source.TryGetEntry(index, out var typeId, out var quantity) || quantity <= 0)
                continue;

            if (installationType.HasValue && installationType.Value != typeId)
                continue;

            var pointsPerCopy = InstallationCargoPointRegistry.GetCargoPoints(typeId);
            // Points per copy are floored at 1 so the divisor is never below one. Example: 250
            // free points at 100 points per copy allow 2 copies.
            var maxCopies = Math.Floor(CargoCapacityCalculator.FreeSpace(world, targetShipId) / Math.Max(1, pointsPerCopy));
            // Running out of space for one type ends the whole scan, even if a later, smaller type
            // might still fit.
            if (maxCopies <= 0)
                break;

            var transferAmount = (int)Math.Min(
                quantity,
                Math.Min(remaining, maxCopies));
            if (transferAmount <= 0)
                continue;

            source.RemoveInstallation(typeId, transferAmount);
            target.TryAddInstallation(typeId, transferAmount);
            transferred += transferAmount;
            remaining -= transferAmount;
            // Setting index to -1 makes the loop increment restart the scan at entry 0, so entries
            // are read again after the removal and addition changed both cargoes.
            index = -1;
        }

        if (transferred <= 0)
            return ShipToShipTransferResult.Fail("No installations could be transferred.");

        return ShipToShipTransferResult.Ok(
            $"Transferred {transferred.ToString(CultureInfo.InvariantCulture)} installations.",
            transferred);
    }

    /// <summary>
    /// Moves component cargo by design handle. Quantities are doubles, so a fractional holding such
    /// as 0.5 can move.
    /// </summary>
    public static ShipToShipTransferResult TryTransferComponents(
        IWorld world,
        EntityId sourceShipId,
        EntityId targetShipId,
        int? designHandle = null,
        double? requestedQuantity = null)
    {
        if (!TryResolveTransferContext(world, sourceShipId, targetShipId, out var fleet, out var error))
            return ShipToShipTransferResult.Fail(error);

        var sourceEntity = world.GetEntity(sourceShipId);
        if (sourceEntity is null || !sourceEntity.Has<ShipComponentCargo>())
            return ShipToShipTransferResult.Fail("Source ship is not carrying any components.");

        var targetEntity = world.GetEntity(targetShipId);
        if (!targetEntity.Has<ShipComponentCargo>())
            targetEntity.Set(new ShipComponentCargo());

        ref var source = ref sourceEntity.Get<ShipComponentCargo>();
        ref var target = ref world.GetEntity(targetShipId).Get<ShipComponentCargo>();

        var remaining = requestedQuantity ?? double.MaxValue;

        var transferred = 0.0;
        for (var index = 0; index < source.Count && remaining > 0.0; index++)
        {
            if (!source.TryGetEntry(index, out var handle, out var quantity) || quantity <= 0.0)
                continue;

            if (designHandle.HasValue && designHandle.Value != handle)
                continue;

            // One component unit (quantity=1) = 2500 kT / 2500 cargo points.
            var maxComponents = Math.Floor(CargoCapacityCalculator.FreeSpace(world, targetShipId) / 2500.0);
            if (maxComponents <= 0.0)
                break;

            var transferAmount = Math.Min(quantity, Math.Min(remaining, maxComponents));
            if (transferAmount <= 0.0)
                continue;

            source.RemoveComponent(handle, transferAmount);
            target.AddComponent(handle, transferAmount);
            transferred += transferAmount;
            remaining -= transferAmount;
            // As with installations, the scan restarts at entry 0 after every move.
            index = -1;
        }

        if (transferred <= 0.0)
            return ShipToShipTransferResult.Fail("No components could be transferred.");

        return ShipToShipTransferResult.Ok(
            $"Transferred {transferred.ToString("0.##", CultureInfo.InvariantCulture)} components.",
            transferred);
    }

    /// <summary>
    /// Succeeds only when both ships exist with fleet and class refs, share one valid fleet, and
    /// that fleet exists with a positive OrbitBodyId. Otherwise errorMessage holds the reason and
    /// fleet stays default.
    /// </summary>
    private static bool TryResolveTransferContext(
        IWorld world,
        EntityId sourceShipId,
        EntityId targetShipId,
        out FleetComponent fleet,
        out string errorMessage)
    {
        fleet = default;
        errorMessage = string.Empty;

        var sourceEntity = world.GetEntity(sourceShipId);
        var targetEntity = world.GetEntity(targetShipId);
        if (sourceEntity is null
            || targetEntity is null
            || !sourceEntity.Has<ShipFleetRef>()
            || !targetEntity.Has<ShipFleetRef>()
            || !sourceEntity.Has<ShipClassRef>()
            || !targetEntity.Has<ShipClassRef>())
        {
            errorMessage = "Source and target ships must both exist.";
            return false;
        }

        // Both fleet ids are built the same way, so their equality depends only on the stored
        // fleet entity ids.
        var sourceFleetId = new EntityId(sourceEntity.Get<ShipFleetRef>().FleetEntityId, 0);
        var targetFleetId = new EntityId(targetEntity.Get<ShipFleetRef>().FleetEntityId, 0);

        if (sourceFleetId == EntityId.Invalid
            || targetFleetId == EntityId.Invalid
            || sourceFleetId != targetFleetId)
        {
            errorMessage = "Ships must be assigned to the same fleet for direct cargo transfer.";
            return false;
        }

        var fleetEntity = world.GetEntity(sourceFleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            errorMessage = "Fleet was not found.";
            return false;
        }

        fleet = fleetEntity.Get<FleetComponent>();
        // A fleet with an OrbitBodyId of zero or below is rejected.
        if (fleet.OrbitBodyId <= 0)
        {
            errorMessage = "Fleet must be stationary in orbit to transfer cargo ship-to-ship.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans every ShipCargoEntry entity and keeps those whose ShipEntityId matches shipId by Id
    /// alone. The tuples hold the entries as read during the scan.
    /// </summary>
    private static List<(EntityId cargoId, ShipCargoEntry cargoEntry)> GetShipCargoEntries(
        IWorld world,
        EntityId shipId)
    {
        var entries = new List<(EntityId cargoId, ShipCargoEntry cargoEntry)>();
        world.ForEach((EntityId cargoId, ref ShipCargoEntry cargoEntry) =>
        {
            if (cargoEntry.ShipEntityId.Id == shipId.Id)
                entries.Add((cargoId, cargoEntry));
        });

        return entries;
    }
}
