/*
 * Decides per player whether group-0 fleets and colonies replicate. The viewer's faction always
 * sees its own, and sees others only when the detection snapshot lists them for that faction;
 * every other entity passes. Space-master connections and other replication groups skip the
 * checks. It uses the same lazy rebuild as the galaxy rule: the detection snapshot is rebuilt at
 * most once per interval, and the per-player caches are cleared at each rebuild.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

/// <summary>
/// Within a known system, fleets and colonies are only replicated when the viewer faction
/// detected them (sensor contact) or owns the entity. Celestial bodies stay public.
/// </summary>
public sealed class SystemSensorFogOfWarRule : IVisibilityRule
{
    private readonly IWorld _world;
    private readonly IFogOfWarViewerResolver _resolver;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _rebuildInterval;

    private DetectedEntitiesIndex _index;
    private DateTimeOffset _indexBuiltAt = DateTimeOffset.MinValue;
    private readonly Dictionary<string, string?> _connectionByPlayer = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _factionByPlayer = new(StringComparer.Ordinal);

    public SystemSensorFogOfWarRule(
        IWorld world,
        IFogOfWarViewerResolver resolver,
        TimeProvider? timeProvider = null,
        TimeSpan? rebuildInterval = null)
    {
        _world = world;
        _resolver = resolver;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _rebuildInterval = rebuildInterval ?? TimeSpan.FromMilliseconds(200);
        _index = DetectedEntitiesIndex.Build(world);
        _indexBuiltAt = _timeProvider.GetUtcNow();
    }

    /// <summary>
    /// Forces a rebuild at the next group-0 check that reaches the index, as in the galaxy rule.
    /// </summary>
    public void Refresh() => _indexBuiltAt = DateTimeOffset.MinValue;

    public bool IsVisible(string playerId, IEntityRef entity, ReplicationGroup group)
    {
        if (group.GroupId != 0)
            return true;

        string? connection = ResolveConnection(playerId);
        if (_resolver.IsSpaceMaster(connection))
            return true;

        long factionId = ResolveFaction(playerId, connection);
        EnsureIndexFresh();

        if (entity.Has<FleetComponent>())
        {
            long owner = entity.Get<FleetComponent>().RaceEntityId;
            // Ownership needs a non-zero faction, so a viewer without an active race never matches
            // a fleet whose race id is 0. That case falls to IsDetected, which also rejects
            // faction 0.
            if (factionId != 0 && owner == factionId)
                return true;
            // The index stores ships under their fleet id, so a contact with any one ship of a
            // fleet makes the whole fleet visible here.
            return _index.IsDetected(factionId, entity.Id.Id);
        }

        if (entity.Has<ColonyComponent>())
        {
            long owner = entity.Get<ColonyComponent>().OwnerRaceId.Id;
            if (factionId != 0 && owner == factionId)
                return true;
            // A colony of another faction is visible only when the index holds the colony's own
            // entity id, which happens when a current contact targets it directly.
            return _index.IsDetected(factionId, entity.Id.Id);
        }

        return true;
    }

    private string? ResolveConnection(string? playerId)
    {
        if (playerId is null)
            return null;
        if (_connectionByPlayer.TryGetValue(playerId, out string? cached))
            return cached;
        string? resolved = _resolver.GetConnectionId(playerId);
        _connectionByPlayer[playerId] = resolved;
        return resolved;
    }

    private long ResolveFaction(string? playerId, string? connectionId)
    {
        if (playerId is not null && _factionByPlayer.TryGetValue(playerId, out long cached))
            return cached;
        long resolved = _resolver.GetFactionId(connectionId);
        if (playerId is not null)
            _factionByPlayer[playerId] = resolved;
        return resolved;
    }

    private void EnsureIndexFresh()
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        if (now - _indexBuiltAt < _rebuildInterval)
            return;
        _index = DetectedEntitiesIndex.Build(_world);
        _indexBuiltAt = _timeProvider.GetUtcNow();
        _connectionByPlayer.Clear();
        _factionByPlayer.Clear();
    }
}
