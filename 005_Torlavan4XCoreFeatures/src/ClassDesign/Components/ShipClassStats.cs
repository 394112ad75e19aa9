using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.ClassDesign.Components;

/// <summary>
/// Calculated performance stats for a ship class.
/// </summary>
[ModComponent("torlavan4x.core.ship_class_stats")]
public struct ShipClassStats : IComponent
{
	// --- Mobility ---

	/// <summary>Speed in km/s.</summary>
	public double Speed;
	/// <summary>Total engine power.</summary>
	public double TotalEnginePower;
	/// <summary>Engine explosion chance.</summary>
	public double EngineExplosionChance;
	/// <summary>Fuel consumption rating.</summary>
	public double FuelEfficiency;

	// --- Sensors ---

	/// <summary>Max thermal sensor range.</summary>
	public double MaxThermalSensor;
	/// <summary>Max EM sensor range.</summary>
	public double MaxEMSensor;
	/// <summary>Max ELINT sensor range.</summary>
	public double MaxELINTSensor;

	// --- Survey ---

	/// <summary>Gravitational survey points.</summary>
	public double GravSurveyPoints;
	/// <summary>Geological survey points.</summary>
	public double GeoSurveyPoints;

	// --- Jump ---

	/// <summary>Total jump drive capacity.</summary>
	public double JumpDriveCapacity;
	/// <summary>Number of ships that can jump as a squadron.</summary>
	public int JumpSquadronCount;
	/// <summary>Jump range.</summary>
	public double JumpRange;
	/// <summary>Jump stabilization time.</summary>
	public double JumpStabilizationDays;
	/// <summary>
	/// Jump and tractor-beam capability flags.
	/// </summary>
	public bool HasJumpDrive;
	public bool HasJumpStabilization;
	public bool HasTractorBeam;
	/// <summary>True when the jump drive is a commercial drive.</summary>
	public bool CommercialJumpDrive;

	// --- Armour ---

	/// <summary>Armour rating in points.</summary>
	public double ArmourRating;
	/// <summary>Armour width.</summary>
	public double ArmourWidth;

	// --- Construction ---

	/// <summary>Build time.</summary>
	public double BuildTime;
	/// <summary>Load time.</summary>
	public double LoadTime;
	/// <summary>Cargo shuttle strength.</summary>
	public double CargoShuttleStrength;

	// --- Maintenance & Costs ---

	/// <summary>Annual failure rate.</summary>
	public double MaintenanceAFR;
	/// <summary>Maintenance supply points stored.</summary>
	public double MSPStored;
	/// <summary>Incremental failure rate.</summary>
	public double MaintenanceIFR;
	/// <summary>One-year maintenance cost.</summary>
	public double OneYearCost;
	/// <summary>Five-year maintenance cost.</summary>
	public double FiveYearCost;
	/// <summary>Max repair.</summary>
	public double MaxRepair;
	/// <summary>Maintenance life in years.</summary>
	public double MaintLifeYears;

	// --- Defence ---

	/// <summary>Total ship shield strength.</summary>
	public double ShieldStrength;
	/// <summary>Shield recharge time.</summary>
	public double ShieldRecharge;

	// --- Fuel ---

	/// <summary>Total fuel storage capacity.</summary>
	public double FuelCapacity;
	/// <summary>Refuelling rate.</summary>
	public double RefuellingRate;
	/// <summary>Minimum fuel.</summary>
	public double MinimumFuel;
	/// <summary>Magazine capacity.</summary>
	public double MagazineCapacity;

	// --- Signature ---

	/// <summary>Cross-section.</summary>
	public double CrossSection;
	/// <summary>Thermal signature.</summary>
	public double ThermalSignature;
	/// <summary>EM signature.</summary>
	public double EMSignature;

	// --- Personnel & Cargo ---

	/// <summary>Total crew.</summary>
	public int CrewTotal;
	/// <summary>Officers.</summary>
	public int CrewOfficers;
	/// <summary>Enlisted crew.</summary>
	public int CrewEnlisted;
	/// <summary>Cargo capacity in tons.</summary>
	public double CargoCapacity;
	/// <summary>Colonist capacity.</summary>
	public double ColonistCapacity;
	/// <summary>Troop capacity.</summary>
	public double TroopCapacity;
	/// <summary>Parasite capacity.</summary>
	public double ParasiteCapacity;
	/// <summary>Hangar capacity.</summary>
	public double HangarCapacity;

	// --- Combat ---

	/// <summary>Potential punch value.</summary>
	public double PPV;
	/// <summary>Hits to kill.</summary>
	public double HTK;
	/// <summary>Damage control rating.</summary>
	public double DamageControlRating;
	/// <summary>Damage control repair percentage.</summary>
	public double DamageControlPct;
	/// <summary>Ordnance transfer rate.</summary>
	public double OrdnanceTransferRate;
	/// <summary>Ordnance transfer hub.</summary>
	public int OrdnanceTransferHub;

	// --- ECM/ECCM ---

	/// <summary>Active jammer strength.</summary>
	public double ActiveJammerStrength;
	/// <summary>Fire control jammer strength.</summary>
	public double FireControlJammerStrength;
	/// <summary>Missile jammer strength.</summary>
	public double MissileJammerStrength;
	/// <summary>Missile jammer count.</summary>
	public int MissileJammerCount;
	/// <summary>Decoy capacity.</summary>
	public double DecoyCapacity;
	/// <summary>ELINT sensor rating.</summary>
	public double ELINTRating;

	/// <summary>Maintenance modules count.</summary>
	public double MaintenanceModules;

	// --- Active Sensors ---

	/// <summary>Active search sensor range in km.</summary>
	public double ActiveSensorRangeKm;
	/// <summary>Active search sensor strength.</summary>
	public double ActiveSensorStrength;
	/// <summary>Active search sensor resolution.</summary>
	public double ActiveSensorResolution;
	/// <summary>Electronic counter-countermeasures level.</summary>
	public int EccmLevel;
	/// <summary>True when the class has any fitted active search sensors.</summary>
	public bool HasActiveSensors;

	// --- Repair & Resupply ---

	/// <summary>Repair yard capacity.</summary>
	public double RepairYardCapacity;

	// --- Orbital Mining & Terraforming ---

	/// <summary>Orbital mining rate.</summary>
	public double OrbitalMiningRate;
	/// <summary>Terraforming rate.</summary>
	public double TerraformingRate;
	/// <summary>Sorium harvest rate.</summary>
	public double SoriumHarvestRate;

	// --- Morale Check ---

	/// <summary>True when a morale check is required.</summary>
	public bool MoraleCheckRequired;

	// --- No Officers ---

	/// <summary>True when the class has no officers.</summary>
	public bool NoOfficersFlag;

	// --- Range ---

	/// <summary>Fuel range.</summary>
	public double FuelRange;

	// --- Construction & Materials ---

	/// <summary>Total build cost in BP.</summary>
	public double TotalBuildCost;

	/// <summary>Final size in HS.</summary>
	public double FinalSizeHS;
	/// <summary>Total engineering size in HS.</summary>
	public double TotalEngineeringHS;
}
