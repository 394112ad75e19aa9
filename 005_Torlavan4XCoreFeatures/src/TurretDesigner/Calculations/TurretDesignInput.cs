/*
 * Holds the values a turret design calculation starts from: one base weapon's stats, how many
 * weapons are mounted, the desired tracking speed, and the turret's armour and gear settings.
 */
namespace Torlavan4X.Core.Features.TurretDesigner.Calculations;

/// <summary>
/// Generated record equality compares BaseWeaponMaterials by array reference, so two inputs whose
/// material arrays hold the same values but are separate instances are not equal.
/// </summary>
public sealed record TurretDesignInput(
    double BaseWeaponSize,
    double BaseWeaponCost,
    double BaseWeaponCrew,
    double BaseWeaponHtk,
    double BaseWeaponPower,
    double BaseWeaponRecharge,
    double BaseWeaponDamage,
    double BaseWeaponRangeModifier,
    double[] BaseWeaponMaterials,
    int WeaponCount,
    double DesiredTrackingSpeed,
    double TurretArmourStrength,
    double TurretGearSpeed,
    double ArmourTypeStrength,
    double ArmourTypeCost
);
