/*
 * Turns gameplay events into per-player auto-pause requests. The constructor subscribes to
 * colonization, research, fleet, construction, leader, combat and sensor events, and each handler
 * turns its event into an AutoPauseTriggerEvent on a locked queue, next to AutoPauseTriggerEvent
 * instances published directly. Update drains that queue in batches, resolves the player, checks
 * the player's auto-pause settings and a per-player, per-event cooldown, then publishes a speed
 * request of "0" and broadcasts an AutoPause.Triggered message. The queue is the only state shared
 * between the handlers and Update; only Update uses the cooldown map.
 */
using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Events;

namespace Torlavan4X.Core.Features.AutoPause;

public sealed class AutoPauseTriggerSystem : ISystem
{
    private readonly IFeatureContext _context;
    private readonly IWorld _world;
    private readonly bool _isSinglePlayer;
    /// <summary>
    /// Minimum gap, in the units of the event timestamps, between two pauses for the same player
    /// and event id; sensor timestamps are scaled by 1000 to match.
    /// </summary>
    private const long TriggerCooldownMs = 1000;
    /// <summary>
    /// Filled by the event handlers and drained by Update; every access takes a lock on the queue
    /// itself.
    /// </summary>
    private readonly Queue<AutoPauseTriggerEvent> _pending = new();
    /// <summary>
    /// Last accepted timestamp per player and event id. Entries are only added or overwritten,
    /// never removed, and the tuple compares both strings case-sensitively.
    /// </summary>
    private readonly Dictionary<(string PlayerId, string EventId), long> _lastTriggeredAt = new();
    public AutoPauseTriggerSystem(IFeatureContext context)
    {
        _context = context;
        _world = context.World;
        // Read once here, so a later change to the Server Mode setting does not affect this
        // instance.
        _isSinglePlayer = IsSinglePlayerMode(context);
        context.Events.Subscribe<AutoPauseTriggerEvent>(OnAutoPauseTrigger);
        context.Events.Subscribe<PlanetColonizedEvent>(e =>
            Enqueue("planet_colonized", e.PlayerId, e.Timestamp));
        context.Events.Subscribe<ResearchCompletedEvent>(e =>
            Enqueue("research_completed", e.PlayerId, e.Timestamp));
        context.Events.Subscribe<FleetArrivedEvent>(e =>
            Enqueue("fleet_arrived", e.PlayerId, e.Timestamp));
        context.Events.Subscribe<ConstructionCompletedEvent>(e =>
            Enqueue("construction_completed", e.PlayerId, e.Timestamp));
        context.Events.Subscribe<LeaderRecruitedEvent>(e =>
            Enqueue("leader_recruited", e.PlayerId, e.Timestamp));
        context.Events.Subscribe<LeaderDiedEvent>(e =>
            Enqueue("leader_died", e.PlayerId, e.Timestamp));
        // Both sides get their own entry and cooldown key. If attacker and defender were the same
        // id, the second entry has the same key and timestamp, so whenever the first fires, the
        // second has a difference of 0, under the cooldown, and is dropped in Update.
        context.Events.Subscribe<FleetCombatStartedEvent>(e =>
        {
            Enqueue("fleet_combat_started", e.AttackerPlayerId, e.Timestamp);
            Enqueue("fleet_combat_started", e.DefenderPlayerId, e.Timestamp);
        });
        // Sensor events carry a faction rather than a player, so their handlers resolve the player
        // themselves before enqueuing.
        context.Events.Subscribe<SensorContactCreatedEvent>(OnSensorContactCreated);
        context.Events.Subscribe<SensorContactUpdatedEvent>(OnSensorContactReestablished);
    }

    public void Update(IWorld world, GameTime time)
    {
        // Bounds work per call; items skipped by any check still count, and anything beyond 128
        // waits for the next Update.
        const int maxBatch = 128;
        var processed = 0;

        while (processed < maxBatch)
        {
            AutoPauseTriggerEvent next;

            // The lock covers only the emptiness check and the dequeue, so the player lookups and
            // publishing below run outside it.
            lock (_pending)
            {
                if (_pending.Count == 0)
                {
                    break;
                }

                next = _pending.Dequeue();
            }

            var playerId = (next.AffectedPlayerId ?? string.Empty).ToString();
            // In multiplayer this leaves the id as it is; in single-player it may replace a
            // missing or unknown id with a fallback player.
            playerId = ResolveEffectivePlayerId(world, playerId);
            if (string.IsNullOrWhiteSpace(playerId))
            {
                processed++;
                continue;
            }
            var eventId = (next.EventId ?? string.Empty).ToString();
            if (string.IsNullOrWhiteSpace(eventId))
            {
                processed++;
                continue;
            }

            // Rejects unknown players, players with auto-pause off, and event ids that the
            // player's config does not enable.
            if (!ShouldTriggerForPlayer(world, playerId, eventId))
            {
                processed++;
                continue;
            }

            var timestamp = next.Timestamp;
            var dedupeKey = (playerId, eventId);
            // Example: a last trigger at 5000 and a new one at 5800 differ by 800, under 1000, so
            // the new one is dropped without updating the stored time; at 6000 the difference is
            // 1000 and it fires. A timestamp earlier than the stored one gives a negative
            // difference and is also dropped.
            if (_lastTriggeredAt.TryGetValue(dedupeKey, out var lastTriggered) &&
                timestamp - lastTriggered < TriggerCooldownMs)
            {
                processed++;
                continue;
            }

            // Stored before publishing, so the map records only accepted triggers.
            _lastTriggeredAt[dedupeKey] = timestamp;
            // The speed value "0" is sent as text and addressed to the resolved player.
            _context.Events.Publish(new UiCommandEvent("system", playerId, "core.request_speed", "0"));
            _context.Network.BroadcastEvent("AutoPause.Triggered", new
            {
                PlayerId = playerId,
                EventId = eventId,
                Description = DescribeEvent(eventId),
                Timestamp = timestamp
            });

            processed++;
        }
    }

