using Torlavan.Api;

namespace Torlavan.Engine.Data;

/// <summary>
/// Finds the base file of a <c>foo.patch.json</c> that has no <c>foo.json</c> beside it: in the
/// parent of a <c>Patcher</c> folder, then in the modules loaded before the patch's module.
/// </summary>
internal sealed class DataLoaderPatchResolver
{
    private const string PatcherFolder = "Patcher";
    private readonly IGameLogger _logger;

    public DataLoaderPatchResolver(IGameLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Looks for the base file in this order: beside a <c>Patcher</c> folder the patch sits in;
    /// then in each processed module, the latest loaded first, at the patch's own path inside its
    /// module (with <c>Patcher</c> folders left out), then anywhere below that module.
    /// </summary>
    public bool TryResolveBaseFileFromDependencies(string patchPath, List<string> processedModuleDirs, out string basePath)
    {
        var fileName = Path.GetFileName(patchPath);
        var baseName = fileName[..^".patch.json".Length] + ".json";
        var patchDir = Path.GetDirectoryName(Path.GetFullPath(patchPath))!;

        if (string.Equals(Path.GetFileName(patchDir), PatcherFolder, StringComparison.OrdinalIgnoreCase))
        {
            var candidate = Path.Combine(Path.GetDirectoryName(patchDir)!, baseName);
            if (File.Exists(candidate))
                return Found(patchPath, candidate, out basePath);
        }

        var relativeDir = RelativeDirInsideModule(patchDir, processedModuleDirs);
        for (var i = processedModuleDirs.Count - 1; i >= 0; i--)
        {
            var moduleDir = processedModuleDirs[i];
            if (relativeDir != null)
            {
                var candidate = Path.Combine(moduleDir, relativeDir, baseName);
                if (File.Exists(candidate))
                    return Found(patchPath, candidate, out basePath);
            }

            if (!Directory.Exists(moduleDir)) continue;
            var match = Directory.GetFiles(moduleDir, baseName, SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".patch.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Length)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (match != null)
                return Found(patchPath, match, out basePath);
        }

        basePath = string.Empty;
        return false;
    }

    private bool Found(string patchPath, string candidate, out string basePath)
    {
        basePath = candidate;
        _logger.Debug("DataLoader", $"Patch '{Path.GetFileName(patchPath)}' targets '{candidate}'.");
        return true;
    }

    /// <summary>
    /// The patch folder relative to its own module folder (a sibling of the processed modules),
    /// without <c>Patcher</c> segments; null when the patch lies outside the Modules folder.
    /// </summary>
    private static string? RelativeDirInsideModule(string patchDir, List<string> processedModuleDirs)
    {
        if (processedModuleDirs.Count == 0) return null;
        var modulesRoot = Path.GetDirectoryName(Path.GetFullPath(processedModuleDirs[0]).TrimEnd(Path.DirectorySeparatorChar));
        if (modulesRoot == null) return null;

        var relative = Path.GetRelativePath(modulesRoot, patchDir);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return null;

        var segments = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Skip(1) // the patch's own module folder
            .Where(s => !string.Equals(s, PatcherFolder, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return Path.Combine(segments);
    }
}
