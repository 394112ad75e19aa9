/*
 * Reads the trade good definitions from a JSON asset on first use and keeps the sorted list for
 * later calls. GetAll checks the cache without locking, then loads under SyncRoot with a second
 * check, so concurrent first calls read the file only once.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.CivilianShipping.Data;

public sealed class TradeGoodDefinition
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// Loads the trade goods from Assets/Data/trade_goods.json beside the assembly on first use and
/// caches them for the process lifetime.
/// </summary>
public static class TradeGoodRegistry
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// There is no naming policy here, so each property carries an explicit JsonPropertyName. The
    /// web defaults make the name match case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private static IReadOnlyList<TradeGoodDefinition>? _tradeGoods;

    public static IReadOnlyList<TradeGoodDefinition> GetAll()
    {
        if (_tradeGoods is not null)
        {
            return _tradeGoods;
        }

        lock (SyncRoot)
        {
            if (_tradeGoods is null)
            {
                var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(assemblyDirectory))
                {
                    throw new InvalidOperationException("Unable to resolve the trade good asset directory.");
                }

                using var stream = File.OpenRead(Path.Combine(assemblyDirectory, "Assets", "Data", "trade_goods.json"));
                var asset = JsonSerializer.Deserialize<TradeGoodAsset>(stream, SerializerOptions)
                    ?? throw new InvalidOperationException("Failed to deserialize asset 'trade_goods.json'.");
                // Sorted by Id ascending, so callers get the goods in id order whatever their
                // order in the file. Duplicate ids are kept.
                _tradeGoods = asset.TradeGoods.OrderBy(good => good.Id).ToList();
            }

            return _tradeGoods;
        }
    }

    /// <summary>
    /// Shape of the file's top-level object. A file without trade_goods yields an empty list rather
    /// than an error.
    /// </summary>
    private sealed class TradeGoodAsset
    {
        [JsonPropertyName("trade_goods")]
        public List<TradeGoodDefinition> TradeGoods { get; init; } = new();
    }
}