    private void OnAutoPauseTrigger(AutoPauseTriggerEvent evt)
    {
        lock (_pending)
        {
            _pending.Enqueue(evt);
        }
    }

    /// <summary>
    /// Drops entries that lack an event id or a player id before they reach the queue; the direct
    /// path through OnAutoPauseTrigger skips this check and relies on the checks in Update.
    /// </summary>
    private void Enqueue(string eventId, string playerId, long timestamp)
    {
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        lock (_pending)
        {
            _pending.Enqueue(new AutoPauseTriggerEvent(eventId, playerId, timestamp));
        }
    }

    /// <summary>
    /// Only hostile contacts enqueue; the detecting faction is mapped to a player name, and a
    /// contact whose faction maps to no player is dropped.
    /// </summary>
    private void OnSensorContactCreated(SensorContactCreatedEvent e)
    {
        if (!e.IsHostile)
        {
            return;
        }

        var playerId = ResolveFactionPlayerId(_world, e.Contact.DetectingFactionId);
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        // Scaled by 1000 and truncated toward zero, for example a CreationTime of 12.3456 gives
        // 12345.
        var timestamp = (long)(e.Contact.CreationTime * 1000.0);
        Enqueue("sensor_contact", playerId, timestamp);
    }

    private void OnSensorContactReestablished(SensorContactUpdatedEvent e)
    {
        // Only updates that reestablish a hostile contact count, and other updates are ignored.
        // Both sensor paths use the id sensor_contact, so they share one cooldown per player.
        if (!e.IsReestablishment || !e.IsHostile)
        {
            return;
        }

        var playerId = ResolveFactionPlayerId(_world, e.Contact.DetectingFactionId);
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        var timestamp = (long)(e.Contact.ReestablishedTime * 1000.0);
        Enqueue("sensor_contact", playerId, timestamp);
    }

    /// <summary>
    /// Maps a faction entity id to the Name of its owning player, or returns empty when the faction
    /// id is not positive, no race matches, or no player matches. Both scans visit every entity,
    /// and the last match wins. The systems that publish the auto-pause events name the player
    /// with it.
    /// </summary>
    internal static string ResolveFactionPlayerId(IWorld world, long factionId)
    {
        if (factionId <= 0)
        {
            return string.Empty;
        }

        var ownerPlayer = EntityId.Invalid;
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
        {
            if (id.Id == factionId)
            {
                ownerPlayer = race.OwnerPlayerId;
            }
        });

        if (ownerPlayer == EntityId.Invalid)
        {
            return string.Empty;
        }

        var name = string.Empty;
        // The returned Name is the same string that ShouldTriggerForPlayer and PlayerExists
        // compare against, so the id enqueued from a faction can be matched in Update.
        world.ForEach<PlayerComponent>((EntityId id, ref PlayerComponent player) =>
        {
            if (id == ownerPlayer)
            {
                name = player.Name;
            }
        });

