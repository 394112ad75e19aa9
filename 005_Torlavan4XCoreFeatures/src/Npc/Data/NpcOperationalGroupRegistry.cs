/*
 * Loads operational group records from npc_operational_groups.json in the Assets/Data folder
 * beside the running assembly the first time any accessor or Initialize runs. It keeps them in
 * file order and in a read-only dictionary keyed by Id. Lookups by id throw or return false for
 * unknown ids, while GetByMainFunction filters the cached list on each call. ResetForTests returns
 * the registry to the unloaded state, so the next call reloads the file.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public static class NpcOperationalGroupRegistry
{
	private static readonly object SyncRoot = new();
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		ReadCommentHandling = JsonCommentHandling.Skip
	};

	private static bool _isLoaded;
	private static IReadOnlyList<NpcOperationalGroupDefinition> _entries = [];
	private static IReadOnlyDictionary<string, NpcOperationalGroupDefinition> _entriesById =
		new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(new Dictionary<string, NpcOperationalGroupDefinition>());

	public static IReadOnlyList<NpcOperationalGroupDefinition> GetAll()
	{
		EnsureLoaded();
		return _entries;
	}

	public static NpcOperationalGroupDefinition GetById(string id)
	{
		EnsureLoaded();
		// Throws KeyNotFoundException for an unregistered id.
		return _entriesById[id];
	}

	public static bool TryGetById(string id, out NpcOperationalGroupDefinition? definition)
	{
		EnsureLoaded();
		return _entriesById.TryGetValue(id, out definition);
	}

	public static IReadOnlyList<NpcOperationalGroupDefinition> GetByMainFunction(int mainFunction)
	{
		EnsureLoaded();
		// Builds a new list on every call, in file order; with main functions [1, 2, 1], a call
		// for 1 returns the first and third groups, and a value no group has returns an empty
		// list.
		return _entries.Where(e => e.MainFunction == mainFunction).ToList();
	}

	public static void Initialize() => EnsureLoaded();

	internal static void ResetForTests()
	{
		lock (SyncRoot)
		{
			_isLoaded = false;
			_entries = [];
			_entriesById = new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(
				new Dictionary<string, NpcOperationalGroupDefinition>());
		}
	}

	private static void EnsureLoaded()
	{
		if (_isLoaded)
		{
			return;
		}

		// Only one thread deserializes; the check below stops a waiting thread from loading again.
		lock (SyncRoot)
		{
			if (_isLoaded)
			{
				return;
			}

			var asset = LoadAsset<NpcOperationalGroupAsset>("npc_operational_groups.json");
			_entries = asset.Groups;
			// Duplicate Id values make ToDictionary throw ArgumentException, and the flag stays
			// false.
			_entriesById = new ReadOnlyDictionary<string, NpcOperationalGroupDefinition>(
				_entries.ToDictionary(d => d.Id, d => d));
			_isLoaded = true;
		}
	}

	private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
	{
		var path = Path.Combine(GetAssetRootPath(), fileName);
		using var stream = File.OpenRead(path);
		return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
			?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
	}

	private static string GetAssetRootPath()
	{
		var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		// No directory from the assembly location means there is no asset path, so the method
		// throws instead of returning.
		if (!string.IsNullOrWhiteSpace(assemblyDirectory))
		{
			return Path.Combine(assemblyDirectory, "Assets", "Data");
		}

		throw new InvalidOperationException("Unable to resolve asset directory.");
	}

	private sealed class NpcOperationalGroupAsset
	{
		[JsonPropertyName("npc_operational_groups")]
		public List<NpcOperationalGroupDefinition> Groups { get; init; } = [];
	}
}
