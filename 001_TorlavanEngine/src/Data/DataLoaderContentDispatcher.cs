namespace Torlavan.Engine.Data;

/// <summary>
/// Hands the content files below a folder to the loader: every <c>*.json</c> except mapping
/// templates, base files before <c>*.patch.json</c> files so a patch finds its base loaded.
/// </summary>
internal sealed class DataLoaderContentDispatcher
{
    private const string PatchSuffix = ".patch.json";

    /// <summary>Calls <paramref name="loadFile"/> for each content file below <paramref name="dir"/>; a missing folder is skipped.</summary>
    public void DispatchContentFiles(string dir, Action<string> loadFile)
    {
        if (!Directory.Exists(dir)) return;

        var files = Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(DataLoaderMappingScanner.MappingFileSuffix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.EndsWith(PatchSuffix, StringComparison.OrdinalIgnoreCase))
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var file in files)
            loadFile(file);
    }
}
