using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Data;

/// <summary>
/// Seeds the basic system component designs (Bridge, Engineering Section, Crew Quarters, Fuel
/// Storage, ...) that every class can use without research. They are read from
/// Assets/Data/basic_system_designs.json next to the module assembly and created as available
/// designs in the Core:BasicSystems category, once each: a design already present under the same
/// name is kept.
/// </summary>
public static class StartingDesignSeeding
{
    public const string BasicSystemsCategoryId = "Core:BasicSystems";
    private const string BridgeDesignName = "Bridge";
    private const string DataFilePath = "Assets/Data/basic_system_designs.json";

    private static readonly object LoadLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static BasicSystemDesignDefinition[]? _definitions;

    /// <summary>
    /// Creates every basic system design that does not exist yet and returns the Bridge design, or
    /// Invalid when there is none.
    /// </summary>
    public static EntityId EnsureBasicSystemDesigns(IFeatureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var world = context.World;

        var existing = new Dictionary<string, EntityId>(StringComparer.OrdinalIgnoreCase);
        world.ForEach((EntityId id, ref ComponentDesign design) =>
        {
            if (string.Equals(design.CategoryId.ToString(), BasicSystemsCategoryId, StringComparison.OrdinalIgnoreCase))
                existing.TryAdd(design.ComponentName.ToString(), id);
        });

        foreach (var definition in LoadDefinitions())
        {
            if (string.IsNullOrWhiteSpace(definition.Name) || existing.ContainsKey(definition.Name))
                continue;

            existing[definition.Name] = CreateDesign(world, definition);
        }

        return existing.TryGetValue(BridgeDesignName, out var bridgeId) ? bridgeId : EntityId.Invalid;
    }

    private static unsafe EntityId CreateDesign(IWorld world, BasicSystemDesignDefinition definition)
    {
        var design = new ComponentDesign
        {
            CategoryId = BasicSystemsCategoryId,
            ComponentName = definition.Name,
            AutoDesignation = definition.Name,
            ComponentType = definition.ComponentType,
            StatsJson = JsonSerializer.Serialize(definition.Stats)
        };
        for (int i = 0; i < definition.MaterialCosts.Length && i < 11; i++)
            design.MaterialCosts[i] = definition.MaterialCosts[i];

        var entity = world.CreateEntity();
        entity.Set(design);
        entity.Set(new MetadataComponent { Name = definition.Name });
        entity.Set(new ComponentDesignStatus
        {
            State = DesignState.Available,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });
        return entity.Id;
    }

    private static BasicSystemDesignDefinition[] LoadDefinitions()
    {
        if (_definitions is not null)
            return _definitions;

        lock (LoadLock)
        {
            if (_definitions is not null)
                return _definitions;

            string? assemblyDirectory = Path.GetDirectoryName(typeof(StartingDesignSeeding).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
                throw new InvalidOperationException("Unable to resolve the basic system design asset directory.");

            using FileStream stream = File.OpenRead(Path.Combine(assemblyDirectory, DataFilePath));
            _definitions = JsonSerializer.Deserialize<BasicSystemDesignDefinition[]>(stream, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize basic system designs.");
            return _definitions;
        }
    }

    /// <summary>One basic system design: its name, component type, stats and mineral costs.</summary>
    private sealed class BasicSystemDesignDefinition
    {
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("component_type")]
        public string ComponentType { get; set; } = string.Empty;

        /// <summary>Named stats as the class calculator reads them (size_hs, cost, crew, is_bridge, ...).</summary>
        public Dictionary<string, double> Stats { get; set; } = new();

        /// <summary>Mineral costs in the fixed mineral order of ComponentDesign.MaterialCosts.</summary>
        [JsonPropertyName("material_costs")]
        public double[] MaterialCosts { get; set; } = [];
    }
}
