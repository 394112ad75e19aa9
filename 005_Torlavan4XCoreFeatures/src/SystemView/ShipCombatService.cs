/*
 * Implements ship-level combat commands: arming and disarming fire controls, setting and clearing
 * their targets, binding weapons to fire controls, and point-defence and anti-missile settings. It
 * also covers shields, sync fire, and fleet-wide or scope-wide versions of these commands. All
 * state lives in world components: methods usually find a ship's fire controls or weapons by
 * scanning IWorld.ForEach for a matching ShipEntityId, then write changed component copies back
 * with Set. Most public methods report a missing entity, missing component or wrong owner as false
 * or zero. Fleet variants apply the single-ship methods to every ship that shares the source
 * ship's fleet reference. Automatic targeting uses sensor contacts of races that the ship's race
 * is at war with.
 */
using System.Diagnostics.CodeAnalysis;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Holds no fields, so every call works only on the IWorld and ids it is given, and calls can be
/// made in any order.
/// </summary>
internal static class ShipCombatService
{
    /// <summary>
    /// Toggles the whole ship together: if any fire control is open, all are ceased, otherwise all
    /// are armed. Example: three fire controls with one open gives arm=false, which closes that one
    /// and returns (1, false). With none open and two holding targets, it gives arm=true and
    /// returns (2, true). The count includes only fire controls whose state actually changed.
    /// </summary>
    public static (int Count, bool Armed) OpenFireAllToggle(IWorld world, EntityId shipId)
    {
        bool arm = !CollectShipFireControls(world, shipId).Any(fc => fc.OpenFire);
        int count = SetOpenFireAll(world, shipId, arm);
        return (count, arm);
    }

    /// <summary>
    /// Works in two phases: it gathers matching fire-control ids inside ForEach, then reads, edits
    /// and writes each one through its entity reference. A null fcTypeFilter matches both beam and
    /// missile fire controls. The return value is the number of ids gathered for change.
    /// </summary>
    public static int SetOpenFireAll(IWorld world, EntityId shipId, bool arm, FireControlType? fcTypeFilter = null)
    {
        var toUpdate = new List<EntityId>();
        world.ForEach((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId) return;
            if (fcTypeFilter.HasValue && fc.FireControlType != fcTypeFilter.Value) return;
            // A fire control cannot be armed without a target, so arming skips untargeted ones.
            // Disarming still closes them whatever their target.
            if (arm && fc.TargetEntityId == EntityId.Invalid) return;
            // Fire controls already in the requested state are left out, so the count reflects
            // only real changes.
            if (fc.OpenFire == arm) return;
            toUpdate.Add(fcId);
        });

        foreach (EntityId fcId in toUpdate)
        {
            IEntityRef? entity = world.GetEntity(fcId);
            if (entity is null) continue;
            ShipFireControlInstance fc = entity.Get<ShipFireControlInstance>();
            fc.OpenFire = arm;
            entity.Set(fc);
        }

