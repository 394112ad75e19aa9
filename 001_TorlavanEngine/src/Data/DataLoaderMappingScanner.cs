using System.Text.Json;
using Torlavan.Api;

namespace Torlavan.Engine.Data;

/// <summary>
/// Reads mapping templates (<see cref="MappingTemplate"/>) from the <c>*.mapping.json</c> files
/// below a folder. <see cref="DataLoaderContentDispatcher"/> leaves those files out of the
/// content.
/// </summary>
internal sealed class DataLoaderMappingScanner
{
    internal const string MappingFileSuffix = ".mapping.json";

    private readonly IGameLogger _logger;

    public DataLoaderMappingScanner(IGameLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Adds the templates found below <paramref name="dir"/>, in path order, to
    /// <paramref name="templates"/>. A file holds one template object or an array of them; a
    /// missing folder adds nothing and a bad file is logged and skipped.
    /// </summary>
    public void ScanMappings(string dir, List<MappingTemplate> templates)
    {
        if (!Directory.Exists(dir)) return;

        foreach (var file in Directory.GetFiles(dir, "*" + MappingFileSuffix, SearchOption.AllDirectories)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var found = doc.RootElement.ValueKind == JsonValueKind.Array
                    ? doc.RootElement.Deserialize<List<MappingTemplate>>() ?? new List<MappingTemplate>()
                    : new List<MappingTemplate> { doc.RootElement.Deserialize<MappingTemplate>()! };

                foreach (var template in found.Where(t => t != null))
                {
                    templates.Add(template);
                    _logger.Debug("DataLoader", $"Mapping template '{template.Id}' loaded from {Path.GetFileName(file)}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("DataLoader", $"Failed to load mapping {Path.GetFileName(file)}: {ex.Message}");
            }
        }
    }
}
