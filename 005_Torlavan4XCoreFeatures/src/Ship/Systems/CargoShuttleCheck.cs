/*
 * Decides whether a ship and a colony can exchange cargo or ordnance, and how strong the cargo
 * shuttling between them is. Ship checks follow the ship's ShipClassRef to its class and scan that
 * class's component designs, accepting either a matching component type or a positive rate stat.
 * Colony checks look in the colony's industry capacity for a spaceport or the matching transfer
 * station. The access methods OR the two sides, so either one is enough, and a missing entity or
 * component counts as no access.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Helpers for checking shuttle access and capacity on ships and colonies.
/// </summary>
public static class CargoShuttleCheck
{
    /// <summary>
    /// Compared case-insensitively against each design's ComponentType string.
    /// </summary>
    private const string TransferCargoComponentType = "transfer_cargo";
    /// <summary>
    /// Key looked up in the dictionary parsed from a design's StatsJson.
    /// </summary>
    private const string CargoTransferRateStat = "cargo_transfer_rate";
    private const string TransferOrdnanceComponentType = "ordnance_transfer";
    private const string OrdnanceTransferRateStat = "ordnance_transfer_rate";

    public static bool HasShuttleAccess(IWorld world, EntityId shipId, EntityId colonyId)
    {
        // Short-circuits: the colony is only looked up when the ship has no transfer capability.
        return ShipHasCargoTransfer(world, shipId) || ColonyHasCargoInfrastructure(world, colonyId);
    }

    public static bool ShipHasCargoTransfer(IWorld world, EntityId shipId)
    {
        shipId = NormalizeEntityId(shipId);
        var shipRef = world.GetEntity(shipId);
        if (shipRef == null || !shipRef.Has<ShipClassRef>())
        {
            return false;
        }

        var classRef = shipRef.Get<ShipClassRef>();
        var classId = NormalizeEntityId(classRef.ClassEntityId);
        // A ship whose class reference normalizes to Invalid has no designs to scan.
        if (classId == EntityId.Invalid)
        {
            return false;
        }

        // Only the design part of each tuple is used; the first match ends the scan.
        foreach (var (_, design, _) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            if (string.Equals(design.ComponentType.ToString(), TransferCargoComponentType, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Stats are parsed only for designs whose type did not already match.
            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            // The rate must be strictly positive; a missing stat or a rate of 0 falls through to
            // the next design.
            if (stats.TryGetValue(CargoTransferRateStat, out var rate) && rate > 0.0)
            {
                return true;
            }
        }

        return false;
    }

    public static bool HasOrdnanceTransferAccess(IWorld world, EntityId shipId, EntityId colonyId)
    {
        return ShipHasOrdnanceTransfer(world, shipId) || ColonyHasOrdnanceInfrastructure(world, colonyId);
    }

    /// <summary>
    /// Same steps as ShipHasCargoTransfer, with the ordnance component type and rate stat.
    /// </summary>
    public static bool ShipHasOrdnanceTransfer(IWorld world, EntityId shipId)
    {
        shipId = NormalizeEntityId(shipId);
        var shipRef = world.GetEntity(shipId);
        if (shipRef == null || !shipRef.Has<ShipClassRef>())
            return false;

        var classRef = shipRef.Get<ShipClassRef>();
        var classId = NormalizeEntityId(classRef.ClassEntityId);
        if (classId == EntityId.Invalid)
            return false;

        foreach (var (_, design, _) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            if (string.Equals(design.ComponentType.ToString(), TransferOrdnanceComponentType, StringComparison.OrdinalIgnoreCase))
                return true;

            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            if (stats.TryGetValue(OrdnanceTransferRateStat, out var rate) && rate > 0.0)
                return true;
        }

        return false;
    }

    public static bool ColonyHasCargoInfrastructure(IWorld world, EntityId colonyId)
    {
        colonyId = NormalizeEntityId(colonyId);
        var colony = world.GetEntity(colonyId);
        if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
            return false;

        var capacity = colony.Get<ColonyIndustryCapacityComponent>();
        // A spaceport counts for both cargo and ordnance, so a colony with one spaceport and no
        // shuttle station still returns true.
        return IndustryInstallationCounter.GetInstallationCount(in capacity, InstallationType.Spaceport) > 0 ||
               IndustryInstallationCounter.GetInstallationCount(in capacity, InstallationType.CargoShuttleStation) > 0;
    }

    public static bool ColonyHasOrdnanceInfrastructure(IWorld world, EntityId colonyId)
    {
        colonyId = NormalizeEntityId(colonyId);
        var colony = world.GetEntity(colonyId);
        if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
            return false;

        var capacity = colony.Get<ColonyIndustryCapacityComponent>();
        return IndustryInstallationCounter.GetInstallationCount(in capacity, InstallationType.Spaceport) > 0 ||
               IndustryInstallationCounter.GetInstallationCount(in capacity, InstallationType.OrdnanceTransferStation) > 0;
    }

    /// <summary>
    /// Sums the ship class's CargoShuttleStrength and a flat 1 for colony cargo infrastructure;
    /// e.g. class strength 2 at a colony with a spaceport gives 3.
    /// </summary>
    public static double GetShuttleStrength(IWorld world, EntityId shipId, EntityId colonyId)
    {
        var strength = 0.0;
        var shipRef = world.GetEntity(NormalizeEntityId(shipId));
        // Without ShipClassRef or ShipClassStats the base stays 0.0, so only the colony bonus can
        // apply.
        if (shipRef != null && shipRef.Has<ShipClassRef>())
        {
            var classEntity = world.GetEntity(NormalizeEntityId(shipRef.Get<ShipClassRef>().ClassEntityId));
            if (classEntity != null && classEntity.Has<ShipClassStats>())
                strength = classEntity.Get<ShipClassStats>().CargoShuttleStrength;
        }

        if (ColonyHasCargoInfrastructure(world, colonyId))
            strength += 1;

        return strength;
    }

    /// <summary>
    /// Keeps Invalid unchanged and otherwise rebuilds the id with its second field set to 0, so
    /// lookups depend only on Id.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Values of 0 or below map to Invalid; e.g. 7 becomes EntityId(7, 0).
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
    {
        return entityId > 0
            ? new EntityId(entityId, 0)
            : EntityId.Invalid;
    }
}
