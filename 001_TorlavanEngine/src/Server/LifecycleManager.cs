/*
 * Collects the running features that implement IGameLifecycle, picks one as the driver from the
 * core.lifecycle.driver setting, and starts the game loop on its own background thread. The
 * manager subscribes to network connect and disconnect events and calls OnServerStart only when a
 * driver is registered, driver first and then the other lifecycles in running order. Each join or
 * leave calls the driver and then the others, starting on the thread that raised the event. Ready
 * completes once the loop thread has started, or faults with the initialization error, and
 * ShutdownAsync stops the loop and waits for its thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.Serialization;
using Torlavan.Engine.Core;
using Torlavan.Engine.Modules;

namespace Torlavan.Engine.Server;

/// <summary>
/// Bridges the running features of the FeatureManager to their IGameLifecycle callbacks and runs the game loop.
/// </summary>
public class LifecycleManager
{
    private readonly FeatureManager _featureManager;
    private readonly IConfiguration _config;
    private readonly INetworkService _network;
    private readonly IServerContext _serverContext;
    private readonly IGameLogger _logger;
    private readonly IGameLoop _gameLoop;
    /// <summary>
    /// Filled once at initialization from the running-features snapshot; features started later are
    /// not included.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<IGameLifecycle> _lifecycles = System.Array.Empty<IGameLifecycle>();
    /// <summary>
    /// Stays null when no driver is configured or found; the connect and disconnect handlers return
    /// early in that case.
    /// </summary>
    private IGameLifecycle? _driver;
    /// <summary>
    /// RunContinuationsAsynchronously stops code that awaits Ready from running inline inside
    /// TrySetResult on the initializing thread.
    /// </summary>
    private readonly TaskCompletionSource _readyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 until the first InitializeAsync call swaps in 1; later calls see 1 and take the wait-only
    /// path.
    /// </summary>
    private int _initializeOnce;
    private Thread? _gameLoopThread;

    public Task Ready => _readyTcs.Task;

    public LifecycleManager(FeatureManager featureManager,
        IConfiguration config,
        INetworkService network,
        IPlayerPersistence persistence,
        IUiService uiService,
        ISaveGameManager saveGameManager,
        IGameLogger logger,
        IGameLoop gameLoop,
        string[] commandLineArgs)
    {
        _featureManager = featureManager;
        _config = config;
        _network = network;
        _logger = logger;
        _gameLoop = gameLoop;
        // One context instance is shared by every lifecycle callback and every session created
        // here.
        _serverContext = new ServerContextImpl(persistence, uiService, saveGameManager, commandLineArgs);
    }

    /// <summary>Initializes the lifecycle and game loop. Can only be called once (idempotent).</summary>
    public async Task InitializeAsync()
    {
        // Idempotency check: only run once
        if (Interlocked.Exchange(ref _initializeOnce, 1) == 1)
        {
            // Already initialized; wait for ready and return
            await Ready;
            // By this point Ready has completed, or the await has already rethrown the first
            // caller's initialization error.
            return;
        }

        try
        {
            var runningFeatures = _featureManager.GetRunningFeaturesSnapshot();
            _logger.Log(
                "Lifecycle",
                LogLevel.Debug,
                $"Inspecting {runningFeatures.Count} running feature(s) from authoritative runtime owner {nameof(FeatureManager)}.");

            // OfType keeps the snapshot's order, and the participants are called in that order.
            _lifecycles = runningFeatures.OfType<IGameLifecycle>().ToArray();

            // Resolve driver
            string? driverIdentifier = _config.Get<string>("Core", "core.lifecycle.driver");
            IGameLifecycle? driver = null;

            if (!string.IsNullOrEmpty(driverIdentifier))
            {
                foreach (var feature in runningFeatures)
                {
                    if (feature is IGameLifecycle lifecycle)
                    {
                        var t = feature.GetType();
                        // The identifier matches a type's short name, full name or
                        // FeatureAttribute Id, ignoring case, and the first running feature that
                        // matches wins; for example, "mydriver" matches a class MyDriver in any
                        // namespace.
                        if (string.Equals(t.Name, driverIdentifier, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(t.FullName, driverIdentifier, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(t.GetCustomAttributes(typeof(Torlavan.Api.FeatureAttribute), false)
                                .OfType<Torlavan.Api.FeatureAttribute>().FirstOrDefault()?.Id, driverIdentifier, StringComparison.OrdinalIgnoreCase))
                        {
                            driver = lifecycle;
                            break;
                        }
                    }
                }
            }

            if (driver is not null)
            {
                // Awaited before the loop thread starts, so server-start callbacks finish before
                // the game loop runs; if one throws, the thread is never started and Ready faults.
                await RegisterDriver(driver);
            }
            else if (!string.IsNullOrEmpty(driverIdentifier))
            {
                // Without a driver, this method subscribes to no network events and calls no
                // lifecycle; only the game loop starts.
                _logger.Log("Lifecycle", LogLevel.Warn, $"Driver '{driverIdentifier}' configured but not found.");
            }
            else
            {
                _logger.Log("Lifecycle", LogLevel.Info, "No driver configured. Running in Headless/Scenario mode.");
            }

            // Start Game Loop in background
            _gameLoopThread = new Thread(() =>
            {
                try
                {
                    _gameLoop.Run();
                }
                catch (Exception ex)
                {
                    _logger.LogException("GameLoop", ex);
                    _logger.Log("GameLoop", LogLevel.Fatal, $"Game loop crashed: {ex.GetBaseException().Message}");
                    // An exception rethrown on a dedicated thread goes unhandled there, and under
                    // .NET's default policy that ends the process.
                    throw;
                }
            })
            {
                // A background thread, so this thread alone does not keep the process alive at
                // exit.
                IsBackground = true,
                Name = "Torlavan.GameLoop"
            };
            _gameLoopThread.Start();
            // Set only after Start, so a completed Ready means the loop thread exists.
            _readyTcs.TrySetResult();
        }
        catch (Exception ex)
        {
            _logger.LogException("Lifecycle", ex);
            _logger.Log("Lifecycle", LogLevel.Fatal, $"Lifecycle initialization failed: {ex.GetBaseException().Message}");
            // Faults Ready so that concurrent or later InitializeAsync callers get the same error,
            // then rethrows to this caller.
            _readyTcs.TrySetException(ex);
            throw;
        }
    }

    /// <summary>Registers the main driver lifecycle. Other feature lifecycles are participants.</summary>
    public async Task RegisterDriver(IGameLifecycle driver)
    {
        // Public and not covered by the once flag: each call adds another subscription of the same
        // handlers.
        _driver = driver;
        var driverName = driver.GetType().Name;
        _logger.Log("Lifecycle", LogLevel.Debug, $"Registered Game Driver: {driverName}");

        // Only the value "true", in any case, limits callbacks to the driver; any other value, or
        // no value, keeps every lifecycle active.
        bool disableNonDriverLifecycles = string.Equals(
            _config.Get<string>("Test", "DisableNonDriverLifecycles"),
            "true",
            StringComparison.OrdinalIgnoreCase);

        // Hook session events
        _network.PlayerConnected += OnPlayerConnected;
        // Subscribed before OnServerStart runs, so a connect raised during driver startup already
        // reaches the handlers.
        _network.PlayerDisconnected += OnPlayerDisconnected;

        // Notify driver of server start
        await _driver.OnServerStart(_serverContext);

        if (disableNonDriverLifecycles)
        {
            return;
        }

        // Notify other lifecycles
        foreach (var lifecycle in _lifecycles)
        {
            if (lifecycle == _driver) continue;
            // Awaited one at a time; an exception from any lifecycle skips the rest and propagates
            // to InitializeAsync.
            await lifecycle.OnServerStart(_serverContext);
        }
    }

    /// <summary>Shuts down the lifecycle manager.</summary>
    public async Task ShutdownAsync(System.Nullable<TimeSpan> timeout = null)
    {
        // A null timeout means waiting up to 5 seconds for the loop thread.
        var t = timeout ?? TimeSpan.FromSeconds(5);

        // Stop the game loop first
        if (_gameLoop is GameLoop gameLoop)
        {
            // Only the concrete GameLoop is stopped here; for another IGameLoop the join below
            // waits until Run returns or the timeout passes.
            gameLoop.Stop();
        }

        // Wait for game loop thread to exit (with timeout)
        if (_gameLoopThread is not null && _gameLoopThread.IsAlive)
        {
            _logger.Log("Lifecycle", LogLevel.Debug, "Waiting for game loop thread to exit...");
            // Join blocks, so it runs on a pool thread and the caller's thread stays free while it
            // waits.
            bool exited = await Task.Run(() => _gameLoopThread.Join(t));
            if (!exited)
            {
                // The thread is left running; as a background thread it does not hold the process
                // open.
                _logger.Log("Lifecycle", LogLevel.Warn, $"Game loop thread did not exit within {t.TotalSeconds}s timeout.");
            }
            else
            {
                _logger.Log("Lifecycle", LogLevel.Debug, "Game loop thread exited cleanly.");
            }
        }
    }

    // =========================================================================
    // Private Implementation
    // =========================================================================

    private sealed class ServerContextImpl : IServerContext
    {
        public IPlayerPersistence Persistence { get; }
        public IUiService Ui { get; }
        public ISaveGameManager SaveGameManager { get; }
        public string[] CommandLineArgs { get; }

        public ServerContextImpl(IPlayerPersistence persistence, IUiService ui, ISaveGameManager saveGameManager, string[] commandLineArgs)
        {
            Persistence = persistence;
            Ui = ui;
            SaveGameManager = saveGameManager;
            CommandLineArgs = commandLineArgs;
        }
    }

    private void OnPlayerConnected(string playerId, string sessionId)
    {
        if (_driver is null) return;
        // A new session object is built for every event, so a join's session and a leave's session
        // are never the same instance; compare them by PlayerId and SessionId.
        var session = new PlayerSessionImpl(playerId, sessionId, _serverContext);
        // The join runs on the thread that raised the connect (the game loop, so the lifecycles
        // reach the world there) and is not awaited: whatever a lifecycle does after its first
        // real wait goes on elsewhere, so a leave for the same player can be handled before this
        // join finishes. An exception is logged, and it skips the lifecycles after the one that
        // threw.
        _ = RunHere(async () =>
        {
            try
            {
                await _driver.OnPlayerJoin(session);
                // The test flag is read again at each join, not taken from the value
                // RegisterDriver saw.
                if (string.Equals(
                    _config.Get<string>("Test", "DisableNonDriverLifecycles"),
                    "true",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                foreach (var lifecycle in _lifecycles)
                {
                    if (lifecycle == _driver) continue;
                    await lifecycle.OnPlayerJoin(session);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("Lifecycle", ex);
            }
        });
    }

    private void OnPlayerDisconnected(string playerId, string sessionId)
    {
        if (_driver is null) return;
        // Follows the join handler's pattern, so a leave can run while that player's join is still
        // in progress.
        var session = new PlayerSessionImpl(playerId, sessionId, _serverContext);
        _ = RunHere(async () =>
        {
            try
            {
                // The driver leaves first, then the others in running order; an exception skips
                // those after it and is only logged.
                await _driver.OnPlayerLeave(session);
                if (string.Equals(
                    _config.Get<string>("Test", "DisableNonDriverLifecycles"),
                    "true",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                foreach (var lifecycle in _lifecycles)
                {
                    if (lifecycle == _driver) continue;
                    await lifecycle.OnPlayerLeave(session);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("Lifecycle", ex);
            }
        });
    }

    /// <summary>Starts the work on this thread; it goes on past its first wait on its own.</summary>
    private static Task RunHere(Func<Task> work) => work();

    /// <summary>
    /// Plain holder handed to join and leave callbacks; it holds ids and the shared server context,
    /// nothing else.
    /// </summary>
    private sealed class PlayerSessionImpl : IPlayerSession
    {
        public string PlayerId { get; }
        public string SessionId { get; }
        public IServerContext Server { get; }

        public PlayerSessionImpl(string playerId, string sessionId, IServerContext server)
        {
            PlayerId = playerId;
            SessionId = sessionId;
            Server = server;
        }
    }
}
