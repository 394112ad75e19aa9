/*
 * Describes one NPC ship design template as read from JSON by System.Text.Json, each property
 * bound to a snake_case key through JsonPropertyName. The class holds data only: its init-only
 * properties are set during deserialization and stay fixed afterwards. Any key missing from the
 * JSON leaves the property at its initializer value, which is an empty string for text, 0 for
 * numbers, false for flags, and 1.0 for SecondaryWeaponProportion.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public sealed class NpcShipDesignTemplateDefinition
{
	/// <summary>
	/// Empty when the key is absent, so an empty Id cannot be told apart from a missing one.
	/// </summary>
	[JsonPropertyName("id")]
	public string Id { get; init; } = string.Empty;

	[JsonPropertyName("aurora_name")]
	public string AuroraName { get; init; } = string.Empty;

	[JsonPropertyName("role")]
	public int Role { get; init; }

	/// <summary>
	/// HullSize is fractional, while HullSizeType and HullClass are plain integer codes with no
	/// range check here.
	/// </summary>
	[JsonPropertyName("hull_size")]
	public double HullSize { get; init; }

	[JsonPropertyName("hull_size_type")]
	public int HullSizeType { get; init; }

	[JsonPropertyName("hull_class")]
	public int HullClass { get; init; }

	[JsonPropertyName("weapon_type")]
	public int WeaponType { get; init; }

	[JsonPropertyName("engine_count")]
	public int EngineCount { get; init; }

	[JsonPropertyName("engineering_sections")]
	public int EngineeringSections { get; init; }

	[JsonPropertyName("armour")]
	public int Armour { get; init; }

	[JsonPropertyName("shields")]
	public int Shields { get; init; }

	[JsonPropertyName("hangar_count")]
	public int HangarCount { get; init; }

	[JsonPropertyName("secondary_active")]
	public int SecondaryActive { get; init; }

	/// <summary>
	/// The only numeric default other than 0: omitting the key gives 1.0, whereas an explicit 0 in
	/// the JSON stays 0.
	/// </summary>
	[JsonPropertyName("secondary_weapon_proportion")]
	public double SecondaryWeaponProportion { get; init; } = 1.0;

	[JsonPropertyName("beam_fire_control_count")]
	public int BeamFireControlCount { get; init; }

	[JsonPropertyName("missile_fire_control_count")]
	public int MissileFireControlCount { get; init; }

	/// <summary>
	/// Fixed and random counts for thermal, EM and CIWS are kept as separate integers; nothing here
	/// combines them.
	/// </summary>
	[JsonPropertyName("thermal_count_fixed")]
	public int ThermalCountFixed { get; init; }

	[JsonPropertyName("thermal_count_random")]
	public int ThermalCountRandom { get; init; }

	[JsonPropertyName("em_count_fixed")]
	public int EmCountFixed { get; init; }

	[JsonPropertyName("em_count_random")]
	public int EmCountRandom { get; init; }

	[JsonPropertyName("ciws_count_fixed")]
	public int CiwsCountFixed { get; init; }

	[JsonPropertyName("ciws_count_random")]
	public int CiwsCountRandom { get; init; }

	[JsonPropertyName("cargo_holds")]
	public int CargoHolds { get; init; }

	[JsonPropertyName("cargo_handling")]
	public int CargoHandling { get; init; }

	[JsonPropertyName("salvage_modules")]
	public int SalvageModules { get; init; }

	[JsonPropertyName("stabilisation_modules")]
	public int StabilisationModules { get; init; }

	[JsonPropertyName("terraforming_modules")]
	public int TerraformingModules { get; init; }

	[JsonPropertyName("colonist_modules")]
	public int ColonistModules { get; init; }

	[JsonPropertyName("jump_drive_type")]
	public int JumpDriveType { get; init; }

	[JsonPropertyName("geo_survey")]
	public int GeoSurvey { get; init; }

	[JsonPropertyName("grav_survey")]
	public int GravSurvey { get; init; }

	[JsonPropertyName("troop_transport_base")]
	public int TroopTransportBase { get; init; }

	[JsonPropertyName("troop_transport_random")]
	public int TroopTransportRandom { get; init; }

	[JsonPropertyName("fuel_transfer")]
	public int FuelTransfer { get; init; }

	/// <summary>
	/// Like the other flags, this is false when the key is missing.
	/// </summary>
	[JsonPropertyName("assign_as_tanker")]
	public bool AssignAsTanker { get; init; }

	[JsonPropertyName("assign_as_collier")]
	public bool AssignAsCollier { get; init; }

	[JsonPropertyName("fill_space")]
	public bool FillSpace { get; init; }

	[JsonPropertyName("deployment_duration")]
	public double DeploymentDuration { get; init; }

	[JsonPropertyName("max_fuel_hull_percentage")]
	public double MaxFuelHullPercentage { get; init; }

	[JsonPropertyName("eccm_count")]
	public int EccmCount { get; init; }

	[JsonPropertyName("decoy_launcher_count")]
	public int DecoyLauncherCount { get; init; }

	[JsonPropertyName("spinal_laser")]
	public int SpinalLaser { get; init; }

	[JsonPropertyName("energy_escort")]
	public int EnergyEscort { get; init; }

	[JsonPropertyName("alternative_weapon")]
	public bool AlternativeWeapon { get; init; }

	[JsonPropertyName("stealth_design")]
	public int StealthDesign { get; init; }

	/// <summary>
	/// Empty when the key is absent from the JSON.
	/// </summary>
	[JsonPropertyName("required_tech")]
	public string RequiredTech { get; init; } = string.Empty;
}
