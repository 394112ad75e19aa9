/*
 * Opens a JSON data file under Assets/Data in the folder of the running assembly and deserializes
 * it into the requested type with one shared set of options. Callers get either an object or an
 * exception, never null.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Reads the leader data files from Assets/Data beside the assembly. Property names are snake_case
/// and enums are written by name.
/// </summary>
internal static class LeaderDataAssets
{
    /// <summary>
    /// Web defaults also make property-name matching case-insensitive. Comments in the files are
    /// skipped instead of failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static TAsset Load<TAsset>(string fileName)
        where TAsset : class
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            throw new InvalidOperationException("Unable to resolve the leader asset directory.");
        }

        using var stream = File.OpenRead(Path.Combine(assemblyDirectory, "Assets", "Data", fileName));
        // A file that holds only the JSON literal null deserializes to null, and that is turned
        // into an exception. A missing file throws from OpenRead instead.
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException("Failed to deserialize leader asset '" + fileName + "'.");
    }
}
