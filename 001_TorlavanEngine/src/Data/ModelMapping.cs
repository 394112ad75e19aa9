/*
 * Holds the JSON shape of a mapping template. The template is a list of rules, each naming a
 * component member and where its value comes from. The property-name attributes fix the JSON keys.
 */
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Engine;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Data;

public class MappingTemplate
{
    [System.Text.Json.Serialization.JsonPropertyName("registryType")]
    public string? RegistryType { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("targetDirectory")]
    public string TargetDirectory { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("mappings")]
    public List<MappingRule> Mappings { get; set; } = new();
}

public class MappingRule
{
    [System.Text.Json.Serialization.JsonPropertyName("json")]
    public string? JsonField { get; set; } // Path in JSON
    [System.Text.Json.Serialization.JsonPropertyName("component")]
    public string? ComponentId { get; set; } // Component alias / Namespaced ID
    [System.Text.Json.Serialization.JsonPropertyName("field")]
    public string? ComponentField { get; set; } // Field name in component struct
    /// <summary>
    /// Declared as object, so System.Text.Json fills it with a JsonElement. The default strategy
    /// hands it to conversion as is.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("default")]
    public object? DefaultValue { get; set; }
    /// <summary>
    /// FixedValueStrategy skips a rule whose value is null, and otherwise reads this JsonElement by
    /// the member's type.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public object? FixedValue { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("strategy")]
    public string? Strategy { get; set; } // Strategy name, e.g. 'default' or 'fixed'
}
