/*
 * Deserializes the civilian ship template file once into a shared catalog instance and hands that
 * same instance to every caller. Loading uses double-checked locking on SyncRoot, so concurrent
 * first calls read the file only once.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.CivilianShipping.Data;

/// <summary>
/// The civilian ship templates, loaded from Assets/Data/civilian_ship_templates.json beside the
/// assembly on first use and kept for the process lifetime.
/// </summary>
public sealed class CivilianShipTemplateCatalog
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// The snake-case policy maps keys such as deployment_months onto DeploymentMonths. Comments in
    /// the file are skipped, and enums such as the role are read by name.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    private static CivilianShipTemplateCatalog? _loaded;

    [JsonPropertyName("templates")]
    public CivilianShipTemplate[] Templates { get; init; } = [];

    public static CivilianShipTemplateCatalog Load()
    {
        if (_loaded is not null)
        {
            return _loaded;
        }

        lock (SyncRoot)
        {
            // Checked again under the lock, since another thread may have loaded the file while
            // this one waited.
            if (_loaded is null)
            {
                var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(assemblyDirectory))
                {
                    throw new InvalidOperationException("Unable to resolve the civilian ship template directory.");
                }

                // A missing file or bad JSON throws out of Load before _loaded is set, so the next
                // call tries the file again.
                using var stream = File.OpenRead(Path.Combine(assemblyDirectory, "Assets", "Data", "civilian_ship_templates.json"));
                _loaded = JsonSerializer.Deserialize<CivilianShipTemplateCatalog>(stream, SerializerOptions)
                    ?? throw new InvalidOperationException("Failed to deserialize asset 'civilian_ship_templates.json'.");
            }

            return _loaded;
        }
    }
}
