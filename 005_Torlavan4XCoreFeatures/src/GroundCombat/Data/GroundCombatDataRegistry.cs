/*
 * Loads ground_combat_data.json once, through GroundCombatDataAssets, on the first property,
 * lookup or Initialize call. Each of the five tables is then kept twice: as the deserialised list
 * in file order, and as a dictionary keyed by Id that holds the same definition objects. The list
 * properties return those lists. The Get methods read the dictionaries and fall back to a
 * per-table sentinel. No call order is required. Initialize only moves the load, and any exception
 * from a missing or bad file, to a moment the caller picks.
 */
using System.Text.Json.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>
/// Read-only, lazily loaded lookup of the ground combat tables (component, terrain, base unit,
/// armour and capability types) from ground_combat_data.json. A lookup by an id the file does not
/// hold returns a definition whose Id is -1, which callers treat as invalid.
/// </summary>
public static class GroundCombatDataRegistry
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// There is one sentinel per table, and every unknown id of that table gets this same object.
    /// For example, GetTerrainType(99) with no terrain 99 in the file returns this instance, with
    /// Id -1, an empty Name and both modifiers at 1.0.
    /// </summary>
    private static readonly GroundComponentTypeDefinition UnknownComponentType = new() { Id = -1 };
    private static readonly GroundTerrainTypeDefinition UnknownTerrainType = new() { Id = -1 };
    private static readonly GroundUnitBaseTypeDefinition UnknownBaseType = new() { Id = -1 };
    private static readonly GroundArmourTypeDefinition UnknownArmourType = new() { Id = -1 };
    private static readonly GroundCapabilityDefinition UnknownCapability = new() { Id = -1 };

    private static bool _isLoaded;
    /// <summary>
    /// These start empty and are replaced wholesale under the lock, never filled in place.
    /// </summary>
    private static IReadOnlyList<GroundComponentTypeDefinition> _componentTypes = [];
    private static IReadOnlyList<GroundTerrainTypeDefinition> _terrainTypes = [];
    private static IReadOnlyList<GroundUnitBaseTypeDefinition> _baseTypes = [];
    private static IReadOnlyList<GroundArmourTypeDefinition> _armourTypes = [];
    private static IReadOnlyList<GroundCapabilityDefinition> _capabilities = [];
    private static Dictionary<int, GroundComponentTypeDefinition> _componentTypesById = new();
    private static Dictionary<int, GroundTerrainTypeDefinition> _terrainTypesById = new();
    private static Dictionary<int, GroundUnitBaseTypeDefinition> _baseTypesById = new();
    private static Dictionary<int, GroundArmourTypeDefinition> _armourTypesById = new();
    private static Dictionary<int, GroundCapabilityDefinition> _capabilitiesById = new();

    /// <summary>All component types in file order.</summary>
    public static IReadOnlyList<GroundComponentTypeDefinition> ComponentTypes
    {
        get
        {
            EnsureLoaded();
            return _componentTypes;
        }
    }

    public static IReadOnlyList<GroundTerrainTypeDefinition> TerrainTypes
    {
        get
        {
            EnsureLoaded();
            return _terrainTypes;
        }
    }

    public static IReadOnlyList<GroundUnitBaseTypeDefinition> BaseTypes
    {
        get
        {
            EnsureLoaded();
            return _baseTypes;
        }
    }

    public static IReadOnlyList<GroundArmourTypeDefinition> ArmourTypes
    {
        get
        {
            EnsureLoaded();
            return _armourTypes;
        }
    }

    public static IReadOnlyList<GroundCapabilityDefinition> Capabilities
    {
        get
        {
            EnsureLoaded();
            return _capabilities;
        }
    }

    public static GroundComponentTypeDefinition GetComponentType(int id)
    {
        EnsureLoaded();
        // Ids are matched exactly, with no range check. A negative or zero id that the file
        // happens to define is returned like any other.
        return _componentTypesById.GetValueOrDefault(id, UnknownComponentType);
    }

    public static GroundTerrainTypeDefinition GetTerrainType(int id)
    {
        EnsureLoaded();
        return _terrainTypesById.GetValueOrDefault(id, UnknownTerrainType);
    }

    public static GroundUnitBaseTypeDefinition GetBaseType(int id)
    {
        EnsureLoaded();
        return _baseTypesById.GetValueOrDefault(id, UnknownBaseType);
    }

    public static GroundArmourTypeDefinition GetArmourType(int id)
    {
        EnsureLoaded();
        return _armourTypesById.GetValueOrDefault(id, UnknownArmourType);
    }

    public static GroundCapabilityDefinition GetCapability(int id)
    {
        EnsureLoaded();
        return _capabilitiesById.GetValueOrDefault(id, UnknownCapability);
    }

    /// <summary>
    /// The armour types that list the base type as applicable, in file order.
    /// </summary>
    public static IReadOnlyList<GroundArmourTypeDefinition> GetArmourTypesForBaseType(GroundUnitBaseType baseType)
    {
        EnsureLoaded();
        // This filters on every call and builds a new list each time. The enum is cast to int to
        // compare with the file's ids. For example, an armour listing [1, 2] is returned for the
        // base types whose enum value is 1 or 2. When nothing matches, the result is an empty
        // list, not null.
        return _armourTypes.Where(a => a.ApplicableBaseTypeIds.Contains((int)baseType)).ToList();
    }

    public static void Initialize() => EnsureLoaded();

    private static void EnsureLoaded()
    {
        // Once loaded, this check returns without taking the lock.
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Re-checked under the lock so concurrent first callers load only once.
            if (_isLoaded)
            {
                return;
            }

            // If Load or a ToDictionary call throws, _isLoaded stays false and the next access
            // retries the whole load. Any dictionaries already replaced by then are rebuilt on
            // that retry.
            var asset = GroundCombatDataAssets.Load<GroundCombatDataAsset>("ground_combat_data.json");
            // A duplicate id makes ToDictionary throw, so a bad file fails the load.
            _componentTypesById = asset.ComponentTypes.ToDictionary(d => d.Id);
            _terrainTypesById = asset.TerrainTypes.ToDictionary(d => d.Id);
            _baseTypesById = asset.BaseTypes.ToDictionary(d => d.Id);
            _armourTypesById = asset.ArmourTypes.ToDictionary(d => d.Id);
            _capabilitiesById = asset.Capabilities.ToDictionary(d => d.Id);
            // The lists keep the deserialised List instances, so list order is file order.
            _componentTypes = asset.ComponentTypes;
            _terrainTypes = asset.TerrainTypes;
            _baseTypes = asset.BaseTypes;
            _armourTypes = asset.ArmourTypes;
            _capabilities = asset.Capabilities;
            // Published last so unlocked readers never see the flag before the tables.
            _isLoaded = true;
        }
    }

    private sealed class GroundCombatDataAsset
    {
        /// <summary>
        /// A key missing from the JSON leaves the empty list from the initialiser. That table is
        /// then empty, and every lookup in it returns the sentinel.
        /// </summary>
        [JsonPropertyName("component_types")]
        public List<GroundComponentTypeDefinition> ComponentTypes { get; init; } = [];

        [JsonPropertyName("terrain_types")]
        public List<GroundTerrainTypeDefinition> TerrainTypes { get; init; } = [];

        [JsonPropertyName("base_types")]
        public List<GroundUnitBaseTypeDefinition> BaseTypes { get; init; } = [];

        [JsonPropertyName("armour_types")]
        public List<GroundArmourTypeDefinition> ArmourTypes { get; init; } = [];

        [JsonPropertyName("capabilities")]
        public List<GroundCapabilityDefinition> Capabilities { get; init; } = [];
    }
}