        return name;
    }

    /// <summary>
    /// Scans every player and keeps the last one whose Name equals the id, so with duplicate names
    /// the settings of the last match apply.
    /// </summary>
    private static bool ShouldTriggerForPlayer(IWorld world, string playerId, string eventId)
    {
        var foundId = EntityId.Invalid;
        var foundPlayer = default(PlayerComponent);
        world.ForEach<PlayerComponent>((EntityId id, ref PlayerComponent player) =>
        {
            // Name stores the player ID (GUID string), not the gamertag, so compare with the ID.
            if (player.Name != playerId)
            {
                return;
            }

            foundId = id;
            foundPlayer = player;
        });

        if (foundId == EntityId.Invalid)
        {
            return false;
        }

        if (!foundPlayer.AutoPauseEnabled)
        {
            return false;
        }

        var config = default(AutoPauseConfigComponent);
        var hasConfig = false;
        var playerEntity = world.GetEntity(foundId);
        if (playerEntity != null && playerEntity.Has<AutoPauseConfigComponent>())
        {
            config = playerEntity.Get<AutoPauseConfigComponent>();
            hasConfig = true;
        }

        // Without a config component every event id pauses, including ids that MapEventId does not
        // know; with one, an unknown id maps to None and never pauses.
        if (!hasConfig)
        {
            return true;
        }

        var eventType = MapEventId(eventId);
        if (eventType == AutoPauseEventType.None)
        {
            return false;
        }

        // EnabledEvents is tested as a bit mask: a config enabling only ResearchCompleted and
        // LeaderDied passes research_completed and rejects fleet_arrived.
        return (config.EnabledEvents & eventType) != 0;
    }

    private static bool IsSinglePlayerMode(IFeatureContext context)
    {
        var mode = context.Config.Get<string>("Server", "Mode") ?? string.Empty;
        // Null becomes empty, then surrounding whitespace is trimmed and case is ignored, so "
        // singleplayer " counts.
        return mode.Trim().Equals("SinglePlayer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// In single-player the fallback order is the given id if a player has that Name, then the
    /// fixed profile id below, then the first human player, else empty, which makes Update drop the
    /// item.
    /// </summary>
    private string ResolveEffectivePlayerId(IWorld world, string candidatePlayerId)
    {
        if (!_isSinglePlayer)
        {
            return candidatePlayerId;
        }

        if (!string.IsNullOrWhiteSpace(candidatePlayerId) && PlayerExists(world, candidatePlayerId))
        {
            return candidatePlayerId;
        }

        var canonicalProfileId = "00000000000000000000000000000001";
        if (PlayerExists(world, canonicalProfileId))
        {
            return canonicalProfileId;
        }

        // Fallback: first human player in this session.
        if (TryGetFirstHumanPlayerId(world, out var human))
        {
            return human;
        }

        return string.Empty;
    }

    /// <summary>
    /// Still visits every player after a match; the found flag only skips the comparison.
    /// </summary>
    private static bool PlayerExists(IWorld world, string playerId)
    {
        var found = false;
        // Name stores the player ID (GUID string), not the gamertag, so compare with the ID.
        world.ForEach<PlayerComponent>((EntityId _, ref PlayerComponent player) =>
        {
            if (found)
            {
                return;
            }
            if (player.Name == playerId)
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// Picks the first human in the iteration order of ForEach; a first human whose Name is blank
    /// makes this return false even if a later human has a name.
    /// </summary>
    private static bool TryGetFirstHumanPlayerId(IWorld world, out string playerId)
    {
        string? found = null;
        world.ForEach<PlayerComponent>((EntityId _, ref PlayerComponent player) =>
        {
            if (found != null)
            {
                return;
            }

            if (player.IsHuman)
            {
                found = player.Name;
            }
        });

        playerId = found ?? string.Empty;
        return !string.IsNullOrWhiteSpace(playerId);
    }

    /// <summary>
    /// Case-insensitive, so Fleet_Arrived maps like fleet_arrived, though the cooldown key in
    /// Update keeps the original casing.
    /// </summary>
    private static AutoPauseEventType MapEventId(string eventId)
    {
        if (string.Equals(eventId, "planet_colonized", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.PlanetColonized;
        }

        if (string.Equals(eventId, "research_completed", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.ResearchCompleted;
        }

        if (string.Equals(eventId, "fleet_combat_started", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.FleetCombatStarted;
        }

        if (string.Equals(eventId, "fleet_arrived", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.FleetArrived;
        }

        if (string.Equals(eventId, "construction_completed", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.ConstructionCompleted;
        }

        if (string.Equals(eventId, "leader_recruited", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.LeaderRecruited;
        }

        if (string.Equals(eventId, "leader_died", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.LeaderDied;
        }

        if (string.Equals(eventId, "sensor_contact", StringComparison.OrdinalIgnoreCase))
        {
            return AutoPauseEventType.SensorContact;
        }

        return AutoPauseEventType.None;
    }

    /// <summary>
    /// Builds the Description text of the broadcast from the same case-insensitive ids as
    /// MapEventId, with a generic text for any other id.
    /// </summary>
    private static string DescribeEvent(string eventId)
    {
        if (string.Equals(eventId, "planet_colonized", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Planet colonized";
        }

        if (string.Equals(eventId, "research_completed", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Research completed";
        }

        if (string.Equals(eventId, "fleet_combat_started", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Fleet combat started";
        }

        if (string.Equals(eventId, "fleet_arrived", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Fleet arrived";
        }

        if (string.Equals(eventId, "construction_completed", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Construction completed";
        }

        if (string.Equals(eventId, "leader_recruited", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Leader recruited";
        }

        if (string.Equals(eventId, "leader_died", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: Leader died";
        }

        if (string.Equals(eventId, "sensor_contact", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto-paused: New sensor contact";
        }

        return "Auto-paused";
    }
}
