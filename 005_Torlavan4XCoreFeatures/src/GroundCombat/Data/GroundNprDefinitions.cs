using System.Text.Json.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>
/// A formation template that computer-controlled races deploy on their colonies. Read from
/// ground_npr_data.json by <see cref="GroundNprDataRegistry"/>.
/// </summary>
public sealed class GroundNprTemplateDefinition
{
    /// <summary>
    /// Must be unique across the file; elements and deployment rules refer to it.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Null or blank gives an abbreviation made from the name.
    /// </summary>
    [JsonPropertyName("abbreviation")]
    public string? Abbreviation { get; init; }

    [JsonPropertyName("priority")]
    public int Priority { get; init; }

    /// <summary>
    /// The race archetype that uses the template; Standard for ordinary races.
    /// </summary>
    [JsonPropertyName("special_npr")]
    public GroundNprArchetype SpecialNpr { get; init; }

    /// <summary>
    /// Empty when the template needs no research.
    /// </summary>
    [JsonPropertyName("required_tech_id")]
    public string RequiredTechId { get; init; } = string.Empty;

    [JsonPropertyName("field_position")]
    public GroundFieldPosition FieldPosition { get; init; }
}

/// <summary>
/// One element of an NPR formation template: a unit blueprint and how many units it gets, as
/// BaseAmount plus up to DiceAmount rolls of Multiple.
/// </summary>
public sealed class GroundNprTemplateElementDefinition
{
    [JsonPropertyName("template_id")]
    public string TemplateId { get; init; } = string.Empty;

    /// <summary>
    /// Id of a unit blueprint of GroundNprUnitFactory.
    /// </summary>
    [JsonPropertyName("unit_class_def_id")]
    public string UnitClassDefId { get; init; } = string.Empty;

    [JsonPropertyName("base_amount")]
    public int BaseAmount { get; init; }

    [JsonPropertyName("dice_amount")]
    public int DiceAmount { get; init; }

    [JsonPropertyName("multiple")]
    public int Multiple { get; init; }
}

/// <summary>
/// How many formations of a template a colony of a population band (1 to 5) holds.
/// </summary>
public sealed class GroundNprDeploymentRule
{
    [JsonPropertyName("population_value")]
    public int PopulationValue { get; init; }

    [JsonPropertyName("template_id")]
    public string TemplateId { get; init; } = string.Empty;

    [JsonPropertyName("number")]
    public int Number { get; init; }
}
