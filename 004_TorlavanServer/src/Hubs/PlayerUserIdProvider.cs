using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Torlavan.Api.Configuration;
using Torlavan.Engine.Server;

namespace Torlavan.Server.Hubs;

/// <summary>
/// Names a hub connection's player for SignalR (<c>Context.UserIdentifier</c>, <c>Clients.User</c>)
/// with the id <see cref="GameHub"/> gives it and NetworkService maps: the local player in
/// SinglePlayer; otherwise the player of the session token in <c>access_token</c> (so a console hub
/// client connects with the token from <c>Auth.Session</c>), or, on the game hub only, the
/// <c>name</c> a new or logged-out player joins with. Anyone else is nobody.
/// </summary>
internal sealed class PlayerUserIdProvider(IOptions<ServerConfig> serverConfig, PlayersJsonPersistence players) : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection)
    {
        if (serverConfig.Value.Mode == GameMode.SinglePlayer)
            return GameHub.LocalPlayerId;

        var request = connection.GetHttpContext()?.Request;
        var token = request?.Query["access_token"].ToString();
        if (!string.IsNullOrEmpty(token))
            return players.ValidateSessionTokenAsync(token).GetAwaiter().GetResult();

        var name = request?.Query["name"].ToString().Trim();
        if (string.IsNullOrEmpty(name) || request?.Path.StartsWithSegments(Program.GameHubPath) != true)
            return null;
        return players.GetPlayerAsync(name).GetAwaiter().GetResult() is null
               || !players.HasSessionTokenAsync(name).GetAwaiter().GetResult()
            ? name
            : null;
    }
}
