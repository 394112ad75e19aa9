using System.Text.Json;
using Torlavan.Api.Data;
using Torlavan.Api.Serialization;

namespace Torlavan.Api.World;

/// <summary>
/// A Stagecraft verb: a scripted change or query of the world, called by name with JSON arguments.
/// </summary>
public interface IStageAction
{
    string Verb { get; }

    /// <summary>The JSON schema of the arguments.</summary>
    JsonElement ParamSchema { get; }

    StageResult Execute(StageContext ctx, JsonElement args);
}

/// <summary>
/// The Stagecraft verbs by name.
/// </summary>
public interface IStageActionRegistry
{
    void Register(IStageAction action);

    bool TryGet(string verb, out IStageAction action);

    IReadOnlyList<IStageAction> All();

    void Clear();
}

/// <summary>
/// Named world snapshots (fixtures) and transient ones kept under a handle.
/// </summary>
public interface IFixtureStore
{
    string DirectoryPath { get; }

    void Save(string name, WorldSnapshot snapshot);

    WorldSnapshot? Load(string name);

    IReadOnlyList<string> List();

    bool Delete(string name);

    /// <summary>Keeps the snapshot and returns the handle to load it by.</summary>
    string SaveTransient(WorldSnapshot snapshot);

    WorldSnapshot? LoadTransient(string handle);
}

/// <summary>
/// Finds entities by name for the verbs.
/// </summary>
public interface IWorldLookup
{
    /// <summary>The race played by the player with this id or name.</summary>
    EntityId GetPlayerRace(string playerIdOrName);

    EntityId GetRaceByName(string name);

    EntityId GetColonyByName(string name);

    EntityId GetShipClassByName(string nameOrHull);

    EntityId GetBodyByName(string name);

    EntityId GetFleetByName(string name);

    IReadOnlyList<EntitySummary> Query(EntityQuery query);
}

/// <summary>
/// Where the running Stagecraft feature exposes its verbs and fixtures to the host.
/// </summary>
public interface IStagecraftRuntimeAccess
{
    IStageActionRegistry Registry { get; }

    IFixtureStore? Fixtures { get; }
}

/// <summary>
/// The host's way in to Stagecraft: the running feature's registry and fixtures, and every verb
/// result as it is sent.
/// </summary>
public static class StagecraftRuntime
{
    /// <summary>Set while the Stagecraft feature is enabled.</summary>
    public static IStagecraftRuntimeAccess? Access { get; set; }

    /// <summary>Called with (requestId, payload) for every result sent.</summary>
    public static Action<string, StageResultPayload>? ResultEmitted;
}

/// <summary>
/// What a verb works on.
/// </summary>
public sealed class StageContext
{
    public StageContext(
        IWorld world,
        IWorldLookup lookup,
        IGameRegistry registry,
        ICatalog catalog,
        IGameLogger? logger,
        GameTime gameTime,
        IServiceProvider services,
        IFixtureStore? fixtures)
    {
        World = world;
        Lookup = lookup;
        Registry = registry;
        Catalog = catalog;
        Logger = logger;
        GameTime = gameTime;
        Services = services;
        Fixtures = fixtures;
    }

    public IWorld World { get; }

    public IWorldLookup Lookup { get; }

    public IGameRegistry Registry { get; }

    public ICatalog Catalog { get; }

    public IGameLogger? Logger { get; }

    public GameTime GameTime { get; }

    public IServiceProvider Services { get; }

    public IFixtureStore? Fixtures { get; }
}

/// <summary>
/// An entity a verb created or changed, with its kind (e.g. "fleet").
/// </summary>
public readonly record struct StageEntityRef(EntityId Id, string Kind);

/// <summary>
/// One entity found by a lookup.
/// </summary>
public sealed record EntitySummary(EntityId Id, string Kind, string Name, EntityId Owner, double X, double Y);

/// <summary>
/// What <see cref="IWorldLookup.Query"/> looks for; unset fields do not filter.
/// </summary>
public sealed class EntityQuery
{
    /// <summary>"race", "colony", "fleet", "ship", "body", ...</summary>
    public string? Kind { get; set; }

    public string? NameSubstring { get; set; }

    public EntityId OwnerRaceId { get; set; } = EntityId.Invalid;

    /// <summary>At most this many results; 0 or less takes the lookup's default.</summary>
    public int Limit { get; set; }

    public PositionBox? PositionBox { get; set; }
}

/// <summary>
/// An axis-aligned area of map positions, bounds included.
/// </summary>
public readonly record struct PositionBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
}

/// <summary>
/// A name that matched no entity, or more than one.
/// </summary>
public sealed class StageLookupException : Exception
{
    public StageLookupException(string message, List<string> candidates, string hint)
        : base(message)
    {
        Candidates = candidates;
        Hint = hint;
    }

    /// <summary>Names that came close.</summary>
    public List<string> Candidates { get; }

    public string Hint { get; }
}

/// <summary>
/// The outcome of a verb: success with the entities it created and touched and its data, or
/// failure with a message.
/// </summary>
public sealed class StageResult
{
    private StageResult(bool ok, string? error, IReadOnlyList<StageEntityRef> created, IReadOnlyList<StageEntityRef> touched, object? data)
    {
        Ok = ok;
        Error = error;
        Created = created;
        Touched = touched;
        Data = data;
    }

    public bool Ok { get; }

    public string? Error { get; }

    public IReadOnlyList<StageEntityRef> Created { get; }

    public IReadOnlyList<StageEntityRef> Touched { get; }

    public object? Data { get; }

    public static StageResult Success(
        IReadOnlyList<StageEntityRef>? createdRefs = null,
        IReadOnlyList<StageEntityRef>? touchedRefs = null,
        object? data = null)
        => new(true, null, createdRefs ?? Array.Empty<StageEntityRef>(), touchedRefs ?? Array.Empty<StageEntityRef>(), data);

    public static StageResult Failure(string message)
        => new(false, message, Array.Empty<StageEntityRef>(), Array.Empty<StageEntityRef>(), null);
}

/// <summary>
/// A verb result as sent to the client ("stage.result"), correlated by the request id.
/// </summary>
public sealed class StageResultPayload
{
    public string RequestId { get; init; } = string.Empty;

    public bool Ok { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<StageEntityRef> Created { get; init; } = Array.Empty<StageEntityRef>();

    public IReadOnlyList<StageEntityRef> Touched { get; init; } = Array.Empty<StageEntityRef>();

    public object? Data { get; init; }

    public static StageResultPayload From(string requestId, StageResult result) => new()
    {
        RequestId = requestId,
        Ok = result.Ok,
        Error = result.Error,
        Created = result.Created,
        Touched = result.Touched,
        Data = result.Data,
    };
}
