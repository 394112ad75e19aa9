/*
 * Loads visual definitions from visuals.json files once and then serves the cached list. The
 * Modules folder is found by walking up from the content root, or else from the application base
 * directory. Modules and their features are scanned in case-insensitive name order for
 * Features/<name>/Data/visuals.json. Only when no file loads that way is src searched recursively.
 * Each file is deserialized as an array, passed to VisualDefinitionValidator, and stripped of
 * entries with no Id.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Client;
using Microsoft.AspNetCore.Hosting;

namespace Torlavan.Server.Services;

public sealed class VisualDefinitionService
{
    private readonly IGameLogger _logger;
    private readonly string _contentRootPath;
    /// <summary>
    /// Null until the first successful load. Once set, it is never refreshed, so disk changes need
    /// a new service instance.
    /// </summary>
    private IReadOnlyList<VisualDefinition>? _cached;

    public VisualDefinitionService(IGameLogger logger, IWebHostEnvironment env)
    {
        _logger = logger;
        _contentRootPath = env.ContentRootPath;
    }

    /// <summary>
    /// Loads visual definitions from co-located module data files: <c>Modules/&lt;Module&gt;/Features/&lt;Name&gt;/Data/visuals.json</c>.
    /// Falls back to recursive discovery under <c>src/</c> when no modules folder is available.
    /// </summary>
    public IReadOnlyList<VisualDefinition> GetDefinitions()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        // An empty result is cached too, so a run with no files does not rescan on later calls. If
        // loading throws, nothing is cached and the next call tries again.
        _cached = LoadDefinitions();
        return _cached;
    }

    private IReadOnlyList<VisualDefinition> LoadDefinitions()
    {
        // The base-directory search covers layouts where the content root has no Modules ancestor.
        var modulesDir = FindModulesDir(_contentRootPath)
            ?? FindModulesDir(AppDomain.CurrentDomain.BaseDirectory);
        var results = new List<VisualDefinition>();
        var filesLoaded = 0;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        if (!string.IsNullOrWhiteSpace(modulesDir) && Directory.Exists(modulesDir))
        {
            // Sorting by folder name makes the order of definitions the same on every platform.
            foreach (var moduleDir in Directory.GetDirectories(modulesDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                var featuresDir = Path.Combine(moduleDir, "Features");
                if (!Directory.Exists(featuresDir))
                {
                    continue;
                }

                foreach (var featureDir in Directory.GetDirectories(featuresDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                {
                    var visualsPath = Path.Combine(featureDir, "Data", "visuals.json");
                    if (!File.Exists(visualsPath))
                    {
                        continue;
                    }

                    LoadVisualsFile(visualsPath, options, results, ref filesLoaded);
                }
            }
        }

        // Backwards compatible fallback during migration.
        if (filesLoaded == 0)
        {
            var srcRoot = Path.Combine(_contentRootPath, "src");
            if (Directory.Exists(srcRoot))
            {
                foreach (var visualsPath in EnumerateVisualsFilesUnder(srcRoot))
                {
                    LoadVisualsFile(visualsPath, options, results, ref filesLoaded);
                }
            }
        }

        if (filesLoaded > 0)
        {
            _logger.Debug("Visuals", $"Loaded {results.Count} visual definitions from {filesLoaded} visuals.json file(s).");
            return results;
        }

        _logger.Debug("Visuals", "No visuals.json files found; returning empty visual definitions list.");
        return Array.Empty<VisualDefinition>();
    }

    private static IEnumerable<string> EnumerateVisualsFilesUnder(string rootDir)
    {
        foreach (var visualsPath in Directory.EnumerateFiles(rootDir, "visuals.json", SearchOption.AllDirectories))
        {
            var normalized = visualsPath.Replace('\\', '/');
            // In src, a file counts only if its path contains both /Features/ and /Data/ and lies
            // outside any bin or obj folder.
            if (normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)
                || !normalized.Contains("/Features/", StringComparison.OrdinalIgnoreCase)
                || !normalized.Contains("/Data/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return visualsPath;
        }
    }

    private static void LoadVisualsFile(
        string filePath,
        JsonSerializerOptions options,
        List<VisualDefinition> results,
        ref int filesLoaded)
    {
        var json = File.ReadAllText(filePath);
        // A file containing JSON null yields an empty batch. Read errors and malformed JSON throw
        // out of GetDefinitions.
        var batch = JsonSerializer.Deserialize<VisualDefinition[]>(json, options) ?? Array.Empty<VisualDefinition>();
        VisualDefinitionValidator.ValidateFile(batch, filePath);

        // The file is counted even when none of its entries has an Id.
        filesLoaded++;
        foreach (var definition in batch)
        {
            if (!string.IsNullOrWhiteSpace(definition.Id))
            {
                results.Add(definition);
            }
        }
    }

    /// <summary>
    /// Walks up from startDir to the nearest ancestor holding a Modules folder, and returns null if
    /// none exists.
    /// </summary>
    private static string? FindModulesDir(string startDir)
    {
        var current = new DirectoryInfo(startDir);
        while (current is not null)
        {
            var candidate = Path.Combine(current.FullName, "Modules");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            current = current.Parent;
        }

        return null;
    }
}
