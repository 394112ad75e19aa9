/*
 * Decides per player whether a group-0 galaxy entity replicates. Generated systems must be known
 * to the viewer's faction, jump points must be revealed to it, and all other entities pass.
 * Space-master connections and entities in other replication groups skip the checks. The
 * known-systems snapshot is rebuilt lazily from IsVisible at most once per rebuild interval. Each
 * rebuild also empties the per-player connection and faction caches, so those lookups can lag by
 * up to one interval.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

/// <summary>
/// Collapses per-player galaxy/system replication when fog-of-war is active.
/// Galaxy stars and generated systems are only sent to factions that know them.
/// </summary>
public sealed class GalaxyFogOfWarRule : IVisibilityRule
{
    private readonly IWorld _world;
    private readonly IFogOfWarViewerResolver _resolver;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _rebuildInterval;

    /// <summary>
    /// Built in the constructor so it is never null, and later replaced as a whole rather than
    /// edited.
    /// </summary>
    private KnownSystemsIndex _index;
    private DateTimeOffset _indexBuiltAt = DateTimeOffset.MinValue;
    private readonly Dictionary<string, string?> _connectionByPlayer = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _factionByPlayer = new(StringComparer.Ordinal);

    public GalaxyFogOfWarRule(
        IWorld world,
        IFogOfWarViewerResolver resolver,
        TimeProvider? timeProvider = null,
        TimeSpan? rebuildInterval = null)
    {
        _world = world;
        _resolver = resolver;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _rebuildInterval = rebuildInterval ?? TimeSpan.FromMilliseconds(200);
        _index = KnownSystemsIndex.Build(world);
        _indexBuiltAt = _timeProvider.GetUtcNow();
    }

    /// <summary>
    /// Setting the build time to MinValue makes the next freshness check exceed any interval. The
    /// next group-0 check from a non-space-master viewer therefore rebuilds.
    /// </summary>
    public void Refresh() => _indexBuiltAt = DateTimeOffset.MinValue;

    public bool IsVisible(string playerId, IEntityRef entity, ReplicationGroup group)
    {
        if (group.GroupId != 0)
            return true;

        string? connection = ResolveConnection(playerId);
        if (_resolver.IsSpaceMaster(connection))
            return true;

        // A viewer with no active race gets faction 0. The index reports no systems or jump points
        // for faction 0, so such players see none.
        long factionId = ResolveFaction(playerId, connection);
        EnsureIndexFresh();

        if (entity.Has<GeneratedSystemComponent>())
            return _index.IsSystemKnown(factionId, entity.Id.Id);

        if (entity.Has<JumpPointComponent>())
            return _index.IsJumpPointRevealed(factionId, entity.Id.Id);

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
        // With the default 200 ms, an index built at time t is reused by a check at t+150 ms and
        // rebuilt by one at t+200 ms.
        if (now - _indexBuiltAt < _rebuildInterval)
            return;
        _index = KnownSystemsIndex.Build(_world);
        _indexBuiltAt = _timeProvider.GetUtcNow();
        _connectionByPlayer.Clear();
        _factionByPlayer.Clear();
    }
}
