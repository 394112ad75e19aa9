/*
 * Maps a weapon's category text to a BeamWeaponType by case-insensitive substring checks run in a
 * fixed order, and returns Unset when no keyword matches. The entity overload follows a weapon
 * instance to its component design, tries the design's category id first and falls back to its
 * component type name, both through the same string matcher.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat;

public static class BeamWeaponTypeResolver
{
    public static BeamWeaponType Resolve(string categoryId)
    {
        if (string.IsNullOrWhiteSpace(categoryId))
            return BeamWeaponType.Unset;

        var category = categoryId.ToLowerInvariant();

        // The first match wins, so the order of these checks decides mixed names: "laser_railgun"
        // yields Laser, and "gauss_plasma" yields Plasma because the plasma check comes before
        // gauss.
        if (category.Contains("laser"))
            return BeamWeaponType.Laser;
        // Both words must be present: "particle_lance" matches no keyword here and falls through
        // to Unset.
        if (category.Contains("particle") && category.Contains("beam"))
            return BeamWeaponType.ParticleBeam;
        if (category.Contains("meson"))
            return BeamWeaponType.Meson;
        if (category.Contains("railgun"))
            return BeamWeaponType.Railgun;
        if (category.Contains("carronade") || category.Contains("plasma"))
            return BeamWeaponType.Plasma;
        if (category.Contains("hpm") || category.Contains("high_power"))
            return BeamWeaponType.Hpm;
        if (category.Contains("gauss"))
            return BeamWeaponType.Gauss;

        return BeamWeaponType.Unset;
    }

    /// <summary>
    /// Returns Unset when the weapon entity, its ShipWeaponInstance, the design entity or its
    /// ComponentDesign is missing, so callers never need their own null checks.
    /// </summary>
    public static BeamWeaponType Resolve(EntityId weaponEntityId, IWorld world)
    {
        var weaponEntity = world.GetEntity(weaponEntityId);
        if (weaponEntity is null || !weaponEntity.Has<ShipWeaponInstance>())
            return BeamWeaponType.Unset;

        var weaponInstance = weaponEntity.Get<ShipWeaponInstance>();
        var designEntity = world.GetEntity(weaponInstance.ComponentDesignEntityId);
        if (designEntity is null || !designEntity.Has<ComponentDesign>())
            return BeamWeaponType.Unset;

        var design = designEntity.Get<ComponentDesign>();
        var typeFromCategory = Resolve(design.CategoryId.ToString());
        if (typeFromCategory != BeamWeaponType.Unset)
            return typeFromCategory;

        return Resolve(design.ComponentType.ToString());
    }

    /// <summary>
    /// True for any recognised keyword, which includes railgun, gauss and plasma names as well as
    /// lasers.
    /// </summary>
    public static bool IsBeamWeapon(string categoryId)
    {
        return Resolve(categoryId) != BeamWeaponType.Unset;
    }
}
