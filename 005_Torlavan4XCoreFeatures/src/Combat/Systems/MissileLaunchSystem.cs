/*
 * Turns missile fire-control orders into missile salvo entities and launch report entities,
 * running only on combat sub-pulse ticks. Update first groups weapons by the fire control they are
 * assigned to. It then visits each missile fire control that is open-firing at a target. For each
 * of its ready missile launchers it takes the first compatible ordnance from the ship's cargo,
 * removes one round, queues a one-missile salvo and a report, and restarts the launcher's
 * recharge. Salvo and report entities are created only after both ForEach passes have finished.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

[RunOrder(-50)]
public sealed class MissileLaunchSystem : ISystem
{
    /// <summary>
    /// Codes written to MissileSalvo.HomingMethod: ordnance with NoEngine gets None and everything
    /// else gets Seeker.
    /// </summary>
    private const int HomingMethodNone = 0;
    private const int HomingMethodSeeker = 1;
    /// <summary>
    /// Codes written to MissileSalvo.TargetType by ResolveTargetType, which checks for a ship
    /// before a fleet.
    /// </summary>
    private const int TargetTypeNone = 0;
    private const int TargetTypeShip = 1;
    private const int TargetTypeFleet = 2;

    public void Update(IWorld world, GameTime time)
    {
        // Off sub-pulse ticks nothing fires and no recharge is reset.
        if (!CombatSubPulse.ShouldProcessSubPulse(time))
            return;

        // Built fresh each tick: fire-control id maps to the weapon ids assigned to it, in
        // iteration order.
        Dictionary<EntityId, List<EntityId>> assignedWeapons = [];
        List<MissileSalvo> pendingSalvos = [];
        List<MissileLaunchReport> pendingLaunchReports = [];

        // The ShipWeaponInstance is discarded; it only restricts the pass to weapon entities that
        // also carry an assignment.
        world.ForEach<ShipWeaponInstance, WeaponAssignment>((weaponId, ref _, ref assignment) =>
        {
            if (assignment.AssignedFCId == EntityId.Invalid)
                return;

            if (!assignedWeapons.TryGetValue(assignment.AssignedFCId, out var fcWeapons))
            {
                fcWeapons = [];
                assignedWeapons[assignment.AssignedFCId] = fcWeapons;
            }

            fcWeapons.Add(weaponId);
        });

        world.ForEach<ShipFireControlInstance>((fireControlId, ref fireControl) =>
        {
            // Only missile fire controls that are set to open fire and hold a target go on.
            if (fireControl.FireControlType != FireControlType.Missile || !fireControl.OpenFire || fireControl.TargetEntityId == EntityId.Invalid)
                return;
            // A fire control with no assigned weapons launches nothing.
            if (!assignedWeapons.TryGetValue(fireControlId, out List<EntityId>? weaponIds) || weaponIds.Count == 0)
                return;

            // The ship needs ShipInstance and ShipFleetRef, and its fleet must carry
            // FleetComponent; the fleet supplies launch position and system.
            if (!TryResolveLaunchingShip(world, fireControl.ShipEntityId, out IEntityRef? shipEntity, out FleetComponent launchingFleet, out ShipInstance shipInstance, out EntityId launchFleetId))
                return;
            if (!shipEntity.Has<ShipOrdnanceCargo>())
                return;

            // Cargo is read once per fire control, changed by each launch in the weapon loop, and
            // stored back after the loop, so every launcher on this fire control draws from the
            // same stock.
            var cargo = shipEntity.Get<ShipOrdnanceCargo>();
            foreach (EntityId weaponId in weaponIds)
            {
                IEntityRef? weaponEntity = world.GetEntity(weaponId);
                if (weaponEntity is null || !weaponEntity.Has<ShipWeaponInstance>() || !weaponEntity.Has<WeaponRecharge>())
                    continue;

                var recharge = weaponEntity.Get<WeaponRecharge>();
                // A launcher that is still reloading is skipped; it is not queued for a later
                // tick.
                if (recharge.RechargeRemainingSeconds > 0d)
                    continue;

                var weaponInstance = weaponEntity.Get<ShipWeaponInstance>();
                IEntityRef? launcherDesignRef = world.GetEntity(weaponInstance.ComponentDesignEntityId);
                if (launcherDesignRef is null || !launcherDesignRef.Has<ComponentDesign>())
                    continue;

                ComponentDesign launcherDesign = launcherDesignRef.Get<ComponentDesign>();
                // The component type is matched by its string form, ignoring case.
                if (!string.Equals(launcherDesign.ComponentType.ToString(), "missile_launcher", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The parsed stats give max_missile_size for ordnance choice and rate_of_fire or
                // reload_time for the recharge.
                var launcherStats = Torlavan4X.Core.Features.ClassDesign.Calculations.ShipClassCalculator.ParseStatsJson(launcherDesign.StatsJson.ToString());
                if (!TrySelectCompatibleOrdnance(world, in cargo, launcherStats, out EntityId ordnanceDesignId, out OrdnanceDesign ordnance))
                    continue;

                // If no round is actually removed the weapon does not fire and its recharge is
                // left untouched.
                int removed = cargo.RemoveOrdnance((int)ordnanceDesignId.Id, 1);
                if (removed <= 0)
                    continue;

                double hitModifier = ResolveHitModifier(world, fireControl.TargetEntityId, in ordnance);
                EntityId targetFleetId = ResolveTargetFleetId(world, fireControl.TargetEntityId);
                // When the target's position cannot be resolved the coordinates stay at 0 and
                // HasLastKnownTarget is false.
                bool hasLastKnownTargetPosition = TryResolveTargetPosition(
                    world,
                    fireControl.TargetEntityId,
                    out double lastKnownTargetX,
                    out double lastKnownTargetY);
                IEntityRef? ordnanceDesignRef = world.GetEntity(ordnanceDesignId);
                // The name falls back to default if the design entity lacks OrdnanceDesign.
                FixedString128 ordnanceDesignName = ordnanceDesignRef is not null && ordnanceDesignRef.Has<OrdnanceDesign>()
                    ? ordnanceDesignRef.Get<OrdnanceDesign>().DesignName
                    : default;
                // Each launch makes its own single-missile salvo, so three ready launchers give
                // three salvos. The salvo starts at the launching fleet's coordinates, and only
                // laser warheads get a non-zero detonation range.
                pendingSalvos.Add(new MissileSalvo
                {
                    LaunchShipEntityId = fireControl.ShipEntityId,
                    LaunchGameTimeSeconds = time.TotalTime,
                    LaunchFleetEntityId = launchFleetId,
                    LaunchRaceEntityId = shipInstance.RaceEntityId,
                    SystemEntityId = launchingFleet.SystemEntityId,
                    OrdnanceDesignEntityId = ordnanceDesignId,
                    OrdnanceDesignName = ordnanceDesignName,
                    MissileCount = 1,
                    DecoyCount = ordnance.NumDecoys,
                    MissileSpeed = Math.Max(0d, ordnance.Speed),
                    EnduranceRemaining = ResolveEndurance(in ordnance),
                    PositionX = launchingFleet.X,
                    PositionY = launchingFleet.Y,
                    TargetEntityId = fireControl.TargetEntityId,
                    TargetFleetEntityId = targetFleetId,
                    LastKnownTargetX = lastKnownTargetX,
                    LastKnownTargetY = lastKnownTargetY,
                    HasLastKnownTarget = hasLastKnownTargetPosition,
                    TargetType = ResolveTargetType(world, fireControl.TargetEntityId),
                    HomingMethod = ordnance.NoEngine ? HomingMethodNone : HomingMethodSeeker,
                    CurrentDetonationRange = ordnance.HasLaserWarhead ? Math.Max(0d, ordnance.MaxDetonationRange) : 0d,
                    HitModifier = hitModifier,
                    CanRetarget = ordnance.HasRetargeting,
                    HasOnboardSensors = ordnance.SensorStrength > 0d || ordnance.ActiveSensorStrength > 0d
                });
                // The hit chance is turned into a percentage. RangeKm is 0 when the target
                // position is unknown.
                pendingLaunchReports.Add(new MissileLaunchReport
                {
                    LaunchShipEntityId = fireControl.ShipEntityId,
                    OrdnanceDesignEntityId = ordnanceDesignId,
                    LauncherWeaponEntityId = weaponId,
                    TargetEntityId = fireControl.TargetEntityId,
                    MissileCount = 1,
                    RangeKm = ResolveRangeToTarget(world, launchingFleet, fireControl.TargetEntityId),
                    EstimatedHitChancePercent = ResolveEstimatedHitChance(in ordnance, world, fireControl.TargetEntityId, hitModifier) * 100d
                });

                // The recharge is set only after a successful launch, from the launcher stats and
                // aligned to the sub-pulse grid.
                recharge.RechargeRemainingSeconds = CombatSubPulse.AlignRechargeToSubPulse(
                    time.TotalTime,
                    ResolveLauncherRechargeSeconds(launcherStats));
                weaponEntity.Set(recharge);
            }

            shipEntity.Set(cargo);
        });

        foreach (MissileSalvo salvo in pendingSalvos)
        {
            IEntityRef salvoEntity = world.CreateEntity();
            salvoEntity.Set(salvo);
            salvoEntity.Set(new MetadataComponent { Name = "Missile Salvo" });
            // Salvos get a metadata name and replication group 0; report entities get neither.
            salvoEntity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });
        }

        foreach (MissileLaunchReport launchReport in pendingLaunchReports)
        {
            IEntityRef reportEntity = world.CreateEntity();
            reportEntity.Set(launchReport);
        }
    }

    /// <summary>
    /// Outputs are reset first so callers see empty values on failure. It returns true only when
    /// the ship and its fleet both resolve with the needed components.
    /// </summary>
    private static bool TryResolveLaunchingShip(
        IWorld world,
        EntityId shipId,
        out IEntityRef? shipEntity,
        out FleetComponent fleet,
        out ShipInstance shipInstance,
        out EntityId launchFleetId)
    {
        shipEntity = null!;
        fleet = default;
        shipInstance = default;
        launchFleetId = EntityId.Invalid;

        IEntityRef? resolvedShipEntity = world.GetEntity(shipId);
        if (resolvedShipEntity is null ||
            !resolvedShipEntity.Has<ShipInstance>() ||
            !resolvedShipEntity.Has<ShipFleetRef>())
        {
            return false;
        }

        // The fleet id is built from the raw FleetEntityId with 0 as the second argument, as in
        // the other fleet lookups here.
        launchFleetId = new EntityId(resolvedShipEntity.Get<ShipFleetRef>().FleetEntityId, 0);
        IEntityRef? launchFleetEntity = world.GetEntity(launchFleetId);
        if (launchFleetEntity is null || !launchFleetEntity.Has<FleetComponent>())
            return false;

        shipEntity = resolvedShipEntity;
        shipInstance = resolvedShipEntity.Get<ShipInstance>();
        fleet = launchFleetEntity.Get<FleetComponent>();
        return true;
    }

    /// <summary>
    /// Gives Invalid unless the target carries ShipFleetRef, so a fleet targeted directly yields no
    /// target fleet id.
    /// </summary>
    private static EntityId ResolveTargetFleetId(IWorld world, EntityId targetShipId)
    {
        if (targetShipId == EntityId.Invalid)
            return EntityId.Invalid;

        IEntityRef? targetEntity = world.GetEntity(targetShipId);
        if (targetEntity is null || !targetEntity.Has<ShipFleetRef>())
            return EntityId.Invalid;

        return new EntityId(targetEntity.Get<ShipFleetRef>().FleetEntityId, 0);
    }

    /// <summary>
    /// First fit in cargo order: it skips entries with no stock, missing designs and designs whose
    /// TotalMsp exceeds max_missile_size. A size limit of 0 or less means no limit. Example: with a
    /// limit of 6 and entries of 8 MSP and then 4 MSP, the 4 MSP design is chosen.
    /// </summary>
    private static bool TrySelectCompatibleOrdnance(
        IWorld world,
        in ShipOrdnanceCargo cargo,
        Dictionary<string, double> launcherStats,
        out EntityId ordnanceDesignId,
        out OrdnanceDesign ordnanceDesign)
    {
        ordnanceDesignId = EntityId.Invalid;
        ordnanceDesign = default;

        double maxMissileSize = GetStat(launcherStats, "max_missile_size");
        for (int i = 0; i < cargo.Count; i++)
        {
            if (!cargo.TryGetEntry(i, out int designEntityId, out int quantity) || quantity <= 0)
                continue;

            IEntityRef? designRef = world.GetEntity(new EntityId(designEntityId, 0));
            if (designRef is null || !designRef.Has<OrdnanceDesign>())
                continue;

            OrdnanceDesign design = designRef.Get<OrdnanceDesign>();
            if (maxMissileSize > 0d && design.TotalMsp > maxMissileSize)
                continue;

            ordnanceDesignId = designRef.Id;
            ordnanceDesign = design;
            return true;
        }

        return false;
    }

    /// <summary>
    /// rate_of_fire wins; if it is absent, reload_time is used, and if both are absent the result
    /// is 0.
    /// </summary>
    private static double ResolveLauncherRechargeSeconds(Dictionary<string, double> launcherStats)
        => GetStat(launcherStats, "rate_of_fire", GetStat(launcherStats, "reload_time"));

    /// <summary>
    /// A positive TotalFlightTime wins; otherwise FlightTime is used as it stands.
    /// </summary>
    private static double ResolveEndurance(in OrdnanceDesign design)
        => design.TotalFlightTime > 0d
            ? design.TotalFlightTime
            : design.FlightTime;

    /// <summary>
    /// Combines the ordnance's ECCM level with the target's missile jammer strength into the factor
    /// stored as HitModifier.
    /// </summary>
    private static double ResolveHitModifier(IWorld world, EntityId targetId, in OrdnanceDesign design)
    {
        double ordnanceEccmLevel = ElectronicWarfareResolver.ResolveOrdnanceEccmLevel(design);
        double targetMissileJammerStrength = ElectronicWarfareResolver.ResolveTargetMissileJammerStrength(world, targetId);
        return ElectronicWarfareResolver.ResolveMissileEccmFactor(targetMissileJammerStrength, ordnanceEccmLevel);
    }

    /// <summary>
    /// Straight-line distance in the plane. Example: launcher fleet at (0,0) and target at
    /// (3000,4000) gives 5000. It returns 0 when the position is unknown.
    /// </summary>
    private static double ResolveRangeToTarget(IWorld world, FleetComponent launchingFleet, EntityId targetId)
    {
        if (!TryResolveTargetPosition(world, targetId, out double targetX, out double targetY))
            return 0d;

        double dx = targetX - launchingFleet.X;
        double dy = targetY - launchingFleet.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double ResolveEstimatedHitChance(
        in OrdnanceDesign ordnance,
        IWorld world,
        EntityId targetId,
        double hitModifier)
    {
        double missileSpeed = Math.Max(0d, ordnance.Speed);
        double targetSpeed = ResolveTargetSpeed(world, targetId);
        // The navigation modifier is fixed at 1 here, so only speed, agility and the EW modifier
        // vary the estimate.
        double navigationModifier = 1d;
        double agilityModifier = MissileHitProbability.ResolveAgilityModifier(ordnance);
        return MissileHitProbability.ResolveHitChance(
            missileSpeed,
            targetSpeed,
            navigationModifier,
            agilityModifier,
            hitModifier);
    }

    /// <summary>
    /// A ship target uses its fleet's position. If that fleet is missing, the target's own
    /// FleetComponent is tried, so fleet entities can be targeted directly.
    /// </summary>
    private static bool TryResolveTargetPosition(IWorld world, EntityId targetId, out double x, out double y)
    {
        x = 0d;
        y = 0d;

        IEntityRef? targetEntity = world.GetEntity(targetId);
        if (targetEntity is null)
            return false;

        if (targetEntity.Has<ShipFleetRef>())
        {
            IEntityRef? fleetEntity = world.GetEntity(new EntityId(targetEntity.Get<ShipFleetRef>().FleetEntityId, 0));
            if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
            {
                var fleet = fleetEntity.Get<FleetComponent>();
                x = fleet.X;
                y = fleet.Y;
                return true;
            }
        }

        if (targetEntity.Has<FleetComponent>())
        {
            var fleet = targetEntity.Get<FleetComponent>();
            x = fleet.X;
            y = fleet.Y;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves in the same order as TryResolveTargetPosition, clamps negative speeds to 0, and
    /// returns 0 for an unresolved target.
    /// </summary>
    private static double ResolveTargetSpeed(IWorld world, EntityId targetId)
    {
        IEntityRef? targetEntity = world.GetEntity(targetId);
        if (targetEntity is null)
            return 0d;

        if (targetEntity.Has<ShipFleetRef>())
        {
            IEntityRef? fleetEntity = world.GetEntity(new EntityId(targetEntity.Get<ShipFleetRef>().FleetEntityId, 0));
            if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
                return Math.Max(0d, fleetEntity.Get<FleetComponent>().Speed);
        }

        return targetEntity.Has<FleetComponent>()
            ? Math.Max(0d, targetEntity.Get<FleetComponent>().Speed)
            : 0d;
    }

    /// <summary>
    /// A ship is checked before a fleet, so an entity carrying both counts as a ship.
    /// </summary>
    private static int ResolveTargetType(IWorld world, EntityId targetId)
    {
        IEntityRef? targetEntity = world.GetEntity(targetId);
        if (targetEntity is null)
            return TargetTypeNone;
        if (targetEntity.Has<ShipInstance>())
            return TargetTypeShip;
        if (targetEntity.Has<FleetComponent>())
            return TargetTypeFleet;
        return TargetTypeNone;
    }

    /// <summary>
    /// A missing key returns the given default, which is 0 unless the caller passes one.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key, double defaultValue = 0d)
        => stats.TryGetValue(key, out double value) ? value : defaultValue;
}
