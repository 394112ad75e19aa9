using Microsoft.Extensions.Hosting;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Server.Hubs;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs each line typed on the server's standard input as a console command and prints the
/// answer. The operator acts as the local player, as the console hub does in SinglePlayer. End of
/// input (stdin closed, Ctrl+D) asks <see cref="ConsoleExitSource"/> to stop the host.
/// </summary>
public sealed class ConsoleStdinService : IHostedService
{
    /// <summary>Session id under which stdin commands keep their console history.</summary>
    public const string SessionId = "stdin";

    private readonly IConsoleService _console;
    private readonly IServiceProvider _services;
    private readonly IGameLogger _logger;
    private readonly ConsoleExitSource _exit;
    private volatile bool _stopping;

    public ConsoleStdinService(IConsoleService console, IServiceProvider services, IGameLogger logger, ConsoleExitSource exit)
    {
        _console = console;
        _services = services;
        _logger = logger;
        _exit = exit;
    }

    /// <summary>
    /// Reads on a background thread: a read blocked on the terminal neither holds up the start
    /// nor keeps the process alive at shutdown.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        new Thread(ReadLoop) { IsBackground = true, Name = "Torlavan.ConsoleStdin" }.Start();
        return Task.CompletedTask;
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

            var context = new ConsoleCommandContext(SessionId, GameHub.LocalPlayerId, _services, _logger);
            var result = _console.Execute(context, line);
            if (!string.IsNullOrEmpty(result.Message))
                Console.WriteLine(result.Message);
        }
    }
}
