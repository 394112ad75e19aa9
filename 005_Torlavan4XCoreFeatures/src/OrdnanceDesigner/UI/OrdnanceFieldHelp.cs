/*
 * Holds compile-time help strings for the ordnance designer, one per shown field, covering size,
 * fuel, speed, range, warheads, sensors, ECCM and costs. Because they are const, each value is
 * copied into every use at compile time. Since the class is internal, every user is in this
 * assembly and picks up edits on rebuild.
 */
namespace Torlavan4X.Core.Features.OrdnanceDesigner.UI;

internal static class OrdnanceFieldHelp
{
    /// <summary>
    /// The MSP-to-tons ratio quoted here is wording only; no code in this class converts between
    /// the two units.
    /// </summary>
    public const string Size = "Ordnance size in Missile Size Points (MSP; 1 MSP ≈ 2.5 tons). Larger missiles hit harder, are tougher for point defence to destroy, and cost more.";
    public const string Fuel = "Fuel units carried. Sets how far and how long the missile can thrust before it burns out and coasts.";
    public const string Speed = "Cruise velocity (km/s). Faster missiles are harder for point defence to intercept and close on the target sooner.";
    public const string Range = "Total distance the missile can travel under power on its fuel load before burnout.";
    public const string FlightTime = "Maximum flight duration the missile can sustain thrust before fuel exhaustion.";
    /// <summary>
    /// LaserStrength, ImpactAtMin and ImpactAtMax describe the laser warhead as a beam with range
    /// falloff, in contrast to the conventional Warhead text.
    /// </summary>
    public const string LaserStrength = "Warhead strength for a laser warhead — on detonation it delivers a focused beam impact rather than a conventional blast.";
    public const string ImpactAtMin = "Beam damage the laser warhead delivers at the missile's minimum engagement range (before falloff).";
    public const string ImpactAtMax = "Beam damage the laser warhead delivers at maximum engagement range, after range falloff.";
    public const string Warhead = "Conventional warhead strength — the damage dealt on impact or proximity detonation.";
    public const string Radiation = "Radiation damage component. Kills a ship's crew over an area without needing to breach the hull — can disable a vessel that survives the blast.";
    public const string GroundDamage = "Damage dealt to ground forces when the missile is used for ground attack or bombardment.";
    public const string GroundAp = "Armour penetration against ground targets — defeats fortifications and armoured ground units.";
    /// <summary>
    /// Active, Thermal, Em and Geo each describe one onboard sensor type; SensorRange gives the
    /// detection reach in km.
    /// </summary>
    public const string Active = "Onboard active sensor strength. Lets the missile detect and home on targets autonomously after launch, but its active emissions can be seen.";
    public const string Thermal = "Onboard passive thermal-sensor sensitivity for self-guidance — detects engine heat.";
    public const string Em = "Onboard passive EM-sensor sensitivity — detects enemy active-sensor and shield emissions.";
    public const string Geo = "Onboard geological sensor — lets the missile/buoy perform survey work on arrival.";
    public const string SensorRange = "Detection range (km) of the missile's onboard sensor.";
    public const string Eccm = "Electronic counter-counter-measures level. Resists enemy ECM that would jam the missile's sensors or fire control.";
    /// <summary>
    /// Cost is given in BP and Development in RP; keep those units consistent if the wording
    /// changes.
    /// </summary>
    public const string Cost = "Build cost (BP) to produce one missile of this design.";
    public const string Development = "Research cost (RP) to develop the missile design before it can be built.";
}
