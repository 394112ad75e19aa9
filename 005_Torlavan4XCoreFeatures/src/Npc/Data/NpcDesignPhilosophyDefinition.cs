/*
 * Holds one NPC design philosophy as read from JSON, with each property bound to a snake_case key
 * through JsonPropertyName. A key missing from the JSON keeps the initializer shown, so a sparse
 * entry still yields a full set of values. Properties without an initializer fall back to zero,
 * false or null. The class carries data only, and its init-only setters fix every value once the
 * object is built.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public sealed class NpcDesignPhilosophyDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The fallback "default" is the same string NpcConstructionPriorityDefinition uses for
    /// PrioritySet when that key is absent.
    /// </summary>
    [JsonPropertyName("construction_priority_set")]
    public string ConstructionPrioritySet { get; init; } = "default";

    /// <summary>
    /// This has no initializer, so it is 0 when the key is missing.
    /// </summary>
    [JsonPropertyName("progression_type")]
    public int ProgressionType { get; init; }

    /// <summary>
    /// This falls back to "default" like ConstructionPrioritySet, but it is a separate key.
    /// </summary>
    [JsonPropertyName("diplomacy_personality")]
    public string DiplomacyPersonality { get; init; } = "default";

    // ---- Engine design parameters ----

    [JsonPropertyName("engine_size_military")]
    public int EngineSizeMilitary { get; init; } = 25;

    /// <summary>
    /// The military and commercial sizes both default to 25. The sizes below them have smaller
    /// defaults of 5 and 2.
    /// </summary>
    [JsonPropertyName("engine_size_commercial")]
    public int EngineSizeCommercial { get; init; } = 25;

    [JsonPropertyName("engine_size_fac")]
    public int EngineSizeFac { get; init; } = 5;

    [JsonPropertyName("engine_size_fighter")]
    public int EngineSizeFighter { get; init; } = 2;

    [JsonPropertyName("engine_size_survey")]
    public int EngineSizeSurvey { get; init; } = 5;

    /// <summary>
    /// This is a float multiplier with a default of 1.0. The survey boost below defaults to 0.7
    /// instead.
    /// </summary>
    [JsonPropertyName("military_engine_boost")]
    public float MilitaryEngineBoost { get; init; } = 1.0f;

    [JsonPropertyName("survey_engine_boost")]
    public float SurveyEngineBoost { get; init; } = 0.7f;

    // ---- Sensor design parameters ----

    [JsonPropertyName("active_sensor_sizes")]
    public int[] ActiveSensorSizes { get; init; } = [1, 2, 3, 6];

    /// <summary>
    /// When the JSON gives an array, it replaces the default [1, 2, 3, 6] as a whole rather than
    /// merging with it. A JSON null sets the property to null.
    /// </summary>
    [JsonPropertyName("em_sensor_sizes")]
    public int[] EmSensorSizes { get; init; } = [1, 2, 3, 6];

    [JsonPropertyName("thermal_sensor_sizes")]
    public int[] ThermalSensorSizes { get; init; } = [1, 2, 3, 6];

    /// <summary>
    /// This defaults to 120 when the key is absent.
    /// </summary>
    [JsonPropertyName("active_resolution")]
    public int ActiveResolution { get; init; } = 120;

    // ---- Warship design parameters ----

    [JsonPropertyName("warship_hull_size")]
    public int WarshipHullSize { get; init; } = 8000;

    /// <summary>
    /// The min and max stay null when absent, which tells a missing bound apart from an explicit 0.
    /// WarshipHullSize keeps its own default of 8000 either way.
    /// </summary>
    [JsonPropertyName("warship_hull_size_min")]
    public int? WarshipHullSizeMin { get; init; }

    [JsonPropertyName("warship_hull_size_max")]
    public int? WarshipHullSizeMax { get; init; }

    [JsonPropertyName("warship_armour")]
    public int WarshipArmour { get; init; } = 5;

    [JsonPropertyName("warship_engineering_proportion")]
    public int WarshipEngineeringProportion { get; init; } = 5;

    [JsonPropertyName("warship_engine_proportion")]
    public int WarshipEngineProportion { get; init; } = 60;

    [JsonPropertyName("num_warship_engines")]
    public int NumWarshipEngines { get; init; } = 2;

    /// <summary>
    /// These nullable bounds sit beside NumWarshipEngines, which defaults to 2. Each bound stays
    /// null unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("num_warship_engines_min")]
    public int? NumWarshipEnginesMin { get; init; }

    [JsonPropertyName("num_warship_engines_max")]
    public int? NumWarshipEnginesMax { get; init; }

    /// <summary>
    /// This defaults to 1.0. LauncherAmmSize below is also a float with a default of 1.0.
    /// </summary>
    [JsonPropertyName("armour_multiplier")]
    public float ArmourMultiplier { get; init; } = 1.0f;

    [JsonPropertyName("launcher_amm_size")]
    public float LauncherAmmSize { get; init; } = 1.0f;

    /// <summary>
    /// NumSalvos defaults to 6 and NumSalvosAmm to 20.
    /// </summary>
    [JsonPropertyName("num_salvos")]
    public int NumSalvos { get; init; } = 6;

    [JsonPropertyName("num_salvos_amm")]
    public int NumSalvosAmm { get; init; } = 20;

    // ---- Weapons preferences ----

    [JsonPropertyName("primary_beam_preference")]
    public int PrimaryBeamPreference { get; init; }

    [JsonPropertyName("alternative_beam_preference")]
    public int AlternativeBeamPreference { get; init; }

    [JsonPropertyName("point_defence_preference")]
    public int PointDefencePreference { get; init; }

    [JsonPropertyName("missile_strategy")]
    public int MissileStrategy { get; init; }

    /// <summary>
    /// Unlike the other proportions, this is a float, and it defaults to 0 because it has no
    /// initializer.
    /// </summary>
    [JsonPropertyName("shield_proportion")]
    public float ShieldProportion { get; init; }

    /// <summary>
    /// These are nullable like the hull and engine bounds, while WarshipArmour itself defaults to
    /// 5.
    /// </summary>
    [JsonPropertyName("warship_armour_min")]
    public int? WarshipArmourMin { get; init; }

    [JsonPropertyName("warship_armour_max")]
    public int? WarshipArmourMax { get; init; }

    [JsonPropertyName("launcher_size")]
    public int LauncherSize { get; init; }

    [JsonPropertyName("launcher_decoy_size")]
    public int LauncherDecoySize { get; init; }

    /// <summary>
    /// The flags from here to FighterFactories default to false when their keys are absent.
    /// </summary>
    [JsonPropertyName("use_jump_drives")]
    public bool UseJumpDrives { get; init; }

    [JsonPropertyName("use_cloak")]
    public bool UseCloak { get; init; }

    [JsonPropertyName("hybrid_carriers")]
    public bool HybridCarriers { get; init; }

    [JsonPropertyName("maintenance_modules")]
    public int MaintenanceModules { get; init; }

    [JsonPropertyName("terraform_modules")]
    public int TerraformModules { get; init; }

    [JsonPropertyName("harvester_modules")]
    public int HarvesterModules { get; init; }

    [JsonPropertyName("mining_modules")]
    public int MiningModules { get; init; }

    [JsonPropertyName("ordnance_factories")]
    public bool OrdnanceFactories { get; init; }

    [JsonPropertyName("fighter_factories")]
    public bool FighterFactories { get; init; }

    /// <summary>
    /// Both research bonus values are ints with no initializer, so they are 0 unless set.
    /// </summary>
    [JsonPropertyName("research_bonus_year_offset")]
    public int ResearchBonusYearOffset { get; init; }

    [JsonPropertyName("research_bonus_multiplier")]
    public int ResearchBonusMultiplier { get; init; }

    /// <summary>
    /// The max_* counts default to 2 for geo, grav, scout and tanker, and to 1 for diplomatic,
    /// stabilisation and salvage.
    /// </summary>
    [JsonPropertyName("max_geo")]
    public int MaxGeo { get; init; } = 2;

    [JsonPropertyName("max_grav")]
    public int MaxGrav { get; init; } = 2;

    [JsonPropertyName("max_scout")]
    public int MaxScout { get; init; } = 2;

    [JsonPropertyName("max_diplomatic")]
    public int MaxDiplomatic { get; init; } = 1;

    [JsonPropertyName("max_stabilisation")]
    public int MaxStabilisation { get; init; } = 1;

    [JsonPropertyName("max_salvage")]
    public int MaxSalvage { get; init; } = 1;

    [JsonPropertyName("max_tanker")]
    public int MaxTanker { get; init; } = 2;

    /// <summary>
    /// This defaults to 1, not 0.
    /// </summary>
    [JsonPropertyName("ground_force_deployment_theme_id")]
    public int GroundForceDeploymentThemeId { get; init; } = 1;
}
