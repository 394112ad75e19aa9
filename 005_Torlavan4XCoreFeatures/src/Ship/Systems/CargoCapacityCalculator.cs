using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Computes the free cargo space of a ship using strict capacity calculations.
/// </summary>
public static class CargoCapacityCalculator
{
    /// <summary>Conversion multiplier applied to mineral amounts to obtain cargo space.</summary>
    public const double MineralSpaceMultiplier = 2.0;

    /// <summary>Conversion multiplier: 1 component unit occupies 2,500 cargo space per unit.</summary>
    public const double ComponentCargoSpacePerUnit = 2_500.0;

    /// <summary>
    /// Trade goods currently occupy zero cargo space.
    /// </summary>
    public const double TradeGoodSpace = 0.0;

    /// <summary>
    /// Computes the available free cargo space for a ship.
    /// </summary>
    /// <param name="world">The world containing the ship.</param>
    /// <param name="shipId">The ship entity whose free space to compute.</param>
    /// <returns>
    /// The available free cargo space, never below zero.
    /// Returns 0 if the ship is invalid or lacks a <see cref="ShipClassStats"/> component.
    /// </returns>
    public static double FreeSpace(IWorld world, EntityId shipId)
    {
        // Every early exit below returns 0. A ship with no class, or a class with no stats,
        // reports no free space.
        var shipEntity = world.GetEntity(NormalizeEntityId(shipId));
        if (shipEntity is null || !shipEntity.Has<ShipClassRef>())
            return 0.0;

        var classRef = shipEntity.Get<ShipClassRef>();
        var classEntityId = NormalizeEntityId(classRef.ClassEntityId);
        if (classEntityId == EntityId.Invalid)
            return 0.0;

        var classEntity = world.GetEntity(classEntityId);
        if (classEntity is null || !classEntity.Has<ShipClassStats>())
            return 0.0;

        var cargoCapacity = classEntity.Get<ShipClassStats>().CargoCapacity;
        // A zero or negative class capacity returns 0 before any cargo is summed.
        if (cargoCapacity <= 0.0)
            return 0.0;

        var mineralSpace = CalculateMineralSpace(world, shipId);
        var installationSpace = CargoCapacityCalculator.CalculateInstallationSpace(world, shipId);
        var componentSpace = CalculateComponentSpace(world, shipId);
        // Example: capacity 10,000, minerals totalling 1,000 (×2 = 2,000) and one component unit
        // (2,500) give used 4,500 and free 5,500.
        var usedSpace = mineralSpace + installationSpace + componentSpace + TradeGoodSpace;
        var freeSpace = cargoCapacity - usedSpace;

        // The result is clamped at zero, so overloaded cargo reads as 0 rather than a negative
        // value.
        return freeSpace < 0.0 ? 0.0 : freeSpace;
    }

    /// <summary>
    /// Computes the cargo space occupied by stored minerals on a ship.
    /// Formula: sum of mineral amounts * 2.
    /// </summary>
    /// <param name="world">The world containing the ship.</param>
    /// <param name="shipId">The ship entity.</param>
    /// <returns>Total mineral cargo space in cargo points.</returns>
    public static double CalculateMineralSpace(IWorld world, EntityId shipId)
    {
        var normalizedShipId = NormalizeEntityId(shipId);
        if (normalizedShipId == EntityId.Invalid)
            return 0.0;

        var totalSpace = 0.0;
        world.ForEach((EntityId _, ref ShipCargoEntry cargoEntry) =>
        {
            // Entries are matched on Id only, ignoring generation. Zero or negative amounts add
            // nothing.
            if (cargoEntry.ShipEntityId.Id != normalizedShipId.Id || cargoEntry.Amount <= 0)
                return;

            // Example: entries of 300 and 200 occupy (300 + 200) × 2 = 1,000 cargo points.
            totalSpace += cargoEntry.Amount * MineralSpaceMultiplier;
        });

        return totalSpace;
    }

    /// <summary>
    /// Computes the cargo space occupied by installations stored in ship cargo.
    /// Sums count[type] * registry[type] for each installation type.
    /// </summary>
    /// <param name="world">The world containing the ship.</param>
    /// <param name="shipId">The ship entity.</param>
    /// <returns>Total installation cargo space in cargo points.</returns>
    public static double CalculateInstallationSpace(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(NormalizeEntityId(shipId));
        if (shipEntity is null || !shipEntity.Has<ShipInstallationCargo>())
            return 0.0;

        var installationCargo = shipEntity.Get<ShipInstallationCargo>();
        var totalSpace = 0.0;

        for (var index = 0; index < installationCargo.Count; index++)
        {
            // Slots that TryGetEntry cannot read are skipped rather than ending the loop.
            if (!installationCargo.TryGetEntry(index, out var installationType, out var count))
                continue;

            if (count <= 0)
                continue;

            // Example: 3 installations whose registry entry gives 25,000 points occupy 75,000.
            totalSpace += InstallationCargoPointRegistry.GetCargoPoints(installationType) * count;
        }

        return totalSpace;
    }

    /// <summary>
    /// Computes the cargo space occupied by components stored on a ship.
    /// Sums each component's Amount * 2,500.
    /// </summary>
    /// <param name="world">The world containing the ship.</param>
    /// <param name="shipId">The ship entity.</param>
    /// <returns>Total component cargo space in cargo points.</returns>
    public static double CalculateComponentSpace(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(NormalizeEntityId(shipId));
        if (shipEntity is null || !shipEntity.Has<ShipComponentCargo>())
            return 0.0;

        var componentCargo = shipEntity.Get<ShipComponentCargo>();
        var totalSpace = 0.0;

        for (var index = 0; index < componentCargo.Count; index++)
        {
            // The component type is discarded. Every component unit costs the same 2,500 points.
            if (!componentCargo.TryGetEntry(index, out var _, out var amount))
                continue;

            if (amount <= 0.0)
                continue;

            // Fractional amounts count proportionally. Example: 0.5 units take 1,250 points.
            totalSpace += amount * ComponentCargoSpacePerUnit;
        }

        return totalSpace;
    }

    /// <summary>
    /// Normalizes an <see cref="EntityId"/> by stripping the generation identifier.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    /// <summary>
    /// Normalizes a raw <see cref="long"/> value into a canonical <see cref="EntityId"/>.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
        => entityId <= 0 ? EntityId.Invalid : new EntityId(entityId, 0);
}
