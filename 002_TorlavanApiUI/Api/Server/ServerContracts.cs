using Torlavan.Api.Network;
using Torlavan.Api.Serialization;

namespace Torlavan.Api.Server;

/// <summary>
/// Stores one profile object per player.
/// </summary>
public interface IPlayerPersistence
{
    Task<bool> HasProfile(string playerId);

    /// <summary>The stored profile, or a new <typeparamref name="T"/> when none is stored.</summary>
    Task<T> GetProfile<T>(string playerId) where T : class, new();

    Task SaveProfile<T>(string playerId, T profile) where T : class;
}

/// <summary>
/// A feature that follows the server's life: start and the joining and leaving of players.
/// </summary>
public interface IGameLifecycle
{
    Task OnServerStart(IServerContext context);

    Task OnPlayerJoin(IPlayerSession session);

    Task OnPlayerLeave(IPlayerSession session);
}

/// <summary>
/// What the server hands a lifecycle feature on start.
/// </summary>
public interface IServerContext
{
    IPlayerPersistence Persistence { get; }

    IUiService Ui { get; }

    ISaveGameManager SaveGameManager { get; }

    string[] CommandLineArgs { get; }
}

/// <summary>
/// One connected player session.
/// </summary>
public interface IPlayerSession
{
    string PlayerId { get; }

    string SessionId { get; }

    IServerContext Server { get; }
}

/// <summary>
/// Serializes the spans in which the world is cleared, loaded or generated.
/// </summary>
public interface IWorldTransitionGate
{
    /// <summary>Waits until no other span is open, then opens one; disposing the result closes it.</summary>
    IDisposable Begin(string reason, string? connectionId = null);
}

/// <summary>
/// The server's ban list.
/// </summary>
public interface IBanListService
{
    /// <summary>False when the player is already banned.</summary>
    Task<bool> BanPlayerAsync(string playerId, string reason, string bannedBy);

    /// <summary>False when the player was not banned.</summary>
    Task<bool> UnbanPlayerAsync(string playerId);

    /// <summary>The player's ban, or null.</summary>
    Task<BanEntry?> IsPlayerBannedAsync(string playerId);

    Task<IReadOnlyList<BanEntry>> GetAllBansAsync();

    Task ClearAllBansAsync();
}

/// <summary>
/// One banned player.
/// </summary>
public class BanEntry
{
    public string PlayerId { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public DateTime BannedAt { get; set; }

    public string BannedBy { get; set; } = string.Empty;
}

/// <summary>
/// The server's player accounts and their roles.
/// </summary>
public interface IPlayerAuthentication
{
    /// <summary>The player's account, or null when unknown.</summary>
    Task<PlayerProfile?> GetPlayerAsync(string playerId);

    Task UpdatePlayerRolesAsync(string playerId, PlayerRole roles);
}

/// <summary>
/// Session tokens issued to players.
/// </summary>
public interface ISessionTokenService
{
    /// <summary>Invalidates every token of the player, so they must sign in again.</summary>
    Task RevokeSessionTokensForPlayerAsync(string playerId);
}
