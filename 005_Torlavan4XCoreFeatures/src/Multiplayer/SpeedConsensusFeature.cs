/*
 * Keeps the game's time scale at the lowest speed that any player with a stored request has asked
 * for, unless a SpaceMaster has locked it. Three commands (request, force, release) write either a
 * player's SpeedRequestComponent or the lock fields on a shared consensus entity. Each then
 * recomputes the speed, sets IGameLoop.TimeScale, updates the consensus entity, broadcasts
 * Time.SpeedChanged and pushes HUD patches. Disconnects arrive through a network event and are
 * only queued under a lock; a registered system drains that queue on update and removes the
 * requests. A second system re-sends the HUD state from the consensus entity at most once per
 * second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Multiplayer;

/// <summary>
/// Manages time speed consensus across multiple players in multiplayer games.
/// Game speed is always set to the MINIMUM of all player requests.
/// </summary>
[Feature("torlavan4x.core.speed_consensus")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class SpeedConsensusFeature : IFeature
{
    /// <summary>
    /// Guards both _pendingDisconnectedPlayers and _hasPendingDisconnects. OnPlayerDisconnected
    /// writes them and PendingDisconnectCleanupSystem drains them, and both sides take this lock.
    /// </summary>
    private readonly object _disconnectLock = new();
    /// <summary>
    /// A set, so a player who drops several connections before the next drain is queued once. The
    /// ordinal comparison matches the ordinal == used when requests are removed.
    /// </summary>
    private readonly HashSet<string> _pendingDisconnectedPlayers = new(StringComparer.Ordinal);
    /// <summary>
    /// Speed presets shown on the HUD, each paired with its UI element id. Their order sets the
    /// order of the badge and class actions. Speeds not in this table get no badge or highlight.
    /// Matching uses NearlyEquals, so 30.00005 still resolves to hud_speed_30.
    /// </summary>
    private static readonly (double Speed, string ItemId)[] HudSpeedItems =
    [
        (0d, "hud_speed_0"),
        (1d, "hud_speed_1"),
        (5d, "hud_speed_5"),
        (30d, "hud_speed_30"),
        (120d, "hud_speed_120"),
        (300d, "hud_speed_300"),
        (1200d, "hud_speed_1200"),
        (3600d, "hud_speed_3600"),
        (10800d, "hud_speed_10800"),
        (28800d, "hud_speed_28800"),
        (86400d, "hud_speed_86400"),
        (432000d, "hud_speed_432000"),
        (2592000d, "hud_speed_2592000")
    ];

    /// <summary>
    /// Applies queued disconnects on the world during Update, not inside the network event handler.
    /// </summary>
    private sealed class PendingDisconnectCleanupSystem : ISystem
    {
        private readonly SpeedConsensusFeature _feature;

        public PendingDisconnectCleanupSystem(SpeedConsensusFeature feature)
        {
            _feature = feature;
        }

        public void Update(IWorld world, GameTime time)
        {
            // A null context means OnEnable has not run or OnDisable has cleared it, and the
            // system then does nothing.
            var context = _feature._context;
            if (context == null)
            {
                return;
            }

            List<string>? pending = null;
            // Copies and clears the queue under the lock, then works outside it. A disconnect that
            // arrives during removal is queued for the next update instead of waiting on this
            // work.
            lock (_feature._disconnectLock)
            {
                if (!_feature._hasPendingDisconnects)
                {
                    return;
                }

                pending = new List<string>(_feature._pendingDisconnectedPlayers);
                _feature._pendingDisconnectedPlayers.Clear();
                _feature._hasPendingDisconnects = false;
            }

            if (pending == null || pending.Count == 0)
            {
                return;
            }

            foreach (var playerId in pending)
            {
                // A player who came back before the removal ran keeps their request.
                if (_feature._networkService?.GetConnections(playerId) is { Length: > 0 }) continue;
                // Removes every SpeedRequestComponent that carries this player id; the entities
                // themselves remain.
                _feature.RemovePlayerSpeedRequest(context, playerId);
            }

            // Skip consensus recalculation when speed is locked
            if (IsSpeedLocked(context.World))
            {
                // The requests above are removed even while locked, so a later release
                // recalculates from the reduced set.
                return;
            }

            // If the leaving player held the lowest request, the speed rises. For example,
            // requests of 5 and 30 where the player at 5 leaves give 30. With no requests left the
            // result is 0.
            var newMinimumSpeed = _feature.CalculateMinimumSpeed(context.World);

            // The loop is a service, as the command handlers find it; the world is not one.
            var gameLoop = (context as IFeatureServiceContext)?.Services?.GetService(typeof(IGameLoop)) as IGameLoop;
            // Without a loop service the time scale is left unchanged, but the entity, broadcast
            // and HUD are still updated.
            if (gameLoop != null)
            {
                _feature.SetGameLoopSpeed(gameLoop, newMinimumSpeed);
            }

            // The count is the number of entities with a SpeedRequestComponent, not the number of
            // connections.
            _feature.UpdateConsensusEntity(context.World, newMinimumSpeed, _feature.CountActivePlayers(context.World));

            // The broadcast is skipped when no network service was captured at enable time.
            var network = _feature._networkService;
            if (network != null)
            {
                _feature.BroadcastSpeedChange(
                    network,
                    context.World,
                    newMinimumSpeed,
                    _feature.CountActivePlayers(context.World));
            }

            // Refreshes the HUD now instead of waiting for the next one-second tick of
            // HudConsensusUiSyncSystem.
            _feature.TryUpdateHudConsensusUi(context, newMinimumSpeed);
        }
    }

    /// <summary>
    /// Re-sends the HUD state built from the stored consensus speed, at most once per second of
    /// GameTime.TotalTime.
    /// </summary>
    private sealed class HudConsensusUiSyncSystem : ISystem
    {
        private readonly SpeedConsensusFeature _feature;
        /// <summary>
        /// TotalTime at which the next refresh is due. It starts at 0, so the first update
        /// refreshes.
        /// </summary>
        private double _nextSyncAt;

        public HudConsensusUiSyncSystem(SpeedConsensusFeature feature)
        {
            _feature = feature;
            _nextSyncAt = 0;
        }

        public void Update(IWorld world, GameTime time)
        {
            var context = _feature._context;
            if (context == null)
            {
                return;
            }

            // For example, a sync at TotalTime 10.2 sets the next one to 11.2, so updates at 10.5
            // and 11.0 are skipped.
            if (time.TotalTime < _nextSyncAt)
            {
                return;
            }

            _nextSyncAt = time.TotalTime + 1.0; // UI only needs coarse refresh.

            double effectiveSpeed = 0;
            // The lookup creates the entity when none exists, so the fallback of 0 applies only if
            // no entity is returned.
            var consensusEntity = _feature.GetSpeedConsensusEntity(world);
            if (consensusEntity != null)
            {
                var consensus = consensusEntity.Get<SpeedConsensusComponent>();
                effectiveSpeed = consensus.CurrentSpeed;
            }

            // While a lock is active, TryUpdateHudConsensusUi shows the lock speed instead of this
            // value.
            _feature.TryUpdateHudConsensusUi(context, effectiveSpeed);
        }
    }

    /// <summary>
    /// Set by OnEnable and cleared by OnDisable; both nested systems read it to decide whether to
    /// act.
    /// </summary>
    private IFeatureContext? _context;
    /// <summary>
    /// Kept so the instance that PlayerDisconnected was subscribed on is the one unsubscribed later
    /// and queried for connections.
    /// </summary>
    private INetworkService? _networkService;
    /// <summary>
    /// Set when a player is queued; read and reset only under _disconnectLock.
    /// </summary>
    private bool _hasPendingDisconnects;

    /// <summary>
    /// _context is stored first because the systems and the disconnect handler read it. The
    /// consensus entity is created before the handlers and systems, so lock checks find it. The
    /// last call pushes the initial HUD state at speed 0.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        _context = context;
        context.Logger.Debug("SpeedConsensus", "SpeedConsensusFeature enabled.");

        RegisterComponents(context);
        InitializeSpeedConsensusEntity(context);
        RegisterCommandHandlers(context);
        SetupPlayerDisconnectHandler(context);
        context.RegisterSystem(new HudConsensusUiSyncSystem(this));
        context.RegisterSystem(new PendingDisconnectCleanupSystem(this));
        TryUpdateHudConsensusUi(context, 0);
    }

    /// <summary>
    /// Unsubscribes before clearing _networkService, because the cleanup reads that field. The
    /// registered systems see a null _context and return early.
    /// </summary>
    public void OnDisable()
    {
        CleanupPlayerDisconnectHandler();
        _context = null;
        _networkService = null;
    }

    private void RegisterComponents(IFeatureContext context)
    {
        context.RegisterComponent<SpeedRequestComponent>("core.speed_request");
        context.RegisterComponent<SpeedConsensusComponent>("core.speed_consensus");
    }

    private void RegisterCommandHandlers(IFeatureContext context)
    {
        // In single player, or when Multiplayer:Enabled is false, none of the three commands is
        // registered. The disconnect handler and the HUD updates check the same condition.
        if (!IsMultiplayerConsensusUiEnabled(context))
        {
            return;
        }

        // The lambdas capture the enable-time feature context and pair it with each command's own
        // CommandContext.
        context.CommandDispatcher.Register(
            "core.request_speed",
            (ctx, payload) => HandleRequestSpeed(context, ctx, payload));
        context.CommandDispatcher.Register(
            "core.force_speed",
            (ctx, payload) => HandleForceSpeed(context, ctx, payload)
        );
        context.CommandDispatcher.Register(
            "core.release_speed",
            (ctx, payload) => HandleReleaseSpeed(context, ctx, payload)
        );
    }

    /// <summary>
    /// Reads the player's roles from the stored profile, blocking on the async lookup. It returns
    /// false when no persistence service is registered or the lookup throws, so a failed lookup
    /// denies SpaceMaster rights.
    /// </summary>
    private static bool TryGetRolesFromProfile(CommandContext ctx, out PlayerRole roles)
    {
        roles = default;

        if (ctx.Services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
        {
            return false;
        }

        try
        {
            // GetAwaiter().GetResult() blocks until the profile is loaded and rethrows the task's
            // exception directly; the catch below turns it into false.
            var profile = persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            roles = profile.Roles;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSpaceMaster(CommandContext ctx)
    {
        if (!TryGetRolesFromProfile(ctx, out var roles))
        {
            return false;
        }

        // Roles form a flag set, so a player holding other roles as well still passes.
        return roles.HasFlag(PlayerRole.SpaceMaster);
    }

    private void SetupPlayerDisconnectHandler(IFeatureContext context)
    {
        // Stored so that CleanupPlayerDisconnectHandler unsubscribes from the same instance.
        _networkService = context.Network;
        if (_networkService != null)
        {
            _networkService.PlayerDisconnected += OnPlayerDisconnected;
        }
    }

    private void CleanupPlayerDisconnectHandler()
    {
        var network = _networkService;
        if (network != null)
        {
            network.PlayerDisconnected -= OnPlayerDisconnected;
        }
    }

    private void HandleRequestSpeed(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // While locked, a request is dropped without being stored, so the player must request
        // again after release.
        if (IsSpeedLocked(featureContext.World))
        {
            return;
        }

        var playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            featureContext.Logger.Warn("SpeedConsensus", "Speed request attempted without player ID");
            return;
        }

        // ParseSpeedPayload returns 0 for null or unreadable payloads, so only negative values are
        // rejected. A payload of "fast" becomes a request for speed 0.
        var requestedSpeed = ParseSpeedPayload(payload);
        if (requestedSpeed < 0)
        {
            featureContext.Logger.Warn("SpeedConsensus", $"Invalid speed request from player {playerId}: {requestedSpeed}");
            return;
        }

        // The request is stored before recalculating so that the minimum includes it.
        UpdatePlayerSpeedRequest(featureContext, ctx, playerId, requestedSpeed);
        featureContext.Logger.Info("SpeedConsensus", $"HandleRequestSpeed player={playerId} requested={requestedSpeed}");
        RecalculateAndBroadcastConsensus(featureContext, ctx);
    }

    private void HandleForceSpeed(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            featureContext.Logger.Warn(
                "SpeedConsensus",
                $"Player {ctx.PlayerId} attempted to force speed without SpaceMaster role");
            return;
        }

        // A missing loop is only logged. The lock is still recorded and broadcast; only TimeScale
        // stays unchanged.
        var gameLoop = ctx.Services.GetService(typeof(IGameLoop)) as IGameLoop;
        if (gameLoop == null)
        {
            featureContext.Logger.Warn("SpeedConsensus", "GameLoop service not available for force speed");
        }

        // The same parsing rules apply, so an unreadable payload forces speed 0.
        var forcedSpeed = ParseSpeedPayload(payload);
        if (forcedSpeed < 0)
        {
            featureContext.Logger.Warn("SpeedConsensus", $"Invalid forced speed from player {ctx.PlayerId}: {forcedSpeed}");
            return;
        }

        if (gameLoop != null)
        {
            SetGameLoopSpeed(gameLoop, forcedSpeed);
        }
        // The lock is written before the entity update, broadcast and HUD refresh, because those
        // read the lock flag and the locker id from the world.
        SetSpeedLockState(featureContext.World, true, forcedSpeed, ctx.PlayerId);
        // The player count still reflects stored requests, which are kept during a lock.
        UpdateConsensusEntity(featureContext.World, forcedSpeed, CountActivePlayers(featureContext.World));
        BroadcastSpeedChange(featureContext.Network, featureContext.World, forcedSpeed, CountActivePlayers(featureContext.World));
        TryUpdateHudConsensusUi(featureContext, forcedSpeed);

        featureContext.Logger.Info(
            "SpeedConsensus",
            $"Space Master override enabled by {ctx.PlayerId}: forced speed {forcedSpeed}x");
    }

    /// <summary>
    /// Ignores the payload. Clears the lock and returns to the minimum of the stored requests:
    /// requests of 30 and 120 give 30, and no requests give 0.
    /// </summary>
    private void HandleReleaseSpeed(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (!IsSpaceMaster(ctx))
        {
            featureContext.Logger.Warn(
                "SpeedConsensus",
                $"Player {ctx.PlayerId} attempted to release speed lock without SpaceMaster role");
            return;
        }

        var gameLoop = ctx.Services.GetService(typeof(IGameLoop)) as IGameLoop;
        if (gameLoop == null)
        {
            featureContext.Logger.Warn("SpeedConsensus", "GameLoop service not available for release speed");
        }

        // Unlocking first makes IsSpeedLocked false for the broadcast and the HUD patches below.
        SetSpeedLockState(featureContext.World, false, 0, string.Empty);

        // Recalculate minimum when releasing
        var newMinimumSpeed = CalculateMinimumSpeed(featureContext.World);
        if (gameLoop != null)
        {
            SetGameLoopSpeed(gameLoop, newMinimumSpeed);
        }
        UpdateConsensusEntity(featureContext.World, newMinimumSpeed, CountActivePlayers(featureContext.World));
        BroadcastSpeedChange(featureContext.Network, featureContext.World, newMinimumSpeed, CountActivePlayers(featureContext.World));
        TryUpdateHudConsensusUi(featureContext, newMinimumSpeed);

        featureContext.Logger.Info(
            "SpeedConsensus",
            $"Space Master override released by {ctx.PlayerId}; returned to consensus speed {newMinimumSpeed}x");
    }

    /// <summary>
    /// Accepts a JSON number, a numeric JSON string, or an object with a numeric or numeric-string
    /// "value" or "factor" property. Every other input yields 0.
    /// </summary>
    private double ParseSpeedPayload(object? payload)
    {
        if (payload == null)
        {
            return 0;
        }

        // Check for JsonElement first (System.Text.Json deserialization)
        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                return element.GetDouble();
            }
            if (element.ValueKind == JsonValueKind.String &&
                double.TryParse(element.GetString(), out var stringValue))
            {
                return stringValue;
            }

            // "value" is checked before "factor", so {"value": 5, "factor": 30} gives 5. A
            // non-numeric "value" falls through to "factor".
            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("value", out var valueElement))
                {
                    if (valueElement.ValueKind == JsonValueKind.Number)
                    {
                        return valueElement.GetDouble();
                    }
                    if (valueElement.ValueKind == JsonValueKind.String &&
                        double.TryParse(valueElement.GetString(), out var valueString))
                    {
                        return valueString;
                    }
                }

                if (element.TryGetProperty("factor", out var factorElement))
                {
                    if (factorElement.ValueKind == JsonValueKind.Number)
                    {
                        return factorElement.GetDouble();
                    }
                    if (factorElement.ValueKind == JsonValueKind.String &&
                        double.TryParse(factorElement.GetString(), out var factorString))
                    {
                        return factorString;
                    }
                }
            }

            // Arrays, booleans, JSON null and unparsable strings all end here.
            return 0; // Unknown JSON format
        }

        // Fallback for direct deserialization
        return payload switch
        {
            string s when double.TryParse(s, out var d) => d,
            _ => 0
        };
    }

    /// <summary>
    /// Stores or replaces the player's request on the entity whose SpeedRequestComponent carries
    /// the player id.
    /// </summary>
    private void UpdatePlayerSpeedRequest(IFeatureContext context, CommandContext ctx, string playerId, double speed)
    {
        var world = context.World;

        // Find or create player entity with speed request
        var playerEntity = FindPlayerEntity(world, playerId) ?? world.CreateEntity();

        // Ensure entity has speed request component
        var speedRequest = playerEntity.Has<SpeedRequestComponent>()
            ? playerEntity.Get<SpeedRequestComponent>()
            : new SpeedRequestComponent { PlayerId = (FixedString32)playerId };

        speedRequest.PlayerId = (FixedString32)playerId;
        speedRequest.RequestedSpeed = speed;
        // UTC ticks; the consensus calculation in this class does not read this value.
        speedRequest.RequestTimestamp = DateTime.UtcNow.Ticks;

        playerEntity.Set(speedRequest);

        context.Logger.Info("SpeedConsensus", $"Player {playerId} requested speed {speed}x");
    }

    private void RecalculateAndBroadcastConsensus(IFeatureContext context, CommandContext ctx)
    {
        var gameLoop = ctx.Services.GetService(typeof(IGameLoop)) as IGameLoop;
        if (gameLoop == null)
        {
            context.Logger.Warn("SpeedConsensus", "GameLoop service not available for speed control");
        }

        // While locked, nothing is applied. A request stored before the lock counts again once the
        // lock is released.
        if (IsSpeedLocked(context.World))
        {
            return;
        }

        // Calculate minimum speed across all players
        var minimumSpeed = CalculateMinimumSpeed(context.World);

        context.Logger.Info("SpeedConsensus", $"Recalculate consensus minimumSpeed={minimumSpeed} locked={IsSpeedLocked(context.World)}");

        // Update time system to use minimum speed
        if (gameLoop != null)
        {
            SetGameLoopSpeed(gameLoop, minimumSpeed);
        }

        // Update consensus entity
        UpdateConsensusEntity(context.World, minimumSpeed, CountActivePlayers(context.World));

        // Broadcast to all players
        BroadcastSpeedChange(context.Network, context.World, minimumSpeed, CountActivePlayers(context.World));

        TryUpdateHudConsensusUi(context, minimumSpeed);
    }

    /// <summary>
    /// Returns the lowest RequestedSpeed across all requests, or 0 when there are none. Requests of
    /// 5, 30 and 120 give 5, and a single request of 0 makes the result 0.
    /// </summary>
    private double CalculateMinimumSpeed(IWorld world)
    {
        // MaxValue lets the first request always replace the start value. hasRequests tells an
        // empty world apart from real requests.
        double minimumSpeed = double.MaxValue;
        bool hasRequests = false;

        world.ForEach<SpeedRequestComponent>((EntityId id, ref SpeedRequestComponent request) =>
        {
            hasRequests = true;
            if (request.RequestedSpeed < minimumSpeed)
            {
                minimumSpeed = request.RequestedSpeed;
            }
        });

        return hasRequests ? minimumSpeed : 0;
    }

    /// <summary>
    /// Counts entities holding a request, whether or not their player is still connected.
    /// </summary>
    private int CountActivePlayers(IWorld world)
    {
        var count = 0;
        world.ForEach<SpeedRequestComponent>((EntityId _, ref SpeedRequestComponent _) =>
        {
            count++;
        });
        return count;
    }

    private void SetGameLoopSpeed(IGameLoop gameLoop, double speed)
    {
        gameLoop.TimeScale = speed;
    }

    /// <summary>
    /// Writes the same value to CurrentSpeed and MinimumSpeed, including a forced speed while
    /// locked. The lock fields are left untouched.
    /// </summary>
    private void UpdateConsensusEntity(IWorld world, double speed, int playerCount)
    {
        var consensusEntity = GetSpeedConsensusEntity(world);
        if (consensusEntity == null) return;

        var consensus = consensusEntity.Get<SpeedConsensusComponent>();
        consensus.CurrentSpeed = speed;
        consensus.MinimumSpeed = speed;
        consensus.ActivePlayerCount = playerCount;
        consensus.LastUpdateTimestamp = DateTime.UtcNow.Ticks;

        consensusEntity.Set(consensus);
    }

    /// <summary>
    /// Reads the lock state from the world at call time, so callers must write the lock state
    /// before broadcasting.
    /// </summary>
    private void BroadcastSpeedChange(INetworkService network, IWorld world, double speed, int playerCount)
    {
        var locked = IsSpeedLocked(world);
        // Returns LockedByPlayerId, or OverrideByPlayerId when that is blank.
        var lockedBy = GetLockedByPlayerId(world);

        var speedChange = new
        {
            CurrentSpeed = speed,
            ActivePlayerCount = playerCount,
            LastUpdateTimestamp = DateTime.UtcNow.Ticks,
            IsSpeedLocked = locked,
            LockedByPlayerId = lockedBy
        };

        network.BroadcastEvent("Time.SpeedChanged", speedChange);
    }

    private IEntityRef? GetSpeedConsensusEntity(IWorld world) => GetSpeedConsensusEntityStatic(world);

    /// <summary>
    /// Creates the entity unlocked at speed 0, without checking for an existing one. Lookups use
    /// whichever consensus entity ForEach visits first.
    /// </summary>
    private void InitializeSpeedConsensusEntity(IFeatureContext context)
    {
        var entity = context.World.CreateEntity();
        entity.Set(new SpeedConsensusComponent
        {
            CurrentSpeed = 0,
            MinimumSpeed = 0,
            ActivePlayerCount = 0,
            LastUpdateTimestamp = DateTime.UtcNow.Ticks,
            IsSpeedLocked = false,
            LockedByPlayerId = (FixedString32)"",
            IsSpaceMasterOverrideActive = false,
            OverrideSpeed = 0,
            OverrideByPlayerId = (FixedString32)"",
            OverrideTimestamp = 0
        });

        context.Logger.Debug("SpeedConsensus", "Speed consensus entity initialized");
    }

    /// <summary>
    /// Runs from the network event and only queues the player; PendingDisconnectCleanupSystem makes
    /// the world changes.
    /// </summary>
    private void OnPlayerDisconnected(string playerId, string connectionId)
    {
        // Single Player's speed is TimeControlFeature's, so a client leaving there changes nothing.
        if (_context == null || !IsMultiplayerConsensusUiEnabled(_context))
        {
            return;
        }

        lock (_disconnectLock)
        {
            // A player still connected on another connection keeps their request, as the lobby
            // keeps their slot.
            if (string.IsNullOrWhiteSpace(playerId) || _networkService?.GetConnections(playerId) is { Length: > 0 })
            {
                return;
            }

            _pendingDisconnectedPlayers.Add(playerId);
            _hasPendingDisconnects = true;
        }
    }

    /// <summary>
    /// Either flag counts as locked; SetSpeedLockState always sets both together.
    /// </summary>
    private static bool IsSpeedLocked(IWorld world)
    {
        var consensusEntity = GetSpeedConsensusEntityStatic(world);
        return consensusEntity != null && (
            consensusEntity.Get<SpeedConsensusComponent>().IsSpeedLocked ||
            consensusEntity.Get<SpeedConsensusComponent>().IsSpaceMasterOverrideActive);
    }

    /// <summary>
    /// OverrideSpeed is 0 when unlocked, and so is the result when no entity is returned.
    /// </summary>
    private static double GetLockedSpeed(IWorld world)
    {
        var consensusEntity = GetSpeedConsensusEntityStatic(world);
        return consensusEntity?.Get<SpeedConsensusComponent>().OverrideSpeed ?? 0;
    }

    /// <summary>
    /// SetSpeedLockState writes the same id to both fields, so the fallback matters only if they
    /// differ.
    /// </summary>
    private static string GetLockedByPlayerId(IWorld world)
    {
        var consensusEntity = GetSpeedConsensusEntityStatic(world);
        if (consensusEntity == null)
        {
            return string.Empty;
        }

        var consensus = consensusEntity.Get<SpeedConsensusComponent>();
        var lockedById = consensus.LockedByPlayerId.ToString();
        if (!string.IsNullOrWhiteSpace(lockedById))
        {
            return lockedById;
        }

        return consensus.OverrideByPlayerId.ToString();
    }

    /// <summary>
    /// Returns the first consensus entity found, or creates one with a default component, which is
    /// unlocked at speed 0. Even read-only callers such as IsSpeedLocked can therefore create the
    /// entity.
    /// </summary>
    private static IEntityRef? GetSpeedConsensusEntityStatic(IWorld world)
    {
        EntityId? foundId = null;
        world.ForEach<SpeedConsensusComponent>((EntityId id, ref SpeedConsensusComponent _) =>
        {
            // ??= keeps the first id visited and ignores later ones.
            foundId ??= id;
        });
        if (foundId != null)
            return world.GetEntity(foundId.Value);

        // A new game or a load clears the world, and with it the entity OnEnable made, so it is
        // made again here, unlocked, for the lock and the consensus to be kept on.
        var entity = world.CreateEntity();
        entity.Set(new SpeedConsensusComponent());
        return entity;
    }

    /// <summary>
    /// Both lock flags and both id fields change together. Unlocking resets the speed to 0, the ids
    /// to empty and the timestamp to 0.
    /// </summary>
    private static void SetSpeedLockState(
        IWorld world,
        bool isLocked,
        double lockedSpeed,
        string lockedByPlayerId)
    {
        var consensusEntity = GetSpeedConsensusEntityStatic(world);
        if (consensusEntity == null) return;

        var consensus = consensusEntity.Get<SpeedConsensusComponent>();
        consensus.IsSpeedLocked = isLocked;
        consensus.LockedByPlayerId = (FixedString32)(isLocked ? lockedByPlayerId : "");
        consensus.IsSpaceMasterOverrideActive = isLocked;
        consensus.OverrideSpeed = isLocked ? lockedSpeed : 0;
        consensus.OverrideByPlayerId = (FixedString32)(isLocked ? lockedByPlayerId : "");
        consensus.OverrideTimestamp = isLocked ? DateTime.UtcNow.Ticks : 0;
        consensusEntity.Set(consensus);
    }

    /// <summary>
    /// A Mode of "SinglePlayer", trimmed and compared case-insensitively, disables the feature; so
    /// does an explicit Multiplayer:Enabled of false. Missing keys count as enabled: a Mode of "
    /// singleplayer " gives false, while no Mode and no Enabled give true.
    /// </summary>
    private bool IsMultiplayerConsensusUiEnabled(IFeatureContext context)
    {
        var mode = (context.Config.Get<string>("Server", "Mode") ?? string.Empty).Trim();
        if (mode.Equals("SinglePlayer", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var enabled = context.Config.Get<bool?>("Multiplayer", "Enabled");
        if (enabled.HasValue && !enabled.Value)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A tolerance of 0.0001 lets computed speeds match presets despite small floating-point
    /// differences.
    /// </summary>
    private static bool NearlyEquals(double a, double b)
    {
        const double tolerance = 0.0001;
        return Math.Abs(a - b) < tolerance;
    }

    private static bool TryResolveHudItemId(double speed, out string itemId)
    {
        foreach (var entry in HudSpeedItems)
        {
            if (NearlyEquals(entry.Speed, speed))
            {
                itemId = entry.ItemId;
                return true;
            }
        }

        itemId = string.Empty;
        return false;
    }

    /// <summary>
    /// Sends the global patch to all clients: selected value, lock label, and per-preset badges and
    /// tooltips. When locked, it then sends a lock patch to all clients. Otherwise it sends a
    /// neutral highlight patch to all clients, followed by a personal highlight patch for each
    /// player with a request.
    /// </summary>
    private void TryUpdateHudConsensusUi(IFeatureContext context, double effectiveSpeed)
    {
        if (!IsMultiplayerConsensusUiEnabled(context))
        {
            return;
        }

        var network = context.Network;

        bool locked = IsSpeedLocked(context.World);
        // While locked, the lock speed replaces the effective speed on the HUD.
        double lockedSpeed = locked ? GetLockedSpeed(context.World) : 0;
        string lockedBy = locked ? GetLockedByPlayerId(context.World) : string.Empty;
        string lockLabel = string.IsNullOrWhiteSpace(lockedBy)
            ? "Time Locked"
            : $"Time Locked by {lockedBy}";

        var requestedSpeedByPlayer = new Dictionary<string, double>(StringComparer.Ordinal);
        var requestingPlayersByItemId = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Collects each player's speed and, for each preset, the players who requested it. Speeds
        // that match no preset appear only in requestedSpeedByPlayer.
        context.World.ForEach<SpeedRequestComponent>((EntityId _, ref SpeedRequestComponent request) =>
        {
            var playerId = request.PlayerId.ToString();
            if (string.IsNullOrWhiteSpace(playerId))
            {
                return;
            }

            // The indexer overwrites, so if two entities carry the same id, the last one visited
            // wins.
            requestedSpeedByPlayer[playerId] = request.RequestedSpeed;

            if (TryResolveHudItemId(request.RequestedSpeed, out var itemId))
            {
                if (!requestingPlayersByItemId.TryGetValue(itemId, out var players))
                {
                    players = new List<string>();
                    requestingPlayersByItemId[itemId] = players;
                }

                // Keeps a player from being listed twice under one preset when two entities carry
                // their id.
                if (!players.Contains(playerId))
                {
                    players.Add(playerId);
                }
            }
        });

        // Aggregate/global UI state.
        var effectiveForHud = locked ? lockedSpeed : effectiveSpeed;

        // SelectedValue is rounded to a whole number in invariant culture, so 1.4 becomes "1". It
        // matches a preset value only at whole-number speeds.
        var global = new List<object>
        {
            new { Id = "hud_speed_preset", Property = "Command", Value = "core.request_speed" },
            new { Id = "hud_speed_preset", Property = "SelectedValue", Value = effectiveForHud.ToString("0", CultureInfo.InvariantCulture) },
            new { Id = "hud_speed_override_label", Property = "IsVisible", Value = locked },
            new { Id = "hud_speed_override_label", Property = "Text", Value = lockLabel }
        };

        // Badge, tooltip and BadgeIsError are sent for every preset, with null when nobody
        // requested it. This clears badges left by earlier patches.
        foreach (var (_, itemId) in HudSpeedItems)
        {
            requestingPlayersByItemId.TryGetValue(itemId, out var requestingForItem);
            var requestCount = requestingForItem?.Count ?? 0;

            string? badgeText = requestCount > 0 ? requestCount.ToString() : null;

            // The tooltip lists the requesting player ids, one per line.
            string? tooltip = requestCount > 0
                ? string.Join("\n", requestingForItem!)
                : null;

            global.Add(new { Id = itemId, Property = "BadgeText", Value = badgeText });
            global.Add(new { Id = itemId, Property = "Tooltip", Value = tooltip });
            global.Add(new { Id = itemId, Property = "BadgeIsError", Value = false });
        }

        network.BroadcastEvent("UI.Patch", new { Actions = global });

        // Lock mode takes precedence over player highlights.
        if (locked)
        {
            // Every preset gets the override class, and the one matching the locked speed is also
            // marked active. No per-player highlights are sent while locked.
            var lockMode = new List<object>();
            foreach (var (speed, itemId) in HudSpeedItems)
            {
                var classes = new List<string> { "ps-option--sm-override" };
                if (NearlyEquals(speed, lockedSpeed))
                {
                    classes.Add("ps-option--consensus-active");
                }

                lockMode.Add(new { Id = itemId, Property = "Classes", Value = classes });
            }

            network.BroadcastEvent("UI.Patch", new { Actions = lockMode });
            return;
        }

        // Every client first receives the classes of a player without a request, replacing any
        // lock marks; players with a request get their own highlight below.
        network.BroadcastEvent("UI.Patch", new { Actions = HighlightActions(null, null) });

        // Highlight ticks per-player.
        foreach (var player in requestedSpeedByPlayer)
        {
            // Only players with a request get a personal patch. It is sent after the neutral
            // broadcast, so it replaces the neutral classes for that player.
            network.SendToPlayer(player.Key, "UI.Patch", new { Actions = HighlightActions(player.Key, player.Value) });
        }

        // Builds the classes for each preset. The consensus speed is marked active, the player's
        // own request is marked as their choice, and other players' requests are ghosted unless
        // they equal the consensus. For example, with effective speed 5 and requests A=30, B=5,
        // C=120, player A sees 5 active, 30 as their choice and 120 ghosted.
        List<object> HighlightActions(string? playerId, double? playerSpeed)
        {
            var actions = new List<object>();
            foreach (var (speed, itemId) in HudSpeedItems)
            {
                var classes = new List<string>();

                if (NearlyEquals(speed, effectiveSpeed))
                {
                    classes.Add("ps-option--consensus-active");
                }

                if (playerSpeed.HasValue && NearlyEquals(speed, playerSpeed.Value))
                {
                    classes.Add("ps-option--user-choice");
                }
                else
                {
                    requestingPlayersByItemId.TryGetValue(itemId, out var requesting);
                    if (requesting != null && requesting.Count > 0)
                    {
                        // With a null playerId every requester counts as another player, so the
                        // neutral patch ghosts every requested preset except the consensus one.
                        var otherRequesters = requesting.Exists(p => !string.Equals(p, playerId, StringComparison.Ordinal));
                        if (otherRequesters && !NearlyEquals(speed, effectiveSpeed))
                        {
                            classes.Add("ps-option--request-ghost");
                        }
                    }
                }

                actions.Add(new { Id = itemId, Property = "Classes", Value = classes });
            }

            return actions;
        }
    }

    /// <summary>
    /// Returns the first entity whose request carries this exact id (ordinal ==), or null when none
    /// does.
    /// </summary>
    private IEntityRef? FindPlayerEntity(IWorld world, string playerId)
    {
        EntityId? foundId = null;
        world.ForEach<SpeedRequestComponent>((EntityId id, ref SpeedRequestComponent request) =>
        {
            if (request.PlayerId.ToString() == playerId)
            {
                foundId ??= id;
            }
        });
        return foundId != null ? world.GetEntity(foundId.Value) : null;
    }

    /// <summary>
    /// Removes only the component, so the entity stays in the world. Ids are collected first and
    /// removed afterwards, outside ForEach.
    /// </summary>
    private void RemovePlayerSpeedRequest(IFeatureContext context, string playerId)
    {
        var world = context.World;

        var toRemove = new List<EntityId>();
        world.ForEach<SpeedRequestComponent>((EntityId id, ref SpeedRequestComponent request) =>
        {
            if (request.PlayerId.ToString() == playerId)
            {
                toRemove.Add(id);
            }
        });

        foreach (var entity in toRemove)
        {
            var handle = world.GetEntity(entity);
            if (handle != null && handle.Has<SpeedRequestComponent>())
            {
                handle.Remove<SpeedRequestComponent>();
            }
        }

        // Logs only when something was removed, so a player who never made a request leaves no
        // entry.
        if (toRemove.Count > 0)
        {
            context.Logger.Info("SpeedConsensus", $"Removed speed request for disconnected player {playerId}");
        }
    }
}
