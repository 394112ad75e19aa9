namespace Torlavan4X.Core.Features.Combat;

/// <summary>The beam weapon family that fired.</summary>
public enum BeamWeaponType
{
    /// <summary>
    /// Zero is reserved for Unset, so a default-initialised report or event never looks as if a
    /// laser fired.
    /// </summary>
    Unset = 0,
    Laser = 1,
    Railgun = 2,
    ParticleBeam = 3,
    Meson = 4,
    Plasma = 5,
    Hpm = 6,
    Gauss = 7,
}
