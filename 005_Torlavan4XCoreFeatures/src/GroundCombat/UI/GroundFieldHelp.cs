/*
 * Maps spec card field labels to fixed help sentences held in one static dictionary, which For
 * reads; a null label and a label missing from the table both give null. The formulas in the
 * sentences are plain text and nothing here computes them, so they stay in step with the game
 * rules only if they are edited by hand.
 */
namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Help text for the fields of a ground unit spec card, looked up by field label. These strings
/// are display-only; no game logic reads them.
/// </summary>
internal static class GroundFieldHelp
{
    /// <summary>
    /// OrdinalIgnoreCase lets "max sensor range" find the "Max Sensor Range" entry, but spacing and
    /// punctuation must still match exactly. The indexer initializer overwrites silently, so a
    /// repeated label would keep only its last text.
    /// </summary>
    private static readonly Dictionary<string, string> HelpByLabel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Transport Size"] = "Size of one unit in tons: the base type's size plus every component. Sets the troop transport space a unit needs.",
        ["Cost"] = "Build points per unit: size × 0.03, multiplied by every capability's cost multiplier. A surface-to-orbit battery adds its own cost.",
        ["Armour"] = "Armour strength of the unit, from its armour type. Weapons must penetrate it to cause damage.",
        ["Hit Points"] = "Damage a unit absorbs before it is destroyed. Capability enhancements do not stack; only the largest applies.",
        ["Shots"] = "Shots each weapon fires per combat round.",
        ["Penetration"] = "Armour penetration of a weapon, scaled by the race's weapon strength.",
        ["Damage"] = "Damage of each hit that penetrates, scaled by the race's weapon strength.",
        ["Construction"] = "Construction rating a unit adds to its colony's ground force construction.",
        ["Supply Points"] = "Ground supply the unit carries to resupply other formations.",
        ["Resupply Cost"] = "Ground supply points the unit uses each combat round it fires.",
        ["Geo Survey"] = "Geological survey rate the unit adds on the body it stands on.",
        ["Xenoarchaeology"] = "Rate at which the unit explores alien ruins.",
        ["Decontamination"] = "Percentage of contamination the unit removes.",
        ["HQ Capacity"] = "Size of formations a headquarters can command. Only the largest headquarters component counts.",
        ["Development Cost"] = "Research points needed to develop the class: the square root of cost × 25,000, or × 5,000 for a surface-to-orbit class.",
        ["Max Fire Control Range"] = "Range of the battery's fire control. The chance to hit falls from full at point blank to none at this range.",
        ["Max Sensor Range"] = "Range of the battery's active sensor against ships.",
    };

    /// <summary>
    /// Null when the label has no help text.
    /// </summary>
    public static string? For(string? label)
        => label is not null && HelpByLabel.TryGetValue(label, out var help) ? help : null;
}
