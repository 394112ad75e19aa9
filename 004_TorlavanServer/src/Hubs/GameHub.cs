using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Engine.Network;
using Torlavan.Engine.Server;

namespace Torlavan.Server.Hubs;

/// <summary>
/// The game clients' hub. A connecting player is identified, checked against the server password,
/// the ban list and the player limit, and then handed to <see cref="NetworkService"/>, whose
/// <c>PlayerConnected</c> starts the join (the driver sends the first view). Input batches go to
/// the network input queue; game events come back by name through the delegates Program sets.
/// </summary>
/// <remarks>
/// In SinglePlayer every connection is the local player. Otherwise the query string carries
/// <c>access_token</c> (a session token from an earlier join) or <c>name</c> (a new player, who is
/// sent <c>Auth.Session</c> with the player id and token), and <c>password</c> when the server has
/// one. A refused connection is sent <c>Connection.ForceDisconnect</c> with the reason and closed.
/// </remarks>
public sealed class GameHub : Hub<IGameClient>
{
    /// <summary>The player of SinglePlayer mode, as the console and stage gateway name it.</summary>
    public const string LocalPlayerId = "00000000000000000000000000000001";

    private readonly NetworkService _network;
    private readonly PlayersJsonPersistence _players;
    private readonly IPlayerPersistence _profiles;
    private readonly IBanListService _bans;
    private readonly ServerConfig _serverConfig;
    private readonly IGameLogger _logger;
    private readonly IHostApplicationLifetime _lifetime;

    public GameHub(
        NetworkService network,
        PlayersJsonPersistence players,
        IPlayerPersistence profiles,
        IBanListService bans,
        IOptions<ServerConfig> serverConfig,
        IGameLogger logger,
        IHostApplicationLifetime lifetime)
    {
        _network = network;
        _players = players;
        _profiles = profiles;
        _bans = bans;
        _serverConfig = serverConfig.Value;
        _logger = logger;
        _lifetime = lifetime;
    }

    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
        Context.Items[nameof(HubShutdownAbort)] = HubShutdownAbort.RegisterAbortOnShutdown(Context, _lifetime);

        var (playerId, refusal) = await IdentifyAsync();
        if (playerId is not null && refusal is null)
            refusal = await CheckAdmissionAsync(playerId);

        if (refusal is not null)
        {
            _logger.Info("GameHub", $"Refused connection {Context.ConnectionId}: {refusal}");
            await _network.SendToConnectionAsync(Context.ConnectionId, "Connection.ForceDisconnect", new { Reason = refusal });
            Context.Abort();
            return;
        }

        _logger.Info("GameHub", $"Player {playerId} joined on {Context.ConnectionId}");
        _network.HandleConnect(playerId!, Context.ConnectionId);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(nameof(HubShutdownAbort), out var registration) && registration is CancellationTokenRegistration r)
            r.Dispose();

        // A refused connection was never mapped, so this raises nothing for it.
        _network.HandleDisconnect(Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Queues the client's UI commands for the game loop's input phase.</summary>
    public Task SendInput(InputBatch batch)
    {
        _network.EnqueueInput(Context.ConnectionId, batch);
        return Task.CompletedTask;
    }

    /// <summary>The player id, or the reason the connection is refused.</summary>
    private async Task<(string? PlayerId, string? Refusal)> IdentifyAsync()
    {
        if (_serverConfig.Mode == GameMode.SinglePlayer)
        {
            await EnsurePlayerAsync(LocalPlayerId, "Local Player", PlayerRole.All);
            return (LocalPlayerId, null);
        }

        var query = Context.GetHttpContext()?.Request.Query;
        if (!string.IsNullOrEmpty(_serverConfig.ServerPassword)
            && !string.Equals(query?["password"].ToString(), _serverConfig.ServerPassword, StringComparison.Ordinal))
            return (null, "Wrong server password.");

        var token = query?["access_token"].ToString();
        if (!string.IsNullOrEmpty(token))
        {
            var tokenPlayer = await _players.ValidateSessionTokenAsync(token);
            return tokenPlayer is null ? (null, "Session expired; join again with a name.") : (tokenPlayer, null);
        }

        var name = query?["name"].ToString().Trim();
        if (string.IsNullOrEmpty(name))
            return (null, "A player name or session token is required.");
        if (await _players.GetPlayerAsync(name) is not null)
            return (null, $"The name '{name}' is taken; join with its session token.");

        var roles = string.Equals(name, _serverConfig.InitialAdmin, StringComparison.Ordinal)
            ? PlayerRole.Player | PlayerRole.ServerAdmin
            : PlayerRole.Player;
        await EnsurePlayerAsync(name, name, roles);
        var newToken = await _players.IssueSessionTokenAsync(name);
        await _network.SendToConnectionAsync(Context.ConnectionId, "Auth.Session", new { playerId = name, token = newToken });
        return (name, null);
    }

    /// <summary>Ban list and player limit; null when the player may join.</summary>
    private async Task<string?> CheckAdmissionAsync(string playerId)
    {
        var ban = await _bans.IsPlayerBannedAsync(playerId);
        if (ban is not null)
            return $"You are banned from this server: {ban.Reason}";

        if (_serverConfig.Mode != GameMode.SinglePlayer && _network.GetConnections(playerId).Length == 0)
        {
            var online = _network.GetAllConnections()
                .Select(_network.GetPlayerId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .Count();
            if (online >= _serverConfig.MaxPlayers)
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
