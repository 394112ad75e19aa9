/*
 * Computes a colony's mining output as a breakdown with five sources: manned mines, automated
 * mines, orbital mining ships, civilian mining complexes and ex-civilian mining complexes. The
 * mine counts come from IndustryCapacityCalculator and are scaled by the race's mine rate and the
 * colony's modifiers. The total is the sum of all five sources. For orbital output, the code first
 * finds the colony's star by following its orbit chain. It then scans every ship that is not
 * destroyed and whose fleet sits at the colony's coordinates in that system, adding each ship
 * class's orbital mining rate. Entity ids are normalized before every lookup.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Mining;

internal static class MiningRateCalculator
{
    /// <summary>
    /// Per-axis distance limit for treating a fleet as being at the colony: the fleet's X and Y
    /// must each be within this of the colony's.
    /// </summary>
    private const double FleetPositionToleranceKm = 0.01;

    /// <summary>
    /// Each complex counts as this many automated mines; for example, 2 complexes at mine rate 1.5
    /// and automated modifier 1.2 give 2 * 1.5 * 10 * 1.2 = 36.
    /// </summary>
    internal const double CmcMiningMultiplier = 10.0;

    public static MiningRateBreakdown Calculate(
        IWorld world,
        IEntityRef colonyEntity,
        in ColonyIndustryCapacityComponent capacity,
        in RaceProductionRates raceRates,
        in ColonyProductionModifiers modifiers)
    {
        double mannedMines = IndustryCapacityCalculator.ComputeEffectiveMannedMineCount(in capacity);
        double automatedMines = IndustryCapacityCalculator.ComputeEffectiveAutomatedMineCount(in capacity);
        // A negative race rate is clamped to zero, so no mine-based source can come out negative.
        double mineRate = Math.Max(0.0, raceRates.MineProductionRate);

        double mannedModifier = modifiers.GetMiningMultiplier();
        double automatedModifier = modifiers.GetAutomatedMiningMultiplier();

        double manned = mannedMines * mineRate * mannedModifier;
        double automated = automatedMines * mineRate * automatedModifier;
        double orbital = ComputeOrbitalMiningRate(world, colonyEntity, in raceRates);
        int civilianCmcCount = Math.Max(0, capacity.CivilianMiningComplexCount);
        int exCivilianCmcCount = Math.Max(0, capacity.ExCivilianMiningComplexCount);
        // Both kinds of complex are scaled by the automated modifier, not the manned one.
        double cmc = civilianCmcCount * mineRate * CmcMiningMultiplier * automatedModifier;
        double exCmc = exCivilianCmcCount * mineRate * CmcMiningMultiplier * automatedModifier;

        return new MiningRateBreakdown
        {
            MannedMineCount = mannedMines,
            AutomatedMineCount = automatedMines,
            MannedMiningModifier = mannedModifier,
            AutomatedMiningModifier = automatedModifier,
            MannedRate = manned,
            AutomatedRate = automated,
            OrbitalRate = orbital,
            CmcRate = cmc,
            ExCmcRate = exCmc,
            TotalRate = manned + automated + orbital + cmc + exCmc
        };
    }

    /// <summary>
    /// Returns true as soon as any stored mining field on the capacity component is positive; when
    /// every field is zero or negative it returns false.
    /// </summary>
    public static bool HasComputedRates(in ColonyIndustryCapacityComponent capacity)
    {
        return capacity.MannedMiningModifier > 0.0
               || capacity.AutomatedMiningModifier > 0.0
               || capacity.OrbitalMiningRate > 0.0
               || capacity.TotalMiningRate > 0.0
               || capacity.AutomatedMineCount > 0
               || capacity.CivilianMiningComplexCount > 0
               || capacity.ExCivilianMiningComplexCount > 0;
    }

    /// <summary>
    /// Returns 0 when the colony is null, has no usable diameter, is larger than the race's size
    /// limit, or cannot be placed in a star system.
    /// </summary>
    private static double ComputeOrbitalMiningRate(IWorld world, IEntityRef colonyEntity, in RaceProductionRates raceRates)
    {
        if (colonyEntity is null)
            return 0.0;

        if (!TryGetBodyDiameterInKm(colonyEntity, out double bodyDiameterInKm))
            return 0.0;

        // A non-positive race limit falls back to 100 km, so a 120 km body gets no orbital mining
        // under that default.
        double maxOrbitalMiningDiameter = raceRates.MaxOrbitalMiningDiameter > 0.0 ? raceRates.MaxOrbitalMiningDiameter : 100.0;
        if (bodyDiameterInKm > maxOrbitalMiningDiameter)
            return 0.0;

        if (!TryGetColonyLocation(world, colonyEntity, out EntityId colonySystemId, out double colonyX, out double colonyY))
            return 0.0;

        double orbitalRate = 0.0;
        // The callback adds into the captured orbitalRate; ships whose fleet or class cannot be
        // resolved, or whose class rate is not positive, add nothing.
        world.ForEach<ShipInstance, ShipClassRef, ShipFleetRef>((_, ref ship, ref classRef, ref fleetRef) =>
        {
            if (ship.Destroyed)
                return;
            if (!IsFleetAtColonyBody(world, in fleetRef, colonySystemId, colonyX, colonyY))
                return;

            // The class id is wrapped with a zero second field; a class id of 0 normalizes to
            // Invalid, so ResolveEntity returns null and the ship is skipped.
            IEntityRef classEntity = ResolveEntity(world, new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
                return;

            double stationRate = Math.Max(0.0, classEntity.Get<ShipClassStats>().OrbitalMiningRate);
            if (stationRate <= 0.0)
                return;

            orbitalRate += stationRate;
        });

        return orbitalRate;
    }

    /// <summary>
    /// A DimensionsComponent diameter is used first; otherwise twice the CelestialBodyComponent
    /// radius is used. A result of zero or less reports failure.
    /// </summary>
    private static bool TryGetBodyDiameterInKm(IEntityRef colonyEntity, out double bodyDiameterInKm)
    {
        if (colonyEntity.Has<DimensionsComponent>())
        {
            bodyDiameterInKm = Math.Max(0.0, colonyEntity.Get<DimensionsComponent>().DiameterInKm);
            return bodyDiameterInKm > 0.0;
        }

        if (colonyEntity.Has<CelestialBodyComponent>())
        {
            bodyDiameterInKm = Math.Max(0.0, colonyEntity.Get<CelestialBodyComponent>().Radius) * 2.0;
            return bodyDiameterInKm > 0.0;
        }

        bodyDiameterInKm = 0.0;
        return false;
    }

    private static bool TryGetColonyLocation(IWorld world, IEntityRef colonyEntity, out EntityId colonySystemId, out double colonyX, out double colonyY)
    {
        // The out values are reset first so they are defined even when the method returns false.
        colonySystemId = EntityId.Invalid;
        colonyX = 0.0;
        colonyY = 0.0;

        if (!colonyEntity.Has<PositionComponent>())
            return false;

        PositionComponent position = colonyEntity.Get<PositionComponent>();
        colonyX = position.X;
        colonyY = position.Y;
        colonySystemId = ResolveSystemEntityId(world, NormalizeEntityId(colonyEntity.Id));
        return colonySystemId != EntityId.Invalid;
    }

    private static bool IsFleetAtColonyBody(IWorld world, in ShipFleetRef fleetRef, EntityId colonySystemId, double colonyX, double colonyY)
    {
        IEntityRef fleetEntity = ResolveEntity(world, new EntityId(fleetRef.FleetEntityId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return false;

        FleetComponent fleet = fleetEntity.Get<FleetComponent>();
        // The fleet's system id is normalized the same way as the colony's star id, so the two
        // compare equal whenever their Id matches.
        if (NormalizeEntityId(new EntityId(fleet.SystemEntityId, 0)) != colonySystemId)
            return false;

        double fleetX = fleet.X;
        double fleetY = fleet.Y;
        // When the fleet entity has a PositionComponent, its coordinates take precedence over the
        // coordinates stored in FleetComponent.
        if (fleetEntity.Has<PositionComponent>())
        {
            PositionComponent fleetPosition = fleetEntity.Get<PositionComponent>();
            fleetX = fleetPosition.X;
            fleetY = fleetPosition.Y;
        }

        return Math.Abs(fleetX - colonyX) <= FleetPositionToleranceKm
            && Math.Abs(fleetY - colonyY) <= FleetPositionToleranceKm;
    }

    /// <summary>
    /// Follows OrbitComponent parents upward until it reaches a star, with at most 16 hops. For
    /// example, a moon orbiting a planet that orbits a star returns the star on the second hop. A
    /// missing orbit, an invalid parent, an unresolved parent, or no star within 16 hops returns
    /// Invalid.
    /// </summary>
    private static EntityId ResolveSystemEntityId(IWorld world, EntityId colonyEntityId)
    {
        EntityId normalizedColonyId = NormalizeEntityId(colonyEntityId);
        if (normalizedColonyId == EntityId.Invalid)
            return EntityId.Invalid;

        EntityId current = normalizedColonyId;
        for (int i = 0; i < 16; i++)
        {
            IEntityRef entity = ResolveEntity(world, current);
            if (entity is null || !entity.Has<OrbitComponent>())
                return EntityId.Invalid;

            EntityId parentId = NormalizeEntityId(entity.Get<OrbitComponent>().Parent);
            if (parentId == EntityId.Invalid)
                return EntityId.Invalid;

            IEntityRef parentEntity = ResolveEntity(world, parentId);
            if (parentEntity is null)
                return EntityId.Invalid;

            if (parentEntity.Has<CelestialBodyComponent>()
                && parentEntity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return NormalizeEntityId(parentEntity.Id);
            }

            current = NormalizeEntityId(parentEntity.Id);
        }

        return EntityId.Invalid;
    }

    private static IEntityRef ResolveEntity(IWorld world, EntityId entityId)
    {
        EntityId normalizedId = NormalizeEntityId(entityId);
        return normalizedId == EntityId.Invalid ? null : world.GetEntity(normalizedId);
    }

    /// <summary>
    /// Maps Invalid and Id 0 to Invalid; any other id is rebuilt with a zero second field, so ids
    /// that differ only in that field compare equal.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid || entityId.Id == 0
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }
}
