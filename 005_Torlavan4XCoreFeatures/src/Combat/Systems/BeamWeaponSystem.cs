/*
 * On each combat sub-pulse, resolves beam fire for every beam fire control that is set to open
 * fire at a target. Weapons are first grouped by the fire control they are assigned to. Each fire
 * control then gets shooter and target positions from fleet components, and its range, tracking
 * and ECCM stats from its design JSON. Each recharged weapon in range rolls one hit check per
 * shot, records a `BeamAttackReport` entity and has its recharge reset. Successful hits are
 * buffered and only become `PendingBeamHit` entities after the fire-control pass ends.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Resolves beam weapon attacks for ships with open-fire fire controls.
/// </summary>
[RunOrder(-40)]
public sealed class BeamWeaponSystem : ISystem
{
    /// <summary>
    /// Supplies the hit rolls: a roll above the hit chance misses. The default is `Random.Shared`,
    /// whose values lie in [0, 1), so a hit chance of 1 always hits.
    /// </summary>
    private readonly Func<double> _nextDouble;

    /// <summary>Initializes the system with optional deterministic hit rolls.</summary>
    public BeamWeaponSystem(Func<double>? nextDouble = null)
    {
        _nextDouble = nextDouble ?? System.Random.Shared.NextDouble;
    }

    /// <inheritdoc />
    public void Update(IWorld world, GameTime time)
    {
        // On ticks that are not a combat sub-pulse the system does nothing, and recharge timers
        // are not touched here.
        if (!CombatSubPulse.ShouldProcessSubPulse(in time))
        {
            return;
        }

        // Maps each fire control id to its assigned weapon ids. It is filled completely before the
        // fire-control pass, which looks weapons up by fire control.
        var assignedWeapons = new Dictionary<EntityId, List<EntityId>>();
        // Hits are collected here and turned into entities after the `ForEach` over fire controls
        // has finished.
        var pendingHits = new List<PendingBeamHit>();

        world.ForEach<ShipWeaponInstance, WeaponAssignment>((weaponId, ref weapon, ref assignment) =>
        {
            if (assignment.AssignedFCId == EntityId.Invalid)
            {
                return;
            }

            if (!assignedWeapons.TryGetValue(assignment.AssignedFCId, out var weaponIds))
            {
                weaponIds = new List<EntityId>();
                assignedWeapons[assignment.AssignedFCId] = weaponIds;
            }

            weaponIds.Add(weaponId);
        });

        world.ForEach<ShipFireControlInstance>((fireControlId, ref fireControl) =>
        {
            // Only beam fire controls that are set to open fire and have a target can fire;
            // everything else is skipped.
            if (fireControl.FireControlType != FireControlType.Beam ||
                !fireControl.OpenFire ||
                fireControl.TargetEntityId == EntityId.Invalid)
            {
                return;
            }

            if (!assignedWeapons.TryGetValue(fireControlId, out var weapons) || weapons.Count == 0)
            {
                return;
            }

            // The shooter's own speed is discarded. Only the target's speed counts against
            // tracking, and only a ship target gets a jammer strength.
            if (!TryResolveShipPosition(world, fireControl.ShipEntityId, out var shooterX, out var shooterY, out _) ||
                !TryResolveTarget(
                    world,
                    fireControl.TargetEntityId,
                    out var targetX,
                    out var targetY,
                    out var targetSpeed,
                    out var jammerStrength))
            {
                return;
            }

            var fireControlEntity = world.GetEntity(fireControlId);
            if (fireControlEntity is null)
            {
                return;
            }

            var componentDesign = world.GetEntity(fireControl.ComponentDesignEntityId);
            if (componentDesign is null ||
                !componentDesign.Has<ComponentDesign>())
            {
                return;
            }

            var fcStats = ShipClassCalculator.ParseStatsJson(componentDesign.Get<ComponentDesign>().StatsJson.ToString());
            // `range` is read first, then `max_range`. A fire control with neither, or with a
            // non-positive value, fires nothing.
            var fireControlRange = GetStat(fcStats, "range", GetStat(fcStats, "max_range", 0d));
            if (fireControlRange <= 0d)
            {
                return;
            }

            // With no `tracking_speed` the tracking factor is 0 against any moving target, so only
            // stationary targets can be hit.
            var trackingSpeed = GetStat(fcStats, "tracking_speed", 0d);
            var eccmLevel = GetStat(fcStats, "eccm_level", 0d);
            // Distance and the ECCM factor depend only on the fire control and its target, so they
            // are computed once and shared by all its weapons.
            var distance = CalculateDistance(shooterX, shooterY, targetX, targetY);
            var eccmFactor = ResolveEccmFactor(jammerStrength, eccmLevel);

            foreach (var weaponId in weapons)
            {
                var weaponEntity = world.GetEntity(weaponId);
                if (weaponEntity is null ||
                    !weaponEntity.Has<ShipWeaponInstance>() ||
                    !weaponEntity.Has<WeaponRecharge>())
                {
                    continue;
                }

                var recharge = weaponEntity.Get<WeaponRecharge>();
                // A weapon that is still recharging is skipped and its timer is left unchanged.
                if (recharge.RechargeRemainingSeconds > 0d)
                {
                    continue;
                }

                var weapon = weaponEntity.Get<ShipWeaponInstance>();
                var componentDesignEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                if (componentDesignEntity is null ||
                    !componentDesignEntity.Has<ComponentDesign>())
                {
                    continue;
                }

                var component = componentDesignEntity.Get<ComponentDesign>();
                var componentType = component.ComponentType.ToString();
                var weaponStats = ShipClassCalculator.ParseStatsJson(component.StatsJson.ToString());
                var weaponRange = ResolveWeaponRange(componentType, weaponStats);
                // The weapon's own range is a hard cutoff. Separately, any distance at or beyond
                // the fire-control range gives a hit chance of 0 below.
                if (weaponRange <= 0d || distance > weaponRange)
                {
                    continue;
                }

                var hitChance = ResolveHitChance(
                    distance,
                    fireControlRange,
                    trackingSpeed,
                    targetSpeed,
                    eccmFactor,
                    weaponStats);
                // A weapon that cannot hit, or that would deal no damage at this distance, gets no
                // report and keeps its ready state.
                if (hitChance <= 0d)
                {
                    continue;
                }

                var damagePerHit = ResolveDamageAtRange(componentType, weaponStats, distance);
                if (damagePerHit <= 0d)
                {
                    continue;
                }

                var shots = ResolveShotsPerVolley(componentType, weaponStats);
                var hits = 0;
                // The report is created before rolling so that every pending hit can carry its id.
                // The hit count is written back after the rolls.
                var reportEntity = world.CreateEntity();
                reportEntity.Set(new BeamAttackReport
                {
                    AttackerShipEntityId = fireControl.ShipEntityId,
                    TargetEntityId = fireControl.TargetEntityId,
                    WeaponEntityId = weaponId,
                    RangeKm = distance,
                    HitChance = hitChance,
                    Shots = shots,
                    DamagePerHit = damagePerHit
                });
                var reportRef = reportEntity.Id;

                for (var shot = 0; shot < shots; shot++)
                {
                    // Example: with hitChance 0.4 and three shots, rolls of 0.1, 0.5 and 0.3 give
                    // two hits.
                    if (_nextDouble() > hitChance)
                    {
                        continue;
                    }

                    hits++;
                    pendingHits.Add(new PendingBeamHit
                    {
                        AttackerShipEntityId = fireControl.ShipEntityId,
                        FireControlEntityId = fireControlId,
                        WeaponEntityId = weaponId,
                        TargetEntityId = fireControl.TargetEntityId,
                        WeaponComponentDesignEntityId = weapon.ComponentDesignEntityId,
                        RangeKm = distance,
                        HitChance = hitChance,
                        Damage = damagePerHit,
                        IgnoresArmour = IgnoresArmour(componentType),
                        IgnoresShields = IgnoresShields(componentType),
                        IsElectronic = IsElectronic(componentType),
                        BeamReportEntityId = reportRef
                    });
                }

                if (shots > 0)
                {
                    // The report is a component value, so it is read, changed and set again to
                    // store the hit count.
                    var attackReport = reportEntity.Get<BeamAttackReport>();
                    attackReport.Hits = hits;
                    reportEntity.Set(attackReport);
                }

                // Recharge restarts whenever the weapon fires, hit or miss. It is aligned to the
                // sub-pulse schedule from the current total time.
                recharge.RechargeRemainingSeconds = CombatSubPulse.AlignRechargeToSubPulse(
                    time.TotalTime,
                    ResolveRechargeSeconds(componentType, weaponStats));
                weaponEntity.Set(recharge);
            }
        });

        foreach (var pendingHit in pendingHits)
        {
            var pendingHitEntity = world.CreateEntity();
            pendingHitEntity.Set(pendingHit);
        }
    }

    /// <summary>
    /// Multiplies four factors and clamps the result to [0, 1]. The range factor is 1 − range/FC
    /// range, and the tracking factor is min(1, tracking/target speed), or 1 for a stationary
    /// target. The other two are the ECCM factor and `reduced_power`, which defaults to 1. Example:
    /// 30,000 km against a 100,000 km fire control gives 0.7; tracking 10 against speed 20 gives
    /// 0.5; so the chance is 0.35.
    /// </summary>
    internal static double ResolveHitChance(
        double rangeKm,
        double fireControlRangeKm,
        double trackingSpeedKmPerSecond,
        double targetSpeedKmPerSecond,
        double eccmFactor,
        Dictionary<string, double> weaponStats)
    {
        if (fireControlRangeKm <= 0d)
        {
            return 0d;
        }

        var rangeChance = 1d - (rangeKm / fireControlRangeKm);
        if (rangeChance <= 0d)
        {
            return 0d;
        }

        var trackingChance = targetSpeedKmPerSecond <= 0d
            ? 1d
            : Math.Min(1d, trackingSpeedKmPerSecond / targetSpeedKmPerSecond);
        var reducedPower = GetStat(weaponStats, "reduced_power", 1d);

        return Math.Clamp(rangeChance * trackingChance * eccmFactor * reducedPower, 0d, 1d);
    }

    /// <summary>
    /// Plasma carronades deal full damage up to `range_modifier` (falling back to `max_range`) and
    /// nothing beyond it. Other weapons divide base damage by range bands of `range_modifier` km,
    /// with at least one band, and round down. Example: base 10, modifier 10,000 km, range 25,000
    /// km gives 2.5 bands and 4 damage. Within the first band the damage is `floor(10)` = 10.
    /// Without a positive modifier, base damage applies unchanged.
    /// </summary>
    internal static double ResolveDamageAtRange(string componentType, Dictionary<string, double> weaponStats, double rangeKm)
    {
        if (string.Equals(componentType, "plasma_carronade", StringComparison.OrdinalIgnoreCase))
        {
            var carronadeRange = GetStat(weaponStats, "range_modifier", GetStat(weaponStats, "max_range", 0d));
            var carronadeDamage = GetBaseDamage(componentType, weaponStats);
            return rangeKm <= carronadeRange ? carronadeDamage : 0d;
        }

        var baseDamage = GetBaseDamage(componentType, weaponStats);
        var rangeModifier = GetStat(weaponStats, "range_modifier", 0d);
        if (rangeModifier <= 0d)
        {
            return baseDamage;
        }

        var rangeBands = Math.Max(rangeKm / rangeModifier, 1d);
        return Math.Floor(baseDamage / rangeBands);
    }

    internal static double ResolveEccmFactor(double jammerStrength, double eccmLevel)
        => ElectronicWarfareResolver.ResolveBeamEccmFactor(jammerStrength, eccmLevel);

    /// <summary>
    /// Ship position and speed come from the ship's fleet, found through `ShipFleetRef`. Negative
    /// fleet speed is clamped to 0. The method fails if either link is missing.
    /// </summary>
    private static bool TryResolveShipPosition(IWorld world, EntityId shipId, out double x, out double y, out double speed)
    {
        x = 0d;
        y = 0d;
        speed = 0d;

        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipFleetRef>())
        {
            return false;
        }

        var fleetId = new EntityId(ship.Get<ShipFleetRef>().FleetEntityId, 0);
        var fleet = world.GetEntity(fleetId);
        if (fleet is null || !fleet.Has<FleetComponent>())
        {
            return false;
        }

        var fleetComponent = fleet.Get<FleetComponent>();
        x = fleetComponent.X;
        y = fleetComponent.Y;
        speed = Math.Max(0d, fleetComponent.Speed);
        return true;
    }

    /// <summary>
    /// A ship target is placed through its fleet and is the only kind that gets a jammer strength.
    /// A fleet target is read directly, with a jammer strength of 0. Any other entity fails
    /// resolution, and the fire control is skipped.
    /// </summary>
    private static bool TryResolveTarget(IWorld world, EntityId targetId, out double x, out double y, out double speed, out double jammerStrength)
    {
        x = 0d;
        y = 0d;
        speed = 0d;
        jammerStrength = 0d;

        var targetEntity = world.GetEntity(targetId);
        if (targetEntity is null)
        {
            return false;
        }

        if (targetEntity.Has<ShipInstance>())
        {
            jammerStrength = ElectronicWarfareResolver.ResolveTargetBeamJammerStrength(world, targetId);
            return TryResolveShipPosition(world, targetId, out x, out y, out speed);
        }

        if (targetEntity.Has<FleetComponent>())
        {
            var fleet = targetEntity.Get<FleetComponent>();
            x = fleet.X;
            y = fleet.Y;
            speed = Math.Max(0d, fleet.Speed);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gauss cannons read `range` and then `range_modifier`. Every other type reads `max_range` and
    /// then `range`. A result of 0 means the weapon never fires.
    /// </summary>
    private static double ResolveWeaponRange(string componentType, Dictionary<string, double> weaponStats)
    {
        if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase))
        {
            return GetStat(weaponStats, "range", GetStat(weaponStats, "range_modifier", 0d));
        }

        return GetStat(weaponStats, "max_range", GetStat(weaponStats, "range", 0d));
    }

    /// <summary>
    /// The explicit `shots_per_volley` is preferred, then `shots`, then `rate_of_fire` for gauss
    /// and CIWS. Values are rounded half away from zero, and at least one shot is returned: 2.5
    /// gives 3 and 0.2 gives 1.
    /// </summary>
    private static int ResolveShotsPerVolley(string componentType, Dictionary<string, double> weaponStats)
    {
        if (weaponStats.TryGetValue("shots_per_volley", out var shotsPerVolley))
        {
            return Math.Max(1, (int)Math.Round(shotsPerVolley, MidpointRounding.AwayFromZero));
        }

        if (weaponStats.TryGetValue("shots", out var shots))
        {
            return Math.Max(1, (int)Math.Round(shots, MidpointRounding.AwayFromZero));
        }

        if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase))
        {
            var rateOfFire = GetStat(weaponStats, "rate_of_fire", 1d);
            return Math.Max(1, (int)Math.Round(rateOfFire, MidpointRounding.AwayFromZero));
        }

        return 1;
    }

    /// <summary>
    /// `recharge_rate` is preferred, then `recharge_time`, then a value derived from
    /// `rate_of_fire`. Gauss and CIWS use 5 / rate, so a rate of 2 gives 2.5 s; other types use the
    /// rate itself. With none of these stats the result is 0.
    /// </summary>
    private static double ResolveRechargeSeconds(string componentType, Dictionary<string, double> weaponStats)
    {
        var rechargeRate = GetStat(weaponStats, "recharge_rate", 0d);
        if (rechargeRate > 0d)
        {
            return rechargeRate;
        }

        if (weaponStats.TryGetValue("recharge_time", out var rechargeTime) && rechargeTime > 0d)
        {
            return rechargeTime;
        }

        var rateOfFire = GetStat(weaponStats, "rate_of_fire", 0d);
        if (rateOfFire <= 0d)
        {
            return 0d;
        }

        if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase))
        {
            return 5d / rateOfFire;
        }

        return rateOfFire;
    }

    /// <summary>
    /// Particle beams read `beam_strength`, railguns `damage_per_shot` and all other types
    /// `damage`. A missing stat defaults to 1.
    /// </summary>
    private static double GetBaseDamage(string componentType, Dictionary<string, double> weaponStats)
    {
        if (string.Equals(componentType, "particle_beam", StringComparison.OrdinalIgnoreCase))
        {
            return GetStat(weaponStats, "beam_strength", 1d);
        }

        if (string.Equals(componentType, "railgun", StringComparison.OrdinalIgnoreCase))
        {
            return GetStat(weaponStats, "damage_per_shot", 1d);
        }

        return GetStat(weaponStats, "damage", 1d);
    }

    /// <summary>
    /// Meson cannons bypass both armour and shields, while HPM bypasses armour only and is the only
    /// type flagged as electronic.
    /// </summary>
    private static bool IgnoresArmour(string componentType)
        => string.Equals(componentType, "meson_cannon", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(componentType, "hpm", StringComparison.OrdinalIgnoreCase);

    private static bool IgnoresShields(string componentType)
        => string.Equals(componentType, "meson_cannon", StringComparison.OrdinalIgnoreCase);

    private static bool IsElectronic(string componentType)
        => string.Equals(componentType, "hpm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing keys yield the fallback, so absent stats never throw.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key, double fallback = 0d)
        => stats.TryGetValue(key, out var value) ? value : fallback;

    private static double CalculateDistance(double fromX, double fromY, double toX, double toY)
    {
        var dx = toX - fromX;
        var dy = toY - fromY;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
