using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Terraforming;

/// <summary>
/// The atmospheric gases, loaded from Assets/Data/gases.json beside the assembly on first use and
/// kept for the process lifetime.
/// </summary>
public static class GasCatalog
{
    private static readonly object SyncRoot = new();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private static IReadOnlyList<GasType>? _gases;
    private static Dictionary<int, GasType> _gasById = new();

    /// <summary>
    /// Every gas, in the order of the data file.
    /// </summary>
    public static IReadOnlyList<GasType> All
    {
        get
        {
            EnsureLoaded();
            return _gases!;
        }
    }

    /// <exception cref="KeyNotFoundException">No gas has the id.</exception>
    public static GasType GetById(int id)
    {
        EnsureLoaded();
        return _gasById[id];
    }

    public static void Initialize() => EnsureLoaded();

    private static void EnsureLoaded()
    {
        if (_gases is not null)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_gases is not null)
            {
                return;
            }

            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                throw new InvalidOperationException("Unable to resolve the gas asset directory.");
            }

            using var stream = File.OpenRead(Path.Combine(assemblyDirectory, "Assets", "Data", "gases.json"));
            var asset = JsonSerializer.Deserialize<GasAsset>(stream, SerializerOptions)
                ?? throw new InvalidOperationException("Failed to deserialize asset 'gases.json'.");
            // ToDictionary throws on a repeated id, so a bad file fails the load and is retried.
            _gasById = asset.Gases.ToDictionary(gas => gas.Id);
            _gases = asset.Gases;
        }
    }

    private sealed class GasAsset
    {
        [JsonPropertyName("gases")]
        public List<GasType> Gases { get; init; } = new();
    }
}
