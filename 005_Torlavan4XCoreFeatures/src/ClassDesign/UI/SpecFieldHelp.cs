/*
 * Supplies the fixed help strings for the class-design spec panel, one public const per spec
 * field. Blank lines group them into propulsion and fuel, protection, point defence and jump,
 * signatures and sensors, command, deployment, crew, maintenance, capacities, build cost and class
 * flags. Each string is plain prose with no format placeholders, so it is shown as-is rather than
 * filled in with ship values. Being const, each value is baked into the code that reads it when
 * that code is compiled.
 */
namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Inert help text for the class-design spec fields, shown when the player
/// clicks the ⓘ beside a label.
/// </summary>
internal static class SpecFieldHelp
{
    /// <summary>
    /// As worded, speed is engine power over mass: at fixed mass, raising total EP from 3,000 to
    /// 6,000 doubles the stated top speed.
    /// </summary>
    public const string MaxSpeed = "Top velocity in km/s. Equals total engine power divided by ship mass — faster ships dictate engagement range and can disengage. A typical warship is 1,000–6,000 km/s.";
    public const string EnginePower = "Combined power output of all installed engines (EP). With mass, this sets max speed. Military engines are small and fast but hot; commercial engines are larger but efficient.";
    /// <summary>
    /// FuelCapacity, FuelRange and Endurance explain one chain: fuel stored and burn per EP set the
    /// full-power distance and days, and the range and endurance texts both note that slower
    /// running stretches them.
    /// </summary>
    public const string FuelCapacity = "Liters of fuel stored aboard. Engines consume fuel proportional to their power; military engines burn far more per EP. Determines total operational range.";
    public const string FuelRange = "Total distance (billion-km) the ship can travel at full power on a full fuel load. Running at reduced speed stretches fuel considerably further.";
    public const string Endurance = "How many days the ship can sustain full-power running on its fuel. At cruising speed (a fraction of max) endurance is many times higher.";

    /// <summary>
    /// The player is told to read this value as two numbers, thickness first and width second,
    /// joined by an en dash; DamageControl and JumpRating use the same paired form, so the wording
    /// must follow the order of the displayed numbers.
    /// </summary>
    public const string Armour = "Protective outer layer, as thickness–width. Thickness = armour layers per location (more absorbs more damage before internals are hit). Width = coverage breadth.";
    public const string ArmourType = "Material the armour is built from (e.g. Duranium). Sets strength per hull-space — stronger materials give more armour layers per ton, so thicker armour for the same mass.";
    public const string Shields = "Regenerative energy shielding. Strength = damage absorbed before the shield drops; recharge = seconds to fully restore. Unlike armour, shields recover during combat.";
    /// <summary>
    /// Gives the damage order the player should expect: armour at a location first, then that
    /// location's HTK, and only once HTK is gone are the components there destroyed.
    /// </summary>
    public const string HullToughness = "Internal structural hit points (HTK). Once armour is breached at a location, damage is absorbed by HTK; when local HTK is gone, installed components there are destroyed.";
    public const string DamageControl = "Crew's ability to repair battle damage. Rating–percent: rating is repair capacity, percent the chance of a successful repair each round. Higher = faster, more reliable repairs.";

    /// <summary>
    /// Unlike the per-ship values around it, point defence is described as pooled over the task
    /// group and thinning as more ships are defended.
    /// </summary>
    public const string PointDefenceValue = "Anti-missile / anti-fighter gunfire (PPV). Shared across the whole task group — a high-PPV ship protects its formation. Coverage thins as the number of defended ships grows.";
    public const string JumpRating = "Jump-drive capacity as squadron–range (C = commercial). Squadron = max ships jumped at once; range = jump distance in km. A jump-capable ship can open its own transit point.";

    /// <summary>
    /// The signature entries (cross-section for active sensors, thermal and EM for passive ones)
    /// describe how the ship is seen; the sensor entries after them describe what it sees, and both
    /// passive sensor texts say they give bearing only.
    /// </summary>
    public const string TargetCrossSection = "How large the ship appears to enemy active sensors. Scales with size — a bigger ship is detected from farther away.";
    public const string ThermalSignature = "Heat the ship radiates — the primary passive signature. Engines dominate it. A ship running cold (engines off) is nearly invisible to thermal sensors.";
    public const string EMSignature = "Electromagnetic emissions, driven by active sensors, shields, and radiating systems. Detected by EM sensors; the counterpart to thermal signature.";
    public const string ThermalSensor = "Best passive thermal (infrared) sensor aboard. Higher sensitivity detects weaker / colder contacts at range. Passive: reveals bearing, not distance.";
    public const string EMSensor = "Best passive electromagnetic sensor aboard. Detects active-sensor emissions and shielded targets. Sensitivity rating; passive (bearing only).";
    public const string ELINTrating = "Electronic intelligence — detects active-sensor usage at very long range, revealing enemy sensor coverage and activity without exposing yourself.";
    public const string GravSurvey = "Gravitational survey capacity (points/hour). Used to discover and map jump points that link star systems.";
    public const string GeoSurvey = "Geological survey capacity (points/hour). Used to survey planets, moons, and asteroids for mineral deposits.";

