/*
 * Resolves missile defence for one combat sub-pulse. Beam, gauss and missile-launcher weapons
 * assigned to a fire control in point-defence mode shoot at incoming salvos. CIWS mounts then
 * defend their own ship. Update takes one working copy of every MissileSalvo, and the fire-control
 * and CIWS phases lower missile counts only in that copy, so CIWS sees what the fire-control phase
 * left. ApplySalvoUpdates then writes surviving salvos back, or reports and destroys emptied ones.
 * Weapons that fire get a new recharge time, and each kill is logged as a
 * PointDefenseEngagementReport entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Systems
{
    /// <summary>
    /// Resolves AMM point defence and CIWS intercepts during combat sub-pulses.
    /// </summary>
    [RunOrder(-60)]
    public sealed class PointDefenseSystem : ISystem
    {
        /// <summary>
        /// Distance limit for point-defence modes 3 and 4 in MatchesPdMode. It is compared against
        /// CalculateDistance results, so it uses the same units as fleet and salvo positions.
        /// </summary>
        private const double PointBlankRangeKm = 10000.0;
        /// <summary>
        /// Every hit roll draws from this source. A roll at or below the hit chance counts as a
        /// hit.
        /// </summary>
        private readonly Func<double> _nextDouble;

        /// <summary>
        /// A caller can supply the roll source. When none is given, Random.Shared.NextDouble is
        /// used.
        /// </summary>
        public PointDefenseSystem(Func<double>? nextDouble = null) => _nextDouble = nextDouble ?? Random.Shared.NextDouble;

        public void Update(IWorld world, GameTime time)
        {
            // Does nothing unless ShouldProcessSubPulse approves this game time.
            if (!CombatSubPulse.ShouldProcessSubPulse(in time))
                return;

            // Snapshot of all salvos keyed by entity. Every phase below reads and updates this
            // dictionary, and salvo components are written back only once, in ApplySalvoUpdates.
            Dictionary<EntityId, MissileSalvo> salvoStates = new();
            world.ForEach<MissileSalvo>((EntityId salvoId, ref MissileSalvo salvo) => salvoStates[salvoId] = salvo);
            if (salvoStates.Count == 0)
                return;

            // Built once per pulse and shared by every fire control. Weapons with no valid
            // assignment never take part in the fire-control phase.
            Dictionary<EntityId, List<EntityId>> assignedWeapons = BuildAssignedWeapons(world);
            // The order matters. Fire-control defence runs first, CIWS then works on the reduced
            // counts, and the world is updated last.
            ProcessFireControlPointDefense(world, assignedWeapons, salvoStates);
            ProcessCiws(world, salvoStates);
            ApplySalvoUpdates(world, salvoStates);
        }

        /// <summary>
        /// Sends each active point-defence fire control to the beam path or the AMM path.
        /// </summary>
        private void ProcessFireControlPointDefense(
            IWorld world,
            Dictionary<EntityId, List<EntityId>> assignedWeapons,
            Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            // Fire controls are collected first and processed after the ForEach returns. This
            // keeps the entity creation and component writes below outside the iteration.
            List<(EntityId FireControlId, ShipFireControlInstance FireControl)> fireControls = new();
            world.ForEach<ShipFireControlInstance>((EntityId fireControlId, ref ShipFireControlInstance fireControl) => fireControls.Add((fireControlId, fireControl)));

            foreach ((EntityId fireControlId, ShipFireControlInstance fireControl) in fireControls)
            {
                // A fire control is skipped in five cases: it is not set to open fire, its mode is
                // 0 or less, it has no assigned weapons, its ship has no fleet, or the fleet lacks
                // a FleetComponent.
                if (!fireControl.OpenFire || fireControl.PointDefenceMode <= 0 ||
                    !assignedWeapons.TryGetValue(fireControlId, out List<EntityId>? weaponIds) ||
                    weaponIds.Count == 0 ||
                    !TryResolveShip(world, fireControl.ShipEntityId, out IEntityRef shipEntity, out ShipInstance ship, out FleetComponent fleet, out EntityId defenderFleetId, out double shipX, out double shipY))
                {
                    continue;
                }

                // Beam fire controls take the beam path even when their ship carries no ordnance.
                if (fireControl.FireControlType == FireControlType.Beam)
                {
                    ProcessBeamPointDefense(
                        world,
                        fireControlId,
                        fireControl,
                        weaponIds,
                        defenderFleetId,
                        shipX,
                        shipY,
                        salvoStates);
                    continue;
                }

                // Only missile fire controls on ships with an ordnance cargo can launch AMMs. Any
                // other fire-control type is ignored.
                if (fireControl.FireControlType != FireControlType.Missile || !shipEntity.Has<ShipOrdnanceCargo>())
                    continue;

                ProcessAmmPointDefense(world, fireControl, shipEntity, ship, fleet, defenderFleetId, shipX, shipY, weaponIds, salvoStates);
            }
        }

        /// <summary>
        /// Each ready, non-launcher weapon fires one volley at the nearest eligible salvo in its
        /// range. The fire control supplies range, tracking speed and ECCM.
        /// </summary>
        private void ProcessBeamPointDefense(
            IWorld world,
            EntityId fireControlId,
            ShipFireControlInstance fireControl,
            List<EntityId> weaponIds,
            EntityId defenderFleetId,
            double shipX,
            double shipY,
            Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            // Ends the call if the fire-control entity itself no longer exists.
            if (world.GetEntity(fireControlId) is null)
                return;

            IEntityRef? fireControlDesignEntity = world.GetEntity(fireControl.ComponentDesignEntityId);
            if (fireControlDesignEntity is null || !fireControlDesignEntity.Has<ComponentDesign>())
                return;

            Dictionary<string, double> fireControlStats = ShipClassCalculator.ParseStatsJson(fireControlDesignEntity.Get<ComponentDesign>().StatsJson.ToString());
            // Uses "range" first, then "max_range", then 0. A range of 0 later stops every weapon
            // at the distance check.
            double fireControlRange = GetStat(fireControlStats, "range", GetStat(fireControlStats, "max_range"));
            double trackingSpeed = GetStat(fireControlStats, "tracking_speed");
            double eccmLevel = GetStat(fireControlStats, "eccm_level");
            // Candidates are sorted nearest first once, before any weapon fires. Salvos emptied by
            // earlier weapons are skipped later by their missile count.
            List<EntityId> candidateSalvos = GetCandidateSalvos(world, defenderFleetId, fireControl, shipX, shipY, salvoStates, requireFleetDefense: true);

            foreach (EntityId weaponId in weaponIds)
            {
                IEntityRef? weaponEntity = world.GetEntity(weaponId);
                if (weaponEntity is null ||
                    !weaponEntity.Has<ShipWeaponInstance>() ||
                    !weaponEntity.Has<WeaponRecharge>())
                {
                    continue;
                }

                WeaponRecharge recharge = weaponEntity.Get<WeaponRecharge>();
                // A weapon still recharging sits out this sub-pulse.
                if (recharge.RechargeRemainingSeconds > 0.0)
                    continue;

                ShipWeaponInstance weapon = weaponEntity.Get<ShipWeaponInstance>();
                IEntityRef? weaponDesignEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                if (weaponDesignEntity is null || !weaponDesignEntity.Has<ComponentDesign>())
                    continue;

                ComponentDesign weaponDesign = weaponDesignEntity.Get<ComponentDesign>();
                string componentType = weaponDesign.ComponentType.ToString();
                // Missile launchers are left to the AMM path.
                if (string.Equals(componentType, "missile_launcher", StringComparison.OrdinalIgnoreCase))
                    continue;

                Dictionary<string, double> weaponStats = ShipClassCalculator.ParseStatsJson(weaponDesign.StatsJson.ToString());
                double maximumTargetRange = ResolvePdWeaponRange(componentType, weaponStats);
                // The limit is the smaller of the weapon range and the fire-control range. When
                // the weapon range is 0, the fire-control range alone applies. Example: weapon
                // range 40000 with fire-control range 60000 gives 40000.
                EntityId targetSalvoId = SelectNearestSalvo(
                    candidateSalvos,
                    salvoStates,
                    maximumRange: maximumTargetRange > 0.0 ? Math.Min(maximumTargetRange, fireControlRange) : fireControlRange,
                    shipX,
                    shipY);
                if (targetSalvoId == EntityId.Invalid || !salvoStates.TryGetValue(targetSalvoId, out MissileSalvo salvo))
                    continue;

                double targetDistance = CalculateDistance(shipX, shipY, salvo.PositionX, salvo.PositionY);
                // Repeats the fire-control limit. This matters when the fire-control range is 0,
                // because SelectNearestSalvo treats a limit of 0 or less as unlimited.
                if (fireControlRange <= 0.0 || targetDistance > fireControlRange)
                    continue;

                double hitChance = ResolvePdBeamHitChance(componentType, weaponStats, targetDistance, fireControlRange, trackingSpeed, salvo.MissileSpeed, eccmLevel);
                // A weapon with no chance to hit does not fire, so its recharge is left unchanged.
                if (hitChance <= 0.0)
                    continue;

                int missilesBefore = salvo.MissileCount;
                int shotsPerVolley = ResolvePdShotsPerVolley(componentType, weaponStats);
                int missilesAfter = missilesBefore;
                // Each shot rolls on its own, and the loop ends early once the salvo is empty.
                // Example: 4 shots against 3 missiles can destroy at most 3.
                for (int shotIndex = 0; shotIndex < shotsPerVolley && missilesAfter > 0; shotIndex++)
                {
                    if (_nextDouble() <= hitChance)
                        missilesAfter--;
                }

                int destroyed = Math.Max(0, missilesBefore - missilesAfter);
                salvo.MissileCount = Math.Max(0, missilesAfter);
                // Stored back so later weapons, the CIWS phase and ApplySalvoUpdates see the
                // reduced count.
                salvoStates[targetSalvoId] = salvo;

                if (destroyed > 0)
                {
                    world.CreateEntity().Set(new PointDefenseEngagementReport
                    {
                        DefenderShipEntityId = fireControl.ShipEntityId,
                        SalvoEntityId = targetSalvoId,
                        WeaponEntityId = weaponId,
                        MissilesDestroyed = destroyed
                    });
                }

                // Recharge is set whenever the weapon fired, hit or miss.
                recharge.RechargeRemainingSeconds = ResolvePdRechargeSeconds(componentType, weaponStats);
                weaponEntity.Set(recharge);
            }
        }

        /// <summary>
        /// For each candidate salvo, nearest first, ready launchers in the assigned list each
        /// launch one anti-missile missile from cargo until the fire control's shots-per-target
        /// count is reached or the salvo is empty.
        /// </summary>
        private void ProcessAmmPointDefense(
            IWorld world,
            ShipFireControlInstance fireControl,
            IEntityRef shipEntity,
            ShipInstance ship,
            FleetComponent fleet,
            EntityId defenderFleetId,
            double shipX,
            double shipY,
            List<EntityId> weaponIds,
            Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            IEntityRef? fireControlEntity = world.GetEntity(fireControl.ComponentDesignEntityId);
            if (fireControlEntity is null || !fireControlEntity.Has<ComponentDesign>())
                return;

            Dictionary<string, double> fireControlStats = ShipClassCalculator.ParseStatsJson(fireControlEntity.Get<ComponentDesign>().StatsJson.ToString());
            double fireControlRange = GetStat(fireControlStats, "range", GetStat(fireControlStats, "max_range"));
            // Candidates come from the same filters as the beam path. Range checks per salvo
            // follow below.
            List<EntityId> candidateSalvos = GetCandidateSalvos(world, defenderFleetId, fireControl, shipX, shipY, salvoStates, requireFleetDefense: true);
            if (candidateSalvos.Count == 0)
                return;

            // Cargo is changed in this local value while launching, then saved once at the end of
            // the method.
            ShipOrdnanceCargo cargo = shipEntity.Get<ShipOrdnanceCargo>();
            foreach (EntityId salvoId in candidateSalvos)
            {
                if (!salvoStates.TryGetValue(salvoId, out MissileSalvo salvo) || salvo.MissileCount <= 0)
                    continue;

                double targetDistance = CalculateDistance(shipX, shipY, salvo.PositionX, salvo.PositionY);
                // When the point-defence range is positive, it is capped by a positive
                // fire-control range. Otherwise the fire-control range is used. Example: 50000 and
                // 30000 give 30000. If either value is 0 or less, only the other one applies.
                double engagementRange = fireControl.PointDefenceRange > 0.0 ? Math.Min(fireControl.PointDefenceRange, fireControlRange > 0.0 ? fireControlRange : fireControl.PointDefenceRange) : fireControlRange;
                // An engagement range of 0 or less puts no upper limit on distance.
                if (engagementRange > 0.0 && targetDistance > engagementRange)
                    continue;

                // Salvos closer than the minimum AMM range are not engaged.
                if (targetDistance < fireControl.MinimumAMMRange)
                    continue;

                // The shot count resets for each salvo. Launchers that fired earlier usually stay
                // excluded by their new recharge time. A launcher can fire again at the next salvo
                // only if its recharge came out as 0.
                int shotsNeeded = ResolveAmmShotsPerTarget(fireControl);
                foreach (EntityId weaponId in weaponIds)
                {
                    if (shotsNeeded <= 0)
                        break;

                    // Stops launching at a salvo once it has no missiles left, so no ordnance is
                    // spent on it.
                    if (salvo.MissileCount <= 0)
                        break;

                    IEntityRef? weaponEntity = world.GetEntity(weaponId);
                    if (weaponEntity is null ||
                        !weaponEntity.Has<ShipWeaponInstance>() ||
                        !weaponEntity.Has<WeaponRecharge>())
                    {
                        continue;
                    }

                    WeaponRecharge recharge = weaponEntity.Get<WeaponRecharge>();
                    if (recharge.RechargeRemainingSeconds > 0.0)
                        continue;

                    ShipWeaponInstance weapon = weaponEntity.Get<ShipWeaponInstance>();
                    IEntityRef? launcherEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                    if (launcherEntity is null || !launcherEntity.Has<ComponentDesign>())
                        continue;

                    ComponentDesign launcherDesign = launcherEntity.Get<ComponentDesign>();
                    // Only missile launchers fire AMMs. Beam weapons assigned to a missile fire
                    // control are passed over.
                    if (!string.Equals(launcherDesign.ComponentType.ToString(), "missile_launcher", StringComparison.OrdinalIgnoreCase))
                        continue;

                    Dictionary<string, double> launcherStats = ShipClassCalculator.ParseStatsJson(launcherDesign.StatsJson.ToString());
                    // Launchers with no suitable AMM in cargo are skipped, and they do not
                    // recharge.
                    if (!TrySelectAmmOrdnance(world, in cargo, launcherStats, out EntityId ordnanceDesignId, out OrdnanceDesign ordnanceDesign))
                        continue;

                    // Removes one round of the chosen design. If nothing was removed, the launcher
                    // does not fire.
                    int removed = cargo.RemoveOrdnance((int)ordnanceDesignId.Id, 1);
                    if (removed <= 0)
                        continue;

                    double hitChance = ResolveAmmHitChance(world, in ordnanceDesign, salvo);
                    int destroyed = 0;
                    // Each launched AMM can destroy at most one missile.
                    if (_nextDouble() <= hitChance)
                    {
                        salvo.MissileCount = Math.Max(0, salvo.MissileCount - 1);
                        destroyed = 1;
                    }

                    salvoStates[salvoId] = salvo;
                    if (destroyed > 0)
                    {
                        world.CreateEntity().Set(new PointDefenseEngagementReport
                        {
                            DefenderShipEntityId = fireControl.ShipEntityId,
                            SalvoEntityId = salvoId,
                            WeaponEntityId = weaponId,
                            MissilesDestroyed = destroyed
                        });
                    }

                    // The launcher recharges after launching, whether or not the AMM hit.
                    recharge.RechargeRemainingSeconds = ResolveLauncherRechargeSeconds(launcherStats);
                    weaponEntity.Set(recharge);
                    // Only launchers that actually launched count toward the shots-per-target
                    // total.
                    shotsNeeded--;
                }
            }

            // Saves the cargo after all salvos are handled, so every round removed above persists.
            shipEntity.Set(cargo);
        }

        /// <summary>
        /// CIWS mounts work independently of fire controls, assignments and open-fire settings.
        /// Each ready mount targets the closest salvo aimed at its own ship.
        /// </summary>
        private void ProcessCiws(IWorld world, Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            List<EntityId> ciwsWeapons = new();
            // Readiness is checked from the snapshot taken during this ForEach. Firing and
            // recharge writes happen afterwards in the loop below.
            world.ForEach<ShipWeaponInstance, WeaponRecharge>((EntityId weaponId, ref ShipWeaponInstance weapon, ref WeaponRecharge recharge) =>
            {
                if (recharge.RechargeRemainingSeconds > 0.0)
                    return;

                IEntityRef? weaponDesignEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                if (weaponDesignEntity is null || !weaponDesignEntity.Has<ComponentDesign>())
                    return;

                if (string.Equals(weaponDesignEntity.Get<ComponentDesign>().ComponentType.ToString(), "ciws", StringComparison.OrdinalIgnoreCase))
                    ciwsWeapons.Add(weaponId);
            });

            foreach (EntityId weaponId in ciwsWeapons)
            {
                IEntityRef? weaponEntity = world.GetEntity(weaponId);
                if (weaponEntity is null ||
                    !weaponEntity.Has<ShipWeaponInstance>() ||
                    !weaponEntity.Has<WeaponRecharge>())
                {
                    continue;
                }

                ShipWeaponInstance weapon = weaponEntity.Get<ShipWeaponInstance>();
                // A mount whose ship or fleet cannot be resolved has no position and does not
                // fire.
                if (!TryResolveShip(world, weapon.ShipEntityId, out _, out _, out _, out _, out double shipX, out double shipY))
                    continue;

                IEntityRef? weaponDesignEntity = world.GetEntity(weapon.ComponentDesignEntityId);
                if (weaponDesignEntity is null || !weaponDesignEntity.Has<ComponentDesign>())
                    continue;

                Dictionary<string, double> weaponStats = ShipClassCalculator.ParseStatsJson(weaponDesignEntity.Get<ComponentDesign>().StatsJson.ToString());
                // The "tracking_speed" stat is passed as the distance limit for target selection.
                EntityId targetSalvoId = SelectCiwsTarget(world, weapon.ShipEntityId, shipX, shipY, GetStat(weaponStats, "tracking_speed"), salvoStates);
                if (targetSalvoId == EntityId.Invalid || !salvoStates.TryGetValue(targetSalvoId, out MissileSalvo salvo))
                    continue;

                double hitChance = ResolveCiwsHitChance(world, weaponStats, salvo);
                // The type is passed as "ciws" regardless of the design's own type string, so CIWS
                // stat fallbacks apply.
                int shotsPerVolley = ResolvePdShotsPerVolley("ciws", weaponStats);
                int destroyed = 0;
                for (int shotIndex = 0; shotIndex < shotsPerVolley && salvo.MissileCount > 0; shotIndex++)
                {
                    if (_nextDouble() <= hitChance)
                    {
                        salvo.MissileCount--;
                        destroyed++;
                    }
                }

                salvoStates[targetSalvoId] = salvo;
                if (destroyed > 0)
                {
                    world.CreateEntity().Set(new PointDefenseEngagementReport
                    {
                        DefenderShipEntityId = weapon.ShipEntityId,
                        SalvoEntityId = targetSalvoId,
                        WeaponEntityId = weaponId,
                        MissilesDestroyed = destroyed
                    });
                }

                // A CIWS that found a target always recharges, even if every shot missed.
                WeaponRecharge recharge = weaponEntity.Get<WeaponRecharge>();
                recharge.RechargeRemainingSeconds = ResolvePdRechargeSeconds("ciws", weaponStats);
                weaponEntity.Set(recharge);
            }
        }

        /// <summary>
        /// Maps each fire-control entity to the weapons assigned to it, in ForEach order. Weapons
        /// whose assignment is EntityId.Invalid are left out.
        /// </summary>
        private static Dictionary<EntityId, List<EntityId>> BuildAssignedWeapons(IWorld world)
        {
            Dictionary<EntityId, List<EntityId>> assignedWeapons = new();
            world.ForEach<ShipWeaponInstance, WeaponAssignment>((EntityId weaponId, ref ShipWeaponInstance _, ref WeaponAssignment assignment) =>
            {
                if (assignment.AssignedFCId == EntityId.Invalid)
                    return;

                if (!assignedWeapons.TryGetValue(assignment.AssignedFCId, out List<EntityId>? weaponIds))
                {
                    weaponIds = new List<EntityId>();
                    assignedWeapons[assignment.AssignedFCId] = weaponIds;
                }

                weaponIds.Add(weaponId);
            });

            return assignedWeapons;
        }

        /// <summary>
        /// Returns live salvos that threaten the defender and suit the fire control's point-defence
        /// mode, ordered by distance from the ship's fleet, nearest first.
        /// </summary>
        private static List<EntityId> GetCandidateSalvos(
            IWorld world,
            EntityId defenderFleetId,
            ShipFireControlInstance fireControl,
            double shipX,
            double shipY,
            Dictionary<EntityId, MissileSalvo> salvoStates,
            bool requireFleetDefense)
        {
            List<(EntityId SalvoId, double Distance)> candidates = new();
            foreach ((EntityId salvoId, MissileSalvo salvo) in salvoStates)
            {
                if (salvo.MissileCount <= 0)
                    continue;

                if (!TargetsFriendly(world, defenderFleetId, fireControl.ShipEntityId, salvo, requireFleetDefense))
                    continue;

                double distance = CalculateDistance(shipX, shipY, salvo.PositionX, salvo.PositionY);
                if (!MatchesPdMode(world, defenderFleetId, fireControl, salvo, distance))
                    continue;

                candidates.Add((salvoId, distance));
            }

            return candidates
                .OrderBy(entry => entry.Distance)
                .Select(entry => entry.SalvoId)
                .ToList();
        }

        /// <summary>
        /// A salvo counts as friendly-targeted in three cases: it is aimed at the defending ship,
        /// at any ship whose fleet reference matches the defender's fleet, or at the fleet entity
        /// itself.
        /// </summary>
        private static bool TargetsFriendly(IWorld world, EntityId defenderFleetId, EntityId defenderShipId, MissileSalvo salvo, bool requireFleetDefense)
        {
            if (salvo.TargetEntityId == defenderShipId)
                return true;

            IEntityRef? targetEntity = world.GetEntity(salvo.TargetEntityId);
            // A salvo whose target entity no longer exists is never defended against.
            if (targetEntity is null)
                return false;

            if (targetEntity.Has<ShipFleetRef>())
            {
                ShipFleetRef fleetRef = targetEntity.Get<ShipFleetRef>();
                if (new EntityId(fleetRef.FleetEntityId) == defenderFleetId)
                    return true;
            }

            // A salvo aimed at the fleet entity itself only counts when fleet defence is
            // required. Every caller shown passes true.
            return requireFleetDefense && targetEntity.Id == defenderFleetId;
        }

        /// <summary>
        /// Modes 1 and 5 to 9 engage only salvos aimed at the fleet or its ships. Mode 2 engages
        /// within the point-defence range, where 0 or less means any distance. Mode 3 engages
        /// anything within point-blank range. Mode 4 engages only salvos aimed at this ship within
        /// point-blank range. Every other mode engages nothing.
        /// </summary>
        private static bool MatchesPdMode(IWorld world, EntityId defenderFleetId, ShipFireControlInstance fireControl, MissileSalvo salvo, double distance)
        {
            switch (fireControl.PointDefenceMode)
            {
                case >= 5 and <= 9:
                    return TargetsFleet(world, defenderFleetId, salvo);
                case 1:
                    return TargetsFleet(world, defenderFleetId, salvo);
                case 2:
                    return fireControl.PointDefenceRange <= 0.0 || distance <= fireControl.PointDefenceRange;
                case 3:
                    return distance <= PointBlankRangeKm;
                case 4:
                    return salvo.TargetEntityId == fireControl.ShipEntityId && distance <= PointBlankRangeKm;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the salvo is aimed at the fleet entity or at a ship whose fleet reference
        /// holds the fleet's id.
        /// </summary>
        private static bool TargetsFleet(IWorld world, EntityId fleetId, MissileSalvo salvo)
        {
            if (salvo.TargetEntityId == fleetId)
                return true;

            IEntityRef? targetEntity = world.GetEntity(salvo.TargetEntityId);
            return targetEntity is not null && targetEntity.Has<ShipFleetRef>() && targetEntity.Get<ShipFleetRef>().FleetEntityId == fleetId.Id;
        }

        /// <summary>
        /// Relies on the candidate list being sorted by distance. It returns the first salvo still
        /// holding missiles within the limit, or EntityId.Invalid. A limit of 0 or less accepts any
        /// distance.
        /// </summary>
        private static EntityId SelectNearestSalvo(
            List<EntityId> candidateSalvos,
            Dictionary<EntityId, MissileSalvo> salvoStates,
            double maximumRange,
            double shipX,
            double shipY)
        {
            foreach (EntityId salvoId in candidateSalvos)
            {
                if (!salvoStates.TryGetValue(salvoId, out MissileSalvo salvo) || salvo.MissileCount <= 0)
                    continue;

                double distance = CalculateDistance(shipX, shipY, salvo.PositionX, salvo.PositionY);
                if (maximumRange <= 0.0 || distance <= maximumRange)
                    return salvoId;
            }

            return EntityId.Invalid;
        }

        /// <summary>
        /// Scans every salvo for the closest one aimed at this ship. A tracking speed of 0 or less
        /// puts no limit on distance. On equal distances, the salvo seen first in dictionary order
        /// is kept.
        /// </summary>
        private static EntityId SelectCiwsTarget(
            IWorld world,
            EntityId shipId,
            double shipX,
            double shipY,
            double trackingSpeed,
            Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            EntityId targetSalvoId = EntityId.Invalid;
            double closestDistance = double.MaxValue;

            foreach ((EntityId salvoId, MissileSalvo salvo) in salvoStates)
            {
                if (salvo.MissileCount <= 0)
                    continue;

                if (salvo.TargetEntityId != shipId)
                    continue;

                double distance = CalculateDistance(shipX, shipY, salvo.PositionX, salvo.PositionY);
                if (trackingSpeed > 0.0 && distance > trackingSpeed)
                    continue;

                if (distance >= closestDistance)
                    continue;

                closestDistance = distance;
                targetSalvoId = salvoId;
            }

            return targetSalvoId;
        }

        /// <summary>
        /// Salvos with no missiles left, including any that were already empty in the snapshot,
        /// produce a SalvoInterceptedReport and are destroyed. The rest have their updated state
        /// written back if the entity still exists.
        /// </summary>
        private static void ApplySalvoUpdates(IWorld world, Dictionary<EntityId, MissileSalvo> salvoStates)
        {
            foreach ((EntityId salvoId, MissileSalvo salvo) in salvoStates)
            {
                if (salvo.MissileCount <= 0)
                {
                    world.CreateEntity().Set(new SalvoInterceptedReport
                    {
                        LaunchShipEntityId = salvo.LaunchShipEntityId,
                        LaunchRaceEntityId = salvo.LaunchRaceEntityId,
                        OrdnanceDesignEntityId = salvo.OrdnanceDesignEntityId,
                        TargetEntityId = salvo.TargetEntityId,
                        SystemEntityId = salvo.SystemEntityId,
                        PositionX = salvo.PositionX,
                        PositionY = salvo.PositionY
                    });
                    world.DestroyEntity(salvoId);
                    continue;
                }

                IEntityRef? salvoEntity = world.GetEntity(salvoId);
                salvoEntity?.Set(salvo);
            }
        }

        /// <summary>
        /// Succeeds only when the ship has ShipInstance and ShipFleetRef and its fleet has a
        /// FleetComponent. The position returned is the fleet's X and Y, not a separate ship
        /// position.
        /// </summary>
        private static bool TryResolveShip(
            IWorld world,
            EntityId shipId,
            out IEntityRef shipEntity,
            out ShipInstance ship,
            out FleetComponent fleet,
            out EntityId fleetId,
            out double x,
            out double y)
        {
            // On failure every out value holds a default and shipEntity is null, so callers must
            // check the return value before use.
            shipEntity = null!;
            ship = default;
            fleet = default;
            fleetId = EntityId.Invalid;
            x = 0.0;
            y = 0.0;

            IEntityRef? targetShip = world.GetEntity(shipId);
            if (targetShip is null || !targetShip.Has<ShipInstance>() || !targetShip.Has<ShipFleetRef>())
                return false;

            EntityId resolvedFleetId = new(targetShip.Get<ShipFleetRef>().FleetEntityId);
            IEntityRef? targetFleet = world.GetEntity(resolvedFleetId);
            if (targetFleet is null || !targetFleet.Has<FleetComponent>())
                return false;

            shipEntity = targetShip;
            ship = targetShip.Get<ShipInstance>();
            fleet = targetFleet.Get<FleetComponent>();
            fleetId = targetFleet.Id;
            x = fleet.X;
            y = fleet.Y;
            return true;
        }

        /// <summary>
        /// Picks the first cargo entry, in cargo order, that has stock, resolves to an
        /// OrdnanceDesign of type AntiMissileMissile and fits the launcher's size limit.
        /// </summary>
        private static bool TrySelectAmmOrdnance(
            IWorld world,
            in ShipOrdnanceCargo cargo,
            Dictionary<string, double> launcherStats,
            out EntityId ordnanceDesignId,
            out OrdnanceDesign ordnanceDesign)
        {
            ordnanceDesignId = EntityId.Invalid;
            ordnanceDesign = default;
            double maximumMissileSize = GetStat(launcherStats, "max_missile_size");

            for (int i = 0; i < cargo.Count; i++)
            {
                ShipOrdnanceCargo cargoSnapshot = cargo;
                if (!cargoSnapshot.TryGetEntry(i, out int designEntityId, out int count) || count <= 0)
                    continue;

                IEntityRef? designEntity = world.GetEntity(new EntityId(designEntityId));
                if (designEntity is null || !designEntity.Has<OrdnanceDesign>())
                    continue;

                OrdnanceDesign resolvedDesign = designEntity.Get<OrdnanceDesign>();
                if (resolvedDesign.OrdnanceType != OrdnanceType.AntiMissileMissile)
                    continue;

                // A "max_missile_size" of 0 or less, including an absent stat, places no size
                // limit.
                if (maximumMissileSize > 0.0 && resolvedDesign.TotalMsp > maximumMissileSize)
                    continue;

                ordnanceDesignId = designEntity.Id;
                ordnanceDesign = resolvedDesign;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gauss cannons combine the shared beam hit chance, with an ECCM factor of 1, and their
        /// "accuracy" percentage. Example: base 0.5 with accuracy 80 gives 0.4. All other beams use
        /// an ECCM factor taken from the fire control's ECCM level.
        /// </summary>
        private static double ResolvePdBeamHitChance(
            string componentType,
            Dictionary<string, double> weaponStats,
            double rangeKm,
            double fireControlRangeKm,
            double trackingSpeed,
            double missileSpeed,
            double eccmLevel)
        {
            if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase))
            {
                // A missing "accuracy" stat defaults to 100, meaning no penalty. Values outside 0
                // to 100 are clamped.
                double accuracy = Math.Clamp(GetStat(weaponStats, "accuracy", 100.0) / 100.0, 0.0, 1.0);
                double baseChance = BeamWeaponSystem.ResolveHitChance(rangeKm, fireControlRangeKm, trackingSpeed, missileSpeed, 1.0, weaponStats);
                return Math.Clamp(baseChance * accuracy, 0.0, 1.0);
            }

            double beamEccmFactor = ElectronicWarfareResolver.ResolveBeamEccmFactor(0.0, eccmLevel: eccmLevel);
            return Math.Clamp(BeamWeaponSystem.ResolveHitChance(rangeKm, fireControlRangeKm, trackingSpeed, missileSpeed, beamEccmFactor, weaponStats), 0.0, 1.0);
        }

        /// <summary>
        /// The chance falls as missile speed rises relative to the mount's tracking speed, and is
        /// then scaled by ECCM against the launching ship's missile jammers. Example: tracking
        /// 8000, missile speed 20000 and factor 1 give 0.5 × 0.4 = 0.2.
        /// </summary>
        private static double ResolveCiwsHitChance(IWorld world, Dictionary<string, double> weaponStats, MissileSalvo salvo)
        {
            double targetSpeed = salvo.MissileSpeed;
            // A salvo with a speed of 0 or less is always hit, which also avoids dividing by zero.
            if (targetSpeed <= 0.0)
                return 1.0;

            double targetJammerStrength = ElectronicWarfareResolver.ResolveSalvoMissileJammerStrength(world, salvo.LaunchShipEntityId);
            double ciwsEccmLevel = GetStat(weaponStats, "eccm_level");
            double eccmFactor = ElectronicWarfareResolver.ResolveMissileEccmFactor(targetJammerStrength, ciwsEccmLevel);
            double absoluteSpeedHitChance = 0.5 * (GetStat(weaponStats, "tracking_speed") / targetSpeed);
            return Math.Clamp(absoluteSpeedHitChance * eccmFactor, 0.0, 1.0);
        }

        /// <summary>
        /// Builds the AMM's chance from its own speed against the salvo's speed, its agility, and
        /// an ECCM factor set against the launching ship's jammers. Negative AMM speed is treated
        /// as 0.
        /// </summary>
        private static double ResolveAmmHitChance(IWorld world, in OrdnanceDesign ordnanceDesign, MissileSalvo salvo)
        {
            double targetJammerStrength = ElectronicWarfareResolver.ResolveSalvoMissileJammerStrength(world, salvo.LaunchShipEntityId);
            double ammEccmLevel = ElectronicWarfareResolver.ResolveOrdnanceEccmLevel(in ordnanceDesign);
            double eccmFactor = ElectronicWarfareResolver.ResolveMissileEccmFactor(targetJammerStrength, ammEccmLevel);
            double agilityModifier = MissileHitProbability.ResolveAgilityModifier(in ordnanceDesign);
            return MissileHitProbability.ResolveHitChance(Math.Max(0.0, ordnanceDesign.Speed), salvo.MissileSpeed, 1.0, agilityModifier, eccmFactor);
        }

        /// <summary>
        /// Point-defence mode minus 4 gives 1 to 5 shots per target. Example: mode 7 gives 3, and
        /// mode 1 is clamped up to 1. A positive PDFireConcentration overrides the mode.
        /// </summary>
        private static int ResolveAmmShotsPerTarget(ShipFireControlInstance fireControl)
        {
            int modeShots = Math.Clamp(fireControl.PointDefenceMode - 4, 1, 5);
            if (fireControl.PDFireConcentration <= 0)
                return modeShots;

            return fireControl.PDFireConcentration;
        }

        /// <summary>
        /// Returns 0 when no stat exists, and the beam path then relies on the fire-control range
        /// alone. CIWS uses "tracking_speed" as its range, and gauss falls back from "range" to
        /// "range_modifier".
        /// </summary>
        private static double ResolvePdWeaponRange(string componentType, Dictionary<string, double> weaponStats)
        {
            if (string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase))
                return GetStat(weaponStats, "tracking_speed");

            if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase))
                return GetStat(weaponStats, "range", GetStat(weaponStats, "range_modifier"));

            return GetStat(weaponStats, "max_range", GetStat(weaponStats, "range"));
        }

        /// <summary>
        /// Checks "shots_per_volley", then "shots", then the type's rate of fire. Values round half
        /// away from zero and are at least 1. Example: 2.5 gives 3, and 0.4 gives 1.
        /// </summary>
        private static int ResolvePdShotsPerVolley(string componentType, Dictionary<string, double> weaponStats)
        {
            if (weaponStats.TryGetValue("shots_per_volley", out double shotsPerVolley))
                return Math.Max(1, (int)Math.Round(shotsPerVolley, MidpointRounding.AwayFromZero));

            if (weaponStats.TryGetValue("shots", out double shots))
                return Math.Max(1, (int)Math.Round(shots, MidpointRounding.AwayFromZero));

            if (string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase))
                return Math.Max(1, (int)Math.Round(GetStat(weaponStats, "rof", 1.0), MidpointRounding.AwayFromZero));

            if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase))
                return Math.Max(1, (int)Math.Round(GetStat(weaponStats, "rate_of_fire", 1.0), MidpointRounding.AwayFromZero));

            return 1;
        }

        /// <summary>
        /// CIWS and gauss recharge over 5 seconds divided by the rate of fire. Example: a rate of 2
        /// gives 2.5 seconds, and a rate of 0 or less gives 0. Other types use a positive
        /// "recharge_time", then "rate_of_fire", then "rof", then 0.
        /// </summary>
        private static double ResolvePdRechargeSeconds(string componentType, Dictionary<string, double> weaponStats)
        {
            if (string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase))
            {
                double rof = GetStat(weaponStats, "rof", 1.0);
                return rof > 0.0 ? 5.0 / rof : 0.0;
            }

            if (string.Equals(componentType, "gauss_cannon", StringComparison.OrdinalIgnoreCase))
            {
                double rateOfFire = GetStat(weaponStats, "rate_of_fire", 1.0);
                return rateOfFire > 0.0 ? 5.0 / rateOfFire : 0.0;
            }

            if (weaponStats.TryGetValue("recharge_time", out double rechargeTime) && rechargeTime > 0.0)
                return rechargeTime;

            return GetStat(weaponStats, "rate_of_fire", GetStat(weaponStats, "rof"));
        }

        /// <summary>
        /// Takes "rate_of_fire" as the launcher's recharge seconds, falling back to "reload_time"
        /// and then 0. A result of 0 leaves the launcher ready again at once.
        /// </summary>
        private static double ResolveLauncherRechargeSeconds(Dictionary<string, double> launcherStats)
        {
            return GetStat(launcherStats, "rate_of_fire", GetStat(launcherStats, "reload_time"));
        }

        /// <summary>
        /// Returns the fallback when the key is absent. Nested fallbacks in callers are evaluated
        /// before this call, even when they are not needed.
        /// </summary>
        private static double GetStat(Dictionary<string, double> stats, string key, double fallback = 0.0)
        {
            return stats.TryGetValue(key, out double value) ? value : fallback;
        }

        /// <summary>
        /// Straight-line distance in the plane. Example: from (0, 0) to (3000, 4000) gives 5000.
        /// </summary>
        private static double CalculateDistance(double fromX, double fromY, double toX, double toY)
        {
            double deltaX = toX - fromX;
            double deltaY = toY - fromY;
            return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        }
    }
}
