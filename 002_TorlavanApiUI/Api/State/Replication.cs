namespace Torlavan.Api.State;

/// <summary>
/// Marks an entity as replicated to clients, in the group <see cref="GroupId"/>.
/// </summary>
public struct ReplicationGroup : IComponent
{
    public int GroupId;
}

/// <summary>
/// The replication group ids.
/// </summary>
public static class ReplicationGroupId
{
    /// <summary>The game state sent to every client with each snapshot.</summary>
    public const int GameState = 0;
}

/// <summary>
/// Server-wide narrowing of what is replicated.
/// </summary>
public static class ReplicationFilter
{
    /// <summary>When above 0, entities of other star systems are left out of snapshots.</summary>
    public static long ViewedSystemId { get; set; }
}

/// <summary>
/// Decides whether a player may see a replicated entity; every rule must allow it.
/// </summary>
public interface IVisibilityRule
{
    bool IsVisible(string playerId, IEntityRef entity, ReplicationGroup group);
}

/// <summary>
/// Sends the replicated world state and the game clock to the clients.
/// </summary>
public interface IReplicationManager
{
    void RegisterRule(IVisibilityRule rule);

    void ForceSnapshot(int entityId);

    /// <summary>Makes the next <see cref="DistributeState"/> send at once.</summary>
    void MarkDirty();

    void SetTimeScale(double timeScale);

    void DistributeTimeSync(double totalTime, bool force = false);

    void ConfigureSnapshotInterval(int intervalMs);

    void ClearCache();

    void SendHeartbeat();

    /// <summary>Sends each player the state it may see, when a snapshot is due.</summary>
    void DistributeState();

    /// <summary>Applies a state update received as JSON.</summary>
    void ProcessUpdate(string json);
}
