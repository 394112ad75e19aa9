using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Engine.Network;
using Torlavan.Engine.Server;
using Torlavan.Server.Services;

namespace Torlavan.Server.Hubs;

/// <summary>
/// The game clients' hub. A connecting player is identified, checked against the server password,
/// the ban list and the player limit (as the running configuration holds them), and then handed to
/// <see cref="NetworkService"/> on the game-loop thread, whose <c>PlayerConnected</c> starts the
/// join (the driver sends the first view); a leave reaches it there too. Input batches go to the
/// network input queue; game events come back by name through the delegates Program sets.
/// </summary>
/// <remarks>
/// In SinglePlayer every connection is the local player. Otherwise the query string carries
/// <c>access_token</c> (a session token from an earlier join) or <c>name</c> (a new player, or one
/// who holds no session token since logging out, who is sent <c>Auth.Session</c> with the player id
/// and a token), and <c>password</c> when the server has one. A refused connection is sent
/// <c>Connection.ForceDisconnect</c> with the reason and closed; so is any connection the server
/// later sends that message (a kick or a ban), see <see cref="Abort"/>.
/// </remarks>
public sealed class GameHub : Hub<IGameClient>
{
    /// <summary>The player of SinglePlayer mode, as the console and stage gateway name it.</summary>
    public const string LocalPlayerId = "00000000000000000000000000000001";

    /// <summary>The open connections, so the server can end one it tells to go.</summary>
    private static readonly ConcurrentDictionary<string, HubCallerContext> OpenConnections = new(StringComparer.Ordinal);

    private readonly NetworkService _network;
    private readonly PlayersJsonPersistence _players;
    private readonly IPlayerPersistence _profiles;
    private readonly IBanListService _bans;
    private readonly ServerConfig _serverConfig;
    private readonly Torlavan.Api.Configuration.IConfiguration _config;
    private readonly GameLoopDispatcher _loop;
    private readonly IGameLogger _logger;
    private readonly IHostApplicationLifetime _lifetime;

    public GameHub(
        NetworkService network,
        PlayersJsonPersistence players,
        IPlayerPersistence profiles,
        IBanListService bans,
        IOptions<ServerConfig> serverConfig,
        Torlavan.Api.Configuration.IConfiguration config,
        GameLoopDispatcher loop,
        IGameLogger logger,
        IHostApplicationLifetime lifetime)
    {
        _network = network;
        _players = players;
        _profiles = profiles;
        _bans = bans;
        _serverConfig = serverConfig.Value;
        _config = config;
        _loop = loop;
        _logger = logger;
        _lifetime = lifetime;
    }

    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
        HubShutdownAbort.RegisterAbortOnShutdown(Context, _lifetime);
        OpenConnections[Context.ConnectionId] = Context;

        var (playerId, refusal) = await IdentifyAsync();

        if (refusal is not null)
        {
            _logger.Info("GameHub", $"Refused connection {Context.ConnectionId}: {refusal}");
            await _network.SendToConnectionAsync(Context.ConnectionId, "Connection.ForceDisconnect", new { Reason = refusal });
            Context.Abort();
            return;
        }

        _logger.Info("GameHub", $"Player {playerId} joined on {Context.ConnectionId}");
        // Mapped now, so the client's input is queued behind its join.
        _network.MapConnection(playerId!, Context.ConnectionId);
        var connectionId = Context.ConnectionId;
        _loop.Post(() => _network.HandleConnect(playerId!, connectionId));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        HubShutdownAbort.Release(Context);
        OpenConnections.TryRemove(Context.ConnectionId, out _);

        // A refused connection was never mapped, so this raises nothing for it.
        var connectionId = Context.ConnectionId;
        _loop.Post(() => _network.HandleDisconnect(connectionId));
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Ends the connection, if it is open here.</summary>
    public static void Abort(string connectionId)
    {
        if (OpenConnections.TryGetValue(connectionId, out var context))
            context.Abort();
    }

