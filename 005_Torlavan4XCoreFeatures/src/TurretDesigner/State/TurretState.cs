/*
 * Three mutable value-type records hold a turret design's name text, its tracking speed and armour
 * parameters, and the chosen base weapon with its mount count; each has a static Default that
 * builds its starting value.
 */
namespace Torlavan4X.Core.Features.TurretDesigner.State;

internal struct TurretNameState
{
    public string CompanyName;
    public string DesignName;

    public static TurretNameState Default => new() { CompanyName = string.Empty, DesignName = string.Empty };
}

internal struct TurretParameterState
{
    public double DesiredTrackingSpeed;
    public double ArmourStrength;

    public static TurretParameterState Default => new() { DesiredTrackingSpeed = 10000.0, ArmourStrength = 0 };
}

internal struct TurretWeaponSelection
{
    public long BaseWeaponEntityId;
    public int WeaponCount;

    /// <summary>
    /// Starts with a single mounted weapon and a base weapon entity id of zero.
    /// </summary>
    public static TurretWeaponSelection Default => new() { BaseWeaponEntityId = 0, WeaponCount = 1 };
}
