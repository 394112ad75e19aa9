using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Scenarios;

/// <summary>
/// Creates the component designs a scenario starts with (its StartingDesignNames), so the
/// scenario's ship classes can be built from them. The designs are read by name from
/// Assets/Data/starting_component_designs.json next to the module assembly and created as
/// available designs, once each: a design already present under the same name is kept.
/// </summary>
internal static class ScenarioStartingDesignSeeder
{
    private const string DataFilePath = "Assets/Data/starting_component_designs.json";
    private const int MaterialCostSlots = 11;

    private static readonly object LoadLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static Dictionary<string, StartingDesignDefinition>? _definitionsByName;

    /// <summary>
    /// Creates each named design that does not exist yet; a name the data file does not hold is
    /// logged and skipped. Returns how many designs were created.
    /// </summary>
    internal static int Seed(IScenarioContext context, string[] designNames)
    {
        var world = context.World;
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        world.ForEach((EntityId _, ref ComponentDesign design) => existing.Add(design.ComponentName.ToString()));

        var definitions = LoadDefinitions();
        var created = 0;
        foreach (var name in designNames)
        {
            if (string.IsNullOrWhiteSpace(name) || existing.Contains(name))
                continue;

            if (!definitions.TryGetValue(name, out var definition))
            {
                context.Logger.Warn("Scenarios", $"Starting design '{name}' is not defined in {DataFilePath}. Skipping.");
                continue;
            }

            CreateDesign(world, definition);
            existing.Add(name);
            created++;
        }

        return created;
    }

    private static unsafe void CreateDesign(IWorld world, StartingDesignDefinition definition)
    {
        var design = new ComponentDesign
        {
            CategoryId = definition.CategoryId,
            ComponentName = definition.Name,
            AutoDesignation = definition.Name,
            ComponentType = definition.ComponentType,
            StatsJson = JsonSerializer.Serialize(definition.Stats)
        };
        for (int i = 0; i < definition.MaterialCosts.Length && i < MaterialCostSlots; i++)
            design.MaterialCosts[i] = definition.MaterialCosts[i];

        var entity = world.CreateEntity();
        entity.Set(design);
        entity.Set(new MetadataComponent { Name = definition.Name });
        entity.Set(new ComponentDesignStatus
        {
            State = DesignState.Available,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });
    }

    private static Dictionary<string, StartingDesignDefinition> LoadDefinitions()
    {
        if (_definitionsByName is not null)
            return _definitionsByName;

        lock (LoadLock)
        {
            if (_definitionsByName is not null)
                return _definitionsByName;

            string? assemblyDirectory = Path.GetDirectoryName(typeof(ScenarioStartingDesignSeeder).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
                throw new InvalidOperationException("Unable to resolve the starting design asset directory.");

            using FileStream stream = File.OpenRead(Path.Combine(assemblyDirectory, DataFilePath));
            var definitions = JsonSerializer.Deserialize<StartingDesignDefinition[]>(stream, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize starting component designs.");
            _definitionsByName = definitions
                .Where(d => !string.IsNullOrWhiteSpace(d.Name))
                .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return _definitionsByName;
        }
    }

    /// <summary>One starting design: its name, category, component type, stats and mineral costs.</summary>
    private sealed class StartingDesignDefinition
    {
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("category_id")]
        public string CategoryId { get; set; } = string.Empty;

        [JsonPropertyName("component_type")]
        public string ComponentType { get; set; } = string.Empty;

        /// <summary>Named stats as the class calculator reads them.</summary>
        public Dictionary<string, double> Stats { get; set; } = new();

        /// <summary>Mineral costs in the fixed mineral order of ComponentDesign.MaterialCosts.</summary>
        [JsonPropertyName("material_costs")]
        public double[] MaterialCosts { get; set; } = [];
    }
}
