/*
 * Loads NPC operational group progression definitions once from
 * npc_operational_group_progressions.json in Assets/Data beside the executing assembly, then
 * serves them from static state. Each public accessor first calls EnsureLoaded, which reads the
 * file under a lock and groups entries by ProgressionType, sorting each group by ProgressionOrder.
 * Later calls read the cached collections without locking, and ResetForTests clears them so the
 * next accessor reloads.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public static class NpcOperationalGroupProgressionRegistry
{
	private static readonly object SyncRoot = new();
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		ReadCommentHandling = JsonCommentHandling.Skip
	};

	private static bool _isLoaded;
	private static IReadOnlyList<NpcOperationalGroupProgressionDefinition> _entries = [];
	/// <summary>
	/// Keyed by ProgressionType; each list is sorted by ProgressionOrder at load, so callers
	/// receive entries in progression order.
	/// </summary>
	private static IReadOnlyDictionary<int, List<NpcOperationalGroupProgressionDefinition>> _byType =
		new ReadOnlyDictionary<int, List<NpcOperationalGroupProgressionDefinition>>(
			new Dictionary<int, List<NpcOperationalGroupProgressionDefinition>>());

	public static IReadOnlyList<NpcOperationalGroupProgressionDefinition> GetAll()
	{
		EnsureLoaded();
		return _entries;
	}

	public static IReadOnlyList<NpcOperationalGroupProgressionDefinition> GetByProgressionType(int progressionType)
	{
		EnsureLoaded();
		// An unknown type yields an empty list rather than throwing; a known type returns the
		// cached list instance.
		return _byType.TryGetValue(progressionType, out var list) ? list : [];
	}

	public static IReadOnlyList<NpcOperationalGroupProgressionDefinition> GetMandatory(int progressionType)
	{
		EnsureLoaded();
		// Filters the already sorted group, so order is kept: orders 1 (mandatory), 2, 3
		// (mandatory) give [1, 3].
		return _byType.TryGetValue(progressionType, out var list)
			? list.Where(e => e.Mandatory).ToList()
			: [];
	}

	public static void Initialize() => EnsureLoaded();

	internal static void ResetForTests()
	{
		lock (SyncRoot)
		{
			_isLoaded = false;
			_entries = [];
			_byType = new ReadOnlyDictionary<int, List<NpcOperationalGroupProgressionDefinition>>(
				new Dictionary<int, List<NpcOperationalGroupProgressionDefinition>>());
		}
	}

	private static void EnsureLoaded()
	{
		// Fast path without the lock; the second check inside the lock stops two threads that both
		// saw false from loading twice.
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

			var asset = LoadAsset<NpcOperationalGroupProgressionAsset>("npc_operational_group_progressions.json");
			_entries = asset.Progression;
			// OrderBy is stable, so entries with equal ProgressionOrder keep their file order;
			// _isLoaded is set only after both collections are assigned.
			_byType = new ReadOnlyDictionary<int, List<NpcOperationalGroupProgressionDefinition>>(
				_entries.GroupBy(e => e.ProgressionType)
					.ToDictionary(g => g.Key, g => g.OrderBy(e => e.ProgressionOrder).ToList()));
			_isLoaded = true;
		}
	}

	private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
	{
		var path = Path.Combine(GetAssetRootPath(), fileName);
		using var stream = File.OpenRead(path);
		// A missing file makes File.OpenRead throw, and a JSON null root becomes an
		// InvalidOperationException naming the file.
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

	private sealed class NpcOperationalGroupProgressionAsset
	{
		[JsonPropertyName("npc_operational_group_progressions")]
		public List<NpcOperationalGroupProgressionDefinition> Progression { get; init; } = [];
	}
}
