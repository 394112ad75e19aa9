namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>The weapon class / event that ultimately destroyed the ship.</summary>
internal enum CombatDestructionCause
{
    /// <summary>Lethal beam / mass-driver hit (BR p.115-120).</summary>
    Energy = 1,

    /// <summary>Lethal missile or fighter-launched missile detonation (BR p.220).</summary>
    Missile = 2,

    /// <summary>Magazine explosion cascade (BR p.350-352) or CNS destruction (BR p.192).</summary>
    Catastrophic = 3,

    /// <summary>Boarding loss.</summary>
    Boarded = 4,
}
