using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Engine.Components;
using Torlavan.Api.State;

namespace Torlavan.Engine.Systems;

/// <summary>
/// Heartbeat system.
/// Ensures the GameTime singleton entity exists and keeps its time data in sync each frame.
/// Also attaches a LiveEntityInspectorComponent to the singleton entity.
/// </summary>
[RunPhase(SystemRunPhase.Initialization)]
public class GameTimeSyncSystem : Torlavan.Api.ISystem
{
    private EntityId _singletonId = EntityId.Invalid;
    private bool _prunedDuplicates;
    private long _cachedEpochTicks;
    private long _lastWrittenTicks;
    private readonly List<Torlavan.Api.EntityId> _duplicateIds = new();

    public void Update(IWorld world, Torlavan.Api.GameTime time)
    {
        // Re-validate cached singleton ID — handle EntityId aliasing after ECS compaction
        if (_singletonId != EntityId.Invalid)
        {
            var existing = world.GetEntity(_singletonId);
            // A cached ID that no longer resolves, or whose entity has lost its GameTimeComponent,
            // is dropped so the search below runs again and duplicate pruning is redone.
            if (existing == null || !existing.Has<Torlavan.Api.GameTimeComponent>())
            {
                _singletonId = EntityId.Invalid;
                _prunedDuplicates = false;
                _cachedEpochTicks = 0;
            }
        }

        // Find if one already exists (e.g. from previous hot reload)
        if (_singletonId == EntityId.Invalid)
        {
            // Collect all matching IDs and pick the lowest deterministically.
            // Never break early based on query iteration order.
            EntityId found = EntityId.Invalid;
            // Every match is visited and the lowest Id wins, so the chosen singleton does not
            // depend on query order.
            world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent _) => {
                if (found == EntityId.Invalid)
                {
                    found = id;
                    return;
                }

                if (id.Id < found.Id)
                {
                    found = id;
                }
            });
            if (found != EntityId.Invalid)
            {
                _singletonId = found;
            }
            else
            {
                // Create the singleton entity
                var entity = world.CreateEntity();
                // SpeedFactor starts at zero and TotalTime at zero, which makes the next block
                // take Ticks as the epoch.
                entity.Set(new GameTimeComponent { 
                    TotalTime = 0,
                    SpeedFactor = 0.0,
                    Ticks = new System.DateTime(2050, 1, 1).Ticks
                });
                entity.Set(new ReplicationGroup { GroupId = 0 });
                _singletonId = entity.Id;
            }
        }

        // Prune any accidental duplicate GameTime singletons and keep only canonical ID.
        if (!_prunedDuplicates)
        {
            _duplicateIds.Clear();
            // IDs are collected first and removed afterwards so the query is not changed while it
            // is being iterated.
            world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent _) => {
                if (id.Id != _singletonId.Id)
                {
                    _duplicateIds.Add(id);
                }
            });

            foreach (var id in _duplicateIds)
            {
                var duplicate = world.GetEntity(id);
                if (duplicate != null && duplicate.Has<GameTimeComponent>())
                {
                    // Only the GameTimeComponent is removed; the duplicate entity itself stays in
                    // the world.
                    duplicate.Remove<GameTimeComponent>();
                }
            }

            _prunedDuplicates = true;
        }

        var entityRef = world.GetEntity(_singletonId);
        if (entityRef == null || !entityRef.Has<GameTimeComponent>())
        {
            return;
        }

        // Attach a LiveEntityInspectorComponent if not already present.
        if (!entityRef.Has<LiveEntityInspectorComponent>())
        {
            entityRef.Set(new LiveEntityInspectorComponent
            {
                SelectedEntityId = 0,
                Exists = false,
                ComponentCount = 0
            });
        }

        // Manual update of GameTime data
        GameTimeComponent gt = entityRef.Get<GameTimeComponent>();

        // Cache epoch from initial state — avoids per-frame drift.
        if (gt.TotalTime == 0)
        {
            // With TotalTime zero the stored Ticks are the epoch itself and are read again on
            // every such frame.
            _cachedEpochTicks = gt.Ticks;
        }
        else if (_cachedEpochTicks == 0 || gt.Ticks != _lastWrittenTicks)
        {
            // Recovers the epoch from a running clock, once, and again whenever the clock was
            // written by something else (a loaded save, an import): for example Ticks for
            // 2050-01-01 00:01:30 with TotalTime 90 gives 2050-01-01 00:00:00.
            _cachedEpochTicks = gt.Ticks - System.TimeSpan.FromSeconds(gt.TotalTime).Ticks;
        }

        // Guard against corrupt Ticks (e.g. absolute Unix epoch 1970)
        if (_cachedEpochTicks <= 0)
        {
            // A non-positive epoch would place the clock before year 1, so it is reset to the same
            // start used for a new singleton.
            _cachedEpochTicks = new System.DateTime(2050, 1, 1).Ticks;
        }

        var updated = new GameTimeComponent
        {
            TotalTime = time.TotalTime,
            SpeedFactor = time.SpeedFactor,
            Ticks = _cachedEpochTicks + System.TimeSpan.FromSeconds(time.TotalTime).Ticks
        };
        entityRef.Set(updated);
        _lastWrittenTicks = updated.Ticks;
    }
}
