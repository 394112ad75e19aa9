/*
 * Keeps NPC ship design templates from one JSON file in memory and answers queries on them. The
 * file is read from an Assets/Data folder next to the running assembly the first time any public
 * method is called, then indexed by Id. Each later query reads the cached list or index, and each
 * filter method builds a new list per call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

public static class NpcShipDesignTemplateRegistry
{
    /// <summary>
    /// Guards the one-time load and the test reset so that two threads cannot both read the file.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Web defaults make property-name matching case-insensitive, and comments in the JSON are
    /// skipped rather than rejected.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static IReadOnlyList<NpcShipDesignTemplateDefinition> _entries = Array.Empty<NpcShipDesignTemplateDefinition>();
    private static IReadOnlyDictionary<string, NpcShipDesignTemplateDefinition> _entriesById
        = new ReadOnlyDictionary<string, NpcShipDesignTemplateDefinition>(new Dictionary<string, NpcShipDesignTemplateDefinition>());
    private static bool _isLoaded;

    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetAll()
    {
        EnsureLoaded();
        return _entries;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id; TryGetById is the form that does not throw.
    /// </summary>
    public static NpcShipDesignTemplateDefinition GetById(string id)
    {
        EnsureLoaded();
        return _entriesById[id];
    }

    public static bool TryGetById(string id, out NpcShipDesignTemplateDefinition definition)
    {
        EnsureLoaded();
        return _entriesById.TryGetValue(id, out definition);
    }

    /// <summary>Returns all templates matching the given usage role.</summary>
    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetByRole(int role)
    {
        EnsureLoaded();
        return _entries.Where(e => e.Role == role).ToList();
    }

    /// <summary>Returns all templates matching the given hull classification.</summary>
    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetByHullClass(int hullClass)
    {
        EnsureLoaded();
        return _entries.Where(e => e.HullClass == hullClass).ToList();
    }

    /// <summary>Returns all military warship templates.</summary>
    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetMilitaryTemplates()
    {
        EnsureLoaded();
        return _entries.Where(e => e.HullClass == 1).ToList();
    }

    /// <summary>Returns all commercial hull templates.</summary>
    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetCommercialTemplates()
    {
        EnsureLoaded();
        return _entries.Where(e => e.HullClass == 2).ToList();
    }

    /// <summary>Returns all station templates.</summary>
    public static IReadOnlyList<NpcShipDesignTemplateDefinition> GetStationTemplates()
    {
        EnsureLoaded();
        return _entries.Where(e => e.HullClass == 4).ToList();
    }

    /// <summary>
    /// Lets callers pay the file-read cost up front; calling it again does nothing once loading has
    /// succeeded.
    /// </summary>
    public static void Initialize() => EnsureLoaded();

    /// <summary>
    /// Clears the cache so the next query reads the file again.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (SyncRoot)
        {
            _isLoaded = false;
            _entries = Array.Empty<NpcShipDesignTemplateDefinition>();
            _entriesById = new ReadOnlyDictionary<string, NpcShipDesignTemplateDefinition>(new Dictionary<string, NpcShipDesignTemplateDefinition>());
        }
    }

    /// <summary>
    /// The unlocked check lets loaded calls skip the lock. The second check inside the lock stops a
    /// thread that waited on the lock from loading a second time.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_isLoaded)
            return;

        lock (SyncRoot)
        {
            if (_isLoaded)
                return;

            var asset = LoadAsset<NpcShipDesignTemplateAsset>("npc_ship_design_templates.json");
            _entries = asset.Templates;
            // ToDictionary throws if two templates share an Id. Ids are compared case-sensitively.
            _entriesById = new ReadOnlyDictionary<string, NpcShipDesignTemplateDefinition>(
                _entries.ToDictionary(d => d.Id));
            // The flag is set only after both fields are filled, so if the load throws, the flag
            // stays false and the next call tries again.
            _isLoaded = true;
        }
    }

    private static TAsset LoadAsset<TAsset>(string fileName) where TAsset : class
    {
        var root = GetAssetRootPath();
        var payloadPath = Path.Combine(root, fileName);
        using var stream = File.OpenRead(payloadPath);
        return JsonSerializer.Deserialize<TAsset>(stream, SerializerOptions)
               ?? throw new InvalidOperationException($"Failed to deserialize asset '{fileName}'.");
    }

    private static string GetAssetRootPath()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // An assembly with no usable file location gives no directory here, so the method throws
        // instead of searching a relative path.
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            return Path.Combine(assemblyDirectory, "Assets", "Data");

        throw new InvalidOperationException("Unable to resolve asset directory.");
    }

    private sealed class NpcShipDesignTemplateAsset
    {
        [JsonPropertyName("npc_ship_design_templates")]
        public List<NpcShipDesignTemplateDefinition> Templates { get; init; } = new();
    }
}
