using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan.Api.Client;

/// <summary>
/// A rule of a feature's <c>visuals.json</c>: how the client draws the entities it matches. The
/// server checks the render steps and hands the rules to the client unchanged.
/// </summary>
public sealed class VisualDefinition
{
    public string? Id { get; set; }

    public VisualRenderStep[]? Render { get; set; }

    /// <summary>The rule's other properties, passed on as read.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// One drawing step of a <see cref="VisualDefinition"/>.
/// </summary>
public sealed class VisualRenderStep
{
    /// <summary>The primitive drawn, e.g. "Overlay".</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>For an overlay: an entity id, or a binding path such as <c>{core.position.X}</c>.</summary>
    public object? AnchorEntity { get; set; }

    /// <summary>For an overlay: the gap between stacked overlays; never negative.</summary>
    public double StackSpacing { get; set; }

    /// <summary>The step's other properties, passed on as read.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
