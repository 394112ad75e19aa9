/*
 * Turns an aggregated ship-design component into a short list of label and value text pairs for
 * display. Summarize picks one formatter per component: it tests the lower-cased category id for
 * substrings, or else flag stats in the component's stat dictionary, in a fixed order where the
 * first match wins. A component that matches nothing gets an empty list. Each formatter reads
 * stats through GetStat and formats numbers with ClassSpecGenerator helpers; some scale by the
 * component quantity, and the rest show single-component values. BeamNameSuffix separately builds
 * a group-by-volley tag for beam weapon names.
 */
using System.Collections.Generic;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.Combat;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>Key stat pairs from an aggregated component (design totals, not per-unit data sheet).</summary>
internal static class ComponentStatSummarizer
{
    public static List<StatPair> Summarize(in ComponentAggregate comp)
    {
        var s = comp.Stats;
        // Matching is by plain substring on the lower-cased enum name, so the order of the checks
        // below decides which formatter wins when a name fits several.
        var cat = comp.Design.CategoryId.ToString().ToLowerInvariant();
        var qty = comp.Quantity;

        // An engine category with missing or zero engine_power does not return here and falls
        // through to the later checks.
        if (cat.Contains("engine") && GetStat(s, "engine_power") > 0)
        {
            return Engine(s, qty);
        }

        // Flag stats count as set only above 0.5, so 1 selects the branch while 0 or a missing key
        // does not.
        if (cat.Contains("jump") || GetStat(s, "is_jump_drive") > 0.5)
        {
            return JumpDrive(s);
        }

        if (cat.Contains("shield") || (GetStat(s, "shield_strength") > 0 && cat.Contains("defen")))
        {
            return Shield(s, qty);
        }

        if ((cat.Contains("power") && cat.Contains("plant")) || GetStat(s, "is_power_plant") > 0.5)
        {
            return PowerPlant(s, qty);
        }

        // The "missile" exclusion leaves missile fire control to its own check further down, which
        // would otherwise never be reached for such names.
        if ((cat.Contains("fire") && cat.Contains("control") && !cat.Contains("missile")) ||
            GetStat(s, "is_direct_fire_control") > 0.5)
        {
            return DirectFireControl(s);
        }

        // This test runs after fire control, so a name that passes the fire-control test is
        // summarized as fire control even if it also resolves to a beam type.
        if (IsBeamWeaponCategory(cat) || GetStat(s, "is_beam_weapon") > 0.5)
        {
            return BeamWeapon(s);
        }

        if ((cat.Contains("missile") && cat.Contains("launcher")) || GetStat(s, "is_missile_launcher") > 0.5)
        {
            return MissileLauncher(s);
        }

        if ((cat.Contains("missile") && cat.Contains("fire") && cat.Contains("control")) ||
            GetStat(s, "is_missile_fire_control") > 0.5)
        {
            return MissileFireControl(s);
        }

        if ((cat.Contains("active") && cat.Contains("sensor")) || GetStat(s, "is_active_sensor") > 0.5)
        {
            return ActiveSensor(s);
        }

        if ((cat.Contains("thermal") && cat.Contains("sensor")) || GetStat(s, "is_thermal_sensor") > 0.5)
        {
            return PassiveSensor(s);
        }

        // "em" is a bare two-letter substring, so any sensor name containing those letters that
        // was not caught by the active or thermal checks lands here.
        if ((cat.Contains("em") && cat.Contains("sensor")) || GetStat(s, "is_em_sensor") > 0.5)
        {
            return PassiveSensor(s);
        }

        if ((cat.Contains("grav") && cat.Contains("survey")) || GetStat(s, "is_grav_survey") > 0.5)
        {
            return Survey(s, qty);
        }

        if ((cat.Contains("geo") && cat.Contains("survey")) || GetStat(s, "is_geo_survey") > 0.5)
        {
            return Survey(s, qty);
        }

        if (cat.Contains("elint") || GetStat(s, "is_elint") > 0.5)
        {
            return Elint(s, qty);
        }

        // No category or flag matched, so no stats are shown.
        return new List<StatPair>();
    }

    public static string BeamNameSuffix(in ComponentAggregate comp)
    {
        var s = comp.Stats;
        var cat = comp.Design.CategoryId.ToString().ToLowerInvariant();
        if (!IsBeamWeaponCategory(cat) && GetStat(s, "is_beam_weapon") <= 0.5)
        {
            return string.Empty;
        }

        // Missing stats read as 0, which the next test treats like 1.
        var groupSize = GetStat(s, "weapon_group_size");
        var perVolley = GetStat(s, "shots_per_volley");
        if (groupSize <= 1 && perVolley <= 1)
        {
            return string.Empty;
        }

        // A non-positive side is shown as 1: group 0 with 3 shots per volley gives " (1x3)", and
        // group 2 with 1 shot gives " (2x1)". Casting to int truncates fractions.
        if (groupSize <= 0) groupSize = 1;
        if (perVolley <= 0) perVolley = 1;
        return $" ({(int)groupSize}x{(int)perVolley})";
    }

