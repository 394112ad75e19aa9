/*
 * Turns an already computed turret design result into an ordered list of widget definitions for
 * display. Build appends an identity header, then the Performance, Combat and Cost sections, then
 * the mineral breakdown. Each piece comes from SpecCardShared helpers, so the list order is the
 * order on the card. Values are only formatted here, never recalculated.
 */
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.TurretDesigner.Calculations;
using Torlavan4X.Core.Features._Shared.UI;

namespace Torlavan4X.Core.Features.TurretDesigner.UI;

/// <summary>
/// Builds the spec-card widget tree for a turret design (identity header + Performance /
/// Combat / Cost sections + mineral breakdown).
/// </summary>
internal static class TurretSpecCardBuilder
{
    /// <summary>
    /// The title goes into the header, and weaponCountLabel supplies the header's size text. Every
    /// other figure is read from o, and each call returns a new list.
    /// </summary>
    public static List<WidgetDefinition> Build(string title, string weaponCountLabel, TurretDesignOutput o)
    {
        var card = new List<WidgetDefinition>();
        // The weapon-count label is shown as the size; without one the card falls back to "Turret".
        string sizeLabel = string.IsNullOrWhiteSpace(weaponCountLabel)
            ? "Turret"
            : weaponCountLabel;
        // The fixed "TUR" code and the misc component badge class mark the card as a turret
        // component.
        card.Add(SpecCardShared.BuildIdentityHeader("TUR", "ps-badge--component-misc", title, sizeLabel));

        // ── Performance ──
        var performance = new List<WidgetDefinition>
        {
            SpecCardShared.Field("Size",
                $"{o.TurretSize:0.##} HS ({o.TurretSizeTons:0} tons)", accent: true,
                labelTooltip: "Turret assembly volume in hull spaces (tons). Larger turrets are tougher, cost more, and can repeat the base weapon several times (single / double / triple …)."),
            SpecCardShared.Field("HTK", o.Htk.ToString("0"),
                labelTooltip: "Turret hit points. Incoming damage reduces this; at zero the turret is destroyed. Separate from the mounting ship's armour and hull."),
            SpecCardShared.Field("Tracking Speed",
                $"{SpecCardShared.FormatInt(o.TrackingSpeed)} km/s", accent: true,
                labelTooltip: "How fast the turret can track a target (km/s). Targets moving faster than this cannot be engaged — the key stat for hitting fast ships and missiles."),
            SpecCardShared.Field("Max Range", $"{SpecCardShared.FormatInt(o.MaxRange)} km",
                labelTooltip: "Maximum engagement range (km), set by the mounted weapon. The turret adds tracking speed but does not extend the weapon's intrinsic range."),
        };
        // BuildSection's result is flattened into the card with AddRange rather than nested as one
        // widget.
        card.AddRange(SpecCardShared.BuildSection("Performance", performance));

        // ── Combat ──
        var combat = new List<WidgetDefinition>
        {
            SpecCardShared.Field("Damage", o.Damage.ToString("0.##"), accent: true,
                labelTooltip: "Damage dealt per hit at point-blank range, before range falloff is applied."),
            SpecCardShared.Field("Rate of Fire", $"{o.FiringInterval:0} s",
                labelTooltip: "Seconds between shots (firing interval). Lower means more frequent fire and higher sustained damage output."),
            SpecCardShared.Field("Range Modifier", SpecCardShared.FormatInt(o.RangeModifier),
                labelTooltip: "The weapon's range-falloff step (km). Damage drops with distance; a higher modifier means the shot retains more of its damage out to longer range."),
            SpecCardShared.Field("Recharge", o.Recharge.ToString("0.##"),
                labelTooltip: "Capacitor recharge time for energy weapons — how long the turret needs between full-power discharges."),
            SpecCardShared.Field("Power", o.Power.ToString("0.##"),
                labelTooltip: "Power drawn per firing. Sets the reactor output the mounting ship must provide to operate the turret in combat."),
        };
        // The "0" format shows the firing interval as whole seconds.
        card.AddRange(SpecCardShared.BuildSection("Combat", combat));

        // ── Cost ──
        var cost = new List<WidgetDefinition>
        {
            SpecCardShared.Field("Cost", $"{o.Cost:0.##} BP", accent: true,
                labelTooltip: "Build cost in Build Points (BP) to construct one turret of this design at a factory."),
            SpecCardShared.Field("Crew", SpecCardShared.FormatInt(o.Crew),
                labelTooltip: "Crew required to man and operate the turret aboard the mounting ship."),
        };
        // The Development row appears only for a positive research cost, so a zero value drops the
        // row instead of showing 0 RP. For example, a 20 BP design gives floor(sqrt(20 × 5000)) =
        // 316 RP.
        if (o.DevelopmentCost > 0)
            cost.Add(SpecCardShared.Field("Development", $"{SpecCardShared.FormatLargeNumber(o.DevelopmentCost)} RP",
                labelTooltip: "Research cost (RP) to develop the turret design before it can be built."));
        card.AddRange(SpecCardShared.BuildSection("Cost", cost));

        // Minerals come last, outside the named sections, and the gear and armour costs are
        // already folded into the first two slots of MaterialCosts.
        card.AddRange(SpecCardShared.BuildMineralsSection(o.MaterialCosts));
        return card;
    }
}
