namespace Torlavan.Api.Data;

/// <summary>
/// Entity blueprints: templates whose components are copied onto spawned entities.
/// </summary>
public interface ICatalog
{
    IEntityRef CreateBlueprint(string id);

    IEntityRef GetBlueprint(string entityId);

    /// <summary>Creates an entity in <paramref name="targetWorld"/> with the blueprint's components.</summary>
    IEntityRef Spawn(string blueprintId, IWorld targetWorld);

    /// <summary>Spawns and tags the entity with its blueprint, then applies component overrides (component key to JSON).</summary>
    IEntityRef SpawnWithOverrides(string blueprintId, IWorld targetWorld, Dictionary<string, string>? overrideComponents = null);

    IEntityRef CreateRuntimeBlueprint(string id);

    void Serialize(Stream stream);

    void Deserialize(Stream stream);

    IEnumerable<string> GetAllBlueprintIds();
}

/// <summary>
/// On a blueprint: spawning it also spawns the linked blueprint.
/// </summary>
public struct BlueprintLink : IComponent
{
    public string BlueprintId;
}

/// <summary>
/// Tags a spawned entity with the blueprint it came from.
/// </summary>
public struct OriginBlueprint : IComponent
{
    public OriginBlueprint(string blueprintId) => BlueprintId = blueprintId;

    public string BlueprintId;
}
