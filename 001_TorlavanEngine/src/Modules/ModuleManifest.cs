using Torlavan.Api;

namespace Torlavan.Engine.Modules;

/// <summary>
/// The contents of a module's <c>module.json</c>: who the module is and which modules load
/// before it.
/// </summary>
public sealed class ModuleManifest
{
    /// <summary>The module id; when blank, the folder name is used.</summary>
    public string Id { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string Version { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string? Author { get; set; }

    /// <summary>Ids of the modules that must load before this one.</summary>
    public List<ManifestDependency> Dependencies { get; set; } = new();
}
