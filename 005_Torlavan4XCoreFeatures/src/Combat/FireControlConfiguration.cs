using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.Combat;

/// <summary>
/// Configures a newly-created ship's fire controls and weapon assignments.
///
/// Implements a simple deterministic auto-fit that assigns:
///   - Unassigned beam weapons round-robin across the ship's offensive beam FCs
///   - Unassigned missile launchers round-robin across the ship's offensive missile FCs
///   - Every offensive FC is toggled to open fire
/// </summary>
public static class FireControlConfiguration
{
    /// <summary>
    /// Assigns weapons to fire controls and enables fire control weapon groups for the given ship.
    /// Returns true when at least one fire control group was toggled on.
    /// </summary>
    public static bool ConfigureOffensiveFireControls(IWorld world, EntityId shipId)
    {
        var beamWeapons = new List<EntityId>();
        var missileWeapons = new List<EntityId>();

        // Collect unassigned weapons that belong to this ship
        world.ForEach<ShipWeaponInstance>((EntityId weaponId, ref ShipWeaponInstance weapon) =>
        {
            // Weapons on other ships are skipped. Only weapons that have a WeaponAssignment and no
            // assigned fire control are collected, so running this again never moves a weapon that
            // is already assigned.
            if (weapon.ShipEntityId != shipId) return;

            var weaponEntity = world.GetEntity(weaponId);
            if (weaponEntity == null || !weaponEntity.Has<WeaponAssignment>()) return;
            if (weaponEntity.Get<WeaponAssignment>().AssignedFCId != EntityId.Invalid) return;

            // A design that is missing or has no ComponentDesign resolves to null, so that weapon
            // is treated as a beam weapon.
            var compType = ResolveComponentType(world, weapon.ComponentDesignEntityId);
            if (string.Equals(compType, "missile_launcher", StringComparison.OrdinalIgnoreCase))
                missileWeapons.Add(weaponId);
            else
                beamWeapons.Add(weaponId);
        });

        // Collect offensive FCs that belong to this ship (not point defence)
        var beamFCs = new List<EntityId>();
        var missileFCs = new List<EntityId>();

        world.ForEach<ShipFireControlInstance>((EntityId fcId, ref ShipFireControlInstance fc) =>
        {
            if (fc.ShipEntityId != shipId) return;
            // Fire controls with PointDefenceMode above zero are left untouched: they are not
            // opened and no weapons are given to them.
            if (fc.PointDefenceMode > 0) return;

            // Any fire control type other than Missile goes to the beam group.
            if (fc.FireControlType == FireControlType.Missile)
                missileFCs.Add(fcId);
            else
                beamFCs.Add(fcId);
        });

        // Both groups are always processed, because evaluating them inside the || would skip the
        // missile group whenever the beam group returned true.
        bool beamFired = AssignWeaponsToFCs(world, beamWeapons, beamFCs);
        bool missileFired = AssignWeaponsToFCs(world, missileWeapons, missileFCs);

        return beamFired || missileFired;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private static bool AssignWeaponsToFCs(
        IWorld world,
        List<EntityId> weaponIds,
        List<EntityId> fcIds)
    {
        // With no fire controls in a group, its weapons stay unassigned and the group reports
        // false.
        if (fcIds.Count == 0)
            return false;

        // Enable fire authorisation on every FC (regardless of whether it has weapons)
        foreach (var fcId in fcIds)
        {
            var fcEntity = world.GetEntity(fcId);
            if (fcEntity == null || !fcEntity.Has<ShipFireControlInstance>()) continue;
            // The component is written back with Set after changing it through the ref, so the
            // stored value is updated even if Get returns a copy.
            ref var fc = ref fcEntity.Get<ShipFireControlInstance>();
            fc.OpenFire = true;
            fcEntity.Set(fc);
        }

        // The fire controls have already been opened, so a group that has fire controls but no
        // weapons still reports true.
        if (weaponIds.Count == 0)
            return true;

        // Assign each weapon to the FCs in the list using round-robin so that weapons
        // are spread evenly across the group.
        int fcIndex = 0;
        foreach (var weaponId in weaponIds)
        {
            var weaponEntity = world.GetEntity(weaponId);
            if (weaponEntity == null || !weaponEntity.Has<WeaponAssignment>()) continue;

            ref var assignment = ref weaponEntity.Get<WeaponAssignment>();
            // For example, 5 weapons over 2 fire controls go to FC0, FC1, FC0, FC1, FC0. The index
            // only advances after a weapon is actually assigned, so skipped weapons don't leave
            // gaps.
            assignment.AssignedFCId = fcIds[fcIndex % fcIds.Count];
            weaponEntity.Set(assignment);

            fcIndex++;
        }

        return true;
    }

    internal static string? ResolveComponentType(IWorld world, EntityId designEntityId)
    {
        var designEntity = world.GetEntity(designEntityId);
        if (designEntity == null || !designEntity.Has<ComponentDesign>())
            return null;
        // The enum name is returned, and the caller compares it to "missile_launcher" ignoring
        // case.
        return designEntity.Get<ComponentDesign>().ComponentType.ToString();
    }
}
