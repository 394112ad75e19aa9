/*
 * Holds the data shapes read from command palette templates with System.Text.Json. A schema has an
 * id, aliases, template ids for replace and queue modes, a display name, a trigger type and an
 * ordered list of parameters. Each parameter has a key, label, source, required flag and an
 * optional condition and filter type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.CommandPalette.Data;

/// <summary>
/// Represents a command palette command template loaded from JSON data templates.
/// </summary>
public sealed class CommandPaletteSchema : IRegistryItem
{
    /// <summary>
    /// Id and Aliases have no JsonPropertyName, so they bind under the serializer's default naming
    /// for the property name.
    /// </summary>
    public string Id { get; set; } = "";

    public string[] Aliases { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Template ID for replace/execute mode
    /// </summary>
    [JsonPropertyName("replace_command")]
    public string? ReplaceCommand { get; set; }

    /// <summary>
    /// Template ID for queue/add mode
    /// </summary>
    [JsonPropertyName("queue_command")]
    public string? QueueCommand { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("trigger_type")]
    public string TriggerType { get; set; } = "";

    [JsonPropertyName("parameters")]
    public List<SchemaParameter> Parameters { get; set; } = new();
}

/// <summary>
/// String properties default to empty so absent keys never leave them null, while Condition and
/// FilterType stay null when their keys are absent.
/// </summary>
public sealed class SchemaParameter
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("condition")]
    public string? Condition { get; set; }

    [JsonPropertyName("filter_type")]
    public string? FilterType { get; set; }
}
