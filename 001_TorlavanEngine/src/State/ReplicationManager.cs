/*
 * Sends each connected player a JSON snapshot of every entity carrying a ReplicationGroup that all
 * visibility rules allow, sends "TimeSync" clock payloads, and applies incoming JSON entity arrays
 * back onto the world. Connect and disconnect events maintain the active-player set and drop that
 * player's cached snapshot. DistributeState and DistributeTimeSync are throttled by
 * _currentSnapshotInterval. ForceSnapshot, MarkDirty, ClearCache and new connections reset that
 * throttle. After each distribution the interval is re-chosen from the time scale and whether
 * anything was sent. The player set, the snapshot cache and the logged-player set are guarded by
 * locks on themselves.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Torlavan.Api.Network;
using Torlavan.Api.State;
using Torlavan.Engine.ECS;
using Friflo.Engine.ECS;
using Torlavan.Engine.Serialization;
using Torlavan.Api;

namespace Torlavan.Engine.State;

public class ReplicationManager : IReplicationManager
{
    private const double ElevatedSpeedThreshold = 0;
    private const double HighSpeedThreshold = 60.0;

    private readonly IWorld _world;
    private readonly INetworkService _networkService;
    private readonly IGameLogger? _logger;
    private readonly ComponentRegistry _componentRegistry;
    private readonly TimeProvider _timeProvider;
    private readonly SemanticSerializer _componentSerializer;
    private readonly ReplicationComponentWriter _componentWriter;

    private static bool IsE2EVerbose()
    {
        // The environment variable is read on every call, so verbose logging can change while
        // running. Only the exact value "1" enables it.
        return string.Equals(Environment.GetEnvironmentVariable("E2E_VERBOSE"), "1", StringComparison.OrdinalIgnoreCase);
    }
    private TimeSpan _elevatedSnapshotInterval = TimeSpan.FromMilliseconds(100);
    private TimeSpan _highSpeedSnapshotInterval = TimeSpan.FromMilliseconds(100);

    private static readonly TimeSpan ActiveSnapshotInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan IdleSnapshotInterval = TimeSpan.FromMilliseconds(75);

    private readonly List<IVisibilityRule> _rules = new();
    private readonly HashSet<string> _activePlayers = new();
    /// <summary>
    /// This list is refilled on each distribution pass and shared by every player in that pass, so
    /// the world is scanned once per pass instead of once per player.
    /// </summary>
    private readonly List<(EntityId Id, ReplicationGroup Group)> _replicatableEntities = new();
    private readonly List<object> _entityComponentBuffer = new();
    private readonly HashSet<string> _loggedE2EFirstSnapshotSent = new();
    /// <summary>
    /// This holds the last JSON sent to each player, which lets unchanged snapshots be skipped.
    /// </summary>
    private readonly Dictionary<string, string> _lastSnapshotByPlayer = new();

    private bool _loggedE2EPlayerCount;
    private bool _loggedE2EReplicatableEntityCount;
    private DateTimeOffset _lastDistributionAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastTimeSyncAt = DateTimeOffset.MinValue;
    private TimeSpan _currentSnapshotInterval = ActiveSnapshotInterval;
    private bool _forceFullRefreshPending = true;
    private double _timeScale;
    private double _lastTotalTime;

    public ReplicationManager(IWorld world, INetworkService networkService, ComponentRegistry componentRegistry, IGameLogger? logger = null, TimeProvider? timeProvider = null)
    {
        _world = world;
        _networkService = networkService;
        _componentRegistry = componentRegistry;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _componentSerializer = new SemanticSerializer(componentRegistry);
        _componentWriter = new ReplicationComponentWriter(componentRegistry);

        _networkService.PlayerConnected += OnPlayerConnected;
        _networkService.PlayerDisconnected += OnPlayerDisconnected;
    }

    private void OnPlayerConnected(string playerId, string connectionId)
    {
        lock (_activePlayers)
        {
            _activePlayers.Add(playerId);
        }
        lock (_lastSnapshotByPlayer)
        {
            // Dropping any cached snapshot and forcing a refresh makes the next DistributeState
            // send full state to the new player even if nothing changed.
            _lastSnapshotByPlayer.Remove(playerId);
        }

        _forceFullRefreshPending = true;
        _currentSnapshotInterval = ActiveSnapshotInterval;
        // MinValue defeats the elapsed-time check, so the next DistributeState call runs at once.
        _lastDistributionAt = DateTimeOffset.MinValue;
        if (IsE2EVerbose()) _logger?.Info("Replication", $"E2E replication: PlayerConnected {playerId} ({connectionId})");
    }

    private void OnPlayerDisconnected(string playerId, string connectionId)
    {
        lock (_activePlayers)
        {
            _activePlayers.Remove(playerId);
        }
        lock (_lastSnapshotByPlayer)
        {
            _lastSnapshotByPlayer.Remove(playerId);
        }
    }

    public void RegisterRule(IVisibilityRule rule) => _rules.Add(rule);
    
    public void ForceSnapshot(int entityId) 
    {
        _forceFullRefreshPending = true;
        _currentSnapshotInterval = ActiveSnapshotInterval;
        _lastDistributionAt = DateTimeOffset.MinValue;
    }
    
    public void MarkDirty() => _lastDistributionAt = DateTimeOffset.MinValue;

    public void SetTimeScale(double timeScale) => _timeScale = timeScale;
    public void DistributeTimeSync(double totalTime, bool force = false)
    {
        // The time is stored before the throttle check so SendHeartbeat can resend the latest
        // value even when this call is skipped.
        _lastTotalTime = totalTime;
        var now = _timeProvider.GetUtcNow();
        // TimeSync keeps its own timestamp but shares the snapshot interval, so it speeds up and
        // slows down with state distribution.
        if (!force && (now - _lastTimeSyncAt) < _currentSnapshotInterval)
        {
            return;
        }

        _lastTimeSyncAt = now;

        string[] players;
        lock (_activePlayers)
        {
            players = _activePlayers.ToArray();
        }

        if (players.Length == 0)
        {
            return;
        }

        // The "R" format with the invariant culture keeps the decimal point a '.' and keeps full
        // precision. For example, 1.5 is written as "1.5" and not "1,5".
        var payload = "{"
            + "\"serverTotalTime\":" + totalTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"speedScale\":" + _timeScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
            + "\"serverWallClockMs\":" + now.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "}";

        foreach (var playerId in players)
        {
            // Sends are not awaited, so one slow player does not hold up the loop.
            _ = _networkService.SendToPlayerAsync(playerId, "TimeSync", payload);
        }
    }

    public void ConfigureSnapshotInterval(int intervalMs)
    {
        // The requested value is clamped into 50 to 1000 ms. For example, 20 gives 50 ms and 5000
        // gives 1000 ms. It sets both speed-based intervals, but not the fixed active and idle
        // intervals.
        var interval = TimeSpan.FromMilliseconds(Math.Clamp(intervalMs, 50, 1000));
        _elevatedSnapshotInterval = interval;
        _highSpeedSnapshotInterval = interval;
    }

    /// <summary>
    /// This resets the one-shot log flags and every player's snapshot cache, and forces the next
    /// distribution to send to everyone.
    /// </summary>
    public void ClearCache()
    {
        lock (_loggedE2EFirstSnapshotSent) _loggedE2EFirstSnapshotSent.Clear();
        _loggedE2EPlayerCount = false;
        _loggedE2EReplicatableEntityCount = false;
        lock (_lastSnapshotByPlayer)
        {
            _lastSnapshotByPlayer.Clear();
        }
        _forceFullRefreshPending = true;
        _currentSnapshotInterval = ActiveSnapshotInterval;
        _lastDistributionAt = DateTimeOffset.MinValue;
    }


    public void SendHeartbeat()
    {
        DistributeTimeSync(_lastTotalTime, force: true);
    }

    public void DistributeState()
    {
        // Distribution needs the concrete ECS world, and any other IWorld makes this a no-op.
        if (_world is not ECS.World ecsWorld) return;

        var now = _timeProvider.GetUtcNow();
        // A pass is skipped only when no refresh is forced, a pass has run before, and the
        // interval has not elapsed. For example, with a 50 ms interval and the last pass at t=0, a
        // call at t=30 ms returns and a call at t=60 ms proceeds.
        if (!_forceFullRefreshPending &&
            _lastDistributionAt != DateTimeOffset.MinValue &&
            (now - _lastDistributionAt) < _currentSnapshotInterval)
        {
            return;
        }
        _lastDistributionAt = now;

        _replicatableEntities.Clear();
        ecsWorld.ForEach<ReplicationGroup>((EntityId id, ref ReplicationGroup group) =>
        {
            _replicatableEntities.Add((id, group));
        });

        string[] players;
        lock (_activePlayers) { players = _activePlayers.ToArray(); }

        if (IsE2EVerbose() && !_loggedE2EPlayerCount && players.Length > 0)
        {
            _loggedE2EPlayerCount = true;
            _logger?.Info("Replication", $"E2E replication: activePlayers={players.Length}");
        }

        if (IsE2EVerbose() && !_loggedE2EReplicatableEntityCount)
        {
            _loggedE2EReplicatableEntityCount = true;
            _logger?.Info("Replication", $"E2E replication: entitiesWithReplicationGroup={_replicatableEntities.Count}");
        }

        bool anySent = false;
        foreach (var playerId in players)
        {
            string json;
            int includedCount = 0;
            using (var stream = new MemoryStream())
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartArray();
                foreach (var item in _replicatableEntities)
                {
                    var id = item.Id;
                    var group = item.Group;

                    var entity = ecsWorld.GetEntity(id);
                    if (entity == null || !IsVisibleToPlayer(playerId, entity, group))
                    {
                        continue;
                    }

                    IEnumerable<object> components;
                    // With a viewed system set, an entity is dropped only if one of its components
                    // names a different positive system id. For example, with a viewed system of
                    // 7, an entity resolving to 3 is skipped, while one resolving to 0 is kept.
                    if (ReplicationFilter.ViewedSystemId > 0)
                    {
                        // Components are gathered into the reused buffer so each entity's
                        // components are enumerated once, both for the id lookup and for writing.
                        _entityComponentBuffer.Clear();
                        var resolvedSystemEntityId = 0L;
                        foreach (var component in entity.GetAllComponents())
                        {
                            _entityComponentBuffer.Add(component);
                            // Only the first component that reports a system id decides the
                            // entity's system.
                            if (resolvedSystemEntityId == 0)
                            {
                                _componentWriter.TryGetSystemEntityId(component, component.GetType(), out resolvedSystemEntityId);
                            }
                        }

                        if (resolvedSystemEntityId > 0 && resolvedSystemEntityId != ReplicationFilter.ViewedSystemId)
                        {
                            continue;
                        }

                        components = _entityComponentBuffer;
                    }
                    else
                    {
                        components = entity.GetAllComponents();
                    }

                    includedCount++;

                    writer.WriteStartObject();
                    writer.WriteNumber("EntityId", (int)id.Id);
                    writer.WriteNumber("Group", group.GroupId);
                    writer.WriteStartObject("Components");
                    foreach (var component in components)
                    {
                        _componentWriter.WriteComponent(writer, component, component.GetType());
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.Flush();
                // GetBuffer can be longer than the written data, so only stream.Length bytes are
                // decoded.
                json = Encoding.UTF8.GetString(stream.GetBuffer().AsSpan(0, (int)stream.Length));
            }

            // A player who can see no entities gets no message, and their cached snapshot is left
            // as it was.
            if (includedCount > 0)
            {
                var shouldSend = true;
                lock (_lastSnapshotByPlayer)
                {
                    // An unchanged snapshot, compared ordinally, is suppressed unless a full
                    // refresh is pending. Any other snapshot replaces the cache before sending.
                    if (!_forceFullRefreshPending &&
                        _lastSnapshotByPlayer.TryGetValue(playerId, out var lastSent) &&
                        string.Equals(lastSent, json, StringComparison.Ordinal))
                    {
                        shouldSend = false;
                    }
                    else
                    {
                        _lastSnapshotByPlayer[playerId] = json;
                    }
                }

                if (!shouldSend)
                {
                    continue;
                }

                anySent = true;
                // The send is not awaited, so delivery failures do not stop the remaining players.
                _networkService.SendToPlayerAsync(playerId, "GameState", json);
                if (IsE2EVerbose())
                {
                    lock (_loggedE2EFirstSnapshotSent)
                    {
                        if (_loggedE2EFirstSnapshotSent.Add(playerId))
                            _logger?.Info("Replication", $"E2E replication: sent first GameState to {playerId} (entities={includedCount})");
                    }
                }
            }
        }

        // The force flag is cleared only after all players have been handled, so every player in
        // this pass bypassed deduplication.
        _forceFullRefreshPending = false;
        // A time scale above 60 uses the high-speed interval, and any positive scale uses the
        // elevated one. Zero or negative uses 50 ms if anything was sent, or 75 ms otherwise. For
        // example, a scale of 10 picks the elevated interval, which is 100 ms by default.
        if (_timeScale > HighSpeedThreshold)
        {
            _currentSnapshotInterval = _highSpeedSnapshotInterval;
        }
        else if (_timeScale > 0)
        {
            _currentSnapshotInterval = _elevatedSnapshotInterval;
        }
        else
        {
            _currentSnapshotInterval = anySent ? ActiveSnapshotInterval : IdleSnapshotInterval;
        }
    }

    /// <summary>
    /// Every rule must allow the entity, so with no registered rules everything is visible.
    /// </summary>
    private bool IsVisibleToPlayer(string playerId, IEntityRef entity, ReplicationGroup group)
    {
        foreach (var rule in _rules)
        {
            if (!rule.IsVisible(playerId, entity, group))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The input is expected to be an array of entity objects, such as
    /// [{"EntityId":5,"Components":{"Position":{...}}}]. Any exception is logged and ends
    /// processing, and changes already applied to earlier entities remain.
    /// </summary>
    public void ProcessUpdate(string json)
    {
        if (string.IsNullOrEmpty(json)) return;
        if (_world is not ECS.World ecsWorld) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;

            foreach (var entityElement in doc.RootElement.EnumerateArray())
            {
                if (!TryGetEntityId(entityElement, out int entityId)) continue;
                // A missing entity is created with the given id before its components element is
                // checked, so an entry without components still creates the entity.
                var entity = ecsWorld.Store.TryGetEntityById(entityId, out var existing)
                    ? existing
                    : ecsWorld.Store.CreateEntity(entityId);
                if (!TryGetComponentsElement(entityElement, out var componentsElement)) continue;

                foreach (var jsonComponent in componentsElement.EnumerateObject())
                {
                    var componentType = ResolveComponentType(jsonComponent.Name, jsonComponent.Value);
                    if (componentType == null) continue;
                    // The type is registered before deserializing, which also covers types found
                    // only through "$type".
                    _componentRegistry.EnsureRegistered(componentType);
                    var component = _componentSerializer.Deserialize(jsonComponent.Value.GetRawText(), componentType);
                    if (component == null) continue;
                    ComponentBridge.SetUntyped(entity, componentType, component);
                }
            }
        }
        catch (Exception ex) { _logger?.Warn("Replication", "Error processing update: " + ex.Message); }
    }

    private static bool TryGetEntityId(JsonElement entityElement, out int entityId)
    {
        // "EntityId" is tried first and then "id". Numbers that do not fit an int, such as 5.5,
        // are rejected.
        if (entityElement.TryGetProperty("EntityId", out var idProp) && idProp.TryGetInt32(out entityId))
        {
            return true;
        }

        if (entityElement.TryGetProperty("id", out var canonicalIdProp) && canonicalIdProp.TryGetInt32(out entityId))
        {
            return true;
        }

        entityId = 0;
        return false;
    }

    private static bool TryGetComponentsElement(JsonElement entityElement, out JsonElement componentsElement)
    {
        // PascalCase "Components" is preferred over "components", and either one must be a JSON
        // object.
        if (entityElement.TryGetProperty("Components", out componentsElement) &&
            componentsElement.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        if (entityElement.TryGetProperty("components", out componentsElement) &&
            componentsElement.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        componentsElement = default;
        return false;
    }

    private Type? ResolveComponentType(string key, JsonElement componentElement)
    {
        // The lookup first tries the registry key, then the first registered type whose short name
        // matches exactly.
        var type = _componentRegistry.GetType(key)
            ?? _componentRegistry.RegisteredComponents.Values.FirstOrDefault(type =>
                string.Equals(type.Name, key, StringComparison.Ordinal));
        if (type != null) return type;

        if (componentElement.ValueKind == JsonValueKind.Object &&
            componentElement.TryGetProperty("$type", out var typeNameElement) &&
            typeNameElement.ValueKind == JsonValueKind.String)
        {
            var typeName = typeNameElement.GetString();
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                // Type.GetType resolves a name without an assembly qualifier only from the calling
                // assembly and the core library. Even then, the type is accepted only if it is a
                // value type implementing IComponent.
                var namedType = Type.GetType(typeName, throwOnError: false);
                if (namedType != null &&
                    namedType.IsValueType &&
                    typeof(global::Torlavan.Api.IComponent).IsAssignableFrom(namedType))
                {
                    return namedType;
                }
            }
        }

        return null;
    }
}
