/*
 * Maps stat keys to fixed English help sentences and hands them out through one lookup method. The
 * table is built once when the type is initialized, and nothing in this class changes it
 * afterwards. For is the only way in, and it returns null instead of throwing when a key is blank
 * or unknown. The keys are the same lowercase snake_case strings the component designer reads from
 * ComponentStats, such as size_hs, htk and recharge_rate. Not every stat read there has an entry
 * here: is_box_launcher and is_commercial have none.
 */
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.ComponentDesigner.UI;

/// <summary>
/// Returns a short help explanation for a component-design interface field, by stat key,
/// so the player can learn what each field means.
/// </summary>
internal static class ComponentFieldHelp
{
    /// <summary>
    /// Uses the default string comparer, so matching is ordinal and case-sensitive: "htk" finds the
    /// hit-point text, but "HTK" or "Htk" finds nothing. Entries are written with indexer syntax,
    /// so a key repeated in the initializer silently keeps the last text instead of throwing as Add
    /// would; keep each key unique when adding entries. Only the reference is readonly, and the
    /// dictionary itself could still be changed, but no code here does so. Some keys, such as range
    /// and max_ship_size, serve several component kinds, so their text explains each meaning in one
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, string> Help = new()
    {
        ["size_hs"] = "Component volume in hull spaces (1 HS = 50 tons). The Size slider trades performance for compactness — a smaller component fits more easily but is weaker or costlier per point.",
        ["htk"] = "Internal structural hit points. Once a ship's armour is breached at a location, damage there is absorbed by component HTK; when local HTK runs out, components in that location are destroyed.",
        ["cost"] = "Build cost in Build Points (BP) — the industrial price to manufacture one of these components.",
        ["crew"] = "Crew required to operate this component. A ship carrying fewer crew than its systems demand suffers a fleet-wide performance penalty.",
        ["development_cost"] = "Research cost in Research Points (RP) to develop this specific design before it can be built.",
        ["size_tons"] = "Component mass in tons. Shown alongside the hull-space size for reference.",

        // Engines
        ["engine_power"] = "Thrust output (EP). Total engine EP divided by ship mass sets the ship's top speed — more EP means faster acceleration and a higher max velocity.",
        ["engine_power_modifier"] = "Engine power multiplier — the core commercial/military design lever. High values give more thrust per size but burn fuel exponentially (fuel scales with modifier^2.5) and run hot. An engine is classed COMMERCIAL when it is 25 HS or larger AND this modifier is 0.5 or lower; otherwise it is MILITARY. Commercial engines are efficient and may mount on civilian ships; military engines are compact and powerful but fuel-hungry.",
        ["fuel_use_per_hour"] = "Fuel burned per hour at full power. Military engines are powerful but thirsty; commercial engines burn far less fuel per EP.",
        ["thermal_signature"] = "Heat this component radiates. Engines dominate a ship's thermal signature, making it visible to passive thermal sensors even at long range.",

        // Sensors
        ["sensor_strength"] = "Detection sensitivity. Combined with resolution, sets the range at which the sensor detects a target of a given size — higher strength reaches farther.",
        ["range"] = "Effective range. For a sensor, the distance at which it detects a reference-sized target; for a fire control, the max range at which it can direct weapons.",
        ["resolution"] = "Sensor granularity. High resolution detects large (ship-sized) targets far out but barely sees small contacts (missiles/fighters); low resolution favors small-target detection.",
        ["gps"] = "Geometric Precision Score — a targeting/sensor precision rating used in detection and fire-control calculations.",
        ["hardening"] = "Resistance to electronic attack. Higher hardening means the sensor or fire control survives electronic-warfare / EMP effects better.",
        ["eccm"] = "Electronic Counter-Countermeasures rating. Helps the sensor burn through enemy jamming to maintain detection.",
        ["eccm_level"] = "Electronic Counter-Countermeasures level. Helps the fire control overcome enemy jamming and keep a weapon lock.",
        ["eccm_strength"] = "Raw ECCM power the system can project to defeat enemy electronic countermeasures.",
        ["tracking_speed"] = "Maximum angular velocity the fire control can track (km/s). Targets moving faster than this cannot be effectively engaged.",

        // Weapons
        ["damage"] = "Damage dealt per hit, applied to the target's armour and then its internal systems.",
        ["damage_per_shot"] = "Damage inflicted by a single shot, applied to the target's armour and internals.",
        ["beam_strength"] = "Penetrating power of the beam — how much armour it punches through to reach internal systems.",
        ["rate_of_fire"] = "Firing cadence. For capacitor weapons this is the recharge interval (seconds between shots); for rapid-fire weapons it is shots per 5-second pulse.",
        ["range_modifier"] = "Range falloff. Damage or accuracy drops off beyond this band — a higher modifier keeps the weapon effective at longer range.",
        ["max_range"] = "Maximum engagement range (km). The weapon cannot hit anything beyond this distance, regardless of targeting.",
        ["focus_modifier"] = "Beam focus quality. A tighter focus keeps the beam coherent over distance, improving long-range damage.",
        ["accuracy"] = "Base chance to hit (%) before target speed and range modifiers are applied.",
        ["armour_retardation"] = "How much armour slows or attenuates the shot. Lower retardation means better penetration through heavy plating.",
        ["power_requirement"] = "Reactor power this weapon draws to fire. The ship's power plant must supply the total of all power-requiring systems or they cannot fire.",
        ["recharge_rate"] = "Capacitor recharge rate — how quickly the weapon recycles between shots.",

        // Defensive
        ["shield_strength"] = "Maximum damage the shield can absorb before it drops. Unlike armour, shields regenerate during combat.",
        ["recharge_time"] = "Time to fully restore a depleted shield, assuming sufficient reactor power is available.",

        // Engineering
        ["power_output"] = "Total reactor power generated. Must meet or exceed the sum of all power-requiring systems (weapons, shields, engines) or they underperform.",
        ["power_per_hs"] = "Power density — output per hull space. Higher density means more available power for less ship volume.",
        ["explosion_chance"] = "Chance the reactor detonates catastrophically when destroyed, dealing blast damage to the carrying ship.",
        ["max_explosion_size"] = "Largest catastrophic blast the reactor can produce on failure — larger reactors in larger ships explode more violently.",

        // Misc / hull-mod components
        ["max_ship_size"] = "Maximum ship size the system is rated for — for a jump engine, the largest ship it can transit; for a cloaking device, the largest ship it can conceal.",
        ["max_ship_size_tons"] = "Maximum ship mass (tons) the system is rated for — the tons equivalent of the hull-space size rating.",
        ["max_squadron_size"] = "Maximum number of ships this jump drive can transit together in a single squadron jump.",
        ["max_jump_radius"] = "Maximum jump distance (thousand km) the drive can bridge between two linked jump points.",
        ["modified_efficiency"] = "Jump-engine efficiency after applying tech and design modifiers. Higher efficiency lowers jump cost and failure risk.",
        ["efficiency"] = "Cloak efficiency — the cost in space/power to conceal a given target. Better tech cloaks more ship for less.",
        ["sensor_reduction"] = "Percentage by which the cloak shrinks the ship's apparent size on enemy sensors. Higher = harder to detect.",
        ["capacity"] = "Ordnance storage capacity — how many missiles or other expendables the magazine holds.",
        ["internal_armour_hs"] = "Internal plating (hull spaces) around the magazine. Reduces the chance a hit detonates the stored ordnance and destroys the ship.",
        ["max_missile_size"] = "Largest missile size (in missile-size points) this launcher can fire.",
        ["max_decoy_size"] = "Largest decoy or missile size this launcher can dispense.",
        ["hangar_reload_minutes"] = "Minutes to reload the launcher from internal hangar stores.",
        ["mf_reload_hours"] = "Hours to reload the launcher from a maintenance or factory source.",
        ["reload_rate"] = "Rate at which a bay or magazine services, rearms, and launches recovered craft.",
        ["bay_capacity"] = "Internal capacity (tons) for storing and maintaining carried fighters or pods.",
        ["orbital_miner_rate"] = "Mineral extraction rate (tons/year). Orbital miners pull minerals from asteroids or planet surfaces without founding a colony.",
        ["fuel_harvester_rate"] = "Fuel production rate (litres/year). Harvesters extract Sorium from gas giants and refine it into ship fuel.",
        ["geo_survey_points"] = "Geological survey output (points/hour). Surveys planets and moons to reveal mineral deposits.",
        ["grav_survey_points"] = "Gravitational survey output (points/hour). Surveys a system to discover hidden jump points linking star systems.",
    };

    /// <summary>The help text for a stat key, or null if none is registered.</summary>
    public static string? For(string key)
    {
        // Dictionary lookups throw ArgumentNullException on a null key, so a null key is turned
        // away here first. An empty key also returns null, since no entry uses it. A
        // whitespace-only key such as " " is not caught here and simply misses in the lookup
        // below.
        if (string.IsNullOrEmpty(key)) return null;
        // TryGetValue does a single hash lookup and leaves text null on a miss, so any key not in
        // the table returns null; callers must check for null before showing anything. This
        // includes stats the designer reads but never documents. For example, For("recharge_rate")
        // returns the capacitor recharge sentence, while For("Recharge_Rate") returns null because
        // the case differs.
        return Help.TryGetValue(key, out var text) ? text : null;
    }
}
