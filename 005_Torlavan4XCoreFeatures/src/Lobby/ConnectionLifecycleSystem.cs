using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ActiveRace;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.Lobby
{
    /// <summary>
    /// Manages player connection lifecycle states.
    /// Handles connect/disconnect events and timeout-based state transitions. Connections and
    /// their wall-clock timeouts go on while the game is paused, so it runs in the input phase.
    /// </summary>
    [ModSystem(SystemGroup.UpdateGroup)]
    [RunPhase(SystemRunPhase.InputSystems)]
    public class ConnectionLifecycleSystem : ISystem
    {
        private readonly INetworkService _networkService;
        private readonly IGameLogger _logger;
        private readonly IConfiguration _config;
        private readonly IWorld _world;
        private readonly IServiceProvider? _services;

        private const int DefaultConnectionTimeoutSeconds = 30;
        private const int DefaultReconnectWindowSeconds = 120;

        /// <summary>
        /// Player → connectionId mapping that is held until the PlayerComponent entity
        /// is observed. Guards against a race where OnPlayerConnected fires before
        /// the PlayerComponent entity with the matching Name field exists.
        /// </summary>
        private readonly Dictionary<string, string> _pendingConnects = new(StringComparer.Ordinal);

        public ConnectionLifecycleSystem(
            INetworkService networkService,
            IGameLogger logger,
            IConfiguration config,
            IWorld world,
            IServiceProvider? services = null)
        {
            _networkService = networkService;
            _logger = logger;
            _config = config;
            _world = world;
            _services = services;

            // Subscribe to network events
            _networkService.PlayerConnected += OnPlayerConnected;
            _networkService.PlayerDisconnected += OnPlayerDisconnected;
        }

        public void Update(IWorld world, GameTime time)
        {
            long currentTimeTicks = DateTime.UtcNow.Ticks;

            // Apply pending connects whose player entity has appeared since.
            if (_pendingConnects.Count > 0)
            {
                var resolved = new List<string>();
                // Entries are collected first and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                foreach (var (playerId, connectionId) in _pendingConnects)
                {
                    var playerEntity = FindPlayerEntity(playerId);
                    if (playerEntity != null)
                    {
                        // A pending entry stays queued until its player entity exists, so an
                        // entity that never appears keeps being probed on every tick.
                        ApplyConnect(playerEntity, playerId, connectionId);
                        resolved.Add(playerId);
                    }
                }
                foreach (var playerId in resolved)
                {
                    _pendingConnects.Remove(playerId);
                }
            }

            // Seed ConnectionStatusComponent for any human player that's missing one,
            // covering paths where PlayerComponent is added without a correlating
            // network event.
            EnsureConnectionStatusForHumanPlayers(world);

            // Timeout checks run on every player entity with a ConnectionStatusComponent
            // that INetworkService no longer tracks as connected, evaluating the
            // Disconnected and Reconnecting states.
            var timeoutSeconds = _config.Get<int?>("Multiplayer", "ConnectionTimeoutSeconds") ?? DefaultConnectionTimeoutSeconds;
            // Missing config keys fall back to the defaults. For example, the defaults give 30 s
            // for Reconnecting and 120 s for Disconnected, which are 300,000,000 and 1,200,000,000
            // ticks at 10,000,000 ticks per second.
            var reconnectWindowSeconds = _config.Get<int?>("Multiplayer", "ReconnectWindowSeconds") ?? DefaultReconnectWindowSeconds;
            var timeoutTicks = TimeSpan.FromSeconds(timeoutSeconds).Ticks;
            var reconnectWindowTicks = TimeSpan.FromSeconds(reconnectWindowSeconds).Ticks;

            // This iterates the constructor world rather than the world passed to Update. Any
            // state changes made here go through FindPlayerEntity, which looks the player up again
            // by name.
            _world.ForEach((EntityId entityId, ref ConnectionStatusComponent status, ref PlayerComponent player) =>
            {
                var playerName = (string)player.Name;

                // If the network layer already reports connections for this player,
                // the entity state is authoritative — skip timeout evaluation.
                var connections = _networkService.GetConnections(playerName);
                // A null result and an empty array are both treated as having no connections.
                if (connections != null && connections.Length > 0)
                {
                    return;
                }

                switch (status.State)
                {
                    case ConnectionState.Disconnected:
                        // Disconnected uses the longer reconnect window. The comparison is strict,
                        // so a player at exactly the window boundary is not timed out until the
                        // next tick.
                        if (currentTimeTicks - status.LastStateChangeTicks > reconnectWindowTicks)
                        {
                            UpdateConnectionState(playerName, ConnectionState.Timeout);
                            BroadcastPlayerConnectionChange(playerName, ConnectionState.Timeout);
                            _logger.Info("ConnectionLifecycle", $"Player {playerName} reconnect window expired. State: Timeout");
                        }
                        break;

                    case ConnectionState.Reconnecting:
                        // Reconnecting uses the shorter connection timeout, measured from the
                        // moment that state was entered.
                        if (currentTimeTicks - status.LastStateChangeTicks > timeoutTicks)
                        {
                            UpdateConnectionState(playerName, ConnectionState.Timeout);
                            BroadcastPlayerConnectionChange(playerName, ConnectionState.Timeout);
                            _logger.Info("ConnectionLifecycle", $"Player {playerName} reconnect attempt timed out. State: Timeout");
                        }
                        break;
                }
            });
        }

        // ── Event Handlers ──────────────────────────────────────────────────────

        private void OnPlayerConnected(string playerId, string connectionId)
        {
            // Remember the (playerId, connectionId) pair so that if the player
            // entity isn't yet present, the Update() retry loop can complete the
            // ConnectionStatus transition when the entity finally lands.
            if (!string.IsNullOrWhiteSpace(playerId) && !string.IsNullOrWhiteSpace(connectionId))
            {
                // The pair is recorded first and dropped again below when the entity is found
                // straight away. A repeat connect for the same player overwrites the earlier
                // connectionId.
                _pendingConnects[playerId] = connectionId;
            }

            var playerEntityRef = FindPlayerEntity(playerId);
            if (playerEntityRef == null)
            {
                _logger.Debug("ConnectionLifecycle", $"Player entity not found for {playerId} during connect; will apply when entity exists.");
                return;
            }

            _pendingConnects.Remove(playerId);
            ApplyConnect(playerEntityRef, playerId, connectionId);
        }

        /// <summary>
        /// Applies a confirmed (playerId, connectionId) binding to the player entity:
        /// transitions ConnectionState to Connected and fires the session-restore path
        /// if the entity was previously Disconnected/Reconnecting/Timeout.
        /// </summary>
        private void ApplyConnect(IEntityRef playerEntity, string playerId, string connectionId)
        {
            var currentTimeTicks = DateTime.UtcNow.Ticks;

            // A player with no status component is treated as a fresh connect and never as a
            // reconnect, so no session restore happens for them.
            bool wasDisconnected = false;
            ConnectionState previousState = ConnectionState.Connected;
            if (playerEntity.Has<ConnectionStatusComponent>())
            {
                previousState = playerEntity.Get<ConnectionStatusComponent>().State;
                wasDisconnected = previousState == ConnectionState.Disconnected ||
                                  previousState == ConnectionState.Reconnecting ||
                                  previousState == ConnectionState.Timeout;
            }

            // Update component to Connected state
            var connections = _networkService.GetConnections(playerId);
            // When the network service returns null, the count is assumed to be 1, because this
            // connect itself is evidence of a live connection.
            var connectionCount = connections?.Length ?? 1;

            var newComponent = new ConnectionStatusComponent
            {
                State = ConnectionState.Connected,
                LastStateChangeTicks = currentTimeTicks,
                ActiveConnectionCount = connectionCount,
                LastConnectionId = (FixedString32)connectionId
            };

            // The component is written before broadcasting and restoring.
            // BroadcastPlayerConnectionChange looks the entity up again, and later timeout checks
            // read LastStateChangeTicks.
            playerEntity.Set(newComponent);

            // Broadcast state change to all clients
            BroadcastPlayerConnectionChange(playerId, ConnectionState.Connected);

            // Handle reconnection
            if (wasDisconnected)
            {
                _logger.Info("ConnectionLifecycle", $"Player {playerId} reconnected (Previous state: {previousState}, Connections: {connectionCount})");
                // Session restore only happens after a Disconnected, Reconnecting or Timeout
                // state, and it always includes the case where a timed-out player returns.
                RestorePlayerSession(playerId, connectionId);
            }
            else
            {
                _logger.Info("ConnectionLifecycle", $"Player {playerId} connected (Connections: {connectionCount})");
            }

            // Seed SpaceMasterModeState for the new connection from the player's profile.
            if (_services != null)
            {
                SpaceMasterModeState.TrySeedFromProfile(playerId, connectionId, _services);
            }

            // Mark the connection dirty on every connect, reconnects included,
            // so the next HUD update sends the active race once.
            HudActiveRaceSyncSystem.MarkDirty(connectionId);
        }

        /// <summary>
        /// Safety net: walk every PlayerComponent entity that IsHuman and lacks a
        /// ConnectionStatusComponent. When the network service knows a connection
        /// for the player, seed the component as Connected with that connection so
        /// timeout checks operate on a valid state.
        /// </summary>
        private void EnsureConnectionStatusForHumanPlayers(IWorld? tickWorld = null)
        {
            var world = tickWorld ?? _world;

            // Seeds are gathered first and applied after iteration, so the component set is not
            // changed inside ForEach.
            var toSeed = new List<(EntityId id, string connId)>();
            world.ForEach((EntityId id, ref PlayerComponent player) =>
            {
                if (!player.IsHuman) return;
                var entity = world.GetEntity(id);
                if (entity == null) return;
                if (entity.Has<ConnectionStatusComponent>()) return;

                // Probe the player name and its numeric form before giving up
                // and letting Update retry.
                var playerName = (string)player.Name;
                var candidates = new List<string> { playerName };
                // A numeric name is also probed in its canonical form. For example, "007" also
                // tries "7", which matches the numeric comparison used in FindPlayerEntity.
                if (long.TryParse(playerName, out var numericName))
                    candidates.Add(numericName.ToString());

                foreach (var candidate in candidates)
                {
                    var connections = _networkService.GetConnections(candidate);
                    if (connections != null && connections.Length > 0)
                    {
                        // Only the first connection is recorded, and the count is seeded as 1
                        // whatever the actual number of connections is.
                        toSeed.Add((id, connections[0]));
                        break;
                    }
                }
            });

            foreach (var (id, connId) in toSeed)
            {
                // Has is checked again because the world can differ from tickWorld. That also
                // guards against another path having added the component since it was collected.
                var entity = _world.GetEntity(id);
                if (entity == null || entity.Has<ConnectionStatusComponent>()) continue;
                entity.Set(new ConnectionStatusComponent
                {
                    State = ConnectionState.Connected,
                    LastStateChangeTicks = DateTime.UtcNow.Ticks,
                    ActiveConnectionCount = 1,
                    LastConnectionId = (FixedString32)connId
                });
                _logger.Debug("ConnectionLifecycle", $"Seeded ConnectionStatusComponent for player entity {id.Id} (conn={connId}).");
            }
        }

        private void OnPlayerDisconnected(string playerId, string connectionId)
        {
            if (_pendingConnects.TryGetValue(playerId, out var pendingConnectionId)
                && string.Equals(pendingConnectionId, connectionId, StringComparison.Ordinal))
            {
                _pendingConnects.Remove(playerId);
            }

            // Resolve the PlayerComponent entity so we can update (or create)
            // its per-entity ConnectionStatusComponent.
            var playerEntityRef = FindPlayerEntity(playerId);
            if (playerEntityRef == null)
            {
                _logger.Debug("ConnectionLifecycle", $"Player entity not found for {playerId} during disconnect");
                return;
            }

            var currentTimeTicks = DateTime.UtcNow.Ticks;

            // The player stays Connected while other connections remain; only
            // when none are left does the state become Disconnected, which
            // opens the reconnect window evaluated in Update().
            var connections = _networkService.GetConnections(playerId);
            // This reads the network service after the disconnect event, so the closing connection
            // is expected to already be gone from the list.
            var fullyDisconnected = connections == null || connections.Length == 0;

            var newState = fullyDisconnected ? ConnectionState.Disconnected : ConnectionState.Connected;
            var activeCount = fullyDisconnected ? 0 : connections!.Length;
            // When fully disconnected, the id of the connection that just closed is kept.
            // Otherwise the first remaining connection becomes the current one.
            var currentConnectionId = fullyDisconnected ? connectionId : connections![0];

            var newComponent = new ConnectionStatusComponent
            {
                State = newState,
                LastStateChangeTicks = currentTimeTicks,
                ActiveConnectionCount = activeCount,
                LastConnectionId = (FixedString32)currentConnectionId
            };
            playerEntityRef.Set(newComponent);

            // Broadcast the authoritative state change to all clients
            if (fullyDisconnected)
            {
                BroadcastPlayerConnectionChange(playerId, ConnectionState.Disconnected);
                _logger.Info(
                    "ConnectionLifecycle",
                    $"Player {playerId} disconnected. Reconnect window open for {_config.Get<int?>("Multiplayer", "ReconnectWindowSeconds") ?? DefaultReconnectWindowSeconds}s");
            }
            else
            {
                _logger.Info(
                    "ConnectionLifecycle",
                    $"Player {playerId} lost connection {connectionId}. Remaining connections: {activeCount}");
            }
        }

        // ── State Management ──────────────────────────────────────────────────
        private void RestorePlayerSession(string playerId, string connectionId)
        {
            var lobbyStatus = GetLobbyStatus();

            // The restore message goes to the specific connection. The roster replay below goes to
            // the player by id, so it reaches every one of their connections.
            _networkService.SendToConnection(connectionId, "Connection.SessionRestored", new
            {
                PlayerId = playerId,
                LobbyStatus = lobbyStatus.ToString(),
                Timestamp = DateTime.UtcNow.ToString("o")
            });

            // Replay lobby state for reconnected players
            if (lobbyStatus == LobbyStatus.Waiting)
            {
                BroadcastLobbyStateToPlayer(playerId);
            }

            _logger.Info("ConnectionLifecycle", $"Session restored for player {playerId}");
        }

        private void BroadcastPlayerConnectionChange(string playerId, ConnectionState state)
        {
            var playerEntityRef = FindPlayerEntity(playerId);
            if (playerEntityRef == null) return;

            string? username = null;
            // An Id of 0 is sent to clients as a null SlotIndex. This applies when the player has
            // no PlayerLobbyDataComponent or has no faction assigned.
            var slotIndex = EntityId.Invalid;

            if (playerEntityRef.Has<PlayerLobbyDataComponent>())
            {
                var data = playerEntityRef.Get<PlayerLobbyDataComponent>();
                slotIndex = data.AssignedFactionId;
            }

            _networkService.BroadcastEvent("Connection.PlayerStateChanged", new
            {
                PlayerId = playerId,
                Username = username,
                SlotIndex = slotIndex.Id == 0 ? (long?)null : slotIndex.Id,
                State = state.ToString(),
                Timestamp = DateTime.UtcNow.ToString("o")
            });

            _logger.Debug("ConnectionLifecycle", $"Broadcasted {state} state for {playerId}");
        }

        private void BroadcastLobbyStateToPlayer(string playerId)
        {
            // Serialise current lobby roster for the reconnecting player
            var players = new List<object>();
            _world.ForEach((EntityId entityId, ref PlayerLobbyDataComponent data, ref PlayerComponent player) =>
            {
                players.Add(new { Username = (string)player.Name, SlotIndex = data.AssignedFactionId.Id != 0 ? (object?)data.AssignedFactionId.Id : null, IsReady = data.IsReady });
            });

            var slots = new List<object>();
            _world.ForEach((EntityId entityId, ref FactionSlotComponent slot) =>
            {
                slots.Add(new { SlotIndex = slot.SlotIndex, PlayerId = (string)slot.PlayerId, IsAvailable = slot.IsAvailable });
            });

            _networkService.SendToPlayer(playerId, "Lobby.StateUpdated", new { Players = players, Slots = slots });
        }

        private void UpdateConnectionState(string playerId, ConnectionState newState)
        {
            var playerEntityRef = FindPlayerEntity(playerId);
            if (playerEntityRef == null) return;

            if (playerEntityRef.Has<ConnectionStatusComponent>())
            {
                ref var component = ref playerEntityRef.Get<ConnectionStatusComponent>();
                component.State = newState;
                component.LastStateChangeTicks = DateTime.UtcNow.Ticks;
                // Every caller passes Timeout, and no active connections remain at that point. The
                // existing LastConnectionId is kept.
                component.ActiveConnectionCount = 0;
            }
            else
            {
                playerEntityRef.Set(new ConnectionStatusComponent
                {
                    State = newState,
                    LastStateChangeTicks = DateTime.UtcNow.Ticks,
                    ActiveConnectionCount = 0,
                    LastConnectionId = default
                });
            }
        }

        private LobbyStatus GetLobbyStatus()
        {
            // When there is no LobbyStateComponent, the status is Waiting. If there are several,
            // the last one visited wins.
            var status = LobbyStatus.Waiting;
            _world.ForEach((EntityId entityId, ref LobbyStateComponent state) =>
            {
                status = state.Status;
            });
            return status;
        }

        /// <summary>
        /// Locate a PlayerComponent by its <c>Name</c> field, comparing ordinally
        /// first and numerically when both values parse as numbers.
        /// Returns <c>null</c> when no player matches.
        /// </summary>
        private IEntityRef? FindPlayerEntity(string playerId)
        {
            bool found = false;
            EntityId foundId = EntityId.Invalid;
            // Pay the TryParse cost once, outside the callback.
            var lookupIsNumeric = long.TryParse(playerId, out var lookupNumeric);
            _world.ForEach((EntityId id, ref PlayerComponent player) =>
            {
                // ForEach cannot stop early, so once a match is found the remaining callbacks
                // return immediately and the first match is kept.
                if (found) return;
                var name = (string)player.Name;
                if (string.Equals(name, playerId, StringComparison.Ordinal))
                {
                    found = true;
                    foundId = id;
                    return;
                }
                // Numeric matching lets "42" and "042" resolve to the same player. An exact
                // ordinal match still wins only if it is visited first.
                if (lookupIsNumeric && long.TryParse(name, out var playerNumeric)
                    && playerNumeric == lookupNumeric)
                {
                    found = true;
                    foundId = id;
                }
            });

            if (!found)
            {
                return null;
            }
            return _world.GetEntity(foundId);
        }
    }
}
