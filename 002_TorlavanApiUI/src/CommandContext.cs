namespace Torlavan.Api.UI;

/// <summary>
/// Who sent a UI command and what its handler may use: the sending connection, its player, the
/// host's services and the logger.
/// </summary>
public sealed class CommandContext
{
    public CommandContext(string connectionId, string playerId, IServiceProvider services, IGameLogger logger)
    {
        ConnectionId = connectionId;
        PlayerId = playerId;
        Services = services;
        Logger = logger;
    }

    public string ConnectionId { get; }
    public string PlayerId { get; }
    public IServiceProvider Services { get; }
    public IGameLogger Logger { get; }
}
