using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs each line typed on the server's standard input as a console command and prints the
/// answer. The operator is the server itself: player <see cref="PlayerId"/>, whose profile holds
/// <see cref="PlayerRole.Server"/>, which every permission check grants. A line
/// runs on the game-loop thread, as UI commands do: it is queued as the input of the pseudo
/// connection <see cref="SessionId"/> and handled by the <c>console.stdin</c> command, so it never
/// changes the world while a frame runs. End of input (stdin closed, Ctrl+D) asks
/// <see cref="ConsoleExitSource"/> to stop the host.
/// </summary>
public sealed class ConsoleStdinService : IHostedService
{
    /// <summary>Connection and console session id of stdin.</summary>
    public const string SessionId = "console-stdin";

    /// <summary>The player id stdin commands run as.</summary>
    public const string PlayerId = "server";

    private const string Command = "console.stdin";

    private readonly IConsoleService _console;
    private readonly INetworkService _network;
    private readonly ICommandDispatcher _commands;
    private readonly IPlayerPersistence _profiles;
    private readonly IGameLogger _logger;
    private readonly ConsoleExitSource _exit;
    private readonly ConcurrentDictionary<string, (string Line, TaskCompletionSource<ConsoleExecuteResult> Result)> _pending = new();
    private volatile bool _stopping;

    public ConsoleStdinService(IConsoleService console, INetworkService network, ICommandDispatcher commands, IPlayerPersistence profiles,
        IGameLogger logger, ConsoleExitSource exit)
    {
        _console = console;
        _network = network;
        _commands = commands;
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

        _commands.Register(Command, RunQueuedLine);
        _network.MapConnection(PlayerId, SessionId);
        new Thread(ReadLoop) { IsBackground = true, Name = "Torlavan.ConsoleStdin" }.Start();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping = true;
        _commands.Unregister(Command);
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

            var id = Guid.NewGuid().ToString("N");
            var result = new TaskCompletionSource<ConsoleExecuteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = (line, result);
            _network.EnqueueInput(SessionId, new InputBatch
            {
                Commands = { new CommandPayload { Type = Command, Payload = JsonSerializer.SerializeToElement(new { id }) } }
            });

            var message = result.Task.GetAwaiter().GetResult().Message;
            if (!string.IsNullOrEmpty(message))
                Console.WriteLine(message);
        }
    }

    /// <summary>Runs on the game-loop thread; an id that is not pending (not from stdin) is ignored.</summary>
    private void RunQueuedLine(CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement { ValueKind: JsonValueKind.Object } element
            || !element.TryGetProperty("id", out var id)
            || !_pending.TryRemove(id.GetString() ?? string.Empty, out var pending))
            return;

        var context = new ConsoleCommandContext(SessionId, ctx.PlayerId, ctx.Services, _logger);
        pending.Result.SetResult(_console.Execute(context, pending.Line));
    }
}
