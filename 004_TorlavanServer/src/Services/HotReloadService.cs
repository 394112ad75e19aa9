/*
 * Two paths lead to the one Reload method. The sys.reload console handler calls it directly with
 * both flags set. Watcher events instead collect paths in a set and re-arm a one-shot timer, whose
 * callback enqueues sys.reload_files input that ReloadPending drains on the loop. The lock on
 * _gate is shared by the watcher threads that add paths and the loop thread that takes them.
 * StartAsync registers both commands and maps the pseudo connection before watching, StopAsync
 * undoes that, and Dispose frees the watcher and the timer.
 */
using Microsoft.Extensions.Hosting;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Data;
using Torlavan.Api.Events;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Engine.Modules;
using Torlavan.Server.Hubs;

namespace Torlavan.Server.Services;

/// <summary>
/// Reloads the game data and UI definitions when a JSON file below <c>Modules/</c> changes, or on
/// the console command <c>sys.reload</c> (<c>/reload</c>), and publishes a
/// <see cref="HotReloadEvent"/> so features refresh what they show. Changes are gathered for half a
/// second and reloaded once, on the game-loop thread: the reload is queued as the input of the
/// pseudo connection <see cref="ConnectionId"/>, so it never runs while a frame does.
/// </summary>
public sealed class HotReloadService : IHostedService, IDisposable
{
    /// <summary>Connection whose queued input runs the reload of changed files.</summary>
    public const string ConnectionId = "hot-reload";

    private const string ReloadCommand = "sys.reload";
    private const string ReloadFilesCommand = "sys.reload_files";
    /// <summary>
    /// Each queued change restarts this delay, so a burst of saves yields one reload after the last
    /// event.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(500);

    private readonly IDataLoader _dataLoader;
    private readonly IEventBus _eventBus;
    private readonly IConsoleService _console;
    private readonly INetworkService _network;
    private readonly ICommandDispatcher _commands;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Guards _pending and the timer re-arm, because FileSystemWatcher raises its events on
    /// thread-pool threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    private readonly Timer _timer;
    private FileSystemWatcher? _watcher;

    public HotReloadService(IDataLoader dataLoader, IEventBus eventBus, IConsoleService console, INetworkService network,
        ICommandDispatcher commands, IGameLogger logger)
    {
        _dataLoader = dataLoader;
        _eventBus = eventBus;
        _console = console;
        _network = network;
        _commands = commands;
        _logger = logger;
        // The timer is created disarmed, and Queue arms it as one-shot. The callback only enqueues
        // input, so the reload itself runs when the loop processes the hot-reload connection.
        _timer = new Timer(_ => _network.EnqueueInput(ConnectionId, new InputBatch { Commands = { new CommandPayload { Type = ReloadFilesCommand } } }),
            null, Timeout.Infinite, Timeout.Infinite);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _console.Register(new ConsoleCommand
        {
            Name = ReloadCommand,
            Description = "Reloads game data and UI definitions from disk.",
            Usage = "/reload",
            RequiredRole = PlayerRole.ServerAdmin,
            Handler = (_, _) =>
            {
                // A console reload has no file list and sets both flags, since anything on disk
                // may have changed.
                var evt = Reload(Array.Empty<string>(), dataChanged: true, uiChanged: true);
                return evt.Error is null
                    ? ConsoleExecuteResult.Ok("Game data and UI definitions reloaded.")
                    : ConsoleExecuteResult.Error("Reload failed: " + evt.Error);
            }
        });

        _commands.Register(ReloadFilesCommand, (_, _) => ReloadPending());
        // The pseudo connection is mapped to the local player id before the watcher can raise any
        // event.
        _network.MapConnection(GameHub.LocalPlayerId, ConnectionId);

        var modulesDir = FeatureManager.ResolveModulesDirectory();
        if (Directory.Exists(modulesDir))
        {
            // Only *.json names are watched, in every subdirectory. If the Modules directory is
            // missing, reloads come from the console command alone.
            _watcher = new FileSystemWatcher(modulesDir, "*.json") { IncludeSubdirectories = true };
            _watcher.Changed += (_, e) => Queue(e.FullPath);
            _watcher.Created += (_, e) => Queue(e.FullPath);
            _watcher.Deleted += (_, e) => Queue(e.FullPath);
            // For a rename, FullPath is the new path, so only that path is queued.
            _watcher.Renamed += (_, e) => Queue(e.FullPath);
            _watcher.EnableRaisingEvents = true;
            _logger.Info("HotReload", $"Watching {modulesDir}");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _console.Unregister(ReloadCommand);
        _commands.Unregister(ReloadFilesCommand);
        _watcher?.Dispose();
        _watcher = null;
        // Disarms any pending tick; the timer object itself is kept until Dispose.
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _timer.Dispose();
    }

    private void Queue(string path)
    {
        lock (_gate)
        {
            _pending.Add(path);
            // Change resets the due time on every event: with saves at 0 ms and 300 ms, the tick
            // fires once, at 800 ms.
            _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void ReloadPending()
    {
        string[] files;
        lock (_gate)
        {
            // Taking and clearing the set under the lock means a change that arrives during the
            // reload joins a fresh batch and re-arms the timer. Sorting ordinally gives the event
            // a stable file order.
            files = _pending.OrderBy(f => f, StringComparer.Ordinal).ToArray();
            _pending.Clear();
        }

        // When no path is pending, nothing is reloaded or published.
        if (files.Length == 0) return;

        // A file under a UI folder is a view definition; any other JSON is game data.
        var uiChanged = files.Any(IsUiFile);
        // For Modules/a/UI/hud.json plus Modules/a/items.json, both flags are true; a batch of UI
        // paths alone sets only uiChanged.
        var dataChanged = files.Any(f => !IsUiFile(f));
        Reload(files, dataChanged, uiChanged);
    }

    /// <summary>
    /// The segment match ignores case and checks the whole path, so a directory named ui above
    /// Modules also counts.
    /// </summary>
    private static bool IsUiFile(string path)
        => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(segment => string.Equals(segment, "UI", StringComparison.OrdinalIgnoreCase));

    private HotReloadEvent Reload(IReadOnlyList<string> files, bool dataChanged, bool uiChanged)
    {
        string? error = null;
        try
        {
            // All data is reloaded whatever changed; the flags and the file list only describe the
            // change to subscribers.
            _dataLoader.ReloadAll();
            _logger.Info("HotReload", files.Count == 0 ? "Reloaded all data." : $"Reloaded after {files.Count} changed file(s).");
        }
        catch (Exception ex)
        {
            // The failure is caught and carried in the event's Error, so the event is published
            // either way, and the console handler turns Error into its reply.
            error = ex.Message;
            _logger.LogException("HotReload", ex);
        }

        var evt = new HotReloadEvent(dataChanged, uiChanged, files, DateTimeOffset.UtcNow, error);
        _eventBus.Publish(evt);
        return evt;
    }
}
