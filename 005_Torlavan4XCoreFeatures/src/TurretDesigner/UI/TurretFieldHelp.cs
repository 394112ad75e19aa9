/*
 * Internal tooltip text for turret designer stats, one constant string per stat. Most names match
 * TurretDesign fields. RateOfFire describes FiringInterval, and Development describes
 * DevelopmentCost. The strings state units such as tons, km/s, km, seconds, BP and RP, so an edit
 * to a field's units should be matched here.
 */
namespace Torlavan4X.Core.Features.TurretDesigner.UI;

internal static class TurretFieldHelp
{
    /// <summary>
    /// Const strings are copied into each place that uses them at compile time, so changed text
    /// appears only after the code that uses them is rebuilt.
    /// </summary>
    public const string Size =
        "Turret assembly volume in hull spaces (tons). Larger turrets are tougher, cost more, and can repeat the base weapon several times (single / double / triple …).";

    public const string Htk =
        "Turret hit points. Incoming damage reduces this; at zero the turret is destroyed. Separate from the mounting ship's armour and hull.";

    public const string TrackingSpeed =
        "How fast the turret can track a target (km/s). Targets moving faster than this cannot be engaged — the key stat for hitting fast ships and missiles.";

    public const string MaxRange =
        "Maximum engagement range (km), set by the mounted weapon. The turret adds tracking speed but does not extend the weapon's intrinsic range.";

    public const string Damage =
        "Damage dealt per hit at point-blank range, before range falloff is applied.";

    /// <summary>
    /// Help for the FiringInterval value, whose label name differs from the field name.
    /// </summary>
    public const string RateOfFire =
        "Seconds between shots (firing interval). Lower means more frequent fire and higher sustained damage output.";

    /// <summary>
    /// This text describes how RangeModifier shapes the falloff that the Damage text refers to, so
    /// keep the two consistent when editing either one.
    /// </summary>
    public const string RangeModifier =
        "The weapon's range-falloff step (km). Damage drops with distance; a higher modifier means the shot retains more of its damage out to longer range.";

    public const string Recharge =
        "Capacitor recharge time for energy weapons — how long the turret needs between full-power discharges.";

    public const string Power =
        "Power drawn per firing. Sets the reactor output the mounting ship must provide to operate the turret in combat.";

    public const string Cost =
        "Build cost in Build Points (BP) to construct one turret of this design at a factory.";

    public const string Crew =
        "Crew required to man and operate the turret aboard the mounting ship.";

    /// <summary>
    /// Help for the DevelopmentCost value, given in research points.
    /// </summary>
    public const string Development =
        "Research cost (RP) to develop the turret design before it can be built.";
}
