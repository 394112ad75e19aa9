/*
 * Defines the NPC ordnance template record and a static registry that loads every template once
 * from npc_ordnance_templates.json in the Assets/Data folder next to the executing assembly.
 * Accessors call EnsureLoaded, which reads the file under a lock, keeps the list in file order and
 * indexes it by Id. Id lookups use that dictionary, while strategy and type queries scan the list.
 * ResetForTests clears the cache so the next call reads the file again.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public sealed class NpcOrdnanceTemplateDefinition
{
	[JsonPropertyName("id")]
	public string Id { get; init; } = string.Empty;

	[JsonPropertyName("missile_strategy")]
	public int MissileStrategy { get; init; }

	[JsonPropertyName("ordnance_type")]
	public int OrdnanceType { get; init; }

	[JsonPropertyName("warhead_ratio")]
	public double WarheadRatio { get; init; }

	[JsonPropertyName("fuel_ratio")]
	public double FuelRatio { get; init; }

	[JsonPropertyName("active_sensor_ratio")]
	public double ActiveSensorRatio { get; init; }

	[JsonPropertyName("engine_ratio")]
	public double EngineRatio { get; init; }

	/// <summary>
	/// Defaults here apply only when the key is absent from the JSON; an explicit value, including
	/// 0, replaces them.
	/// </summary>
	[JsonPropertyName("power_modifier")]
	public double PowerModifier { get; init; } = 1.0;

	[JsonPropertyName("sensor_resolution")]
	public int SensorResolution { get; init; } = 100;

	[JsonPropertyName("has_eccm")]
	public bool HasEccm { get; init; }

	[JsonPropertyName("has_atg")]
	public bool HasAtg { get; init; }

	[JsonPropertyName("has_retargeting")]
	public bool HasRetargeting { get; init; }

	[JsonPropertyName("num_decoys")]
	public int NumDecoys { get; init; }

	[JsonPropertyName("multiple_warheads")]
	public int MultipleWarheads { get; init; } = 1;

	[JsonPropertyName("launcher_size_multiplier")]
	public double LauncherSizeMultiplier { get; init; } = 1.0;

	[JsonPropertyName("description")]
	public string Description { get; init; } = string.Empty;

	[JsonPropertyName("required_tech")]
	public string RequiredTech { get; init; } = string.Empty;
}

public static class NpcOrdnanceTemplateRegistry
{
	private static readonly object SyncRoot = new();
	/// <summary>
	/// Web defaults make property matching case-insensitive, but the JsonPropertyName attributes
	/// fix the snake_case keys; comments inside the JSON file are skipped rather than rejected.
	/// </summary>
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		ReadCommentHandling = JsonCommentHandling.Skip
	};

	private static bool _isLoaded;
	private static IReadOnlyList<NpcOrdnanceTemplateDefinition> _entries = [];
	private static IReadOnlyDictionary<string, NpcOrdnanceTemplateDefinition> _entriesById =
		new ReadOnlyDictionary<string, NpcOrdnanceTemplateDefinition>(new Dictionary<string, NpcOrdnanceTemplateDefinition>());

	public static IReadOnlyList<NpcOrdnanceTemplateDefinition> GetAll()
	{
		EnsureLoaded();
		return _entries;
	}

	public static NpcOrdnanceTemplateDefinition GetById(string id)
	{
		EnsureLoaded();
		// Throws KeyNotFoundException for an unknown id; TryGetById returns false instead.
		return _entriesById[id];
	}

	public static bool TryGetById(string id, out NpcOrdnanceTemplateDefinition? definition)
	{
		EnsureLoaded();
		return _entriesById.TryGetValue(id, out definition);
	}

	public static IReadOnlyList<NpcOrdnanceTemplateDefinition> GetByMissileStrategy(int missileStrategy)
	{
		EnsureLoaded();
		// Builds a new list on each call, in file order; no match gives an empty list.
		return _entries.Where(e => e.MissileStrategy == missileStrategy).ToList();
	}

	public static NpcOrdnanceTemplateDefinition? TryGetByStrategyAndType(int missileStrategy, int ordnanceType)
	{
		EnsureLoaded();
		// Returns the first match in file order, or null when no template has both values, so a
		// later template with the same pair is never returned.
		return _entries.FirstOrDefault(e => e.MissileStrategy == missileStrategy && e.OrdnanceType == ordnanceType);
	}

	public static void Initialize() => EnsureLoaded();

	internal static void ResetForTests()
	{
		lock (SyncRoot)
		{
			_isLoaded = false;
			_entries = [];
			_entriesById = new ReadOnlyDictionary<string, NpcOrdnanceTemplateDefinition>(
				new Dictionary<string, NpcOrdnanceTemplateDefinition>());
		}
	}

	private static void EnsureLoaded()
	{
		// Same double-checked pattern as the other registries: unlocked check first, then a second
		// check under SyncRoot.
		if (_isLoaded)
		{
			return;
		}

		lock (SyncRoot)
		{
			if (_isLoaded)
			{
				return;
			}

			var asset = LoadAsset<NpcOrdnanceTemplateAsset>("npc_ordnance_templates.json");
			_entries = asset.Templates;
			// ToDictionary throws on a duplicate Id (compared case-sensitively), which leaves
			// _isLoaded false so the next accessor attempts the load again.
			_entriesById = new ReadOnlyDictionary<string, NpcOrdnanceTemplateDefinition>(
				_entries.ToDictionary(d => d.Id, d => d));
			_isLoaded = true;
		}
	}

	private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
	{
		var path = Path.Combine(GetAssetRootPath(), fileName);
		using var stream = File.OpenRead(path);
		// A JSON null root deserializes to null and is turned into an InvalidOperationException
		// naming the file.
		return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
			?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
	}

	private static string GetAssetRootPath()
	{
		var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		if (!string.IsNullOrWhiteSpace(assemblyDirectory))
		{
			return Path.Combine(assemblyDirectory, "Assets", "Data");
		}

		throw new InvalidOperationException("Unable to resolve asset directory.");
	}

	/// <summary>
	/// Matches the file's root object, whose npc_ordnance_templates array holds the templates; if
	/// that key is missing the list stays empty.
	/// </summary>
	private sealed class NpcOrdnanceTemplateAsset
	{
		[JsonPropertyName("npc_ordnance_templates")]
		public List<NpcOrdnanceTemplateDefinition> Templates { get; init; } = [];
	}
}
