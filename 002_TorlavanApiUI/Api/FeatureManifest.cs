namespace Torlavan.Api;

/// <summary>
/// The contents of a feature's <c>feature.json</c>: its id, how it is shown, what it needs and
/// which capabilities it provides or replaces.
/// </summary>
public sealed class FeatureManifest
{
    public string Id { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Author { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>Hidden features are left out of feature lists shown to players.</summary>
    public bool Hidden { get; set; }

    /// <summary>Features (by id) that must be enabled before this one.</summary>
    public List<ManifestDependency> Dependencies { get; set; } = new();

    public List<string> ProvidesCapabilities { get; set; } = new();

    /// <summary>Capabilities whose overridable systems are not registered while this feature is enabled.</summary>
    public List<string> ReplacesCapabilities { get; set; } = new();
}

/// <summary>
/// One dependency of a manifest: the id it needs and, optionally, the lowest version accepted.
/// </summary>
public sealed class ManifestDependency
{
    public string Id { get; set; } = string.Empty;

    public string? MinimumVersion { get; set; }
}
