/*
 * Each update maps star systems to the races in open-fire engagements there. It publishes
 * combat-started events to each race for a system only when that system first appears, and forgets
 * systems whose fighting has stopped so that a later engagement is announced again. Separately, if
 * any fire control is set to open fire at a target, game speed is capped at 5. This lowers
 * `TimeScale` on an `IGameLoop` world, then records the new speed in the speed-consensus entity
 * and broadcasts `Time.SpeedChanged`. The speed cap does not depend on the engagement having a
 * resolvable system or race.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.AutoPause;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Forces minimum combat tick speed when valid player fire control orders are active.
/// </summary>
[RunOrder(-80)]
[MaxStepDt(3600d)]
public sealed class CombatDetectionSystem : ISystem
{
    /// <summary>
    /// The ceiling on game speed while combat is active.
    /// </summary>
    private const double CombatTickSpeed = 5d;
    private readonly IFeatureContext _context;
    /// <summary>
    /// Holds the systems that were in combat at the last update. It persists between updates so
    /// that combat-started events fire once per engagement.
    /// </summary>
    private readonly HashSet<long> _activeCombatSystems = new();

    /// <summary>Initializes the system with access to core events.</summary>
    public CombatDetectionSystem(IFeatureContext context)
    {
        _context = context;
    }

    /// <inheritdoc />
    public void Update(IWorld world, GameTime time)
    {
        var activeCombat = CollectActiveCombat(world);
        foreach (var (systemId, raceIds) in activeCombat)
        {
            // `Add` returns true only for systems not already active, which prevents repeat
            // announcements.
            if (_activeCombatSystems.Add(systemId))
            {
                PublishCombatStarted(world, systemId, raceIds, time.TotalTime);
            }
        }

        // Drops systems with no open-fire engagement this update, so resumed fighting there is
        // announced again.
        _activeCombatSystems.IntersectWith(activeCombat.Keys);

        if (!IsCombatDetected(world))
        {
            return;
        }

        var desiredSpeed = ResolveDesiredSpeed(world);
        // A paused loop (speed ≤ 0) is never started or changed by combat detection.
        if (desiredSpeed <= 0)
        {
            return;
        }

        // Consensus and broadcast happen only when a speed reduction is due.
        if (!TryApplyCombatSpeed(world, desiredSpeed))
        {
            return;
        }

        UpdateConsensusCurrentSpeed(world, desiredSpeed);
        BroadcastSpeedChange(world, desiredSpeed);
    }

    private static Dictionary<long, HashSet<long>> CollectActiveCombat(IWorld world)
    {
        var map = new Dictionary<long, HashSet<long>>();
        world.ForEach<ShipFireControlInstance>(
            (_, ref fireControl) =>
            {
                if (!fireControl.OpenFire || fireControl.TargetEntityId == EntityId.Invalid)
                {
                    return;
                }

                var scope = ResolveEngagementScope(world, fireControl);
                // An engagement whose shooter has no fleet-linked system, or where no race could
                // be found, is not tracked.
                if (scope.systemId == 0 || scope.raceIds.Count == 0)
                {
                    return;
                }

                if (!map.TryGetValue(scope.systemId, out var races))
                {
                    races = new HashSet<long>();
                    map[scope.systemId] = races;
                }

                foreach (var raceId in scope.raceIds)
                {
                    races.Add(raceId);
                }
            });

        return map;
    }

    /// <summary>
    /// Collects the shooter's race and the target's race, taken from a target ship or else a target
    /// fleet. Duplicates are removed by the set in `CollectActiveCombat`, and the system comes from
    /// the shooter's fleet.
    /// </summary>
    private static (long systemId, List<long> raceIds) ResolveEngagementScope(
        IWorld world,
        ShipFireControlInstance fireControl)
    {
        var systemId = 0L;
        var raceIds = new List<long>();

        var shipEntity = world.GetEntity(fireControl.ShipEntityId);
        if (shipEntity is not null)
        {
            if (shipEntity.Has<ShipInstance>())
            {
                raceIds.Add(shipEntity.Get<ShipInstance>().RaceEntityId);
            }

            if (shipEntity.Has<ShipFleetRef>())
            {
                var fleetEntity = world.GetEntity(new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0));
                if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
                {
                    systemId = fleetEntity.Get<FleetComponent>().SystemEntityId;
                }
            }
        }

        var targetEntity = world.GetEntity(fireControl.TargetEntityId);
        if (targetEntity is not null)
        {
            if (targetEntity.Has<ShipInstance>())
            {
                raceIds.Add(targetEntity.Get<ShipInstance>().RaceEntityId);
            }
            else if (targetEntity.Has<FleetComponent>())
            {
                raceIds.Add(targetEntity.Get<FleetComponent>().RaceEntityId);
            }
        }

        return (systemId, raceIds);
    }

    private void PublishCombatStarted(
        IWorld world,
        long systemId,
        IEnumerable<long> raceIds,
        double timestamp)
    {
        var systemName = ResolveSystemName(world, systemId);
        var message = string.IsNullOrEmpty(systemName)
            ? "Fleet combat has commenced."
            : $"Fleet combat has commenced in {systemName}.";

        foreach (var raceId in raceIds)
        {
            // Race id 0 is skipped and gets no event.
            if (raceId == 0)
            {
                continue;
            }

            // Each race receives an event-log entry and a `FleetCombatStartedEvent` for its
            // player, with the timestamp converted from seconds to milliseconds.
            _context.Events.Publish(new Torlavan4X.Core.Features.EventLog.Components.GameEventOccurred
            {
                EventTypeId = (int)Torlavan4X.Core.Features.EventLog.Components.EventType.FleetCombatStarted,
                Message = message,
                Category = Torlavan4X.Core.Features.EventLog.Components.EventCategory.CombatResults,
                RaceId = new EntityId(raceId, 0),
                SystemId = new EntityId(systemId, 0),
                Timestamp = timestamp,
                EventDescription = "Fleet Combat Started"
            });
            // Each side's player hears of it as one side of the combat.
            _context.Events.Publish(new FleetCombatStartedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world, raceId),
                string.Empty,
                (long)(timestamp * 1000.0)));
        }
    }

    private static string ResolveSystemName(IWorld world, long systemId)
    {
        if (systemId == 0)
        {
            return string.Empty;
        }

        var systemEntity = world.GetEntity(new EntityId(systemId, 0));
        if (systemEntity is null || !systemEntity.Has<MetadataComponent>())
        {
            return string.Empty;
        }

        return systemEntity.Get<MetadataComponent>().Name.ToString();
    }

    private void BroadcastSpeedChange(IWorld world, double speed)
    {
        // `ActivePlayerCount` counts `SpeedRequestComponent` entities. The timestamp is wall-clock
        // UTC ticks, not game time.
        var payload = new
        {
            Speed = speed,
            ActivePlayerCount = CountActivePlayers(world),
            Timestamp = DateTime.UtcNow.Ticks,
            IsPauseConsensusOverride = false,
            PauseCancelReason = string.Empty
        };

        _context.Network.BroadcastEvent("Time.SpeedChanged", payload);
    }

    private static int CountActivePlayers(IWorld world)
    {
        var count = 0;
        world.ForEach<SpeedRequestComponent>((_, ref request) => count++);
        return count;
    }

    private static IEntityRef? GetSpeedConsensusEntity(IWorld world)
    {
        EntityId? foundId = null;
        // Only the first consensus entity found is used; any others are ignored.
        world.ForEach<SpeedConsensusComponent>((id, ref consensus) =>
        {
            if (foundId is null)
            {
                foundId = id;
            }
        });

        if (foundId is null)
        {
            return null;
        }

        return world.GetEntity(foundId.Value);
    }

    private static bool IsCombatDetected(IWorld world)
    {
        var detected = false;
        world.ForEach<ShipFireControlInstance>(
            (_, ref fireControl) =>
            {
                if (detected)
                {
                    return;
                }

                if (fireControl.OpenFire && fireControl.TargetEntityId != EntityId.Invalid)
                {
                    detected = true;
                }
            });
        return detected;
    }

    private static double ResolveDesiredSpeed(IWorld world)
    {
        // Takes the consensus current speed, or its minimum if current is unset, capped at 5: a
        // current speed of 20 gives 5, and 2 stays 2. Without a usable consensus, the loop's
        // `TimeScale` is used in the same way, and a paused value (≤ 0) is returned as is so that
        // `Update` stops.
        var consensus = GetSpeedConsensusEntity(world);
        if (consensus is not null)
        {
            var component = consensus.Get<SpeedConsensusComponent>();
            var current = component.CurrentSpeed > 0
                ? component.CurrentSpeed
                : component.MinimumSpeed;

            if (current > 0)
            {
                return Math.Min(current, CombatTickSpeed);
            }
        }

        if (world is IGameLoop gameLoop)
        {
            return gameLoop.TimeScale <= 0
                ? gameLoop.TimeScale
                : Math.Min(gameLoop.TimeScale, CombatTickSpeed);
        }

        return CombatTickSpeed;
    }

    private static bool TryApplyCombatSpeed(IWorld world, double desiredSpeed)
    {
        // Without a game loop, nothing is changed here. The method only reports whether the
        // consensus speed is unset or above the desired speed.
        if (world is not IGameLoop gameLoop)
        {
            var entity = GetSpeedConsensusEntity(world);
            if (entity is null)
            {
                return false;
            }

            var consensus = entity.Get<SpeedConsensusComponent>();
            return consensus.CurrentSpeed <= 0 || consensus.CurrentSpeed > desiredSpeed;
        }

        // The speed is only lowered. Example: `TimeScale` 30 with desired 5 sets 5 and returns
        // true, while `TimeScale` 5 returns false and nothing is broadcast.
        if (gameLoop.TimeScale <= 0 || gameLoop.TimeScale <= desiredSpeed)
        {
            return false;
        }

        gameLoop.TimeScale = desiredSpeed;
        return true;
    }

    private static void UpdateConsensusCurrentSpeed(IWorld world, double desiredSpeed)
    {
        var entity = GetSpeedConsensusEntity(world);
        if (entity is null)
        {
            return;
        }

        // The component is read, changed and set again, with a wall-clock update stamp.
        var consensus = entity.Get<SpeedConsensusComponent>();
        consensus.CurrentSpeed = desiredSpeed;
        consensus.LastUpdateTimestamp = DateTime.UtcNow.Ticks;
        entity.Set(consensus);
    }
}
