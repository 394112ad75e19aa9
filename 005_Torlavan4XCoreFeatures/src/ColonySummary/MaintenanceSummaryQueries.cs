/*
 * Computes a colony's maintenance capacity and the ship tonnage it supports, rounded to whole
 * tons. Capacity comes from three sources: repair shipyards, the colony's maintenance facility
 * count, and maintenance modules on ships present at the colony. Tonnage sums the class sizes of
 * ships at the colony and splits them into fleets tied to the colony's shipyard tasks and all
 * other fleets. A fleet counts as present when it orbits the colony's body, or when it is in the
 * same system within 100 km on each axis. Entity ids are compared with their second field zeroed,
 * so ids that differ only there still match.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.ColonySummary;

/*
 * Maintenance query helpers for colony summary surfaces.
 * Exist because repair/maintenance capacity must be drawn from authoritative ECS facility/class
 * data rather than configured-target shortcuts or other ad hoc colony inference.
 */
public static class MaintenanceSummaryQueries
{
    /// <summary>
    /// Converts a class size in HS to tons, so a 20 HS class counts as 1000 tons.
    /// </summary>
    private const double TonsPerHs = 50.0;
    /// <summary>
    /// Checked separately on each axis. A fleet 80 km off in X but 120 km off in Y is not at the
    /// location.
    /// </summary>
    private const double PositionToleranceKm = 100.0;

    /// <summary>
    /// Adds slipways times capacity for each repair shipyard belonging to the colony, with
    /// negatives clamped to zero. Two slipways of 5000 each give 10000.
    /// </summary>
    public static int GetRepairYardCapacity(IWorld world, EntityId colonyId)
    {
        var normalizedColonyId = NormalizeEntityId(colonyId);
        double total = 0.0;
        world.ForEach((EntityId _, ref Shipyard.Components.Shipyard shipyard) =>
        {
            if (!EntityIdsMatch(shipyard.ColonyId, normalizedColonyId) ||
                shipyard.Type != ShipyardType.Repair)
            {
                return;
            }

            total += Math.Max(0, shipyard.Slipways) * Math.Max(0, shipyard.Capacity);
        });

        return ToWholeTons(total);
    }

    /// <summary>
    /// Counts facility capacity only, with the economic production modifier applied.
    /// </summary>
    public static int GetMaintenanceFacilitiesCapacity(IWorld world, EntityId colonyId)
    {
        return ToWholeTons(GetFacilityCapacity(world, colonyId, includeEconomicProdModifier: true));
    }

    /// <summary>
    /// Adds the capacity from maintenance modules on ships at the colony to the facility capacity,
    /// before rounding once.
    /// </summary>
    public static int GetMaintenanceCapacityIncludingOrbital(IWorld world, EntityId colonyId)
    {
        return ToWholeTons(
            GetFacilityCapacity(world, colonyId, includeEconomicProdModifier: true) +
            GetOrbitalCapacity(world, colonyId, includeEconomicProdModifier: true));
    }

    /// <summary>
    /// Counts only ships whose fleet is not referenced by any of this colony's shipyard tasks.
    /// </summary>
    public static int GetShippingTonnageMaintained(IWorld world, EntityId colonyId)
    {
        var totals = GetTonnageTotals(world, colonyId);
        return ToWholeTons(totals.Maintained);
    }

    /// <summary>
    /// Adds the task-fleet tonnage back in, so this value is never less than the maintained tonnage
    /// alone.
    /// </summary>
    public static int GetMaintainedPlusSYTaskTonnage(IWorld world, EntityId colonyId)
    {
        var totals = GetTonnageTotals(world, colonyId);
        return ToWholeTons(totals.Maintained + totals.ShipyardTasks);
    }

    /// <summary>
    /// Multiplies the facility count by the race maintenance rate and four colony modifiers. Any
    /// rate or modifier that is zero or negative is replaced by its default. Example: 3 facilities
    /// × 1000 × efficiency 0.8, with the other modifiers at 1.0, gives 2400.
    /// </summary>
    internal static double GetFacilityCapacity(IWorld world, EntityId colonyId, bool includeEconomicProdModifier)
    {
        var colonyEntity = ResolveEntity(world, colonyId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return 0.0;
        }

        // A negative count is clamped to zero, and a zero count returns early without resolving
        // rates or modifiers.
        int facilityCount = Math.Max(0, colonyEntity.Get<ColonyIndustryCapacityComponent>().MaintenanceFacilityCount);
        if (facilityCount <= 0)
        {
            return 0.0;
        }

        var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        double maintenanceCapacity = PositiveOrDefault(rates.MaintenanceCapacity, 1000.0);
        double total = (double)facilityCount
            * maintenanceCapacity
            * PositiveOrDefault(modifiers.ColonyEfficiency, 1.0)
            * PositiveOrDefault(modifiers.RadiationModifier, 1.0)
            * PositiveOrDefault(modifiers.UnrestModifier, 1.0)
            * PositiveOrDefault(modifiers.PoliticalStatusProdMod, 1.0);

        // The flag can leave the economic modifier out, but every public getter here passes true.
        if (includeEconomicProdModifier)
        {
            total *= PositiveOrDefault(modifiers.EconomicProdModifier, 1.0);
        }

        return Math.Max(0.0, total);
    }

