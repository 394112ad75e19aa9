/*
 * Keeps one world entity per online player and shows them to clients as a Social Roster grid.
 * Network callbacks do not touch the world: they only record player IDs in pending connect and
 * disconnect sets under a lock. PendingNetworkSyncSystem, which OnEnable registers, drains those
 * sets each frame and creates, refreshes or destroys PlayerConnectionInfoComponent entities. The
 * ping command stamps pong times and latency on those entities, and the roster command first
 * re-enters online players who lack an entry, then sends a data grid to the asking connection.
 * Callbacks and helpers do nothing until OnEnable has stored the context.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Multiplayer.Components;
using Torlavan4X.Core.Multiplayer.Systems;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Multiplayer;

/// <summary>
/// Manages player connections and displays the Social Roster.
/// </summary>
[Feature("torlavan4x.core.social_roster")]
[FeatureDependency(typeof(Torlavan4X.Core.CoreFeature))]
public sealed class SocialRosterFeature : IFeature
{
    private const float PingIntervalSeconds = 5.0f;
    private const float PingTimeoutSeconds = 10.0f;
    private const int MaxTimeoutCount = 3;

    /// <summary>
    /// Maps a connection ID to a Unix millisecond time; HandlePing removes the entry and takes the
    /// difference to the current time as latency.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _pendingPings = new();
    /// <summary>
    /// Guards both pending sets and the flag below, which network callbacks and the sync system
    /// share.
    /// </summary>
    private readonly object _pendingNetworkLock = new();
    /// <summary>
    /// Ordinal comparison, so IDs match exactly and case-sensitively; a player ID sits in at most
    /// one of the two sets, since each callback removes it from the other.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _pendingConnectedPlayers = new(System.StringComparer.Ordinal);
    private readonly System.Collections.Generic.HashSet<string> _pendingDisconnectedPlayers = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Lets the sync system return without copying anything when no callback has fired since the
    /// last drain.
    /// </summary>
    private bool _hasPendingNetworkChanges;

    private IFeatureContext? _context;

    public void OnEnable(IFeatureContext context)
    {
        // Stored first because the callbacks, Apply methods and sync system all return early while
        // it is null.
        _context = context;

        context.Network.PlayerConnected += OnPlayerConnected;
        context.Network.PlayerDisconnected += OnPlayerDisconnected;

        context.RegisterSystem(new PendingNetworkSyncSystem(this));

        context.Logger.Debug("SocialRoster", "SocialRosterFeature enabled.");
    }

    public void OnDisable()
    {
        // Also covers OnDisable being called when OnEnable never ran.
        if (_context is null)
            return;

        _context.Network.PlayerConnected -= OnPlayerConnected;
        _context.Network.PlayerDisconnected -= OnPlayerDisconnected;
    }

    private void OnPlayerConnected(string playerId, string connectionId)
    {
        if (_context is null)
            return;

        // Blank IDs are dropped so no entity is ever keyed by an empty player ID.
        if (string.IsNullOrWhiteSpace(playerId))
            return;

        lock (_pendingNetworkLock)
        {
            // Removing from the opposite set makes the latest event win: a disconnect and then a
            // reconnect of the same ID before the next frame leaves only a pending connect, so the
            // entry is refreshed rather than destroyed.
            _pendingDisconnectedPlayers.Remove(playerId);
            _pendingConnectedPlayers.Add(playerId);
            _hasPendingNetworkChanges = true;
        }
    }

    private void OnPlayerDisconnected(string playerId, string connectionId)
    {
        if (_context is null)
            return;

        if (string.IsNullOrWhiteSpace(playerId))
            return;

        lock (_pendingNetworkLock)
        {
            // Mirror of the connect case: a connect followed by a disconnect in the same frame
            // leaves only the disconnect.
            _pendingConnectedPlayers.Remove(playerId);
            _pendingDisconnectedPlayers.Add(playerId);
            _hasPendingNetworkChanges = true;
        }
    }

    /// <summary>
    /// Every entry whose ID matches is set back to Connected with its timeout count cleared, and no
    /// new entity is made; only when none matches is a fresh entry created, with the player ID as
    /// display name, the Player role, zero latency and zero timestamps.
    /// </summary>
    private void ApplyPlayerConnected(IWorld world, string playerId)
    {
        if (_context is null)
            return;

        var foundExisting = false;
        var existingEntity = EntityId.Invalid;

        // The callback takes the component by ref, so these writes change the stored component in
        // place.
        world.ForEach<PlayerConnectionInfoComponent>((id, ref info) =>
        {
            if (info.PlayerId.ToString() == playerId)
            {
                foundExisting = true;
                existingEntity = id;
                info.Status = (FixedString32)"Connected";
                info.TimeoutCount = 0;
            }
        });

        if (foundExisting)
        {
            _context.Logger.Info("SocialRoster", $"Player {playerId} reconnected (entity: {existingEntity})");
            return;
        }

        var entity = world.CreateEntity();
        entity.Set(new PlayerConnectionInfoComponent
        {
            PlayerId = (FixedString32)playerId,
            DisplayName = (FixedString32)playerId,
            Roles = PlayerRole.Player,
            Status = (FixedString32)"Connected",
            SpeedRequest = (FixedString32)"0x",
            LatencyMs = 0,
            LastPingTimestamp = 0,
            LastPongTimestamp = 0,
            TimeoutCount = 0
        });

        _context.Logger.Debug("SocialRoster", $"Player {playerId} connected (entity: {entity.Id})");
    }

    /// <summary>
    /// Before removing anything, asks the network whether the player still has other connections;
    /// closing one of two connections therefore keeps the roster entry. A null result counts as no
    /// connections.
    /// </summary>
    private void ApplyPlayerDisconnected(IWorld world, string playerId)
    {
        if (_context is null)
            return;

        var remainingConnections = _context.Network.GetConnections(playerId);

        if (remainingConnections is not null && remainingConnections.Length > 0)
        {
            _context.Logger.Info("SocialRoster", $"Player {playerId} has {remainingConnections.Length} remaining connection(s)");
            return;
        }

        // Every entity whose ID matches is destroyed, not just the first.
        world.ForEach<PlayerConnectionInfoComponent>((id, ref info) =>
        {
            if (info.PlayerId.ToString() == playerId)
            {
                world.DestroyEntity(id);
                _context.Logger.Debug("SocialRoster", $"Player {playerId} disconnected, removed entity {id.Id}");
            }
        });
    }

    /// <summary>
    /// Drains the pending sets under the lock, then applies them outside it, so world updates never
    /// block network callbacks. Runs every frame, also while the game is paused, so a player who
    /// joins a paused game is listed.
    /// </summary>
    [RunPhase(SystemRunPhase.Pre)]
    private sealed class PendingNetworkSyncSystem(SocialRosterFeature feature) : ISystem
    {
        private readonly SocialRosterFeature _feature = feature;

        public void Update(IWorld world, GameTime time)
        {
            if (_feature._context is null)
                return;

            // Both lists stay null unless their set has entries, so an idle frame allocates
            // nothing.
            List<string>? connected = null;
            List<string>? disconnected = null;

            lock (_feature._pendingNetworkLock)
            {
                // Returning here leaves the lock through the lock statement.
                if (!_feature._hasPendingNetworkChanges)
                    return;

                if (_feature._pendingConnectedPlayers.Count > 0)
                {
                    // Copied before Clear because the callbacks keep reusing the same set;
                    // applying from the copy happens after the lock is released.
                    connected = [.. _feature._pendingConnectedPlayers];
                    _feature._pendingConnectedPlayers.Clear();
                }

                if (_feature._pendingDisconnectedPlayers.Count > 0)
                {
                    disconnected = [.. _feature._pendingDisconnectedPlayers];
                    _feature._pendingDisconnectedPlayers.Clear();
                }

                _feature._hasPendingNetworkChanges = false;
            }

            // Each ID appears in at most one of the two lists, so applying connects before
            // disconnects never undoes a change to the same player.
            if (connected is not null)
            {
                foreach (var playerId in connected)
                {
                    _feature.ApplyPlayerConnected(world, playerId);
                }
            }

            if (disconnected is not null)
            {
                foreach (var playerId in disconnected)
                {
                    _feature.ApplyPlayerDisconnected(world, playerId);
                }
            }
        }
    }

    /// <summary>
    /// Sets LastPongTimestamp on each entry of the sending player, the value SocialRosterSystem
    /// tests against its stale limit. Latency is written and the timeout count cleared only when a
    /// time is held for this connection: recorded 1000, now 1045 gives 45 ms.
    /// </summary>
    [ModCommand("core.ping", PlayerRole.Player)]
    private void HandlePing(IFeatureContext featureContext, CommandContext ctx, object? args)
    {
        var playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            featureContext.Logger.Warn("SocialRoster", "Ping received without player ID");
            return;
        }

        var world = featureContext.World;
        if (world is null)
            return;

        // Wall-clock Unix milliseconds, the same clock SocialRosterSystem uses, so the two
        // timestamps can be compared.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        world.ForEach<PlayerConnectionInfoComponent>((id, ref info) =>
        {
            if (info.PlayerId.ToString() == playerId)
            {
                info.LastPongTimestamp = now;
                // TryRemove consumes the recorded time, so when several entries match, only the
                // first one visited gets the latency.
                if (_pendingPings.TryRemove(ctx.ConnectionId, out var pingTime))
                {
                    var latency = now - pingTime;
                    info.LatencyMs = latency;
                    info.TimeoutCount = 0;
                    featureContext.Logger.Debug("SocialRoster", $"Player {playerId} latency: {latency}ms");
                }
            }
        });
    }

    [ModCommand("social.roster.show", PlayerRole.Player)]
    private void ShowSocialRoster(IFeatureContext featureContext, CommandContext ctx, object? args)
    {
        // Required because the roster UI is sent to this exact connection.
        var connectionId = ctx.ConnectionId;
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            featureContext.Logger.Warn("SocialRoster", "Show roster requested without connection ID");
            return;
        }

        var navService = featureContext.Navigation;
        if (navService is null)
        {
            featureContext.Logger.Error("SocialRoster", "NavigationService not available");
            return;
        }

        // A new game or a load clears the world, and the roster's entries with it: players still
        // online who have no entry are entered again before the roster is built. Only players with
        // game hub connections count, not the server's own pseudo connections, which are only mapped.
        if (featureContext.World is { } world)
        {
            // Seeded with the IDs already in the world; Add returns false for any ID already
            // present, so a player reached through several connections is entered only once.
            var listed = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            world.ForEach<PlayerConnectionInfoComponent>((id, ref info) => listed.Add(info.PlayerId.ToString()));
            foreach (var connection in featureContext.Network.GetAllConnections())
            {
                var onlineId = featureContext.Network.GetPlayerId(connection);
                if (!string.IsNullOrWhiteSpace(onlineId) && featureContext.Network.GetConnections(onlineId).Length > 0 && listed.Add(onlineId))
                    ApplyPlayerConnected(world, onlineId);
            }
        }

        var rosterWidget = BuildSocialRosterUi(featureContext);

        navService.NavigateTo(connectionId, "social_roster", 0, rosterWidget);
        featureContext.Logger.Info("SocialRoster", "Social roster sent to " + connectionId);
    }

    /// <summary>
    /// Returns an empty panel when there is no world; otherwise makes one row per roster entry, in
    /// the order ForEach visits them.
    /// </summary>
    private WidgetDefinition BuildSocialRosterUi(IFeatureContext context)
    {
        var world = context.World;
        if (world is null)
            return new PanelDefinition();

        var playerRows = new List<Dictionary<string, object?>>();

        world.ForEach<PlayerConnectionInfoComponent>((id, ref info) =>
        {
            var latencyClass = GetLatencyClass(info.LatencyMs);
            // Zero means no latency has been measured and is shown as "N/A"; 45 is shown as
            // "45ms".
            var latencyDisplay = info.LatencyMs > 0 ? $"{info.LatencyMs:F0}ms" : "N/A";

            playerRows.Add(new Dictionary<string, object?>
            {
                ["player_id"] = info.PlayerId.ToString(),
                ["display_name"] = info.DisplayName.ToString(),
                ["status"] = info.Status.ToString(),
                ["roles"] = FormatRoles(info.Roles),
                ["speed"] = info.SpeedRequest.ToString(),
                ["latency"] = latencyDisplay,
                ["latency_class"] = latencyClass
            });
        });

        // Grid columns pick row values by their Field key; player_id and latency_class are carried
        // in each row but have no column of their own.
        return new StackDefinition
        {
            Id = "social_roster_root",
            Orientation = "Vertical",
            HorizontalAlignment = "Center",
            VerticalAlignment = "Center",
            Width = "600px",
            Gap = 10,
            Children =
            [
                new LabelDefinition
                {
                    Id = "lbl_title",
                    Text = "Social Roster",
                    Style = "H2",
                    HorizontalAlignment = "Center"
                },
                new DataGridDefinition
                {
                    Id = "roster_grid",
                    Width = "100%",
                    Columns =
                    [
                        new() { Header = "Player", Field = "display_name", Width = "200px" },
                        new() { Header = "Status", Field = "status", Width = "100px" },
                        new() { Header = "Roles", Field = "roles", Width = "150px" },
                        new() { Header = "Speed", Field = "speed", Width = "80px" },
                        new() { Header = "Latency", Field = "latency", Width = "70px" }
                    ],
                    Rows = playerRows
                }
            ]
        };
    }

    /// <summary>
    /// Bands are below 80, 80 up to below 200, and 200 or more: 120 ms gives the warn class, and an
    /// unmeasured 0 falls in the ok band.
    /// </summary>
    private static string GetLatencyClass(float latencyMs)
    {
        if (latencyMs < 80) return "ps-grid-cell--status-ok";
        if (latencyMs < 200) return "ps-grid-cell--status-warn";
        return "ps-grid-cell--status-err";
    }

    /// <summary>
    /// Player is listed only when no higher role is set: Admin with Player gives "Admin", Player
    /// alone gives "Player", and no flags give an empty string.
    /// </summary>
    private static string FormatRoles(PlayerRole roles)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (roles.HasFlag(PlayerRole.SystemMaster)) parts.Add("SM");
        if (roles.HasFlag(PlayerRole.Admin)) parts.Add("Admin");
        if (roles.HasFlag(PlayerRole.Spectator)) parts.Add("Spec");
        if (roles.HasFlag(PlayerRole.Player) && parts.Count == 0) parts.Add("Player");
        return string.Join(", ", parts);
    }
}
