/*
 * Resolves a data file name to a path beside the running assembly and deserialises it into the
 * requested asset class for the lazy registries.
 */
using System.Reflection;
using System.Text.Json;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>Reads the ground combat data files from Assets/Data beside the assembly.</summary>
internal static class GroundCombatDataAssets
{
    /// <summary>
    /// Web defaults make property matching case-insensitive; comments in the data files are skipped
    /// instead of rejected.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    internal static TAsset Load<TAsset>(string fileName) where TAsset : class
    {
        var path = Path.Combine(GetAssetRootPath(), fileName);
        using var stream = File.OpenRead(path);
        // A file holding only JSON null gives null, which is turned into this exception.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
            ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        // Location is empty for an assembly loaded from bytes, which leads to the throw below.
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            return Path.Combine(assemblyDirectory, "Assets", "Data");
        }

        throw new InvalidOperationException("Unable to resolve asset directory.");
    }
}
