using Microsoft.Extensions.Hosting;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs each line typed on the server's standard input as a console command and prints the
/// answer. The operator is the server itself: player <see cref="PlayerId"/>, whose profile holds
/// <see cref="PlayerRole.Server"/>, which every permission check grants. A line
/// runs on the game-loop thread (<see cref="GameLoopDispatcher"/>), so it never changes the world
/// while a frame runs. End of input (stdin closed, Ctrl+D) asks
/// <see cref="ConsoleExitSource"/> to stop the host.
/// </summary>
public sealed class ConsoleStdinService : IHostedService
{
    /// <summary>Connection and console session id of stdin.</summary>
    public const string SessionId = "console-stdin";

    /// <summary>The player id stdin commands run as.</summary>
    public const string PlayerId = "server";

    private readonly IConsoleService _console;
    private readonly INetworkService _network;
    private readonly GameLoopDispatcher _loop;
    private readonly IServiceProvider _services;
    private readonly IPlayerPersistence _profiles;
    private readonly IGameLogger _logger;
    private readonly ConsoleExitSource _exit;
    private volatile bool _stopping;

    public ConsoleStdinService(IConsoleService console, INetworkService network, GameLoopDispatcher loop, IServiceProvider services,
        IPlayerPersistence profiles, IGameLogger logger, ConsoleExitSource exit)
    {
        _console = console;
        _network = network;
        _loop = loop;
        _services = services;
        _profiles = profiles;
        _logger = logger;
        _exit = exit;
    }

    /// <summary>
    /// Reads on a background thread: a read blocked on the terminal neither holds up the start
    /// nor keeps the process alive at shutdown.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var profile = await _profiles.GetProfile<PlayerProfile>(PlayerId);
        if (profile.Roles != PlayerRole.Server)
        {
            profile.PlayerId = PlayerId;
            profile.DisplayName = "Server console";
            profile.Roles = PlayerRole.Server;
            profile.UpdatedAt = DateTime.UtcNow;
            await _profiles.SaveProfile(PlayerId, profile);
        }

        _network.MapConnection(PlayerId, SessionId);
        new Thread(ReadLoop) { IsBackground = true, Name = "Torlavan.ConsoleStdin" }.Start();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping = true;
        return Task.CompletedTask;
    }

    private void ReadLoop()
    {
        while (!_stopping)
        {
            var line = Console.In.ReadLine();
            if (line is null)
            {
                if (_stopping) return;
                _logger.Info("Console", "Standard input closed; stopping the server.");
                _exit.Cancel();
                return;
            }

            if (string.IsNullOrWhiteSpace(line)) continue;

            var context = new ConsoleCommandContext(SessionId, PlayerId, _services, _logger);
            var message = _loop.RunAsync(() => _console.Execute(context, line)).GetAwaiter().GetResult().Message;
            if (!string.IsNullOrEmpty(message))
                Console.WriteLine(message);
        }
    }
}
