using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>
/// A ground unit component (weapon, headquarters, construction or survey equipment and so on).
/// Read from ground_combat_data.json by <see cref="GroundCombatDataRegistry"/>; an unknown id is
/// answered with a definition whose Id is -1.
/// </summary>
public sealed class GroundComponentTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Null when the component has no short name; callers then show Name.
    /// </summary>
    [JsonPropertyName("abbreviation")]
    public string? Abbreviation { get; init; }

    [JsonPropertyName("display_order")]
    public int DisplayOrder { get; init; }

    [JsonPropertyName("size")]
    public double Size { get; init; }

    /// <summary>
    /// Armour penetration of a ground weapon.
    /// </summary>
    [JsonPropertyName("pen")]
    public double Pen { get; init; }

    [JsonPropertyName("dmg")]
    public double Dmg { get; init; }

    [JsonPropertyName("shots")]
    public int Shots { get; init; }

    /// <summary>
    /// Ground supply points used by one component each combat round.
    /// </summary>
    [JsonPropertyName("supply_cost")]
    public double SupplyCost { get; init; }

    [JsonPropertyName("ground_weapon")]
    public bool GroundWeapon { get; init; }

    [JsonPropertyName("is_sto")]
    public bool IsSto { get; init; }

    [JsonPropertyName("aa_level")]
    public int AALevel { get; init; }

    [JsonPropertyName("bombardment_level")]
    public int BombardmentLevel { get; init; }

    [JsonPropertyName("fire_direction")]
    public int FireDirection { get; init; }

    [JsonPropertyName("hq_max_size")]
    public int HQMaxSize { get; init; }

    [JsonPropertyName("logistics_points")]
    public int LogisticsPoints { get; init; }

    [JsonPropertyName("construction_rate")]
    public double ConstructionRate { get; init; }

    [JsonPropertyName("geosurvey_rate")]
    public double GeosurveyRate { get; init; }

    [JsonPropertyName("xenoarchaeology_rate")]
    public double XenoarchaeologyRate { get; init; }

    [JsonPropertyName("decontamination_rate")]
    public double DecontaminationRate { get; init; }

    // Base types that may mount the component.
    [JsonPropertyName("infantry")]
    public bool Infantry { get; init; }

    [JsonPropertyName("light_vehicle")]
    public bool LightVehicle { get; init; }

    [JsonPropertyName("vehicle")]
    public bool Vehicle { get; init; }

    [JsonPropertyName("heavy_vehicle")]
    public bool HeavyVehicle { get; init; }

    [JsonPropertyName("super_heavy_vehicle")]
    public bool SuperHeavyVehicle { get; init; }

    [JsonPropertyName("ultra_heavy_vehicle")]
    public bool UltraHeavyVehicle { get; init; }

    [JsonPropertyName("static")]
    public bool Static { get; init; }
}

/// <summary>
/// Surface terrain of a body, with the modifiers it gives to defenders' fortification and to
/// attackers' chance to hit.
/// </summary>
public sealed class GroundTerrainTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("fortification_modifier")]
    public double FortificationModifier { get; init; } = 1.0;

    [JsonPropertyName("to_hit_modifier")]
    public double ToHitModifier { get; init; } = 1.0;

    /// <summary>
    /// Short description of the fighting conditions, for display.
    /// </summary>
    [JsonPropertyName("conditions")]
    public string Conditions { get; init; } = string.Empty;
}

/// <summary>
/// A ground unit base type (infantry, vehicles, static). Id is the value of
/// <see cref="Components.GroundUnitBaseType"/>.
/// </summary>
public sealed class GroundUnitBaseTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("size")]
    public float Size { get; init; }

    [JsonPropertyName("hit_points")]
    public float HitPoints { get; init; }

    [JsonPropertyName("component_slots")]
    public int ComponentSlots { get; init; }

    [JsonPropertyName("to_hit_mod")]
    public float ToHitMod { get; init; }

    [JsonPropertyName("max_self_fort")]
    public float MaxSelfFort { get; init; }

    [JsonPropertyName("max_fort")]
    public float MaxFort { get; init; }
}

/// <summary>
/// An armour type and the base types that may wear it.
/// </summary>
public sealed class GroundArmourTypeDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("strength")]
    public double Strength { get; init; }

    [JsonPropertyName("applicable_base_type_ids")]
    public IReadOnlyList<int> ApplicableBaseTypeIds { get; init; } = [];
}

/// <summary>
/// A unit capability (boarding, environment and terrain warfare, genetic enhancement). Id 0 is the
/// "no capability" entry.
/// </summary>
public sealed class GroundCapabilityDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("cost_multiplier")]
    public double CostMultiplier { get; init; } = 1.0;

    [JsonPropertyName("hp_enhancement")]
    public double HpEnhancement { get; init; } = 1.0;

    [JsonPropertyName("infantry_only")]
    public bool InfantryOnly { get; init; }
}
