/*
 * On each recurring pre-simulation update, computes every terraforming colony's yearly capacity
 * and stores it in a TerraformRateComponent on the colony. Ground capacity comes from the race
 * rate, the count of terraforming installations and the colony modifiers. Orbital capacity adds up
 * ship class rates for fleets that hold a TerraformColony standing order and orbit, or sit at, the
 * colony's body in the same star system. The sum is scaled by the game's terraforming speed
 * percentage and by the reference area divided by the body's area. Entity ids pass through
 * NormalizeEntityId before lookups and comparisons.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.Terraforming.Systems;

[ModSystem(SystemGroup.Recurring)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunOrder(-90)]
public sealed class TerraformRateSystem : ISystem
{
    /// <summary>
    /// Per-axis distance in km within which a fleet that is not orbiting the body still counts as
    /// at the colony.
    /// </summary>
    private const double FleetPositionToleranceKm = 0.01;

    public void Update(IWorld world, GameTime time)
    {
        // Built once per update and shared by every colony's orbital calculation.
        var standingOrders = CollectTerraformStandingOrders(world);
        // Speed is a percentage, so 100 gives a multiplier of 1.0 and 200 gives 2.0.
        var settings = ResolveTerraformingSpeed(world) / 100.0;

        var colonyIds = new List<EntityId>();
        // Ids are collected first, so the per-colony work that calls Set runs outside the ForEach
        // callback.
        world.ForEach((EntityId colonyId, ref ColonyComponent _, ref TerraformTargetComponent __) => colonyIds.Add(colonyId));

        for (var i = 0; i < colonyIds.Count; i++)
        {
            var colony = world.GetEntity(colonyIds[i]);
            if (colony == null)
            {
                continue;
            }

            var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
            var modifiers = ColonyProductionModifiers.FromEntity(colony);
            var terraformModuleCount = colony.Has<ColonyIndustryCapacityComponent>()
                ? IndustryInstallationCounter.GetInstallationCount(in colony.Get<ColonyIndustryCapacityComponent>(), InstallationType.Terraforming)
                : 0;
            // Negative rates and module counts add nothing. Worked example: rate 0.5 with 2
            // modules and multiplier 1.0 gives 1.0. Adding 0.25 orbital at speed 200 gives an
            // effective rate of 2.5, and a scale of 4 turns that into 10 atm per year.
            var groundRate = Math.Max(0.0, rates.TerraformingRate)
                           * Math.Max(0, terraformModuleCount)
                           * modifiers.GetTerraformingMultiplier();
            var orbitalRate = ComputeOrbitalTerraformingRate(world, colony, standingOrders);
            var effectiveRate = (groundRate + orbitalRate) * settings;
            var surfaceAreaScale = ResolveSurfaceAreaScale(colony);
            var annualCapacityAtm = effectiveRate * surfaceAreaScale;

            // ModuleRate holds the orbital ship contribution, not the ground installations.
            colony.Set(new TerraformRateComponent
            {
                GroundRate = groundRate,
                ModuleRate = orbitalRate,
                EffectiveRate = effectiveRate,
                AnnualCapacityAtm = annualCapacityAtm
            });
        }
    }

    /// <summary>
    /// For each fleet, keeps only its TerraformColony order with the lowest OrderIndex; on a tie
    /// the first one seen wins. Callers only check whether a fleet is a key.
    /// </summary>
    private static Dictionary<long, AuroraStandingOrder> CollectTerraformStandingOrders(IWorld world)
    {
        var bestIndexByFleet = new Dictionary<long, int>();
        var ordersByFleet = new Dictionary<long, AuroraStandingOrder>();

        world.ForEach((EntityId _, ref FleetStandingOrder order) =>
        {
            var type = (AuroraStandingOrder)order.StandingOrderType;
            if (type != AuroraStandingOrder.TerraformColony)
            {
                return;
            }

            if (bestIndexByFleet.TryGetValue(order.FleetEntityId, out var currentIndex) &&
                order.OrderIndex >= currentIndex)
            {
                return;
            }

            bestIndexByFleet[order.FleetEntityId] = order.OrderIndex;
            ordersByFleet[order.FleetEntityId] = type;
        });

        return ordersByFleet;
    }

    private static double ComputeOrbitalTerraformingRate(
        IWorld world,
        IEntityRef colonyEntity,
        IReadOnlyDictionary<long, AuroraStandingOrder> standingOrders)
    {
        // A colony with no position, or with no star above it, gets no orbital rate.
        if (!TryGetColonyLocation(world, colonyEntity, out var colonySystemId, out var colonyX, out var colonyY))
        {
            return 0.0;
        }

        var colonyBodyId = NormalizeEntityId(colonyEntity.Id);
        var moduleRate = 0.0;

        // Every ship is scanned for each colony. A ship counts when it is not destroyed, its fleet
        // has an order and is at the colony, and its class has ShipClassStats; negative class
        // rates add nothing.
        world.ForEach((EntityId _, ref ShipInstance ship, ref ShipClassRef classRef, ref ShipFleetRef fleetRef) =>
        {
            if (ship.Destroyed)
            {
                return;
            }

            if (!standingOrders.ContainsKey(fleetRef.FleetEntityId))
            {
                return;
            }

            if (!IsFleetAssignedToColony(world, fleetRef, colonyBodyId, colonySystemId, colonyX, colonyY))
            {
                return;
            }

            var classEntity = ResolveEntity(world, new EntityId(classRef.ClassEntityId, 0));
            if (classEntity == null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            var stats = classEntity.Get<ShipClassStats>();
            moduleRate += Math.Max(0.0, stats.TerraformingRate);
        });

        return moduleRate;
    }

    /// <summary>
    /// Uses the first GameSettingsComponent found and replaces a zero or negative speed with 100.
    /// </summary>
    private static double ResolveTerraformingSpeed(IWorld world)
    {
        GameSettingsComponent? settings = null;
        world.ForEach((EntityId _, ref GameSettingsComponent candidate) =>
        {
            settings ??= candidate;
        });

        if (settings.HasValue)
        {
            return settings.Value.TerraformingSpeed > 0 ? settings.Value.TerraformingSpeed : 100.0;
        }

        // If no settings exist, creates an entity holding the defaults with both speeds set to
        // 100, so later updates find it.
        var entity = world.CreateEntity();
        var defaults = GameSettingsComponent.AuroraDefaults;
        defaults.SurveySpeed = 100.0;
        defaults.TerraformingSpeed = 100.0;
        entity.Set(defaults);
        return 100.0;
    }

    /// <summary>
    /// Smaller bodies get a larger scale. A missing or non-positive size gives 1.0.
    /// </summary>
    private static double ResolveSurfaceAreaScale(IEntityRef colonyEntity)
    {
        var radiusKm = 0.0;
        if (colonyEntity.Has<DimensionsComponent>())
        {
            // A diameter from DimensionsComponent takes precedence over the celestial body's
            // Radius.
            radiusKm = Math.Max(0.0, colonyEntity.Get<DimensionsComponent>().DiameterInKm) / 2.0;
        }
        else if (colonyEntity.Has<CelestialBodyComponent>())
        {
            radiusKm = Math.Max(0.0, colonyEntity.Get<CelestialBodyComponent>().Radius);
        }

        if (radiusKm <= 0.0)
        {
            return 1.0;
        }

        // For example, a radius of 3185 km gives about 127.5 million km², a scale of about 4.0.
        // The negated check also rejects NaN.
        var surfaceAreaKm2 = 4.0 * Math.PI * radiusKm * radiusKm;
        if (!(surfaceAreaKm2 > 0.0))
        {
            return 1.0;
        }

        const double earthSurfaceAreaKm2 = 511_187_128.0;
        return earthSurfaceAreaKm2 / surfaceAreaKm2;
    }

    private static bool TryGetColonyLocation(
        IWorld world,
        IEntityRef colonyEntity,
        out EntityId colonySystemId,
        out double colonyX,
        out double colonyY)
    {
        colonySystemId = EntityId.Invalid;
        colonyX = 0.0;
        colonyY = 0.0;

        if (!colonyEntity.Has<PositionComponent>())
        {
            return false;
        }

        var colonyPosition = colonyEntity.Get<PositionComponent>();
        colonyX = colonyPosition.X;
        colonyY = colonyPosition.Y;
        colonySystemId = ResolveSystemEntityId(world, NormalizeEntityId(colonyEntity.Id));
        // Succeeds only when a star ancestor was found; the out values are reset first, so failure
        // returns defaults.
        return colonySystemId != EntityId.Invalid;
    }

    private static bool IsFleetAssignedToColony(
        IWorld world,
        in ShipFleetRef fleetRef,
        EntityId colonyBodyId,
        EntityId colonySystemId,
        double colonyX,
        double colonyY)
    {
        var fleetEntity = ResolveEntity(world, new EntityId(fleetRef.FleetEntityId, 0));
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
        {
            return false;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        // Fleets in other systems never qualify. A fleet orbiting the colony's own body qualifies
        // whatever its coordinates.
        if (NormalizeEntityId(new EntityId(fleet.SystemEntityId, 0)) != colonySystemId)
        {
            return false;
        }

        if (NormalizeEntityId(fleet.OrbitBodyId) == colonyBodyId)
        {
            return true;
        }

        double fleetX = fleet.X;
        double fleetY = fleet.Y;
        // A PositionComponent on the fleet overrides the X and Y stored in FleetComponent.
        if (fleetEntity.Has<PositionComponent>())
        {
            var fleetPosition = fleetEntity.Get<PositionComponent>();
            fleetX = fleetPosition.X;
            fleetY = fleetPosition.Y;
        }

        // The tolerance is checked on each axis separately, so the match area is a square.
        return Math.Abs(fleetX - colonyX) <= FleetPositionToleranceKm &&
               Math.Abs(fleetY - colonyY) <= FleetPositionToleranceKm;
    }

    /// <summary>
    /// Walks up OrbitComponent parents for at most 16 levels and returns the first parent that is a
    /// Star. A broken chain, or no star found, gives Invalid, and the starting entity itself is
    /// never returned.
    /// </summary>
    private static EntityId ResolveSystemEntityId(IWorld world, EntityId entityId)
    {
        var current = NormalizeEntityId(entityId);
        for (var depth = 0; depth < 16 && current != EntityId.Invalid; depth++)
        {
            var entity = ResolveEntity(world, current);
            if (entity == null || !entity.Has<OrbitComponent>())
            {
                return EntityId.Invalid;
            }

            var parentId = NormalizeEntityId(entity.Get<OrbitComponent>().Parent);
            var parent = ResolveEntity(world, parentId);
            if (parent == null)
            {
                return EntityId.Invalid;
            }

            if (parent.Has<CelestialBodyComponent>() &&
                parent.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return NormalizeEntityId(parent.Id);
            }

            current = NormalizeEntityId(parent.Id);
        }

        return EntityId.Invalid;
    }

    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        var normalized = NormalizeEntityId(entityId);
        return normalized != EntityId.Invalid ? world.GetEntity(normalized) : null;
    }

    /// <summary>
    /// Sets the second EntityId part to 0 and maps Invalid or id 0 to Invalid, so ids that differ
    /// only in that part compare equal.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        if (entityId == EntityId.Invalid || entityId.Id == 0)
        {
            return EntityId.Invalid;
        }

        return new EntityId(entityId.Id, 0);
    }

    private static EntityId NormalizeEntityId(long entityId)
    {
        return entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;
    }
}