    private static List<StatPair> Engine(Dictionary<string, double> s, int qty)
    {
        var pwr = GetStat(s, "engine_power");
        var fuelPerEph = GetStat(s, "fuel_per_eph");
        var thermalInput = GetStat(s, "thermal_signature_mod");
        // A missing or non-positive thermal modifier counts as 1, so the signature then equals the
        // engine power.
        if (thermalInput <= 0)
        {
            thermalInput = 1;
        }

        var exp = GetStat(s, "engine_explosion_chance");
        // Power is scaled by quantity but signature is not: power 10, quantity 3 and modifier 0.5
        // give Pwr 30.0 and Sig 5.00.
        var totalPower = pwr * qty;
        var totalSig = thermalInput * pwr;
        // Fuel use per unit is shown as a percentage, so 0.25 becomes "25%".
        var fuel = fuelPerEph * 100;
        return new List<StatPair>(4)
        {
            new("Pwr", ClassSpecGenerator.FormatDecimal(totalPower, 1)),
            new("Fuel", ClassSpecGenerator.FormatDecimal(fuel, 0) + "%"),
            new("Sig", ClassSpecGenerator.FormatDecimal(totalSig, 2)),
            new("Exp", $"{(int)exp}%"),
        };
    }

    private static List<StatPair> JumpDrive(Dictionary<string, double> s)
    {
        var maxShipSize = GetStat(s, "jump_max_ship_size");
        var dist = GetStat(s, "jump_distance");
        var squad = GetStat(s, "jump_squadron_size");
        // Each size unit counts as 50 tons, so 200 becomes "10,000 t" after formatting; the cast
        // truncates any fraction.
        var massTons = (int)(maxShipSize * 50);
        return new List<StatPair>(3)
        {
            new("Max", ClassSpecGenerator.FormatCommaInteger(massTons) + " t"),
            new("Dist", $"{(int)dist}k km"),
            new("Squad", $"{(int)squad}"),
        };
    }

    private static List<StatPair> Shield(Dictionary<string, double> s, int qty)
    {
        var sp = GetStat(s, "shield_strength");
        // recharge_seconds is preferred; recharge_rate is the fallback, and 1 is the last resort
        // so the division below never divides by zero.
        var power = GetStat(s, "recharge_seconds");
        if (power <= 0)
        {
            power = GetStat(s, "recharge_rate");
        }

        if (power <= 0)
        {
            power = 1;
        }

        // With strength 30, recharge 10 and quantity 2, regeneration is (30 / 10) * 2 = 6.0 per
        // second.
        var tdps = (sp / power) * qty;
        return new List<StatPair>(2)
        {
            new("Recharge", $"{(int)power}s"),
            new("Regen", ClassSpecGenerator.FormatDecimal(tdps, 1) + "/s"),
        };
    }

    private static List<StatPair> PowerPlant(Dictionary<string, double> s, int qty)
    {
        var totalPwr = GetStat(s, "power_output");
        var exp = GetStat(s, "power_plant_explosion_chance");
        // Output is multiplied by quantity to give the design total.
        var totalPower = totalPwr * qty;
        return new List<StatPair>(2)
        {
            new("Pwr", ClassSpecGenerator.FormatDecimal(totalPower, 1)),
            new("Exp", $"{(int)exp}%"),
        };
    }

    private static List<StatPair> DirectFireControl(Dictionary<string, double> s)
    {
        var range = GetStat(s, "max_range");
        var ts = GetStat(s, "tracking_speed");
        var pairs = new List<StatPair>
        {
            new("Rng", ClassSpecGenerator.FormatCommaInteger(range) + " km"),
            new("TS", ClassSpecGenerator.FormatCommaInteger(ts) + " km/s"),
        };
        AppendEw(s, pairs);
        return pairs;
    }