        return toUpdate.Count;
    }

    /// <summary>
    /// Resets every targeted fire control on the ship to EntityId.Invalid and returns how many were
    /// targeted. OpenFire is left unchanged, so an armed fire control stays armed with no target.
    /// </summary>
    public static int ClearAllTargets(IWorld world, EntityId shipId)
    {
        var toUpdate = new List<EntityId>();
        world.ForEach((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId) return;
            if (fc.TargetEntityId == EntityId.Invalid) return;
            toUpdate.Add(fcId);
        });

        foreach (EntityId fcId in toUpdate)
        {
            IEntityRef? entity = world.GetEntity(fcId);
            if (entity is null) continue;
            ShipFireControlInstance fc = entity.Get<ShipFireControlInstance>();
            fc.TargetEntityId = EntityId.Invalid;
            entity.Set(fc);
        }

        return toUpdate.Count;
    }

    /// <summary>
    /// Returns false when the fire control is missing, belongs to another ship, or already has no
    /// target. Otherwise it clears the target and leaves OpenFire as it was.
    /// </summary>
    public static bool ClearTarget(IWorld world, EntityId shipId, EntityId fcId)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc)
            || fc.TargetEntityId == EntityId.Invalid)
        {
            return false;
        }
        fc.TargetEntityId = EntityId.Invalid;
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Rejects EntityId.Invalid as a target, because that value means "no target" everywhere in
    /// this class. It does not check that the target exists or is hostile, and it does not change
    /// OpenFire.
    /// </summary>
    public static bool AssignTarget(IWorld world, EntityId shipId, EntityId fcId, EntityId targetId)
    {
        if (targetId == EntityId.Invalid
            || !TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc))
        {
            return false;
        }
        fc.TargetEntityId = targetId;
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Both the weapon and the fire control must belong to shipId. The weapon's class, missile or
    /// beam, must also match the fire control's FireControlType before the assignment is written.
    /// </summary>
    public static bool AssignWeaponToFireControl(IWorld world, EntityId shipId, EntityId weaponId, EntityId fcId)
    {
        if (!TryGetWeapon(world, shipId, weaponId, out IEntityRef? weaponEntity, out ShipWeaponInstance weapon)
            || !TryGetFireControl(world, shipId, fcId, out _, out ShipFireControlInstance fc))
        {
            return false;
        }

        // Weapon-type enforcement: a beam FC cannot serve a missile launcher and
        // vice versa.
        if (ResolveWeaponType(world, weapon) != fc.FireControlType)
        {
            return false;
        }

        SetWeaponAssignedFc(world, weaponEntity, fcId);
        return true;
    }

    /// <summary>
    /// Sets the weapon's assignment to EntityId.Invalid. It returns true even if the weapon was
    /// already unassigned.
    /// </summary>
    public static bool UnassignWeapon(IWorld world, EntityId shipId, EntityId weaponId)
    {
        if (!TryGetWeapon(world, shipId, weaponId, out IEntityRef? entity, out _))
        {
            return false;
        }
        SetWeaponAssignedFc(world, entity, EntityId.Invalid);
        return true;
    }

    /// <summary>
    /// Adds a WeaponAssignment component when the weapon has none. When the stored id already
    /// equals fcId it returns without calling Set, so no write happens.
    /// </summary>
    private static void SetWeaponAssignedFc(IWorld world, IEntityRef weaponEntity, EntityId fcId)
    {
        if (weaponEntity.Has<WeaponAssignment>())
        {
            WeaponAssignment assignment = weaponEntity.Get<WeaponAssignment>();
            if (assignment.AssignedFCId == fcId)
            {
                return;
            }
            assignment.AssignedFCId = fcId;
            weaponEntity.Set(assignment);
            return;
        }
        weaponEntity.Set(new WeaponAssignment { AssignedFCId = fcId });
    }

    /// <summary>
    /// Succeeds only when the entity exists, carries ShipWeaponInstance, and that component's
    /// ShipEntityId equals shipId. NotNullWhen(true) lets callers use entity without a null check
    /// after a true result.
    /// </summary>
    private static bool TryGetWeapon(
        IWorld world,
        EntityId shipId,
        EntityId weaponId,
        [NotNullWhen(true)] out IEntityRef? entity,
        out ShipWeaponInstance weapon)
    {
        entity = world.GetEntity(weaponId);
        if (entity is not { } weaponEntity
            || !weaponEntity.Has<ShipWeaponInstance>()
            || weaponEntity.Get<ShipWeaponInstance>().ShipEntityId != shipId)
        {
            weapon = default;
            // The entity is nulled on failure even if it was found, so a weapon belonging to
            // another ship is never handed back.
            entity = null;
            return false;
        }
        weapon = weaponEntity.Get<ShipWeaponInstance>();
        return true;
    }

    /// <summary>
    /// Only a design whose ComponentType is "missile_launcher" counts as Missile. Every other type
    /// maps to Beam, including CIWS and a missing design, which yields an empty type string.
    /// </summary>
    private static FireControlType ResolveWeaponType(IWorld world, ShipWeaponInstance weapon)
    {
        bool isMissileLauncher = IsMissileLauncher(GetComponentType(world, weapon.ComponentDesignEntityId));
        return isMissileLauncher ? FireControlType.Missile : FireControlType.Beam;
    }

    /// <summary>
    /// Clamps the mode into 0..9; for example, 12 is stored as 9 and -1 as 0. Unlike the priority
    /// and concentration setters, it applies to missile fire controls as well as beam ones.
    /// </summary>
    public static bool SetPointDefenceMode(IWorld world, EntityId shipId, EntityId fcId, int mode)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc))
        {
            return false;
        }
        fc.PointDefenceMode = Math.Clamp(mode, 0, 9);
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Accepts only beam fire controls and clamps priority into 1..5, so 0 becomes 1 and 8 becomes
    /// 5.
    /// </summary>
    public static bool SetPointDefencePriority(IWorld world, EntityId shipId, EntityId fcId, int priority)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc)
            || fc.FireControlType != FireControlType.Beam)
        {
            return false;
        }
        fc.PointDefencePriority = Math.Clamp(priority, 1, 5);
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Accepts only beam fire controls and clamps concentration into 1..1000.
    /// </summary>
    public static bool SetPointDefenceFireConcentration(IWorld world, EntityId shipId, EntityId fcId, int concentration)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc)
            || fc.FireControlType != FireControlType.Beam)
        {
            return false;
        }
        fc.PDFireConcentration = Math.Clamp(concentration, 1, 1000);
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Rebuilds all weapon-to-fire-control links for the ship and returns how many weapons ended up
    /// assigned. A beam fire control whose design tracking_speed is at least three times
    /// bestTechTracking is treated as point defence. Example: bestTechTracking 1000 gives a
    /// threshold of 3000, so a fire control tracking at 4000 joins the point-defence group and one
    /// at 2500 does not.
    /// </summary>
    public static int AutoAssignFC(IWorld world, EntityId shipId, double bestTechTracking)
    {
        double threshold = bestTechTracking * 3;

        // Clearing comes first, so weapons do not keep links from an earlier layout. It also
        // disarms every fire control and drops its target. Missile launchers are then placed,
        // followed by the normal beam group and finally the point-defence group.
        ClearAllAssignments(world, shipId);
        AssignMissileLaunchers(world, shipId);
        AssignDirectFireWeapons(world, shipId, threshold, pdGroup: false);
        AssignDirectFireWeapons(world, shipId, threshold, pdGroup: true);

        return CountAssignedWeapons(world, shipId);
    }

    /// <summary>
    /// Handles one beam group per call: pdGroup=false pairs slow-tracking fire controls with
    /// weapons whose tracking_speed is 0 or missing. pdGroup=true pairs fast-tracking fire controls
    /// with weapons whose tracking_speed is above 0.
    /// </summary>
    private static void AssignDirectFireWeapons(IWorld world, EntityId shipId, double threshold, bool pdGroup)
    {
        var bfcs = new List<EntityId>();
        world.ForEach((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId || fc.FireControlType != FireControlType.Beam) return;
            Dictionary<string, double> fcStats = ReadDesignStats(world, fc.ComponentDesignEntityId);
            double tracking = GetStat(fcStats, "tracking_speed", 0);
            // The comparison with pdGroup picks one side of the threshold per call, so each beam
            // fire control falls into exactly one of the two calls.
            if ((tracking >= threshold) == pdGroup) bfcs.Add(fcId);
        });

        if (bfcs.Count == 0) return;

        var weapons = new List<EntityId>();
        world.ForEach((EntityId wId, ref ShipWeaponInstance w) =>
        {
            if (w.ShipEntityId != shipId) return;
            string componentType = GetComponentType(world, w.ComponentDesignEntityId);
            // Missile launchers are handled by AssignMissileLaunchers, and CIWS weapons are never
            // auto-assigned to a fire control.
            if (IsMissileLauncher(componentType) || IsCiws(componentType)) return;
            Dictionary<string, double> wStats = ReadDesignStats(world, w.ComponentDesignEntityId);
            double range = GetStat(wStats, "tracking_speed", 0);
            // The local named range holds the weapon's tracking_speed stat. Any positive value
            // puts the weapon in the point-defence group.
            if ((range > 0) == pdGroup) weapons.Add(wId);
        });

        if (weapons.Count == 0) return;

        RoundRobinAssign(world, weapons, bfcs);
    }

    private static void AssignMissileLaunchers(IWorld world, EntityId shipId)
    {
        var mfcs = new List<EntityId>();
        world.ForEach((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId && fc.FireControlType == FireControlType.Missile)
                mfcs.Add(fcId);
        });

        if (mfcs.Count == 0) return;

        var launchers = new List<EntityId>();
        world.ForEach((EntityId wId, ref ShipWeaponInstance w) =>
        {
            if (w.ShipEntityId != shipId) return;
            if (IsMissileLauncher(GetComponentType(world, w.ComponentDesignEntityId)))
                launchers.Add(wId);
        });

        if (launchers.Count == 0) return;

        RoundRobinAssign(world, launchers, mfcs);
    }

    /// <summary>
    /// Fills fire controls in list order up to a per-fire-control cap rather than alternating
    /// between them. Only weapons that already carry a WeaponAssignment are written, but the load
    /// counter advances for every weapon either way.
    /// </summary>
    private static void RoundRobinAssign(IWorld world, List<EntityId> weaponIds, List<EntityId> fcIds)
    {
        // The cap is the ceiling of weapons divided by fire controls. Example: 5 weapons and 2
        // fire controls gives a cap of 3, so the first three weapons go to the first fire control
        // and the last two go to the second.
        int perFc = (int)Math.Ceiling((double)weaponIds.Count / fcIds.Count);
        var load = new Dictionary<EntityId, int>();
        foreach (EntityId fcId in fcIds)
            load[fcId] = 0;

        foreach (EntityId weaponId in weaponIds)
        {
            // The cap multiplied by the fire-control count is at least the weapon count, so some
            // fire control is always under the cap here. The check below only covers Find
            // returning its default value.
            EntityId targetFc = fcIds.Find(fcId => load[fcId] < perFc);
            if (targetFc == EntityId.Invalid) targetFc = fcIds[0];

            IEntityRef? weaponRef = world.GetEntity(weaponId);
            if (weaponRef is not null && weaponRef.Has<WeaponAssignment>())
            {
                WeaponAssignment assignment = weaponRef.Get<WeaponAssignment>();
                assignment.AssignedFCId = targetFc;
                weaponRef.Set(assignment);
            }
            load[targetFc]++;
        }
    }

    /// <summary>
    /// Resets the ship's combat setup in two passes: every weapon's assignment becomes
    /// EntityId.Invalid, then every fire control loses its target and is disarmed. Weapons without
    /// a WeaponAssignment component are left alone rather than given one.
    /// </summary>
    private static void ClearAllAssignments(IWorld world, EntityId shipId)
    {
        var weaponIds = new List<EntityId>();
        world.ForEach((EntityId wId, ref ShipWeaponInstance w) =>
        {
            if (w.ShipEntityId == shipId)
                weaponIds.Add(wId);
        });

        foreach (EntityId wId in weaponIds)
        {
            IEntityRef? weaponRef = world.GetEntity(wId);
            if (weaponRef is not null && weaponRef.Has<WeaponAssignment>())
            {
                WeaponAssignment assignment = weaponRef.Get<WeaponAssignment>();
                assignment.AssignedFCId = EntityId.Invalid;
                weaponRef.Set(assignment);
            }
        }

        // Fire-control point-defence mode, priority, concentration and AMM range are kept here;
        // only target and OpenFire are reset.
        var fcIds = new List<EntityId>();
        world.ForEach((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId)
                fcIds.Add(fcId);
        });

        foreach (EntityId fcId in fcIds)
        {
            IEntityRef? fcRef = world.GetEntity(fcId);
            if (fcRef is not null && fcRef.Has<ShipFireControlInstance>())
            {
                ShipFireControlInstance fc = fcRef.Get<ShipFireControlInstance>();
                fc.TargetEntityId = EntityId.Invalid;
                fc.OpenFire = false;
                fcRef.Set(fc);
            }
        }
    }

    /// <summary>
    /// Counts only entities carrying both ShipWeaponInstance and WeaponAssignment, and only those
    /// whose assignment is not EntityId.Invalid.
    /// </summary>
    private static int CountAssignedWeapons(IWorld world, EntityId shipId)
    {
        int count = 0;
        world.ForEach((EntityId _, ref ShipWeaponInstance w, ref WeaponAssignment a) =>
        {
            if (w.ShipEntityId == shipId && a.AssignedFCId != EntityId.Invalid)
                count++;
        });
        return count;
    }

    /// <summary>
    /// Returns an empty dictionary when the design entity or its ComponentDesign is missing. Every
    /// GetStat lookup on it then falls back to its default.
    /// </summary>
    private static Dictionary<string, double> ReadDesignStats(IWorld world, EntityId designEntityId)
    {
        IEntityRef? entity = world.GetEntity(designEntityId);
        if (entity is null || !entity.Has<Features.ComponentDesigner.Components.ComponentDesign>())
            return new Dictionary<string, double>();
        return Features.ClassDesign.Calculations.ShipClassCalculator.ParseStatsJson(
            entity.Get<Features.ComponentDesigner.Components.ComponentDesign>().StatsJson.ToString());
    }

    private static double GetStat(Dictionary<string, double> stats, string key, double fallback = 0)
    {
        return stats.TryGetValue(key, out double value) ? value : fallback;
    }

    /// <summary>
    /// Returns an empty string for a missing design, so neither IsMissileLauncher nor IsCiws
    /// matches it.
    /// </summary>
    private static string GetComponentType(IWorld world, EntityId designEntityId)
    {
        IEntityRef? entity = world.GetEntity(designEntityId);
        if (entity is null || !entity.Has<Features.ComponentDesigner.Components.ComponentDesign>())
            return string.Empty;
        return entity.Get<Features.ComponentDesigner.Components.ComponentDesign>().ComponentType.ToString();
    }

    /// <summary>
    /// The comparison ignores case, so "Missile_Launcher" also matches.
    /// </summary>
    private static bool IsMissileLauncher(string componentType)
    {
        return string.Equals(componentType, "missile_launcher", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCiws(string componentType)
    {
        return string.Equals(componentType, "ciws", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks targets automatically for one fire control, or for all of the ship's fire controls
    /// with PointDefenceMode 0 when fcId is EntityId.Invalid. Targets are chosen at random from
    /// in-range hostile ship contacts, weighted by signature. It arms each fire control it targets
    /// and returns how many were engaged. Each early return of 0 covers one missing precondition:
    /// race, wars, contacts, or the ship's fleet position.
    /// </summary>
    public static int FireAtWill(IWorld world, EntityId shipId, EntityId fcId)
    {
        long raceId = ResolveShipRaceId(world, shipId);
        // Race id 0 is the "not found" value returned by ResolveShipRaceId.
        if (raceId == 0) return 0;

        HashSet<long> hostileFactions = CollectHostileFactions(world, raceId);
        if (hostileFactions.Count == 0) return 0;

        List<FawContact> contacts = CollectHostileShipContacts(world, raceId, hostileFactions);
        if (contacts.Count == 0) return 0;

        if (!TryResolveShipPosition(world, shipId, out double shipX, out double shipY))
            return 0;

        var targetFcIds = new List<EntityId>();
        // An explicit fcId skips the PointDefenceMode filter, but its ShipEntityId is still
        // checked against shipId below.
        if (fcId != EntityId.Invalid)
        {
            targetFcIds.Add(fcId);
        }
        else
        {
            world.ForEach((EntityId id, ref ShipFireControlInstance fc) =>
            {
                if (fc.ShipEntityId == shipId && fc.PointDefenceMode == 0)
                    targetFcIds.Add(id);
            });
        }

        // The claimed set starts with every ship already targeted by any fire control of this
        // race, including this ship's own fire controls. Each new pick is added to it, so two fire
        // controls never take the same contact in one call.
        var claimed = CollectRaceTargetedShipIds(world, raceId);
        int engaged = 0;
        foreach (EntityId id in targetFcIds)
        {
            IEntityRef? fcRef = world.GetEntity(id);
            if (fcRef is null || !fcRef.Has<ShipFireControlInstance>()) continue;
            ShipFireControlInstance fc = fcRef.Get<ShipFireControlInstance>();
            if (fc.ShipEntityId != shipId) continue;

            // A range of 0, when the design has neither a range nor a max_range stat, disables the
            // distance cut below, so every contact stays eligible.
            double fcRange = ResolveFireControlRange(world, fc.ComponentDesignEntityId);

            var candidates = new List<(FawContact c, double w)>();
            foreach (FawContact c in contacts)
            {
                if (claimed.Contains(c.TargetEntityIdLong)) continue;
                double dx = c.PositionX - shipX;
                double dy = c.PositionY - shipY;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (fcRange > 0 && dist > fcRange) continue;

                // Beam fire controls weigh contacts by signature alone. Missile fire controls
                // divide signature by distance, with the distance floored at 10000. Example:
                // signature 50 gives beam weight 50,000. For missiles, 50 at distance 5000 gives
                // 50/10000*1e7 = 50,000, and 50 at distance 40000 gives 12,500.
                double weight = fc.FireControlType == FireControlType.Beam
                    ? c.Signature * 1000.0
                    : (c.Signature / Math.Max(10000.0, dist)) * 10_000_000.0;
                // Zero-signature contacts weigh 0 and are dropped, so they are never picked.
                if (weight <= 0) continue;
                candidates.Add((c, weight));
            }

            if (candidates.Count == 0) continue;
            FawContact pick = WeightedPick(candidates);
            fc.TargetEntityId = pick.TargetEntityId;
            fc.OpenFire = true;
            fcRef.Set(fc);
            // The long id is claimed right after assignment so later fire controls in this loop
            // skip the same ship.
            claimed.Add(pick.TargetEntityIdLong);
            engaged++;
        }

        return engaged;
    }

    /// <summary>
    /// Roulette selection: each candidate's chance is its weight divided by the total. Example:
    /// weights 1 and 3 give a total of 4; a draw of 2.5 passes the first cursor value of 1 and
    /// stops at the second value of 4, so the second candidate wins.
    /// </summary>
    private static FawContact WeightedPick(List<(FawContact c, double w)> candidates)
    {
        double total = 0;
        foreach ((_, double w) in candidates)
            total += w;

        double pick = Random.Shared.NextDouble() * total;
        double cursor = 0;
        foreach ((FawContact c, double w) in candidates)
        {
            cursor += w;
            if (cursor >= pick)
                return c;
        }
        // Reached only if floating-point rounding leaves the cursor just below the draw; the last
        // candidate is returned.
        return candidates[^1].c;
    }

    /// <summary>
    /// Returns 0 when the entity is missing or has no ShipInstance. Callers treat 0 as "no race".
    /// </summary>
    private static long ResolveShipRaceId(IWorld world, EntityId shipId)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        if (entity is null || !entity.Has<ShipInstance>()) return 0;
        return entity.Get<ShipInstance>().RaceEntityId;
    }

    /// <summary>
    /// Keeps only relations seen from raceId's side that are at War, and collects the other race's
    /// id. Contacts are later matched against this set through ContactFactionId.
    /// </summary>
    private static HashSet<long> CollectHostileFactions(IWorld world, long raceId)
    {
        var set = new HashSet<long>();
        world.ForEach((EntityId _, ref DiplomaticRelation rel) =>
        {
            if (rel.ViewerRaceId.Id != raceId) return;
            if (rel.DiplomaticStatus != DiplomaticStatus.War) return;
            set.Add(rel.OtherRaceId.Id);
        });
        return set;
    }

    /// <summary>
    /// Scans every fire control in the world and resolves each one's ship race one by one. The
    /// result holds the long ids of all ships that this race is already targeting.
    /// </summary>
    private static HashSet<long> CollectRaceTargetedShipIds(IWorld world, long raceId)
    {
        var set = new HashSet<long>();
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (fc.TargetEntityId == EntityId.Invalid) return;
            if (ResolveShipRaceId(world, fc.ShipEntityId) != raceId) return;
            set.Add(fc.TargetEntityId.Id);
        });
        return set;
    }

    /// <summary>
    /// Stores the target id both as an EntityId for writing to fire controls and as a long for
    /// comparing with the long-keyed claimed and removal sets.
    /// </summary>
    private sealed record FawContact(EntityId TargetEntityId, long TargetEntityIdLong, double PositionX, double PositionY, float Signature);

    /// <summary>
    /// Gathers this race's sensor contacts on hostile ships anywhere. Contacts with target id 0 or
    /// below, non-ship contacts and non-hostile factions are dropped.
    /// </summary>
    private static List<FawContact> CollectHostileShipContacts(
        IWorld world,
        long raceId,
        HashSet<long> hostileFactions)
    {
        var list = new List<FawContact>();
        var seen = new HashSet<long>();
        world.ForEach((EntityId _, ref SensorContact contact) =>
        {
            if (contact.DetectingFactionId != raceId) return;
            if (contact.TargetEntityId <= 0) return;
            if (contact.ContactType != Sensors.Enums.ContactType.Ship) return;
            if (!hostileFactions.Contains(contact.ContactFactionId)) return;
            // Several contacts can point at the same ship. Only the first one visited is kept, so
            // its position and signature are the ones used.
            if (!seen.Add(contact.TargetEntityId)) return;
            var targetId = new EntityId(contact.TargetEntityId);
            list.Add(new FawContact(targetId, contact.TargetEntityId, contact.PositionX, contact.PositionY, contact.Signature));
        });
        return list;
    }

    /// <summary>
    /// Prefers the design's "range" stat, then "max_range", then 0.
    /// </summary>
    private static double ResolveFireControlRange(IWorld world, EntityId designEntityId)
    {
        Dictionary<string, double> stats = ReadDesignStats(world, designEntityId);
        return GetStat(stats, "range", GetStat(stats, "max_range", 0));
    }

    /// <summary>
    /// A ship's position is taken from its fleet's X and Y, so this fails when the ship has no
    /// ShipFleetRef or the fleet has no FleetComponent. Both outputs are 0 on failure.
    /// </summary>
    private static bool TryResolveShipPosition(IWorld world, EntityId shipId, out double x, out double y)
    {
        x = 0;
        y = 0;
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>()) return false;
        EntityId fleetId = new(shipRef.Get<ShipFleetRef>().FleetEntityId);
        IEntityRef? fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>()) return false;
        FleetComponent fleet = fleetRef.Get<FleetComponent>();
        x = fleet.X;
        y = fleet.Y;
        return true;
    }

    /// <summary>
    /// Flips one fire control's OpenFire regardless of whether it has a target. It returns (false,
    /// false) when the fire control is not found on this ship, otherwise (true, the new state).
    /// </summary>
    public static (bool Found, bool Armed) OpenFireFC(IWorld world, EntityId shipId, EntityId fcId)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc))
            return (false, false);
        fc.OpenFire = !fc.OpenFire;
        entity.Set(fc);
        return (true, fc.OpenFire);
    }

    /// <summary>
    /// Negative ranges are stored as 0.
    /// </summary>
    public static bool SetMinAmmRange(IWorld world, EntityId shipId, EntityId fcId, double rangeKm)
    {
        if (!TryGetFireControl(world, shipId, fcId, out IEntityRef? entity, out ShipFireControlInstance fc))
            return false;
        fc.MinimumAMMRange = Math.Max(0, rangeKm);
        entity.Set(fc);
        return true;
    }

    /// <summary>
    /// Returns 0 both for a missing fire control and for a real setting of 0, so the two cases look
    /// the same to callers.
    /// </summary>
    public static double GetMinAmmRange(IWorld world, EntityId shipId, EntityId fcId)
    {
        return TryGetFireControl(world, shipId, fcId, out _, out ShipFireControlInstance fc)
            ? fc.MinimumAMMRange
            : 0;
    }

    /// <summary>
    /// Creates the ShipCombatOrdersComponent when the entity lacks one, then stores the threshold
    /// with negatives clamped to 0. It does not check that the entity is a ship.
    /// </summary>
    public static void SetDecoyThreshold(IWorld world, EntityId shipId, double thresholdMsp)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        if (entity is null) return;
        ShipCombatOrdersComponent orders = entity.Has<ShipCombatOrdersComponent>()
            ? entity.Get<ShipCombatOrdersComponent>()
            : new ShipCombatOrdersComponent { ShipEntityId = shipId };
        orders.DecoyThresholdMSP = Math.Max(0.0, thresholdMsp);
        entity.Set(orders);
    }

    /// <summary>
    /// Returns 0.0 when the ship or its orders component is missing.
    /// </summary>
    public static double GetDecoyThreshold(IWorld world, EntityId shipId)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        if (entity is null || !entity.Has<ShipCombatOrdersComponent>()) return 0.0;
        return entity.Get<ShipCombatOrdersComponent>().DecoyThresholdMSP;
    }

    /// <summary>
    /// Ownership check shared by the fire-control commands: it succeeds only when the entity
    /// exists, has ShipFireControlInstance, and that component's ShipEntityId equals shipId. On
    /// failure entity is forced to null.
    /// </summary>
    private static bool TryGetFireControl(
        IWorld world,
        EntityId shipId,
        EntityId fcId,
        [NotNullWhen(true)] out IEntityRef? entity,
        out ShipFireControlInstance fc)
    {
        entity = world.GetEntity(fcId);
        if (entity is not { } fcEntity
            || !fcEntity.Has<ShipFireControlInstance>()
            || fcEntity.Get<ShipFireControlInstance>().ShipEntityId != shipId)
        {
            fc = default;
            entity = null;
            return false;
        }
        fc = fcEntity.Get<ShipFireControlInstance>();
        return true;
    }

    /// <summary>
    /// Returns false when the ship or its orders component is missing, and otherwise returns the
    /// stored flag.
    /// </summary>
    public static bool GetSyncFire(IWorld world, EntityId shipId)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        return entity is not null
               && entity.Has<ShipCombatOrdersComponent>()
               && entity.Get<ShipCombatOrdersComponent>().SyncFire;
    }

    /// <summary>
    /// The whole ForEach runs even after a match, since the lambda has no way to stop it.
    /// </summary>
    public static bool AnyFireControlArmed(IWorld world, EntityId shipId)
    {
        bool armed = false;
        world.ForEach((EntityId _, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId && fc.OpenFire)
            {
                armed = true;
            }
        });
        return armed;
    }

    /// <summary>
    /// Creates the orders component when needed, tagged with the ship's id, before writing
    /// SyncFire.
    /// </summary>
    public static void SetSyncFire(IWorld world, EntityId shipId, bool arm)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        if (entity is null) return;
        ShipCombatOrdersComponent orders = entity.Has<ShipCombatOrdersComponent>()
            ? entity.Get<ShipCombatOrdersComponent>()
            : new ShipCombatOrdersComponent { ShipEntityId = shipId };
        orders.SyncFire = arm;
        entity.Set(orders);
    }

    /// <summary>
    /// Applies to every ship in the source ship's fleet, the source included. It returns that ship
    /// count, or 0 when the source has no fleet reference.
    /// </summary>
    public static int SetSyncFireFleet(IWorld world, EntityId shipId, bool arm)
    {
        List<EntityId> ships = CollectFleetShipIds(world, shipId);
        foreach (EntityId s in ships)
        {
            SetSyncFire(world, s, arm);
        }
        return ships.Count;
    }

    /// <summary>
    /// Does nothing for ships without a ShipShieldState. Lowering shields also zeroes their current
    /// strength through ApplyShieldsRaised.
    /// </summary>
    public static void ToggleShields(IWorld world, EntityId shipId)
    {
        IEntityRef? entity = world.GetEntity(shipId);
        if (entity is null || !entity.Has<ShipShieldState>()) return;
        ShipShieldState shield = entity.Get<ShipShieldState>();
        ApplyShieldsRaised(ref shield, !shield.ShieldsRaised);
        entity.Set(shield);
    }

    /// <summary>
    /// Takes a fleet id directly, unlike the other fleet commands, which start from a ship. Only
    /// ships with MaxStrength above 0 take part. If every such ship has shields raised, all are
    /// lowered, otherwise all are raised. Example: three shielded ships with two raised leads to
    /// all three being raised. The return value is the number of shielded ships.
    /// </summary>
    public static int ToggleShieldsFleet(IWorld world, EntityId fleetId)
    {
        var shipIds = new List<EntityId>();
        world.ForEach((EntityId id, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId == fleetId.Id) shipIds.Add(id);
        });

        var withShields = new List<EntityId>();
        foreach (EntityId id in shipIds)
        {
            IEntityRef? entity = world.GetEntity(id);
            // Ships with a shield component but zero maximum strength are skipped, so they neither
            // decide the toggle direction nor get changed.
            if (entity is not null
                && entity.Has<ShipShieldState>()
                && entity.Get<ShipShieldState>().MaxStrength > 0)
            {
                withShields.Add(id);
            }
        }

        if (withShields.Count == 0) return 0;

        bool allRaised = true;
        foreach (EntityId id in withShields)
        {
            // The null-forgiving operator relies on the entity having been found in the loop just
            // above.
            if (!world.GetEntity(id)!.Get<ShipShieldState>().ShieldsRaised)
            {
                allRaised = false;
                break;
            }
        }
        bool targetRaised = !allRaised;

        foreach (EntityId id in withShields)
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity is null) continue;
            ShipShieldState shield = entity.Get<ShipShieldState>();
            ApplyShieldsRaised(ref shield, targetRaised);
            entity.Set(shield);
        }
        return withShields.Count;
    }

    /// <summary>
    /// Lowering discards stored strength. Raising does not restore it, so a raised shield starts
    /// from whatever CurrentStrength becomes after this call.
    /// </summary>
    private static void ApplyShieldsRaised(ref ShipShieldState shield, bool raised)
    {
        shield.ShieldsRaised = raised;
        if (!raised) shield.CurrentStrength = 0;
    }

    /// <summary>
    /// Arms every targeted fire control on every fleet ship and returns the total number changed.
    /// </summary>
    public static int OpenFireFleet(IWorld world, EntityId shipId)
    {
        return ApplyFleet(world, shipId, s => SetOpenFireAll(world, s, arm: true));
    }

    /// <summary>
    /// Disarms fire controls fleet-wide; untargeted but armed ones are included.
    /// </summary>
    public static int CeaseFireFleet(IWorld world, EntityId shipId)
    {
        return ApplyFleet(world, shipId, s => SetOpenFireAll(world, s, arm: false));
    }

    /// <summary>
    /// Arms only missile fire controls across the fleet.
    /// </summary>
    public static int FireFleetMfc(IWorld world, EntityId shipId)
    {
        return ApplyFleet(world, shipId, s => SetOpenFireAll(world, s, arm: true, FireControlType.Missile));
    }

    /// <summary>
    /// Arms only beam fire controls across the fleet.
    /// </summary>
    public static int FireFleetBfc(IWorld world, EntityId shipId)
    {
        return ApplyFleet(world, shipId, s => SetOpenFireAll(world, s, arm: true, FireControlType.Beam));
    }

    /// <summary>
    /// Runs FireAtWill for each fleet ship over its mode-0 fire controls. The claimed set is
    /// rebuilt per ship, so ships later in the list avoid targets that earlier ships took.
    /// </summary>
    public static int FleetFireAtWill(IWorld world, EntityId shipId)
    {
        return ApplyFleet(world, shipId, s => FireAtWill(world, s, EntityId.Invalid));
    }

    /// <summary>
    /// Spreads the fleet's fire controls of one type over hostile ship contacts in the source
    /// fleet's system, one target per ship. It makes up to five passes. Each ship takes a contact
    /// from a shrinking pool, and ships that fail in a pass are retried in the next pass with the
    /// full pool. It returns the number of successful ship assignments over all passes. It sets
    /// targets only and leaves OpenFire unchanged.
    /// </summary>
    public static int AutoTargetFleet(IWorld world, EntityId shipId, FireControlType fcType, double rangeMult)
    {
        long raceId = ResolveShipRaceId(world, shipId);
        if (raceId == 0) return 0;

        List<EntityId> ships = CollectFleetShipIds(world, shipId);
        if (ships.Count == 0) return 0;

        if (!TryResolveShipFleet(world, shipId, out FleetComponent fleet)) return 0;

        HashSet<long> hostileFactions = CollectHostileFactions(world, raceId);
        if (hostileFactions.Count == 0) return 0;

        List<FawContact> allContacts = CollectHostileShipContactsInSystem(world, raceId, hostileFactions, fleet.SystemEntityId);
        if (allContacts.Count == 0) return 0;

        var remaining = allContacts.ToList();
        var shipsRemaining = ships.ToList();
        int assigned = 0;

        // Five passes bound the retries, and the loop ends early once every ship has a target.
        for (int pass = 0; pass < 5 && shipsRemaining.Count > 0; pass++)
        {
            var unassigned = new List<EntityId>();

            foreach (EntityId id in shipsRemaining)
            {
                long picked = AutoTargetShip(world, id, remaining, fcType, rangeMult);
                if (picked != 0)
                {
                    // Removing the picked contact steers the next ship toward a different enemy.
                    // When the pool runs dry it is refilled, so larger fleets double up on
                    // targets.
                    remaining.RemoveAll(c => c.TargetEntityIdLong == picked);
                    if (remaining.Count == 0)
                        remaining = allContacts.ToList();
                    assigned++;
                }
                else
                {
                    // A ship that finds nothing in range has its targets cleared, on all
                    // fire-control types, so it does not keep a stale target.
                    unassigned.Add(id);
                    ClearAllTargets(world, id);
                }
            }

            // Only ships that failed go on to the next pass, and they see the full contact list
            // again.
            shipsRemaining = unassigned;
            if (unassigned.Count > 0)
                remaining = allContacts.ToList();
        }

        return assigned;
    }

    /// <summary>
    /// Takes the first contact, in list order, that lies within the scaled range of any of the
    /// ship's fcType fire controls. It then points all of those fire controls at it, including any
    /// out of range. It returns the contact's long id, or 0 if no contact fits.
    /// </summary>
    private static long AutoTargetShip(IWorld world, EntityId shipId, List<FawContact> contacts, FireControlType fcType, double rangeMult)
    {
        var fcIds = new List<EntityId>();
        world.ForEach((EntityId id, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId && fc.FireControlType == fcType)
                fcIds.Add(id);
        });

        if (fcIds.Count == 0) return 0;

        if (!TryResolveShipPosition(world, shipId, out double shipX, out double shipY))
            return 0;

        long targetId = 0;
        foreach (FawContact c in contacts)
        {
            double dx = c.PositionX - shipX;
            double dy = c.PositionY - shipY;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            foreach (EntityId fcId in fcIds)
            {
                IEntityRef? fcRef = world.GetEntity(fcId);
                if (fcRef is null || !fcRef.Has<ShipFireControlInstance>()) continue;
                double fcRange = ResolveFireControlRange(world, fcRef.Get<ShipFireControlInstance>().ComponentDesignEntityId) * rangeMult;
                // Here a fire control with no range stat is skipped, whereas FireAtWill treats
                // range 0 as unlimited.
                if (fcRange <= 0) continue;
                // Example: a design range of 100000 with rangeMult 0.5 accepts contacts up to
                // 50000 away.
                if (dist <= fcRange) { targetId = c.TargetEntityIdLong; break; }
            }
            if (targetId != 0) break;
        }

        if (targetId == 0) return 0;

        var eid = new EntityId(targetId);
        // Setting every matching fire control to the same target keeps the ship concentrated on
        // one contact.
        foreach (EntityId fcId in fcIds)
        {
            IEntityRef? fcRef = world.GetEntity(fcId);
            if (fcRef is null || !fcRef.Has<ShipFireControlInstance>()) continue;
            ShipFireControlInstance fc = fcRef.Get<ShipFireControlInstance>();
            fc.TargetEntityId = eid;
            fcRef.Set(fc);
        }
        return targetId;
    }

    /// <summary>
    /// Works like CollectHostileShipContacts, but also keeps only contacts whose SystemId equals
    /// systemId.
    /// </summary>
    private static List<FawContact> CollectHostileShipContactsInSystem(
        IWorld world,
        long raceId,
        HashSet<long> hostileFactions,
        long systemId)
    {
        var list = new List<FawContact>();
        var seen = new HashSet<long>();
        world.ForEach((EntityId _, ref SensorContact contact) =>
        {
            if (contact.DetectingFactionId != raceId) return;
            if (contact.TargetEntityId <= 0) return;
            if (contact.ContactType != Sensors.Enums.ContactType.Ship) return;
            if (contact.SystemId != systemId) return;
            if (!hostileFactions.Contains(contact.ContactFactionId)) return;
            if (!seen.Add(contact.TargetEntityId)) return;
            var targetId = new EntityId(contact.TargetEntityId);
            list.Add(new FawContact(targetId, contact.TargetEntityId, contact.PositionX, contact.PositionY, contact.Signature));
        });
        return list;
    }

    /// <summary>
    /// Copies the source ship's fire-control settings and weapon links onto peers in the chosen
    /// scope. It returns the peer count, or a message when a sub-fleet scope is used by a ship
    /// outside any sub-fleet.
    /// </summary>
    public static AssignResult AssignToScope(IWorld world, EntityId sourceShipId, AssignScope scope)
    {
        // This check exists only to produce the message. CollectScopeShipIds would otherwise just
        // return an empty list here.
        if (scope == AssignScope.SubFleet)
        {
            IEntityRef? source = world.GetEntity(sourceShipId);
            if (source is null
                || !source.Has<ShipSubFleetRef>()
                || source.Get<ShipSubFleetRef>().SubFleetEntityId == 0)
            {
                return new AssignResult(0, "This ship is not assigned to a sub-fleet");
            }
        }

        List<EntityId> peers = CollectScopeShipIds(world, sourceShipId, scope);
        foreach (EntityId peerId in peers)
        {
            CopyCombatConfig(world, sourceShipId, peerId);
        }
        return new AssignResult(peers.Count, null);
    }

    /// <summary>
    /// Copies settings between ships of possibly different layouts by pairing components of the
    /// same design. Fire controls are paired first so that weapon links can be translated through
    /// fcMap. Peer fire controls or weapons without a counterpart keep the cleared state from
    /// ClearAllAssignments.
    /// </summary>
    private static void CopyCombatConfig(IWorld world, EntityId sourceShipId, EntityId peerId)
    {
        // Clearing the peer first means its unmatched weapons end up unassigned and its unmatched
        // fire controls end up disarmed and untargeted.
        ClearAllAssignments(world, peerId);

        List<(EntityId Fc, long DesignId, int Idx)> sourceFcs = CollectOrderedFireControls(world, sourceShipId);
        List<(EntityId Fc, long DesignId, int Idx)> peerFcs = CollectOrderedFireControls(world, peerId);

        var fcMap = new Dictionary<EntityId, EntityId>();
        foreach ((EntityId srcFc, EntityId dstFc) in MatchByDesign(sourceFcs, peerFcs))
        {
            fcMap[srcFc] = dstFc;
            IEntityRef? srcRef = world.GetEntity(srcFc);
            IEntityRef? dstRef = world.GetEntity(dstFc);
            if (srcRef is null || dstRef is null
                || !srcRef.Has<ShipFireControlInstance>()
                || !dstRef.Has<ShipFireControlInstance>())
            {
                continue;
            }

            ShipFireControlInstance srcFcData = srcRef.Get<ShipFireControlInstance>();
            ShipFireControlInstance dstFcData = dstRef.Get<ShipFireControlInstance>();
            // The target is copied as-is, so peers aim at the same enemy as the source.
            dstFcData.TargetEntityId = srcFcData.TargetEntityId;
            dstFcData.OpenFire = srcFcData.OpenFire;
            dstFcData.PointDefenceMode = srcFcData.PointDefenceMode;
            dstFcData.PointDefenceRange = srcFcData.PointDefenceRange;
            dstFcData.PDFireConcentration = srcFcData.PDFireConcentration;
            dstFcData.PointDefencePriority = srcFcData.PointDefencePriority;
            dstFcData.MinimumAMMRange = srcFcData.MinimumAMMRange;
            dstRef.Set(dstFcData);
        }

        List<(EntityId Weapon, long DesignId, int Idx)> sourceWeapons = CollectOrderedWeapons(world, sourceShipId);
        List<(EntityId Weapon, long DesignId, int Idx)> peerWeapons = CollectOrderedWeapons(world, peerId);

        // A source weapon linked to a fire control that had no match has no entry in fcMap, so its
        // peer weapon stays unassigned.
        foreach ((EntityId srcWeapon, EntityId dstWeapon) in MatchByDesign(sourceWeapons, peerWeapons))
        {
            IEntityRef? srcWeaponRef = world.GetEntity(srcWeapon);
            IEntityRef? dstWeaponRef = world.GetEntity(dstWeapon);
            if (srcWeaponRef is null || dstWeaponRef is null
                || !srcWeaponRef.Has<WeaponAssignment>()
                || !dstWeaponRef.Has<WeaponAssignment>())
            {
                continue;
            }

            WeaponAssignment srcAssignment = srcWeaponRef.Get<WeaponAssignment>();
            if (srcAssignment.AssignedFCId == EntityId.Invalid
                || !fcMap.TryGetValue(srcAssignment.AssignedFCId, out EntityId dstFc))
            {
                continue;
            }

            WeaponAssignment dstAssignment = dstWeaponRef.Get<WeaponAssignment>();
            dstAssignment.AssignedFCId = dstFc;
            dstWeaponRef.Set(dstAssignment);
        }
    }

    /// <summary>
    /// Pairs the nth source entry of a design with the nth peer entry of that design. Both lists
    /// arrive sorted by design and then by index, so pairs follow index order. Example: the source
    /// has two fire controls of design 7 and the peer has one, so only the source's lower-index
    /// fire control is paired. Surplus entries on either side are dropped.
    /// </summary>
    private static List<(EntityId Source, EntityId Peer)> MatchByDesign(
        List<(EntityId Fc, long DesignId, int Idx)> source,
        List<(EntityId Fc, long DesignId, int Idx)> peer)
    {
        var peerByDesign = new Dictionary<long, List<EntityId>>();
        foreach ((EntityId fcId, long designId, _) in peer)
        {
            if (!peerByDesign.TryGetValue(designId, out List<EntityId>? list))
            {
                list = new List<EntityId>();
                peerByDesign[designId] = list;
            }
            list.Add(fcId);
        }

        var pairs = new List<(EntityId, EntityId)>();
        var used = new Dictionary<long, int>();
        foreach ((EntityId srcFc, long designId, _) in source)
        {
            if (!peerByDesign.TryGetValue(designId, out List<EntityId>? list)) continue;
            used.TryGetValue(designId, out int n);
            // Once a design's peer entries are used up, further source entries of that design are
            // skipped.
            if (n >= list.Count) continue;
            pairs.Add((srcFc, list[n]));
            used[designId] = n + 1;
        }
        return pairs;
    }

    /// <summary>
    /// Sorting by design id, then by FCIndex, gives both ships the same order for MatchByDesign
    /// regardless of ForEach visiting order.
    /// </summary>
    private static List<(EntityId Fc, long DesignId, int Idx)> CollectOrderedFireControls(IWorld world, EntityId shipId)
    {
        var list = new List<(EntityId, long, int)>();
        world.ForEach((EntityId id, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId == shipId)
                list.Add((id, fc.ComponentDesignEntityId.Id, fc.FCIndex));
        });
        list.Sort((a, b) => a.Item2 == b.Item2 ? a.Item3.CompareTo(b.Item3) : a.Item2.CompareTo(b.Item2));
        return list;
    }

    /// <summary>
    /// Uses the same ordering as CollectOrderedFireControls, keyed by WeaponIndex.
    /// </summary>
    private static List<(EntityId Weapon, long DesignId, int Idx)> CollectOrderedWeapons(IWorld world, EntityId shipId)
    {
        var list = new List<(EntityId, long, int)>();
        world.ForEach((EntityId id, ref ShipWeaponInstance w) =>
        {
            if (w.ShipEntityId == shipId)
                list.Add((id, w.ComponentDesignEntityId.Id, w.WeaponIndex));
        });
        list.Sort((a, b) => a.Item2 == b.Item2 ? a.Item3.CompareTo(b.Item3) : a.Item2.CompareTo(b.Item2));
        return list;
    }

    /// <summary>
    /// Returns the ships that the source's combat setup is copied to, never the source itself.
    /// Fleet scope uses fleet membership only. All, SubFleet and System scopes start from every
    /// other ship of the source's race. An unresolved race or an unknown scope gives an empty list.
    /// </summary>
    private static List<EntityId> CollectScopeShipIds(IWorld world, EntityId sourceShipId, AssignScope scope)
    {
        long sourceRace = ResolveShipRaceId(world, sourceShipId);
        if (sourceRace == 0) return new List<EntityId>();

        if (scope == AssignScope.Fleet)
        {
            // The fleet branch returns before the race scan, so fleet members are not checked for
            // race.
            return CollectFleetShipIds(world, sourceShipId).Where(id => id != sourceShipId).ToList();
        }

        var sameRace = new List<EntityId>();
        world.ForEach((EntityId id, ref ShipInstance ship) =>
        {
            if (id == sourceShipId) return;
            if (ship.RaceEntityId != sourceRace) return;
            sameRace.Add(id);
        });

        if (scope == AssignScope.All) return sameRace;

        if (scope == AssignScope.SubFleet)
        {
            IEntityRef? src = world.GetEntity(sourceShipId);
            long sfId = src is not null && src.Has<ShipSubFleetRef>()
                ? src.Get<ShipSubFleetRef>().SubFleetEntityId
                : 0;
            if (sfId == 0) return new List<EntityId>();
            var filtered = new List<EntityId>();
            foreach (EntityId id in sameRace)
            {
                IEntityRef? ref_ = world.GetEntity(id);
                if (ref_ is not null && ref_.Has<ShipSubFleetRef>() && ref_.Get<ShipSubFleetRef>().SubFleetEntityId == sfId)
                    filtered.Add(id);
            }
            return filtered;
        }

        // Two ships share a system when their fleets report the same SystemEntityId. Ships without
        // a resolvable fleet are left out.
        if (scope == AssignScope.System)
        {
            if (!TryResolveShipFleet(world, sourceShipId, out FleetComponent sourceFleet))
                return new List<EntityId>();
            long sysId = sourceFleet.SystemEntityId;
            var filtered = new List<EntityId>();
            foreach (EntityId id in sameRace)
            {
                if (TryResolveShipFleet(world, id, out FleetComponent peerFleet) && peerFleet.SystemEntityId == sysId)
                    filtered.Add(id);
            }
            return filtered;
        }

        return new List<EntityId>();
    }

    /// <summary>
    /// Follows ShipFleetRef to the fleet entity. It fails when either link is missing, leaving
    /// fleet at its default value.
    /// </summary>
    private static bool TryResolveShipFleet(IWorld world, EntityId shipId, out FleetComponent fleet)
    {
        fleet = default;
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>()) return false;
        EntityId fleetId = new(shipRef.Get<ShipFleetRef>().FleetEntityId);
        IEntityRef? fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>()) return false;
        fleet = fleetRef.Get<FleetComponent>();
        return true;
    }

    /// <summary>
    /// Sums the per-ship results across the source ship's fleet; 0 when the ship has no fleet
    /// reference.
    /// </summary>
    private static int ApplyFleet(IWorld world, EntityId shipId, Func<EntityId, int> perShip)
    {
        List<EntityId> ships = CollectFleetShipIds(world, shipId);
        int total = 0;
        foreach (EntityId s in ships)
        {
            total += perShip(s);
        }
        return total;
    }

    /// <summary>
    /// Includes the source ship itself. It scans every ShipFleetRef in the world for the same fleet
    /// id.
    /// </summary>
    private static List<EntityId> CollectFleetShipIds(IWorld world, EntityId shipId)
    {
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>())
            return new List<EntityId>();
        long fleetEntityId = shipRef.Get<ShipFleetRef>().FleetEntityId;
        var result = new List<EntityId>();
        world.ForEach((EntityId id, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId == fleetEntityId) result.Add(id);
        });
        return result;
    }

    /// <summary>
    /// Takes a read-only snapshot of the ship's fire controls. OpenFireAllToggle uses it to decide
    /// the toggle direction before anything is written.
    /// </summary>
    private static List<FireControlSnapshot> CollectShipFireControls(IWorld world, EntityId shipId)
    {
        var rows = new List<FireControlSnapshot>();
        world.ForEach((EntityId entityId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId) return;
            rows.Add(new FireControlSnapshot(entityId, fc.OpenFire, fc.TargetEntityId));
        });
        return rows;
    }

    private sealed record FireControlSnapshot(EntityId EntityId, bool OpenFire, EntityId TargetEntityId);
}
