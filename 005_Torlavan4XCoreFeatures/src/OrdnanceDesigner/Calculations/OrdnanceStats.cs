/*
 * An immutable record of calculated ordnance figures whose values are all set once through init at
 * construction. ToStatsJson writes a selected subset of these numbers to a flat JSON object with
 * snake_case keys. GetAutoDesignation builds a display name from TotalMsp and OrdnanceType alone.
 * MaterialCostTotal is computed on each read from MaterialCosts.
 */
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;

/// <summary>
/// Complete calculated statistics for an ordnance design
/// </summary>
public sealed record OrdnanceStats
{
	public OrdnanceType OrdnanceType { get; init; }
	public double TotalMsp { get; init; }
	public double TotalTons { get; init; }
	public double ReactorMsp { get; init; }
	public double EngineMsp { get; init; }
	public double EnginePower { get; init; }
	public double EngineCost { get; init; }
	public double FuelConsumptionRate { get; init; }
	public double FuelPerHour { get; init; }
	public double FuelUnits { get; init; }
	public double Speed { get; init; }
	public double Range { get; init; }
	public double TotalRange { get; init; }
	public double FlightTime { get; init; }
	public double TotalFlightTime { get; init; }
	public double WarheadStrength { get; init; }
	public double RadiationDamage { get; init; }
	public double LaserWarheadStrength { get; init; }
	public double LaserImpactAtMinRange { get; init; }
	public double LaserImpactAtMaxRange { get; init; }
	public double Cost { get; init; }
	public double DevelopmentCost { get; init; }
	public double ActiveSensorStrength { get; init; }
	public double ThermalSensorStrength { get; init; }
	public double EmSensorStrength { get; init; }
	public double GeoSensorStrength { get; init; }
	public double TotalSensorStrength { get; init; }
	public double SensorRange { get; init; }
	public double EmSensitivity { get; init; }
	public double AtgModifier { get; init; }
	public double EccmLevel { get; init; }
	public double GroundAp { get; init; }
	public double GroundDamage { get; init; }
	public double GroundShots { get; init; }
	/// <summary>
	/// Defaults to eleven zeros, but an initializer can supply an array of any length, and
	/// MaterialCostTotal sums whatever it holds. Record equality compares this array by reference,
	/// not by its elements.
	/// </summary>
	public double[] MaterialCosts { get; init; } = new double[11];

	/// <summary>
	/// Sum of all material costs for quick reference
	/// </summary>
	public double MaterialCostTotal => MaterialCosts.Sum();

	public string ToStatsJson()
	{
		// OrdnanceType, EnginePower, EngineCost, the fuel figures, TotalSensorStrength and
		// MaterialCosts are not written here, so a new property reaches the JSON only if a key is
		// added to this dictionary.
		var statsDict = new Dictionary<string, double>
		{
			["total_msp"] = TotalMsp,
			["total_tons"] = TotalTons,
			["reactor_msp"] = ReactorMsp,
			["engine_msp"] = EngineMsp,
			["speed"] = Speed,
			["range"] = Range,
			["total_range"] = TotalRange,
			["flight_time"] = FlightTime,
			["total_flight_time"] = TotalFlightTime,
			["warhead_strength"] = WarheadStrength,
			["radiation_damage"] = RadiationDamage,
			["laser_warhead_strength"] = LaserWarheadStrength,
			["laser_impact_min"] = LaserImpactAtMinRange,
			["laser_impact_max"] = LaserImpactAtMaxRange,
			["cost"] = Cost,
			["development_cost"] = DevelopmentCost,
			["active_sensor_strength"] = ActiveSensorStrength,
			["thermal_sensor_strength"] = ThermalSensorStrength,
			["em_sensor_strength"] = EmSensorStrength,
			["geo_sensor_strength"] = GeoSensorStrength,
			["sensor_range"] = SensorRange,
			["em_sensitivity"] = EmSensitivity,
			["atg_modifier"] = AtgModifier,
			["eccm_level"] = EccmLevel,
			["ground_ap"] = GroundAp,
			["ground_damage"] = GroundDamage,
			["ground_shots"] = GroundShots
		};
		return JsonSerializer.Serialize(statsDict);
	}

	public string GetAutoDesignation()
	{
		// Any type not matched below, including any value outside the listed ones, falls through
		// to "Anti-Ship Missile".
		var typeName = OrdnanceType switch
		{
			OrdnanceType.AntiMissileMissile => "AMM",
			OrdnanceType.ShipDecoy => "Ship Decoy",
			OrdnanceType.Buoy => "Buoy",
			OrdnanceType.MissileStage => "Missile Stage",
			OrdnanceType.BombardmentPod => "Fighter Bombardment Pod",
			OrdnanceType.AutocannonPod => "Fighter Autocannon Pod",
			OrdnanceType.AirToAirPod => "Fighter Air-to-Air Pod",
			_ => "Anti-Ship Missile"
		};
		// Rounds to two decimals, and "0.##" then drops trailing zeros. For example, 6.0 gives
		// "Size 6 AMM" and 2.456 gives "Size 2.46 Anti-Ship Missile". Interpolation uses the
		// current culture's decimal separator.
		return $"Size {Math.Round(TotalMsp, 2):0.##} {typeName}";
	}
}