    private static List<StatPair> BeamWeapon(Dictionary<string, double> s)
    {
        var range = GetStat(s, "max_range");
        var speed = GetStat(s, "tracking_speed");
        var powerReq = GetStat(s, "power_required");
        var capacitor = GetStat(s, "power_capacitor");
        var rawRof = GetStat(s, "rate_of_fire");
        int rof;
        // With both power values positive, ROF is the whole number of capacitor charges needed,
        // times 5: requirement 12 and capacitor 5 give ceiling 2.4 = 3, so 15.
        if (capacitor > 0 && powerReq > 0)
        {
            rof = (int)System.Math.Ceiling(powerReq / capacitor) * 5;
        }
        else
        {
            rof = (int)rawRof;
        }

        // A missing or non-positive rate falls back to 5, the same as a single capacitor charge.
        if (rof <= 0)
        {
            rof = 5;
        }

        return new List<StatPair>(3)
        {
            new("Rng", ClassSpecGenerator.FormatCommaInteger(range) + " km"),
            new("TS", ClassSpecGenerator.FormatCommaInteger(speed) + " km/s"),
            new("ROF", $"{rof}"),
        };
    }

    private static List<StatPair> MissileLauncher(Dictionary<string, double> s)
    {
        var size = GetStat(s, "missile_size");
        var rof = GetStat(s, "rate_of_fire");
        return new List<StatPair>(2)
        {
            new("Size", ClassSpecGenerator.FormatDecimal(size, 0)),
            new("ROF", $"{(int)rof}"),
        };
    }

    private static List<StatPair> MissileFireControl(Dictionary<string, double> s)
    {
        var range = GetStat(s, "max_range");
        var res = GetStat(s, "resolution");
        var pairs = new List<StatPair>
        {
            new("Rng", ClassSpecGenerator.FormatSensorRange(range)),
            new("RES", $"{(int)res}"),
        };
        AppendEw(s, pairs);
        return pairs;
    }

    private static List<StatPair> ActiveSensor(Dictionary<string, double> s)
    {
        var gps = GetStat(s, "sensor_strength");
        var res = GetStat(s, "resolution");
        var range = GetStat(s, "max_range");
        // Strength times resolution, rounded up: 12 * 1.5 gives 18, and 2.2 * 3 = 6.6 gives 7.
        var total = (int)System.Math.Ceiling(gps * res);
        return new List<StatPair>(3)
        {
            new("GPS", $"{total}"),
            new("Rng", ClassSpecGenerator.FormatSensorRange(range)),
            new("RES", $"{(int)res}"),
        };
    }

    private static List<StatPair> PassiveSensor(Dictionary<string, double> s)
    {
        var strength = GetStat(s, "sensor_strength");
        var detect = GetStat(s, "detection_range_1000");
        return new List<StatPair>(2)
        {
            new("Sens", $"{(int)strength}"),
            new("Detect", ClassSpecGenerator.FormatSensorRange(detect)),
        };
    }

    private static List<StatPair> Survey(Dictionary<string, double> s, int qty)
    {
        // Survey points are totalled across all components of the design.
        var gps = GetStat(s, "sensor_strength") * qty;
        return new List<StatPair>(1)
        {
            new("Pts", $"{(int)gps}"),
        };
    }

    private static List<StatPair> Elint(Dictionary<string, double> s, int qty)
    {
        // Strength is summed across components, while detection range stays a single-component
        // value.
        var gps = GetStat(s, "sensor_strength") * qty;
        var detect = GetStat(s, "detection_range_1000");
        return new List<StatPair>(2)
        {
            new("Sens", $"{(int)gps}"),
            new("Detect", ClassSpecGenerator.FormatSensorRange(detect)),
        };
    }

    private static void AppendEw(Dictionary<string, double> s, List<StatPair> pairs)
    {
        var eccm = GetStat(s, "eccm");
        var eh = GetStat(s, "electronic_hardening");
        // Hardening below 100 shows the remaining share, so 70 shows EH 30; at 100 or more, no EH
        // row is added.
        var damageApplied = eh < 100 ? (int)(100 - eh) : 0;
        // ECCM and EH rows are appended after the range rows, and only when their values are
        // positive.
        if (eccm > 0)
        {
            pairs.Add(new StatPair("ECCM", $"{(int)eccm}"));
        }

        if (damageApplied > 0)
        {
            pairs.Add(new StatPair("EH", $"{damageApplied}"));
        }
    }

    private static double GetStat(Dictionary<string, double> stats, string key)
    {
        // Missing keys read as 0.0, so absent flags fail the 0.5 tests and absent figures print as
        // 0.
        return stats.TryGetValue(key, out var v) ? v : 0.0;
    }

    private static bool IsBeamWeaponCategory(string catLower)
    {
        // True when the resolver maps the name to any beam type other than Unset.
        return BeamWeaponTypeResolver.Resolve(catLower) != BeamWeaponType.Unset;
    }

    /// <summary>
    /// Value holds text that is already formatted, including units and suffixes such as "km" or
    /// "%".
    /// </summary>
    public readonly record struct StatPair(string Label, string Value);
}
