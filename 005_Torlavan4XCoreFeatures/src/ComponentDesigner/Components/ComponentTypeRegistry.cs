using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.ComponentDesigner.Components;

/// <summary>
/// The ship component types (keyed as ComponentDesign.ComponentType, e.g. "engine", "turret"),
/// read from Assets/Data/component_types.json next to the module assembly. Each type has a display
/// name, the tech type id it is researched under, the class summary group the class designer lists
/// it in, and whether the class designer shows it at all.
/// </summary>
public static class ComponentTypeRegistry
{
    private const string DataFilePath = "Assets/Data/component_types.json";

    private static readonly object LoadLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static Dictionary<string, ComponentTypeEntry>? _byKey;
    private static Dictionary<int, string>? _keyByComponentTypeId;
    private static Dictionary<int, string>? _classSummaryTypeNames;

    /// <summary>Display names of the class summary groups, by group id.</summary>
    public static IReadOnlyDictionary<int, string> ClassSummaryTypeNames
    {
        get
        {
            EnsureLoaded();
            return _classSummaryTypeNames!;
        }
    }

    /// <summary>Loads the data file once; later calls return at once.</summary>
    public static void EnsureLoaded()
    {
        if (_byKey is not null)
            return;

        lock (LoadLock)
        {
            if (_byKey is not null)
                return;

            string? assemblyDirectory = Path.GetDirectoryName(typeof(ComponentTypeRegistry).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
                throw new InvalidOperationException("Unable to resolve the component type asset directory.");

            using FileStream stream = File.OpenRead(Path.Combine(assemblyDirectory, DataFilePath));
            var data = JsonSerializer.Deserialize<ComponentTypeData>(stream, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize component type definitions.");

            var byKey = new Dictionary<string, ComponentTypeEntry>(StringComparer.OrdinalIgnoreCase);
            var keyByTypeId = new Dictionary<int, string>();
            foreach (var entry in data.ComponentTypes)
            {
                if (string.IsNullOrWhiteSpace(entry.Key))
                    continue;
                byKey[entry.Key] = entry;
                if (entry.ComponentTypeId > 0)
                    keyByTypeId.TryAdd(entry.ComponentTypeId, entry.Key);
            }

            _classSummaryTypeNames = data.ClassSummaryTypes.ToDictionary(t => t.Id, t => t.Name);
            _keyByComponentTypeId = keyByTypeId;
            // Set last: the fast path above tests this field alone.
            _byKey = byKey;
        }
    }

    /// <summary>The class summary group of a component type; 0 ("Other") for an unknown type.</summary>
    public static int GetClassSummaryTypeId(string componentTypeKey)
        => TryGet(componentTypeKey, out var entry) ? entry.ClassSummaryTypeId : 0;

    /// <summary>The display name of a component type; the key itself for an unknown type.</summary>
    public static string GetComponentTypeName(string componentTypeKey)
        => TryGet(componentTypeKey, out var entry) && !string.IsNullOrWhiteSpace(entry.Name) ? entry.Name : componentTypeKey;

    /// <summary>False only for types marked hidden; unknown types are shown.</summary>
    public static bool IsShowInClassDisplay(string componentTypeKey)
        => !TryGet(componentTypeKey, out var entry) || entry.ShowInClassDisplay;

    /// <summary>The key of the type researched under a tech type id; empty when none matches.</summary>
    public static string GetKeyByComponentTypeId(int componentTypeId)
    {
        EnsureLoaded();
        return _keyByComponentTypeId!.TryGetValue(componentTypeId, out var key) ? key : string.Empty;
    }

    private static bool TryGet(string componentTypeKey, out ComponentTypeEntry entry)
    {
        EnsureLoaded();
        entry = null!;
        return !string.IsNullOrWhiteSpace(componentTypeKey) && _byKey!.TryGetValue(componentTypeKey, out entry!);
    }

    private sealed class ComponentTypeData
    {
        [JsonPropertyName("class_summary_types")]
        public List<ClassSummaryTypeEntry> ClassSummaryTypes { get; set; } = [];

        [JsonPropertyName("component_types")]
        public List<ComponentTypeEntry> ComponentTypes { get; set; } = [];
    }

    private sealed class ClassSummaryTypeEntry
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    private sealed class ComponentTypeEntry
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("component_type_id")]
        public int ComponentTypeId { get; set; }

        [JsonPropertyName("class_summary_type_id")]
        public int ClassSummaryTypeId { get; set; }

        [JsonPropertyName("show_in_class_display")]
        public bool ShowInClassDisplay { get; set; } = true;
    }
}
