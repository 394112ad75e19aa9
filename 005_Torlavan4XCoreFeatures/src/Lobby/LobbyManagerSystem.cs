/*
 * Runs the lobby that comes before a game and keeps its state as components in the world, not in
 * fields. Connect and disconnect events and the public command handlers all read the server mode
 * from configuration. In single-player a joining player goes straight to the gameplay view. In
 * multiplayer, players get lobby data, pick factions, toggle ready and start the game, and each
 * change is broadcast to every client as Lobby.StateUpdated. Faction slots are matched to races by
 * the race's position in RaceComponent iteration order, so the code relies on that order being the
 * same across calls.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.Configuration;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Lobby;

/// <summary>
/// Manages the pre-game lobby and faction slot assignment for both SinglePlayer and Multiplayer modes.
/// </summary>
[ModSystem(SystemGroup.Initialization)]
public class LobbyManagerSystem : ISystem
{
    private readonly INetworkService _networkService;
    private readonly IGameLogger _logger;
    private readonly INavigationService _navService;
    private readonly IConfiguration _config;
    private readonly IWorld _world;

    public LobbyManagerSystem(
        INetworkService networkService,
        IGameLogger logger,
        INavigationService navService,
        IConfiguration config,
        IWorld world)
    {
        _networkService = networkService;
        _logger = logger;
        _navService = navService;
        _config = config;
        _world = world;

        // The handlers stay attached for as long as the network service lives; nothing here
        // detaches them.
        _networkService.PlayerConnected += OnPlayerConnected;
        _networkService.PlayerDisconnected += OnPlayerDisconnected;
    }

    /// <summary>
    /// Does nothing per frame; all lobby work happens in the connection handlers and command
    /// methods.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
    }

    #region Player Connection Events

    internal void OnPlayerConnected(string playerId, string connectionId)
    {
        // The status falls back to Waiting when no lobby state entity exists yet, so the first
        // connection always takes the join path.
        var lobbyStatus = GetLobbyStatus();

        if (lobbyStatus == LobbyStatus.InGame)
        {
            // Game already in progress
            _logger.Info("Lobby", $"Player {playerId} connected to ongoing game. Navigating to gameplay.");
            // Late joiners skip the lobby entirely and receive no lobby data or faction slot.
            _navService.NavigateTo(connectionId, "system_view", ViewType.AvaloniaUserControl);
        }
        else
        {
            // Lobby still open
            _logger.Info("Lobby", $"Player {playerId} joined lobby.");
            HandleLobbyJoin(playerId, connectionId);
        }
    }

    private void OnPlayerDisconnected(string playerId, string connectionId)
    {
        _logger.Info("Lobby", $"Player {playerId} disconnected (Connection: {connectionId})");

        // A missing Mode setting means SinglePlayer, and any value other than exactly Multiplayer
        // is handled the same way, so a disconnect there is only logged.
        var mode = _config.Get<string>("Server", "Mode") ?? "SinglePlayer";
        if (mode == "Multiplayer")
        {
            // In multiplayer, release faction only if player has no other active connections
            var connections = _networkService.GetConnections(playerId);
            // A player with two open connections who closes one still has a connection, so the
            // faction stays; only the last disconnect frees it. A null result and an empty array
            // are treated alike.
            if (connections == null || connections.Length == 0)
            {
                ReleaseFactionSlot(playerId);
            }
            // The broadcast goes out even when the slot is kept, so clients still see the
            // disconnect.
            BroadcastLobbyState();
        }
    }

    #endregion

    #region Lobby Join Logic

    internal void HandleLobbyJoin(string playerId, string connectionId)
    {
        // Creates the lobby state entity on the first join so that later status reads and
        // SetLobbyStatus have something to find.
        EnsureLobbyState();

        var mode = _config.Get<string>("Server", "Mode") ?? "SinglePlayer";

        if (mode != "Multiplayer")
        {
            // SinglePlayer: auto-assign all factions to this player
            _logger.Info("Lobby", $"SinglePlayer mode. Auto-assigning all factions to {playerId}.");
            AutoAssignFactions(playerId);
            // Navigate directly to gameplay
            _navService.NavigateTo(connectionId, "system_view", ViewType.AvaloniaUserControl);
        }
        else
        {
            // Multiplayer lobby flow
            var existingPlayer = FindPlayerLobbyData(playerId);
            // ReleaseFactionSlot resets lobby data but never removes it, so a returning player
            // lands here, with faction and ready cleared if all their connections had dropped.
            if (existingPlayer != null)
            {
                // Reconnect: keep faction assignment
                _logger.Info("Lobby", $"Player {playerId} reconnected to lobby.");
                _navService.NavigateTo(connectionId, "lobby", ViewType.AvaloniaUserControl);
            }
            else
            {
                // New player: create lobby data, wait for faction assignment
                CreatePlayerLobbyData(playerId);
                // If CreatePlayerLobbyData found no player entity it added nothing, but this
                // broadcast and the navigation below still happen.
                BroadcastLobbyState();
                _navService.NavigateTo(connectionId, "lobby", ViewType.AvaloniaUserControl);
            }
        }
    }
    
    #endregion

    #region Entity and Component Helpers
    internal void EnsureLobbyState()
    {
        bool found = false;
        // Only presence is checked, so when several state entities exist none is added.
        _world.ForEach((EntityId _, ref LobbyStateComponent __) =>
        {
            found = true;
        });

        if (!found)
        {
            IEntityRef entity = _world.CreateEntity();
            entity.Set(new LobbyStateComponent { Status = LobbyStatus.Waiting });
            _logger.Info("Lobby", "Created lobby state entity.");
        }
    }
    /// <summary>
    /// Needs an entity whose PlayerComponent name equals playerId; the component is set to a fresh
    /// value with no faction and not ready.
    /// </summary>
    internal void CreatePlayerLobbyData(string playerId)
    {
        IEntityRef playerEntity = FindPlayerEntity(playerId);
        if (playerEntity == null)
        {
            _logger.Info("Lobby", $"Player entity not found for {playerId}");
            return;
        }

        playerEntity.Set(new PlayerLobbyDataComponent
        {
            AssignedFactionId = EntityId.Invalid,
            IsReady = false
        });

        _logger.Info("Lobby", $"Created lobby data for player {playerId}");
    }

    /// <summary>
    /// Linear scan in which the player id is matched against the entity's name; if several entities
    /// match, the last one visited is returned.
    /// </summary>
    internal IEntityRef? FindPlayerEntity(string playerId)
    {
        IEntityRef? found = null;
        _world.ForEach(
            (EntityId id, ref PlayerComponent player) =>
            {
                if (player.Name == playerId)
                {
                    found = _world.GetEntity(id);
                }
            });
        return found;
    }

    /// <summary>
    /// Returns the player entity itself, but only when it also carries PlayerLobbyDataComponent,
    /// found by scanning every lobby-data entity for that id.
    /// </summary>
    internal IEntityRef? FindPlayerLobbyData(string playerId)
    {
        IEntityRef? playerEntity = FindPlayerEntity(playerId);
        if (playerEntity == null) return null;

        IEntityRef? found = null;
        _world.ForEach(
            (EntityId id, ref PlayerLobbyDataComponent _) =>
            {
                if (id == playerEntity.Id)
                {
                    found = _world.GetEntity(id);
                }
            });
        return found;
    }

    internal void AutoAssignFactions(string playerId)
    {
        // Defaults to 16 when unset and caps how many slots are created.
        int maxPlayers = _config.Get<int?>("Server", "MaxPlayers") ?? 16;
        // Slots go only to a player with lobby data, so single-player joins, which have none, add
        // no slot entities on every connect.
        var playerEntity = FindPlayerLobbyData(playerId);
        if (playerEntity == null) return;

        // Each slot's index is the race's position in iteration order, the same numbering
        // IsFactionAvailable and UpdateFactionSlotAssignment recompute. For example, with 3 races
        // and MaxPlayers 2, slots 0 and 1 are created, the third race is skipped, and the log
        // reports 2.
        int index = 0;
        _world.ForEach((EntityId raceId, ref RaceComponent _) =>
        {
            // Returning skips only this race; the remaining races are still visited.
            if (index >= maxPlayers) return;

            var slotEntity = _world.CreateEntity();
            slotEntity.Set(new FactionSlotComponent
            {
                SlotIndex = index,
                PlayerId = playerId,
                IsAvailable = false
            });

            // AssignedFactionId is rewritten on each pass, so it ends as the last race given a
            // slot.
            if (playerEntity.Has<PlayerLobbyDataComponent>())
            {
                playerEntity.Get<PlayerLobbyDataComponent>().AssignedFactionId = raceId;
            }

            index++;
        });

        _logger.Info("Lobby", $"Auto-assigned {index} factions to player {playerId}");
    }

    internal void ReleaseFactionSlot(string playerId)
    {
        // Every slot held by this player loses its FactionSlotComponent. It then drops out of
        // broadcasts and availability checks instead of being marked available.
        _world.ForEach((EntityId slotId, ref FactionSlotComponent slot) =>
        {
            if (slot.PlayerId == playerId)
            {
                _world.GetEntity(slotId)?.Remove<FactionSlotComponent>();
                _logger.Info("Lobby", $"Released faction slot {slot.SlotIndex} for player {playerId}");
            }
        });

        // Lobby data is kept but reset, which is what lets HandleLobbyJoin treat a later join as a
        // reconnect.
        var playerEntity = FindPlayerEntity(playerId);
        if (playerEntity != null && playerEntity.Has<PlayerLobbyDataComponent>())
        {
            ref var data = ref playerEntity.Get<PlayerLobbyDataComponent>();
            data.AssignedFactionId = EntityId.Invalid;
            data.IsReady = false;
        }
    }

    /// <summary>
    /// Waiting is returned when no state entity exists; with several, the last one visited wins.
    /// </summary>
    internal LobbyStatus GetLobbyStatus()
    {
        LobbyStatus status = LobbyStatus.Waiting;
        _world.ForEach((EntityId _, ref LobbyStateComponent state) =>
        {
            status = state.Status;
        });
        return status;
    }

    internal void BroadcastLobbyState()
    {
        var players = new List<object>();
        var slots = new List<object>();

        // Only entities that have both lobby data and a PlayerComponent are listed as players.
        _world.ForEach((EntityId _, ref PlayerLobbyDataComponent data, ref PlayerComponent player) =>
        {
            // An assigned faction id of 0 is sent to clients as null.
            players.Add(new
            {
                Id = (string)player.Name,
                FactionId = data.AssignedFactionId.Id != 0 ? (object)data.AssignedFactionId.Id : null,
                IsReady = data.IsReady
            });
        });

        _world.ForEach((EntityId _, ref FactionSlotComponent slot) =>
        {
            slots.Add(new
            {
                Index = slot.SlotIndex,
                PlayerId = (string)slot.PlayerId,
                IsAvailable = slot.IsAvailable
            });
        });

        _networkService.BroadcastEvent("Lobby.StateUpdated", new
        {
            Players = players,
            Slots = slots
        });
        
        _logger.Debug("Lobby", $"Broadcasted lobby state to {players.Count} players, {slots.Count} slots");
    }
    #endregion

    #region Public Command Methods

    /// <summary>
    /// Join lobby command handler.
    /// </summary>
    public void HandleJoinLobbyCommand(string playerId, string connectionId, object payload)
    {
        _logger.Info("Lobby", $"Player {playerId} requested to join lobby.");
        // The payload is ignored; this runs the same path as a fresh connection.
        HandleLobbyJoin(playerId, connectionId);
    }


    /// <summary>
    /// Assign faction command handler.
    /// </summary>
    public void HandleAssignFactionCommand(string playerId, string connectionId, object payload)
    {
        // Any payload without a decimal string under factionId returns silently, with no log and
        // no broadcast. For example, factionId "42" parses to 42 and becomes EntityId(42, 0);
        // values beyond int range are narrowed by the cast.
        if (payload is not Dictionary<string, object> dict) return;
        if (!dict.TryGetValue("factionId", out var fIdObj) || fIdObj is not string fIdStr) return;
        if (!long.TryParse(fIdStr, out var factionIdValue)) return;
        var mode = _config.Get<string>("Server", "Mode") ?? "SinglePlayer";

        if (mode != "Multiplayer")
        {
            _logger.Info("Lobby", "Faction assignment ignored in SinglePlayer mode.");
            return;
        }

        IEntityRef? playerEntity = FindPlayerEntity(playerId);
        if (playerEntity == null) return;

        if (!playerEntity.Has<PlayerLobbyDataComponent>()) return;
        {
            ref PlayerLobbyDataComponent lobbyData = ref playerEntity.Get<PlayerLobbyDataComponent>(); 
            var factionId = new EntityId((int)factionIdValue, 0);

            // Availability is checked before anything is written, so a refused request changes no
            // state.
            if (!IsFactionAvailable(factionId))
            {
                _logger.Info("Lobby", $"Faction {factionIdValue} is not available for player {playerId}");
                return;
            }

            // Writes through the ref into the stored component.
            lobbyData.AssignedFactionId = factionId;

            // Only a slot whose index equals the race's position is updated. If no such slot
            // exists, the player's AssignedFactionId is still set.
            UpdateFactionSlotAssignment(factionId, playerId);

            BroadcastLobbyState();

            _logger.Info("Lobby", $"Player {playerId} assigned to faction {factionIdValue}");
        }
    }

    /// <summary>
    /// Maps the faction id to its race position and reports it taken if a slot at that index is
    /// unavailable and has a player. For example, with races A, B, C and factionId B, the index is
    /// 1. An id that is not a race leaves the index at -1, which matches no slot, so it reports
    /// available.
    /// </summary>
    public bool IsFactionAvailable(EntityId factionId)
    {
        int factionIndex = -1;
        int index = 0;
        _world.ForEach((EntityId raceId, ref RaceComponent _) =>
        {
            if (raceId == factionId) factionIndex = index;
            index++;
        });

        bool available = true;
        _world.ForEach((EntityId _, ref FactionSlotComponent slot) =>
        {
            if (slot.SlotIndex == factionIndex && !slot.IsAvailable && slot.PlayerId != "")
            {
                available = false;
            }
        });
        return available;
    }

    public void UpdateFactionSlotAssignment(EntityId factionId, string playerId)
    {
        // Find the slot index for that faction
        int index = 0;
        // Recomputes the race's position the same way AutoAssignFactions numbered the slots.
        _world.ForEach((EntityId raceId, ref RaceComponent _) =>
        {
            if (raceId == factionId)
            {
                // Update corresponding slot
                _world.ForEach((EntityId slotId, ref FactionSlotComponent slot) =>
                {
                    if (slot.SlotIndex == index)
                    {
                        var slotEntity = _world.GetEntity(slotId);
                        if (slotEntity != null)
                        {
                            // The slot is copied, edited and written back with Set instead of
                            // being changed through the ref.
                            var newSlot = slot;
                            newSlot.PlayerId = playerId;
                            newSlot.IsAvailable = false;
                            slotEntity.Set(newSlot);
                        }
                    }
                });
                // Returning ends only this callback. The index stops increasing, and later races
                // cannot match factionId.
                return;
            }
            index++;
        });
    }


    /// <summary>
    /// Ready toggle command handler.
    /// </summary>
    public void HandleReadyToggleCommand(string playerId, string connectionId, object payload)
    {
        var playerEntity = FindPlayerEntity(playerId);
        if (playerEntity == null) return;

        if (!playerEntity.Has<PlayerLobbyDataComponent>()) return;
        ref var data = ref playerEntity.Get<PlayerLobbyDataComponent>();

        // Each command flips the flag, so sending it twice restores the original value.
        data.IsReady = !data.IsReady;

        BroadcastLobbyState();

        _logger.Info("Lobby", $"Player {playerId} is {(data.IsReady ? "ready" : "not ready")}");
    }


    /// <summary>
    /// Start game command handler.
    /// </summary>
    public void HandleStartGameCommand(string playerId, string connectionId, object payload)
    {
        // Check if game already started
        var currentStatus = GetLobbyStatus();
        if (currentStatus == LobbyStatus.InGame)
        {
            _logger.Info("Lobby", "Game already in progress. Ignoring start request.");
            return;
        }

        // Check if at least one player has assigned faction and all ready
        bool allReady = true;
        int assignedCount = 0;

        // Only players with lobby data are counted. For example, one player assigned and ready
        // plus one unassigned but ready gives assignedCount 1 and allReady true, so the game
        // starts.
        _world.ForEach((EntityId playerId, ref PlayerLobbyDataComponent data) =>
        {
            if (!data.IsReady) allReady = false;
            if (data.AssignedFactionId.Id != 0) assignedCount++;
        });

        if (assignedCount == 0)
        {
            _logger.Info("Lobby", "No players assigned factions. Cannot start game.");
            return;
        }

        if (!allReady)
        {
            _logger.Info("Lobby", "Not all players ready. Cannot start game.");
            return;
        }

        // Update lobby state to InGame
        SetLobbyStatus(LobbyStatus.InGame);

        // Transition all connected player connections to gameplay
        var playerConnections = GetAllPlayerConnections();
        // Each distinct connection of a lobby player is moved to gameplay.
        foreach (var connId in playerConnections)
        {
            _navService.NavigateTo(connId, "system_view", ViewType.AvaloniaUserControl);
        }

        _logger.Info("Lobby", "Game started. Transitioned all players to gameplay.");
    }

    /// <summary>
    /// Updates every lobby state entity; if none exists, nothing changes.
    /// </summary>
    private void SetLobbyStatus(LobbyStatus status)
    {
        _world.ForEach((EntityId id, ref LobbyStateComponent state) =>
        {
            var entity = _world.GetEntity(id);
            if (entity != null)
            {
                var newState = state;
                newState.Status = status;
                entity.Set(newState);
            }
        });
    }

    private string[] GetAllPlayerConnections()
    {
        // The HashSet drops duplicate connection ids, and only players with lobby data contribute.
        var connectionSet = new HashSet<string>();
        _world.ForEach((EntityId _, ref PlayerLobbyDataComponent __, ref PlayerComponent player) =>
        {
            if (player.Name == "") return;
            var connections = _networkService.GetConnections(player.Name);
            if (connections is not null)
                foreach (var c in connections) connectionSet.Add(c);
        });
        return System.Linq.Enumerable.ToArray(connectionSet);
    }
    #endregion
}
