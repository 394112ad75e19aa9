namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>The category of incidental / environmental damage that caused a ShipIncidentalDamageReport.</summary>
internal enum CombatIncidentalDamageType
{
    /// <summary>
    /// The values start at 1, so a zero DamageType means the report was never filled in.
    /// </summary>
    AntiAircraftFire = 1,
    Ram = 2,
    BoardingCollateral = 3,
    Acid = 4,
    SurfaceToOrbit = 5,
}
