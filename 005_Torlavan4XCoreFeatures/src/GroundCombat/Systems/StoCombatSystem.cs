/*
 * Lets ground formations on a planet fire surface-to-orbit weapons each update, both at missile
 * salvos aimed at their colony and at hostile ships whose fleets orbit the same body. Update first
 * indexes live ships by orbited body and colony-targeting salvos by target id. It then walks every
 * GroundFormationElement; a qualifying element may thin incoming salvos directly, then picks and
 * orders ship targets, spreads its units across them in groups and rolls hits. Ship hits are
 * gathered as PendingBeamHit records and only turned into entities once the element loop ends, so
 * damage is applied by whatever reads those records. Firing at ships costs the element supply;
 * point defence does not.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Gameplay)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-76)]
public sealed class STOCombatSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Both lookups are built once per tick and shared by all elements. The ship lists hold
        // every non-destroyed ship in orbit, friendly or not; race filtering happens later in
        // OrderHostileShips.
        Dictionary<int, List<EntityId>> hostileShipsByBody = CollectShipsByBody(world);
        Dictionary<int, List<EntityId>> salvosByBody = CollectPlanetTargetingSalvos(world);
        // Hits from all elements accumulate here and become entities after the ForEach finishes,
        // so no entities are created while elements are being iterated.
        List<PendingBeamHit> pendingHits = [];

        world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
        {
            // An element with no units or no supply does nothing this tick, not even point
            // defence.
            if (element.UnitCount <= 0 || element.CurrentSupply <= 0)
            {
                return;
            }

            IEntityRef? formationRef = world.GetEntity(element.FormationEntityId);
            IEntityRef? unitClassRef = world.GetEntity(element.UnitClassDefEntityId);
            if (formationRef is null
                || unitClassRef is null
                || !formationRef.Has<GroundFormation>()
                || !unitClassRef.Has<GroundUnitClassDef>())
            {
                return;
            }

            GroundFormation formation = formationRef.Get<GroundFormation>();
            // Only formations on the ground count: one linked to a ship, or without a positive
            // population id, is skipped. The population id is then used as the body key for both
            // lookups.
            if (formation.ShipEntityId != EntityId.Invalid || formation.PopulationId <= 0)
            {
                return;
            }

            GroundUnitClassDef unitClass = unitClassRef.Get<GroundUnitClassDef>();
            if (!GroundCombatSupport.UnitClassHasStoCapability(in unitClass)
                || unitClass.StoWeaponDesignEntityId == EntityId.Invalid)
            {
                return;
            }

            IEntityRef? stoWeaponRef = world.GetEntity(unitClass.StoWeaponDesignEntityId);
            if (stoWeaponRef is null || !stoWeaponRef.Has<ComponentDesign>())
            {
                return;
            }

            ComponentDesign stoWeaponDesign = stoWeaponRef.Get<ComponentDesign>();
            // The weapon design's stats JSON becomes a key/value map; missing keys fall back to
            // defaults through GetStat throughout this file.
            Dictionary<string, double> weaponStats = ShipClassCalculator.ParseStatsJson(stoWeaponDesign.StatsJson.ToString());

            // Point defence runs before any ship checks, so an anti-air element fires at salvos
            // even if no ships orbit or its targeting mode is None; the unit class decides this,
            // not the mode.
            if (GroundCombatSupport.UnitClassHasAntiAirCapability(in unitClass)
                && salvosByBody.TryGetValue(formation.PopulationId, out List<EntityId>? planetSalvoIds))
            {
                ResolvePointDefence(world, planetSalvoIds, element.UnitCount, weaponStats, formation.PopulationId);
            }

            if (!hostileShipsByBody.TryGetValue(formation.PopulationId, out List<EntityId>? target)
                || target.Count == 0)
            {
                return;
            }

            StoTargetingMode targetingMode = element.StoTargetSelection;
            if (targetingMode == StoTargetingMode.None)
            {
                return;
            }

            // Modes listed by IsPointDefenceMode end the element's turn here, so those elements
            // shoot no ships and spend no supply this tick.
            if (IsPointDefenceMode(targetingMode))
            {
                return;
            }

            // Unit-class values win when positive; otherwise range comes from the "range" stat,
            // then "max_range", then 1, and is never below 1. Tracking falls back to the
            // "tracking_speed" stat and then to the fire-control range itself.
            double fireControlRange = unitClass.StoMaxFireControlRange > 0
                ? unitClass.StoMaxFireControlRange
                : Math.Max(1d, GetStat(weaponStats, "range", GetStat(weaponStats, "max_range", 1d)));
            double trackingSpeed = unitClass.StoTrackingSpeed > 0
                ? unitClass.StoTrackingSpeed
                : GetStat(weaponStats, "tracking_speed", fireControlRange);
            double eccmLevel = unitClass.StoEccm;
            // Shots per unit are rounded from the "shots" stat and held at least 1, e.g. 2.4 gives
            // 2 and 0.3 gives 1.
            int shotsPerUnit = Math.Max(1, (int)Math.Round(GetStat(weaponStats, "shots", 1)));
            // A weapon whose resolved damage is zero or negative never fires at ships.
            double damagePerShot = ResolveWeaponDamage(weaponStats);
            if (damagePerShot <= 0d)
            {
                return;
            }

            List<EntityId> orderedTargets = OrderHostileShips(
                world,
                target,
                formation.RaceEntityId.Id,
                formation.PopulationId,
                targetingMode,
                fireControlRange,
                trackingSpeed,
                eccmLevel,
                weaponStats);
            if (orderedTargets.Count == 0)
            {
                return;
            }

            // With StoFiringDistribution 0 every unit fires at the first target; otherwise units
            // go out in groups of that size, target by target. For 10 units and a value of 3,
            // targets one to three get 3 units each and the fourth gets 1; if only two targets
            // exist, 4 units stay idle.
            int totalUnits = Math.Max(1, element.UnitCount);
            int roundRobinGroupSize = element.StoFiringDistribution == 0
                ? totalUnits
                : Math.Max(1, element.StoFiringDistribution);
            int remainingUnits = totalUnits;

            int totalHits = 0;
            foreach (EntityId targetShipId in orderedTargets)
            {
                if (remainingUnits <= 0)
                {
                    break;
                }

                int groupUnits = Math.Min(roundRobinGroupSize, remainingUnits);
                double targetSpeed = ResolveTargetSpeed(world, targetShipId);
                double targetJamStrength = ElectronicWarfareResolver.ResolveTargetBeamJammerStrength(world, targetShipId);
                double beamEccmFactor = ElectronicWarfareResolver.ResolveBeamEccmFactor(targetJamStrength, eccmLevel);
                // Range is passed as 0, so the hit chance depends on fire control, tracking
                // against the target fleet's speed, jamming against this element's ECCM, and the
                // weapon stats.
                double hitChance = BeamWeaponSystem.ResolveHitChance(
                    rangeKm: 0d,
                    fireControlRangeKm: fireControlRange,
                    trackingSpeedKmPerSecond: trackingSpeed,
                    targetSpeedKmPerSecond: targetSpeed,
                    eccmFactor: beamEccmFactor,
                    weaponStats: weaponStats);

                int totalShots = shotsPerUnit * groupUnits;
                // Hits are drawn from all shots of the group at hitChance; the third argument
                // mixes body id, unit count and target id, so different targets and element sizes
                // get different values.
                int hits = GroundCombatSupport.ResolveDiscreteOutcome(totalShots, hitChance, formation.PopulationId + element.UnitCount + (int)targetShipId.Id);
                if (hits > 0)
                {
                    // One PendingBeamHit is added per hit, with no attacking ship, fire control or
                    // weapon entity, marked as zero range and carrying the weapon design.
                    for (int hitIndex = 0; hitIndex < hits; hitIndex++)
                    {
                        pendingHits.Add(new PendingBeamHit
                        {
                            AttackerShipEntityId = EntityId.Invalid,
                            FireControlEntityId = EntityId.Invalid,
                            WeaponEntityId = EntityId.Invalid,
                            TargetEntityId = targetShipId,
                            WeaponComponentDesignEntityId = unitClass.StoWeaponDesignEntityId,
                            RangeKm = 0d,
                            HitChance = hitChance,
                            Damage = damagePerShot,
                            IgnoresArmour = false,
                            IgnoresShields = false,
                            IsElectronic = false,
                        });
                    }

                    totalHits += hits;
                }

                remainingUnits -= groupUnits;
            }

            // Supply drops by the number of hits, but by at least 1 whenever this point is
            // reached, so a volley that misses still costs one; it never goes below 0.
            element.CurrentSupply = Math.Max(0, element.CurrentSupply - Math.Max(1, totalHits));
        });

        for (int i = 0; i < pendingHits.Count; i++)
        {
            world.CreateEntity()
                .Set(pendingHits[i]);
        }
    }

    /// <summary>
    /// Groups ships by the body their fleet orbits, keyed by the fleet's OrbitBodyId. Destroyed
    /// ships, ships whose fleet entity is missing, and fleets with an orbit id of 0 or less are
    /// left out.
    /// </summary>
    private static Dictionary<int, List<EntityId>> CollectShipsByBody(IWorld world)
    {
        Dictionary<int, List<EntityId>> result = [];
        world.ForEach<ShipInstance, ShipFleetRef>((EntityId shipId, ref ShipInstance ship, ref ShipFleetRef fleetRef) =>
        {
            if (ship.Destroyed)
            {
                return;
            }

            IEntityRef? fleetRefEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
            if (fleetRefEntity is null || !fleetRefEntity.Has<FleetComponent>())
            {
                return;
            }

            FleetComponent fleet = fleetRefEntity.Get<FleetComponent>();
            if (fleet.OrbitBodyId <= 0)
            {
                return;
            }

            int bodyId = (int)fleet.OrbitBodyId;
            if (!result.TryGetValue(bodyId, out List<EntityId>? ids))
            {
                ids = [];
                result[bodyId] = ids;
            }

            ids.Add(shipId);
        });

        return result;
    }

    /// <summary>
    /// Groups live missile salvos by their target's id, but only when that target carries a
    /// ColonyComponent; the id serves as the body key so it lines up with a formation's
    /// PopulationId.
    /// </summary>
    private static Dictionary<int, List<EntityId>> CollectPlanetTargetingSalvos(IWorld world)
    {
        Dictionary<int, List<EntityId>> result = [];
        world.ForEach<MissileSalvo>((EntityId salvoId, ref MissileSalvo salvo) =>
        {
            if (salvo.TargetEntityId == EntityId.Invalid || salvo.TargetEntityId.Id <= 0 || salvo.MissileCount <= 0)
            {
                return;
            }

            IEntityRef? targetRef = world.GetEntity(salvo.TargetEntityId);
            if (targetRef is null || !targetRef.Has<ColonyComponent>())
            {
                return;
            }

            int bodyId = (int)salvo.TargetEntityId.Id;
            if (!result.TryGetValue(bodyId, out List<EntityId>? ids))
            {
                ids = [];
                result[bodyId] = ids;
            }

            ids.Add(salvoId);
        });

        return result;
    }

    /// <summary>
    /// Each salvo aimed at the body faces the element's full volley in turn, rather than the salvos
    /// sharing the shots. Changes are written through a ref to the salvo component, and an emptied
    /// salvo is destroyed at once.
    /// </summary>
    private static void ResolvePointDefence(
        IWorld world,
        List<EntityId> salvoIds,
        int unitCount,
        Dictionary<string, double> stats,
        int bodyId)
    {
        int shotsPerUnit = (int)Math.Round(GetStat(stats, "shots", 1));
        int totalShots = Math.Max(1, shotsPerUnit * Math.Max(1, unitCount));
        double trackingSpeed = GetStat(stats, "tracking_speed", 1d);
        for (int salvoIndex = 0; salvoIndex < salvoIds.Count; salvoIndex++)
        {
            IEntityRef? salvoRef = world.GetEntity(salvoIds[salvoIndex]);
            if (salvoRef is null || !salvoRef.Has<MissileSalvo>())
            {
                continue;
            }

            ref MissileSalvo salvo = ref salvoRef.Get<MissileSalvo>();
            if (salvo.MissileCount <= 0)
            {
                continue;
            }

            // Hit chance is tracking speed over the larger of tracking and missile speed: tracking
            // 5000 against missiles at 20000 gives 0.25, while missiles slower than tracking are
            // hit with chance 1.
            double hitChance = Math.Clamp(trackingSpeed / Math.Max(trackingSpeed, salvo.MissileSpeed), 0d, 1d);
            // Kills are capped at the missiles left; the draw's third argument varies with the
            // salvo's position in the list.
            int destroyed = Math.Min(salvo.MissileCount, GroundCombatSupport.ResolveDiscreteOutcome(totalShots, hitChance, bodyId + salvoIndex + 7000));
            if (destroyed <= 0)
            {
                continue;
            }

            salvo.MissileCount = Math.Max(0, salvo.MissileCount - destroyed);
            if (salvo.MissileCount <= 0)
            {
                world.DestroyEntity(salvoIds[salvoIndex]);
            }
        }
    }

    private static bool IsPointDefenceMode(StoTargetingMode mode)
    {
        return mode is StoTargetingMode.Warships or StoTargetingMode.ArmedShips or StoTargetingMode.MilShips or
            StoTargetingMode.MilShipsWithWeapons;
    }

    /// <summary>
    /// Filters the body's ships to living ships of another race, and to repair-yard ships in
    /// Shipyards mode, then sorts them for the chosen mode; a claimed priority target is put in
    /// front.
    /// </summary>
    private static List<EntityId> OrderHostileShips(
        IWorld world,
        List<EntityId> shipIds,
        long defenderRaceId,
        int bodyId,
        StoTargetingMode targetingMode,
        double fireControlRange,
        double trackingSpeed,
        double eccmLevel,
        Dictionary<string, double> weaponStats)
    {
        EntityId prioritized = ResolvePriorityTarget(world, shipIds, defenderRaceId, bodyId);
        List<EntityId> hostileShips = [];
        for (int i = 0; i < shipIds.Count; i++)
        {
            IEntityRef? shipRef = world.GetEntity(shipIds[i]);
            if (shipRef is null || !shipRef.Has<ShipInstance>())
            {
                continue;
            }

            ShipInstance ship = shipRef.Get<ShipInstance>();
            if (ship.Destroyed || ship.RaceEntityId == defenderRaceId)
            {
                continue;
            }

            if (targetingMode == StoTargetingMode.Shipyards && !IsShipYard(world, shipIds[i]))
            {
                continue;
            }

            hostileShips.Add(shipIds[i]);
        }

        // LargestShip and unlisted modes sort by class size descending; Fastest and HighestToHit
        // also sort descending, SmallestShip and SlowestShip ascending. RandomShip orders by a
        // hashed key built from body id and ship id.
        switch (targetingMode)
        {
            case StoTargetingMode.SmallestShip:
                hostileShips.Sort((a, b) => ResolveShipSize(world, a).CompareTo(ResolveShipSize(world, b)));
                break;
            case StoTargetingMode.Fastest:
                hostileShips.Sort((a, b) => ResolveTargetSpeed(world, b).CompareTo(ResolveTargetSpeed(world, a)));
                break;
            case StoTargetingMode.SlowestShip:
                hostileShips.Sort((a, b) => ResolveTargetSpeed(world, a).CompareTo(ResolveTargetSpeed(world, b)));
                break;
            case StoTargetingMode.HighestToHit:
                hostileShips.Sort((a, b) => ResolveShipHitChance(world, b, fireControlRange, trackingSpeed, eccmLevel, weaponStats)
                    .CompareTo(ResolveShipHitChance(world, a, fireControlRange, trackingSpeed, eccmLevel, weaponStats)));
                break;
            case StoTargetingMode.RandomShip:
                hostileShips.Sort((a, b) => GroundCombatSupport.ToUnit(GroundCombatSupport.Hash(bodyId, (int)a.Id, 9100))
                    .CompareTo(GroundCombatSupport.ToUnit(GroundCombatSupport.Hash(bodyId, (int)b.Id, 9100))));
                break;
            case StoTargetingMode.LargestShip:
            default:
                hostileShips.Sort((a, b) => ResolveShipSize(world, b).CompareTo(ResolveShipSize(world, a)));
                break;
        }

        if (prioritized != EntityId.Invalid)
        {
            hostileShips.Insert(0, prioritized);
        }

        return hostileShips;
    }

    /// <summary>
    /// Returns the first living enemy ship in the list that is marked as a priority target for this
    /// body, and removes its mark. Only the first element to reach this on that body takes it;
    /// later elements order ships normally.
    /// </summary>
    private static EntityId ResolvePriorityTarget(IWorld world, List<EntityId> shipIds, long defenderRaceId, int bodyId)
    {
        for (int i = 0; i < shipIds.Count; i++)
        {
            IEntityRef? shipRef = world.GetEntity(shipIds[i]);
            if (shipRef is null || !shipRef.Has<ShipInstance>() || !shipRef.Has<StoPriorityTarget>())
            {
                continue;
            }

            ShipInstance ship = shipRef.Get<ShipInstance>();
            StoPriorityTarget priorityTarget = shipRef.Get<StoPriorityTarget>();
            if (ship.Destroyed || ship.RaceEntityId == defenderRaceId || priorityTarget.BodyEntityId != new EntityId(bodyId, 0))
            {
                continue;
            }

            shipRef.Remove<StoPriorityTarget>();
            return shipIds[i];
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Size comes from the ship's class TotalSize, floored at 0; a ship with no class link or class
    /// data counts as size 0 and sorts with the smallest.
    /// </summary>
    private static double ResolveShipSize(IWorld world, EntityId shipId)
    {
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipClassRef>())
        {
            return 0d;
        }

        ShipClassRef classRef = shipRef.Get<ShipClassRef>();
        IEntityRef? classRefEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
        if (classRefEntity is null || !classRefEntity.Has<ShipClass>())
        {
            return 0d;
        }

        ShipClass shipClass = classRefEntity.Get<ShipClass>();
        return Math.Max(0d, shipClass.TotalSize);
    }

    /// <summary>
    /// A ship counts as a shipyard when its class stats show positive repair-yard capacity.
    /// </summary>
    private static bool IsShipYard(IWorld world, EntityId shipId)
    {
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipClassRef>())
        {
            return false;
        }

        ShipClassRef classRef = shipRef.Get<ShipClassRef>();
        IEntityRef? classRefEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
        return classRefEntity is not null
            && classRefEntity.Has<ShipClassStats>()
            && classRefEntity.Get<ShipClassStats>().RepairYardCapacity > 0d;
    }

    /// <summary>
    /// Uses the same inputs as the per-group hit roll in Update, so HighestToHit ranks ships by the
    /// chance they will actually face.
    /// </summary>
    private static double ResolveShipHitChance(
        IWorld world,
        EntityId shipId,
        double fireControlRange,
        double trackingSpeed,
        double eccmLevel,
        Dictionary<string, double> weaponStats)
    {
        double targetSpeed = ResolveTargetSpeed(world, shipId);
        double beamEccmFactor = ElectronicWarfareResolver.ResolveBeamEccmFactor(
            ElectronicWarfareResolver.ResolveTargetBeamJammerStrength(world, shipId),
            eccmLevel);
        return BeamWeaponSystem.ResolveHitChance(
            rangeKm: 0d,
            fireControlRangeKm: fireControlRange,
            trackingSpeedKmPerSecond: trackingSpeed,
            targetSpeedKmPerSecond: targetSpeed,
            eccmFactor: beamEccmFactor,
            weaponStats: weaponStats);
    }

    /// <summary>
    /// A ship's speed is its fleet's speed, floored at 0; with no fleet link it is 0, so such ships
    /// sort among the slowest.
    /// </summary>
    private static double ResolveTargetSpeed(IWorld world, EntityId shipId)
    {
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>())
        {
            return 0d;
        }

        ShipFleetRef fleetRef = shipRef.Get<ShipFleetRef>();
        IEntityRef? fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
        return fleetEntity is null || !fleetEntity.Has<FleetComponent>()
            ? 0d
            : Math.Max(0d, fleetEntity.Get<FleetComponent>().Speed);
    }

    /// <summary>
    /// Damage is read from "damage", else "thermal_strength", else "warhead_strength", else 0.
    /// </summary>
    private static double ResolveWeaponDamage(Dictionary<string, double> stats)
    {
        return GetStat(stats, "damage", GetStat(stats, "thermal_strength", GetStat(stats, "warhead_strength", 0d)));
    }

    private static double GetStat(Dictionary<string, double> stats, string key, double defaultValue = 0d)
    {
        return stats.TryGetValue(key, out double value) ? value : defaultValue;
    }
}
