/*
 * Each simulation update, readies fire controls and weapons on ships that belong to races carrying
 * an NpcDesignPhilosophyComponent. It first gathers those race ids. It then sets non-point-defence
 * fire controls on those ships to open fire and groups them per ship as missile or beam. Next it
 * groups those ships' unassigned weapons the same way, and finally it spreads each ship's weapons
 * over that ship's fire controls of the matching kind. The three passes share the per-ship
 * dictionaries and must run in this order.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Npc.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Npc.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(-90)]
public sealed class NprCombatReadinessSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var nprRaceIds = new HashSet<long>();
        // These are race entity ids. Ships are matched to them later through
        // ShipInstance.RaceEntityId.
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref _) => nprRaceIds.Add(raceId.Id));

        if (nprRaceIds.Count == 0)
        {
            return;
        }

        var shipBeamFCs = new Dictionary<long, List<EntityId>>();
        var shipMissileFCs = new Dictionary<long, List<EntityId>>();

        // --- Pass A: Auto-activate PD-mode FCs and partition remaining by type ---
        world.ForEach<ShipFireControlInstance>((fcId, ref fc) =>
        {
            if (!IsNprShip(world, fc.ShipEntityId, nprRaceIds))
            {
                return;
            }

            // Fire controls with PointDefenceMode above zero are left as they are and kept out of
            // the partition, so no weapon is given to them here.
            if (fc.PointDefenceMode > 0)
            {
                return;
            }

            if (!fc.OpenFire)
            {
                fc.OpenFire = true;
                world.GetEntity(fcId)?.Set(fc);
            }

            // Any type other than Missile counts as beam.
            var partition = fc.FireControlType == FireControlType.Missile
                ? shipMissileFCs
                : shipBeamFCs;
            if (!partition.TryGetValue(fc.ShipEntityId.Id, out var fcs))
            {
                fcs = new List<EntityId>();
                partition[fc.ShipEntityId.Id] = fcs;
            }

            fcs.Add(fcId);
        });

        // --- Pass B: Collect unassigned weapons by component type ---
        var shipBeamWeapons = new Dictionary<long, List<EntityId>>();
        var shipMissileWeapons = new Dictionary<long, List<EntityId>>();
        world.ForEach<ShipWeaponInstance, WeaponAssignment>((weaponId, ref weapon, ref assignment) =>
        {
            // A weapon that already has a fire control is never reassigned. Later updates only
            // pick up weapons whose AssignedFCId is still Invalid.
            if (assignment.AssignedFCId != EntityId.Invalid)
            {
                return;
            }

            if (!IsNprShip(world, weapon.ShipEntityId, nprRaceIds))
            {
                return;
            }

            var compType = FireControlConfiguration.ResolveComponentType(world, weapon.ComponentDesignEntityId);
            // A null component type, or any type other than "missile_launcher", goes to the beam
            // group.
            var weaponPartition = string.Equals(compType, "missile_launcher", StringComparison.OrdinalIgnoreCase)
                ? shipMissileWeapons
                : shipBeamWeapons;

            if (!weaponPartition.TryGetValue(weapon.ShipEntityId.Id, out var weaponList))
            {
                weaponList = new List<EntityId>();
                weaponPartition[weapon.ShipEntityId.Id] = weaponList;
            }

            weaponList.Add(weaponId);
        });

        // --- Pass C: Round-robin assign weapons to matching FCs ---
        AssignBatch(world, shipBeamWeapons, shipBeamFCs);
        AssignBatch(world, shipMissileWeapons, shipMissileFCs);
    }

    private static void AssignBatch(
        IWorld world,
        Dictionary<long, List<EntityId>> weaponsByShip,
        Dictionary<long, List<EntityId>> fcsByShip)
    {
        foreach (var (shipId, weapons) in weaponsByShip)
        {
            // A ship with weapons but no fire control of the matching kind keeps those weapons
            // unassigned.
            if (!fcsByShip.TryGetValue(shipId, out var fcs) || fcs.Count == 0)
            {
                continue;
            }

            var fcIndex = 0;
            foreach (var weaponId in weapons)
            {
                var entity = world.GetEntity(weaponId);
                if (entity == null || !entity.Has<WeaponAssignment>())
                {
                    continue;
                }

                // Round-robin assignment: with 5 weapons and 2 fire controls, the weapons go to
                // FC0, FC1, FC0, FC1, FC0. The index only moves when a weapon is actually
                // assigned.
                entity.Get<WeaponAssignment>().AssignedFCId = fcs[fcIndex % fcs.Count];
                entity.Set(entity.Get<WeaponAssignment>());
                fcIndex++;
            }
        }
    }

    private static bool IsNprShip(IWorld world, EntityId shipId, HashSet<long> nprRaceIds)
    {
        var shipEntity = world.GetEntity(shipId);
        // A missing ship, or an entity without ShipInstance, counts as not belonging to an NPR.
        if (shipEntity == null || !shipEntity.Has<ShipInstance>())
        {
            return false;
        }

        return nprRaceIds.Contains(shipEntity.Get<ShipInstance>().RaceEntityId);
    }
}