    /// <summary>
    /// Rank is said to come from installed facilities and to gate formation leadership, while
    /// ControlRating counts how many subordinates can be directed.
    /// </summary>
    public const string RankClass = "Command rank, derived from installed facilities (Bridge, Engineering, CIC, Flag Bridge…). Determines whether the ship can lead a formation and how large a fleet it may command.";
    public const string ControlRating = "Command-and-control rating — how many subordinate ships or task groups this vessel can direct within a formation.";

    public const string IntendedDeployment = "Planned operational duration before the ship must return for overhaul. Longer deployments raise maintenance-failure risk and drive supply requirements.";

    /// <summary>
    /// By this rule the penalty is added to 100%, so −10% would leave every stat at 90%.
    /// </summary>
    public const string CrewDesignEff = "Crew design efficiency penalty — reduces ALL ship performance (speed, sensors, reload…) when the design carries fewer crew than ideal. −25% means everything runs at 75%.";

    public const string MaintLife = "Years of maintenance life before the ship is worn out. Driven by component reliability and deployment length; overstaying it sharply raises failure rates.";
    public const string MSPStored = "Maintenance Supply Points stored aboard. Consumed for repairs and overhaul — run out and failures can no longer be fixed at sea.";
    public const string MaxRepair = "Maximum MSP the crew can apply per repair cycle. Limits how fast battle or wear damage can be patched underway.";
    /// <summary>
    /// AFR is the yearly chance; IFR is its per-cycle part, which the text says compounds with
    /// deployment length.
    /// </summary>
    public const string AnnualFailRate = "Annual Failure Rate (AFR) — percent chance of a component failing per year under normal operation. Higher reliability components lower it.";
    public const string IntFailRate = "Incremental Failure Rate (IFR) — the per-cycle contribution to failure chance. Compounds with deployment length into the annual rate.";
    public const string OneYearCost = "Maintenance Supply Points consumed to keep the ship operational for one year. A running cost on top of the build price.";
    public const string FiveYearCost = "Maintenance Supply Points consumed over five years. Useful for comparing lifetime cost between competing designs.";

    /// <summary>
    /// Capacity units differ: hangar, troop, cargo and repair texts state tons, the three module
    /// entries state rates, and Magazine and ColonistBerths state no unit.
    /// </summary>
    public const string HangarDeck = "Internal hangar capacity (tons) for carried fighters and small craft.";
    public const string TroopCapacity = "Internal space (tons) for embarked ground forces — used for boarding, planetary assault, and garrison duties.";
    public const string Magazine = "Ordnance storage capacity for missiles and other expendables launched in combat.";
    public const string Cargo = "General cargo-hold capacity (tons) for resupply, transport, and trade.";
    public const string ColonistBerths = "Passenger capacity for civilian and colonist transport between worlds.";
    public const string RepairCapacity = "On-board repair capability (tons) — lets the ship repair itself or others using stored MSP.";
    public const string OrbitalMining = "Orbital mining module output rate — extracts minerals from asteroids or planet surfaces without founding a colony.";
    public const string Terraforming = "Terraforming module output — gradually adjusts a planet's atmosphere and temperature toward habitability.";
    public const string SoriumHarvest = "Fuel-harvesting rate — extracts Sorium from gas giants and refines it into ship fuel.";

    /// <summary>
    /// Per the text, build time is cost over yard rate: 1,000 BP at a yard rate of 2,000 BP a year
    /// is half a year, about 182 days.
    /// </summary>
    public const string BuildPoints = "Total industrial cost to construct one ship of this class (BP). Built at a shipyard; the yard's annual BP rate sets the build time.";
    public const string BuildTime = "Days to construct the class at the designing yard's current shipbuilding capacity.";

    /// <summary>
    /// The last four strings describe class flags rather than measured values; FighterClass and
    /// SpaceStation are worded as statements that hold only when that flag applies.
    /// </summary>
    public const string MaintenanceClass = "Military or Commercial. Military vessels need dedicated maintenance supplies and accumulate failures; commercial vessels are cheaper to run and largely exempt from overhead.";
    public const string AutoAssignment = "Suggested role for auto-grouping this class into formations (e.g. warship, escort, survey) based on its loadout.";
    public const string FighterClass = "This is a fighter-class design — built in fighter factories and operated from carriers or fighter bays rather than constructed at a shipyard.";
    public const string SpaceStation = "This is a stationary installation — constructed in place rather than built at a shipyard, with no engines or mobility of its own.";
}
