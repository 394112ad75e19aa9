/*
 * A SignalR hub that gives remote clients the server console: command suggestions, the console
 * buffer for their connection, and command execution. Each connection is registered with
 * HubShutdownAbort on connect and released on disconnect. Execute builds a ConsoleCommandContext
 * from the connection id, the caller's user id, a service provider and the logger, then hands the
 * command to the GameLoopDispatcher so that it runs on the game-loop thread.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Console;
using Torlavan.Server.Services;

namespace Torlavan.Server.Hubs;

public sealed class ConsoleHub : Hub
{
    private readonly IConsoleService _console;
    private readonly IGameLogger _logger;
    private readonly IServiceProvider _fallbackServices;
    private readonly ServerConfig _serverConfig;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly GameLoopDispatcher _loop;

    public ConsoleHub(IConsoleService console, IGameLogger logger, IServiceProvider services, IOptions<ServerConfig> serverConfig,
        IHostApplicationLifetime hostApplicationLifetime, GameLoopDispatcher loop)
    {
        _console = console;
        _logger = logger;
        _fallbackServices = services;
        _serverConfig = serverConfig.Value;
        _hostApplicationLifetime = hostApplicationLifetime;
        _loop = loop;
    }

    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
        // Registration runs only after the base hook has completed, and OnDisconnectedAsync
        // releases it before its own base call, so the two stay paired per connection.
        HubShutdownAbort.RegisterAbortOnShutdown(Context, _hostApplicationLifetime);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        HubShutdownAbort.Release(Context);
        await base.OnDisconnectedAsync(exception);
    }

    public Task<IReadOnlyList<string>> GetSuggestions(string prefix)
    {
        // A null prefix from the client is treated as an empty prefix.
        return Task.FromResult(_console.GetSuggestions(prefix ?? string.Empty));
    }

    public Task<IReadOnlyList<string>> GetBuffer()
    {
        // The buffer is looked up by connection id, so each connection sees only its own console
        // history.
        return Task.FromResult(_console.GetBuffer(Context.ConnectionId));
    }

    public Task<ConsoleExecuteResult> Execute(string commandLine)
    {
        // When the connection has no HTTP context, the hub's injected provider is used instead of
        // request-scoped services.
        var services = Context.GetHttpContext()?.RequestServices ?? _fallbackServices;
        var playerId = Context.UserIdentifier ?? string.Empty;
        // In single-player mode, an unauthenticated caller is given a fixed player id so commands
        // still have a player to act on. In other modes the id stays empty.
        if (string.IsNullOrWhiteSpace(playerId) && _serverConfig.Mode == GameMode.SinglePlayer)
        {
            playerId = "00000000000000000000000000000001";
        }

        var commandContext = new ConsoleCommandContext(Context.ConnectionId, playerId, services, _logger);
        // The line runs on the game-loop thread, as stdin's and the UI's do.
        return _loop.RunAsync(() => _console.Execute(commandContext, commandLine));
    }
}
