namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Maps ship main-function ordinals to the Leader bonus category that applies to them.
/// </summary>
internal static class ShipRoleBonusMapping
{
    /// <summary>
    /// Resolves the primary matching <c>OfficerBonusCategory</c> for a main-function ordinal.
    /// Returns Flagship Command (24) when no specialised category applies.
    /// </summary>
    internal static int GetPrimaryBonusCategory(int mainFunction) => mainFunction switch
    {
        1  => 7,   // Warships          → Tactics
        2  => 1,   // Beam Warship      → Beam Combat
        3  => 21,  // Missile Warship   → Missile Combat
        4  => 26,  // Ground Support    → Planetary Protection
        5  => 13,  // Fighters          → Fighter Combat
        6  => 2,   // Assault Boat      → Drive Speed
        7  => 2,   // Assault Express   → Drive Speed
        11 => 24,  // Flagship          → Flagship Command
        12 => 6,   // Exploration       → Scouting and Detection
        13 => 9,   // Geological        → Exploration
        14 => 6,   // Jump Survey       → Scouting and Detection
        15 => 5,   // Supply            → Weapon Load Hauling
        24 => 23,  // Colony            → Colony Administration
        25 => 36,  // Ore Mining        → Mining
        26 => 17,  // Repair            → Ship Repair
        _  => 24   // fallback          → Flagship Command
    };
}
