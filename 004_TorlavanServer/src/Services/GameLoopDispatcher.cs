using System.Collections.Concurrent;
using System.Text.Json;
using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs work from the hubs and stdin on the game-loop thread, as UI commands run: each piece is
/// queued as the input of the pseudo connection <see cref="ConnectionId"/> and run by the
/// <c>loop.run</c> command, so console lines, joins and leaves never change the world while a
/// frame runs. Work runs in the order it was queued.
/// </summary>
public sealed class GameLoopDispatcher
{
    /// <summary>Connection whose queued input runs the work.</summary>
    public const string ConnectionId = "game-loop";

    private const string Command = "loop.run";

    private readonly INetworkService _network;
    private readonly ConcurrentDictionary<string, Action> _pending = new();

    public GameLoopDispatcher(INetworkService network, ICommandDispatcher commands)
    {
        _network = network;
        commands.Register(Command, RunQueued);
        _network.MapConnection(ConsoleStdinService.PlayerId, ConnectionId);
    }

    /// <summary>Runs the work on the game loop; the task ends with its result or its exception.</summary>
    public Task<T> RunAsync<T>(Func<T> work)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                result.SetResult(work());
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }
        });
        return result.Task;
    }

    /// <summary>Queues the work for the game loop's next input phase.</summary>
    public void Post(Action work)
    {
        var id = Guid.NewGuid().ToString("N");
        _pending[id] = work;
        _network.EnqueueInput(ConnectionId, new InputBatch
        {
            Commands = { new CommandPayload { Type = Command, Payload = JsonSerializer.SerializeToElement(new { id }) } }
        });
    }

    /// <summary>Runs on the game-loop thread; an id that is not pending (sent by a client) is ignored.</summary>
    private void RunQueued(CommandContext ctx, object? payload)
    {
        if (payload is JsonElement { ValueKind: JsonValueKind.Object } element
            && element.TryGetProperty("id", out var id)
            && _pending.TryRemove(id.GetString() ?? string.Empty, out var work))
            work();
    }
}