    /// <summary>
    /// Returns zero when the colony has no location key. Otherwise it sums maintenance modules over
    /// ships that are not destroyed and are at the colony, then multiplies by the race rate. Two
    /// modules at rate 1000 give 2000.
    /// </summary>
    internal static double GetOrbitalCapacity(IWorld world, EntityId colonyId, bool includeEconomicProdModifier)
    {
        if (!TryCreateLocationKey(world, colonyId, out var location))
        {
            return 0.0;
        }

        var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyId);
        double maintenanceModules = 0.0;
        world.ForEach((EntityId _, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
        {
            if (ship.Destroyed || !IsShipAtLocation(world, fleetRef, location, colonyId))
            {
                return;
            }

            // The class reference holds only a numeric id, so an EntityId is rebuilt with its
            // second field set to 0.
            maintenanceModules += ResolveMaintenanceModuleCount(world, new EntityId(classRef.ClassEntityId, 0));
        });

        double total = maintenanceModules * PositiveOrDefault(rates.MaintenanceCapacity, 1000.0);
        if (includeEconomicProdModifier)
        {
            var modifiers = ColonyProductionModifiers.FromEntity(ResolveEntity(world, colonyId));
            total *= PositiveOrDefault(modifiers.EconomicProdModifier, 1.0);
        }

        return Math.Max(0.0, total);
    }

