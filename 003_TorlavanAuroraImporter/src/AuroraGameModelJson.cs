/*
 * Converts the game model to and from indented JSON with snake_case names, omitting nulls when
 * writing; both directions share one options instance so names read back as written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.AuroraImporter.IR;

namespace Torlavan.AuroraImporter;

/// <summary>JSON projection for <see cref="AuroraGameModel"/>.</summary>
public static class AuroraGameModelJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static string Serialize(AuroraGameModel model) => JsonSerializer.Serialize(model, Options);

    /// <summary>
    /// A JSON null literal yields a default empty model rather than null.
    /// </summary>
    public static AuroraGameModel Deserialize(string json) =>
        JsonSerializer.Deserialize<AuroraGameModel>(json, Options) ?? new AuroraGameModel();
}