    /// <summary>Queues the client's UI commands for the game loop's input phase.</summary>
    public Task SendInput(InputBatch batch)
    {
        _network.EnqueueInput(Context.ConnectionId, batch);
        return Task.CompletedTask;
    }

    /// <summary>The player id, or the reason the connection is refused (admission included).</summary>
    private async Task<(string? PlayerId, string? Refusal)> IdentifyAsync()
    {
        if (_serverConfig.Mode == GameMode.SinglePlayer)
        {
            await EnsurePlayerAsync(LocalPlayerId, "Local Player", PlayerRole.All);
            return (LocalPlayerId, await CheckAdmissionAsync(LocalPlayerId));
        }

        var query = Context.GetHttpContext()?.Request.Query;
        var password = _config.Get<string>("Server", "ServerPassword") ?? _serverConfig.ServerPassword;
        if (!string.IsNullOrEmpty(password)
            && !string.Equals(query?["password"].ToString(), password, StringComparison.Ordinal))
            return (null, "Wrong server password.");

        // PlayerUserIdProvider named the connection by the player of its token, or by a name that
        // is new or whose player logged out (no session token left); nobody otherwise.
        if (!string.IsNullOrEmpty(query?["access_token"].ToString()))
            return Context.UserIdentifier is { } tokenPlayer ? (tokenPlayer, await CheckAdmissionAsync(tokenPlayer)) : (null, "Session expired; join again with a name.");

        var name = query?["name"].ToString().Trim();
        if (string.IsNullOrEmpty(name))
            return (null, "A player name or session token is required.");
        if (Context.UserIdentifier is null)
            return (null, $"The name '{name}' is taken; join with its session token.");

        var roles = string.Equals(name, _serverConfig.InitialAdmin, StringComparison.Ordinal)
            ? PlayerRole.Player | PlayerRole.ServerAdmin
            : PlayerRole.Player;
        // Admitted before the account and token are made, so a refused join leaves the name free.
        if (await CheckAdmissionAsync(name) is { } refusal)
            return (null, refusal);
        await EnsurePlayerAsync(name, name, roles);
        var newToken = await _players.IssueSessionTokenAsync(name);
        await _network.SendToConnectionAsync(Context.ConnectionId, "Auth.Session", new { playerId = name, token = newToken });
        return (name, null);
    }

    /// <summary>
    /// Ban list and player limit (as the running configuration holds it now); null when the player
    /// may join. Players count by their open game hub connections, not the server's own pseudo ones.
    /// </summary>
    private async Task<string?> CheckAdmissionAsync(string playerId)
    {
        var ban = await _bans.IsPlayerBannedAsync(playerId);
        if (ban is not null)
            return $"You are banned from this server: {ban.Reason}";

        if (_serverConfig.Mode != GameMode.SinglePlayer && _network.GetConnections(playerId).Length == 0)
        {
            var online = OpenConnections.Keys
                .Select(_network.GetPlayerId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .Count();
            if (online >= (_config.Get<int?>("Server", "MaxPlayers") ?? _serverConfig.MaxPlayers))
                return "The server is full.";
        }

        return null;
    }

    /// <summary>
    /// Creates the account when it is missing and makes the player's profile, which permission
    /// checks read, carry the account's roles.
    /// </summary>
    private async Task EnsurePlayerAsync(string playerId, string displayName, PlayerRole roles)
    {
        var account = await _players.GetOrCreatePlayerAsync(playerId, displayName, roles);
        var profile = await _profiles.GetProfile<PlayerProfile>(playerId);
        if (await _profiles.HasProfile(playerId) && profile.Roles == account.Roles)
            return;

        profile.PlayerId = playerId;
        profile.DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? displayName : profile.DisplayName;
        profile.Roles = account.Roles;
        profile.UpdatedAt = DateTime.UtcNow;
        await _profiles.SaveProfile(playerId, profile);
    }
}