    internal static (double Maintained, double ShipyardTasks) GetTonnageTotals(IWorld world, EntityId colonyId)
    {
        if (!TryCreateLocationKey(world, colonyId, out var location))
        {
            return (0.0, 0.0);
        }

        // Task fleets are collected once up front, so each ship needs only a set lookup.
        var taskFleetIds = CollectTaskFleetIds(world, colonyId);
        double maintainedTonnage = 0.0;
        double shipyardTaskTonnage = 0.0;

        /* Resolve tonnage only for ship fleets sitting at the monitoring location. */
        world.ForEach((EntityId _, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
        {
            if (ship.Destroyed || !IsShipAtLocation(world, fleetRef, location, colonyId))
            {
                return;
            }

            double tonnage = ResolveShipTonnage(world, new EntityId(classRef.ClassEntityId, 0));
            // Classes that resolve to zero tons add nothing to either total.
            if (tonnage <= 0.0)
            {
                return;
            }

            var fleetId = NormalizeEntityId(new EntityId(fleetRef.FleetEntityId, 0));
            // A ship in a task fleet is counted only under ShipyardTasks, so no tonnage lands in
            // both totals.
            if (taskFleetIds.Contains(fleetId))
            {
                shipyardTaskTonnage += tonnage;
                return;
            }

            maintainedTonnage += tonnage;
        });

        return (maintainedTonnage, shipyardTaskTonnage);
    }

    /// <summary>
    /// Skips tasks that belong to other colonies or carry an invalid fleet. Ids are normalized so
    /// they match the normalized fleet ids checked in the tonnage loop.
    /// </summary>
    private static HashSet<EntityId> CollectTaskFleetIds(IWorld world, EntityId colonyId)
    {
        var fleetIds = new HashSet<EntityId>();
        var normalizedColonyId = NormalizeEntityId(colonyId);
        world.ForEach((EntityId _, ref ShipyardTask task) =>
        {
            if (!EntityIdsMatch(task.ColonyId, normalizedColonyId) || task.FleetId == EntityId.Invalid)
            {
                return;
            }

            fleetIds.Add(NormalizeEntityId(task.FleetId));
        });
        return fleetIds;
    }

    /// <summary>
    /// Fails when the colony has no PositionComponent or its system cannot be resolved. Callers
    /// treat that failure as zero capacity and zero tonnage.
    /// </summary>
    internal static bool TryCreateLocationKey(IWorld world, EntityId colonyId, out MaintenanceLocationKey location)
    {
        var colonyEntity = ResolveEntity(world, colonyId);
        if (colonyEntity == null || !colonyEntity.Has<PositionComponent>())
        {
            location = default;
            return false;
        }

        var systemId = FleetFactory.ResolveSystemEntityId(world, NormalizeEntityId(colonyId));
        if (systemId == EntityId.Invalid)
        {
            location = default;
            return false;
        }

        var position = colonyEntity.Get<PositionComponent>();
        location = new MaintenanceLocationKey(NormalizeEntityId(systemId), position.X, position.Y);
        return true;
    }

    /// <summary>
    /// Builds a location key from the fleet's own system and coordinates. A non-positive system id
    /// counts as having no location.
    /// </summary>
    internal static bool TryGetFleetLocationKey(IWorld world, EntityId fleetId, out MaintenanceLocationKey location)
    {
        var fleetEntity = ResolveEntity(world, fleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            location = default;
            return false;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        if (fleet.SystemEntityId <= 0)
        {
            location = default;
            return false;
        }

        location = new MaintenanceLocationKey(new EntityId(fleet.SystemEntityId, 0), fleet.X, fleet.Y);
        return true;
    }

    internal static bool IsShipAtLocation(IWorld world, ShipFleetRef fleetRef, MaintenanceLocationKey location, EntityId colonyId = default)
    {
        // Ships whose fleet reference is zero or negative are never at any location.
        if (fleetRef.FleetEntityId <= 0)
        {
            return false;
        }

        var fleetEntity = ResolveEntity(world, new EntityId(fleetRef.FleetEntityId, 0));
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return false;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        // If the fleet is orbiting the colony's body, count it as at the location
        // without requiring a shared X/Y.
        if (fleet.OrbitBodyId > 0 && NormalizeEntityId(colonyId).Id == fleet.OrbitBodyId)
        {
            return true;
        }
        // The box test compares absolute differences per axis. A fleet 100 km off on both axes
        // still matches, even though its straight-line distance is about 141 km.
        return EntityIdsMatch(new EntityId(fleet.SystemEntityId, 0), location.SystemId) &&
               Math.Abs(fleet.X - location.X) <= PositionToleranceKm &&
               Math.Abs(fleet.Y - location.Y) <= PositionToleranceKm;
    }

    /// <summary>
    /// Uses the class's ShipClassStats value whenever that component exists, even if the value is
    /// zero. Only without that component does it sum each component design's "maintenance_modules"
    /// stat times its count. Two designs of 0.5 modules, each fitted once, give 1.0.
    /// </summary>
    internal static double ResolveMaintenanceModuleCount(IWorld world, EntityId classId)
    {
        var classEntity = ResolveEntity(world, classId);
        if (classEntity != null && classEntity.Has<ShipClassStats>())
        {
            return classEntity.Get<ShipClassStats>().MaintenanceModules;
        }

        double maintenanceModules = 0.0;
        foreach (var (_, componentDesign, count) in ClassComponentRegistry.GetClassComponentDesigns(world, NormalizeEntityId(classId)))
        {
            // Designs whose stats lack the key, or give a zero or negative value, add nothing.
            if (!ShipClassCalculator.ParseStatsJson(componentDesign.StatsJson.ToString()).TryGetValue("maintenance_modules", out double moduleValue) || moduleValue <= 0.0)
            {
                continue;
            }

            maintenanceModules += moduleValue * count;
        }

        return maintenanceModules;
    }

    /// <summary>
    /// Prefers FinalSizeHS when it is positive. Otherwise it falls back to ShipClass.TotalSize
    /// clamped at zero, and a class entity with neither component yields zero.
    /// </summary>
    internal static double ResolveShipTonnage(IWorld world, EntityId classId)
    {
        var classEntity = ResolveEntity(world, classId);
        if (classEntity == null)
        {
            return 0.0;
        }

        if (classEntity.Has<ShipClassStats>())
        {
            double finalSizeHs = classEntity.Get<ShipClassStats>().FinalSizeHS;
            if (finalSizeHs > 0.0)
            {
                return finalSizeHs * TonsPerHs;
            }
        }

        if (classEntity.Has<ShipClass>())
        {
            return Math.Max(0.0, classEntity.Get<ShipClass>().TotalSize) * TonsPerHs;
        }

        return 0.0;
    }

    /// <summary>
    /// Treats zero and negative values alike and replaces both with the default.
    /// </summary>
    private static double PositiveOrDefault(double value, double defaultValue)
    {
        return value > 0.0 ? value : defaultValue;
    }

    /// <summary>
    /// Non-positive totals become 0, and other values round half away from zero, so 2.5 becomes 3.
    /// </summary>
    private static int ToWholeTons(double value)
    {
        return value <= 0.0
            ? 0
            : (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    internal static bool EntityIdsMatch(EntityId left, EntityId right)
    {
        return NormalizeEntityId(left) == NormalizeEntityId(right);
    }

    /// <summary>
    /// Invalid stays Invalid, while every other id keeps its Id and has its second field set to 0.
    /// </summary>
    internal static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Returns null for an invalid id without querying the world.
    /// </summary>
    internal static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        var normalizedEntityId = NormalizeEntityId(entityId);
        return normalizedEntityId == EntityId.Invalid ? null : world.GetEntity(normalizedEntityId);
    }

    /// <summary>
    /// Identifies a maintenance spot by system and coordinates. As a record struct, it compares by
    /// value.
    /// </summary>
    public readonly record struct MaintenanceLocationKey(
        EntityId SystemId,
        double X,
        double Y);
}
