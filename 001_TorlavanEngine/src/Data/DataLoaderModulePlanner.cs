using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Engine.Modules;

namespace Torlavan.Engine.Data;

/// <summary>
/// Decides which module folders the DataLoader reads and in which order. The Modules folder is
/// found as <see cref="FeatureManager"/> finds it, and the order is the module.json dependency
/// order in which <see cref="ModuleLoader"/> loads the modules' assemblies.
/// </summary>
internal sealed class DataLoaderModulePlanner
{
    private readonly IConfiguration? _config;
    private readonly ModuleLoader _moduleLoader;

    public DataLoaderModulePlanner(IConfiguration? config, IGameLogger logger)
    {
        _config = config;
        _moduleLoader = new ModuleLoader(logger, config!);
    }

    /// <summary>
    /// The folder names listed in <c>Core:core.mods.active</c> (case-insensitive), or null when
    /// the setting is missing or empty, which means every module folder.
    /// </summary>
    public HashSet<string>? GetActiveModules()
    {
        var configured = _config?.Get<List<string>>("Core", "core.mods.active");
        if (configured is not { Count: > 0 })
            return null;

        return new HashSet<string>(
            configured.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The first Modules folder found walking up from the host binary, then from the working directory.</summary>
    public string? FindModulesDir() => FeatureManager.ResolveModulesDirectory();

    /// <summary>
    /// The module folders in load order; folders not named in <paramref name="activeModules"/>
    /// are left out unless it is null.
    /// </summary>
    public IEnumerable<string> GetModuleDirectoriesInLoadOrder(string modulesDir, HashSet<string>? activeModules)
        => _moduleLoader.GetModuleDirectoriesInLoadOrder(modulesDir)
            .Where(dir => activeModules == null || activeModules.Contains(Path.GetFileName(dir)));
}
