using System.Reflection;
using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.State;
using Torlavan.Engine.Components;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Core
{
    public class GameLoop : IGameLoop
    {
        /// <summary>
        /// Fixed simulation step in scaled seconds; at time scale 1 each sub-step covers 1/60 s, so
        /// 60 sub-steps make one simulated second.
        /// </summary>
        private const double FixedStep = 1.0 / 60.0;
        /// <summary>
        /// At most 5 fixed sub-steps run per frame; any backlog beyond that is collapsed into one
        /// tail step or dropped.
        /// </summary>
        private const int MaxStepsPerFrame = 5;
        /// <summary>
        /// Render frame time is capped lower than sim time, so after a 0.4 s stall render systems
        /// see 0.25 s while the accumulator still receives 0.4 s.
        /// </summary>
        private const double RenderFrameTimeCapSeconds = 0.25;
        /// <summary>
        /// Real elapsed time above one second is discarded for the simulation, so a long pause adds
        /// at most 1.0 * TimeScale to the accumulator.
        /// </summary>
        private const double SimFrameTimeCapSeconds = 1.0;
        private const double SlowFrameThresholdSeconds = 0.05;
        private const double SlowFrameLogThrottleSeconds = 2.0;
        private readonly IWorld _world;
        private readonly IWorld _safeWorld;
        private readonly IGameLogger _logger;
        private readonly IEventBus _eventBus;
        private readonly ISystemRegistry? _systemRegistry;
        private readonly IEnumerable<ISystem>? _allSystems;
        private readonly List<ISystem> _inputSystems = new List<ISystem>();
        private readonly List<ISystem> _simSystems = new List<ISystem>();
        private readonly List<ISystem> _renderSystems = new List<ISystem>();
        private readonly List<ISystem> _cleanupSystems = new List<ISystem>();

        /// <summary>
        /// Upper bound on sub-steps per frame for the capped systems when the
        /// leftover accumulator is collapsed into one tail step.
        /// </summary>
        private const int MaxWarpSubSteps = 64;

        // Per-bucket sub-partition for warp. CategorizeSystems splits the sim
        // bucket into "warp-capped" (have an IMaxStepDt) and "warp-tolerant"
        // (don't). The capped pool gets sliced to its own @max-step
        // budget so position-integration / broadphase don't see a
        // warped sim as one giant dt and tunnel through walls.

        /// <summary>
        /// Systems that declare <see cref="MaxStepDtAttribute"/>. Per-sub-step
        /// GameTime is capped at _warpMaxStepSeconds (min over the set).
        /// </summary>
        private readonly List<ISystem> _warpCappedSystems = new List<ISystem>();

        /// <summary>
        /// Systems in the SimulationSystems bucket that don't declare
        /// <see cref="MaxStepDtAttribute"/>. Run once per tail step at the full
        /// leftover dt.
        /// </summary>
        private readonly List<ISystem> _warpTolerantSystems = new List<ISystem>();

        /// <summary>
        /// Positive infinity means no capped system exists; the tail step only divides by this
        /// value when the capped set is non-empty.
        /// </summary>
        private double _warpMaxStepSeconds = double.PositiveInfinity;

        private bool _running;
        /// <summary>
        /// Scaled simulation time, advanced only by sim sub-steps and the tail step, never by
        /// render time.
        /// </summary>
        private double _totalTime; // Accumulated SCALED time
        private double _accumulator; // Accumulated SCALED time
        /// <summary>
        /// Set by the UiCommandEvent subscription and reset at the start of every frame; it both
        /// stops catch-up early and marks replication dirty.
        /// </summary>
        private bool _uiCommandSeenThisFrame;
        /// <summary>
        /// Starts at construction, so no slow frame is logged during the first two seconds after
        /// creation.
        /// </summary>
        private long _lastSlowFrameLogTicks;

        // Per-system performance reporting (active only when env var
        // TORLAVAN_PERF_SYSTEMS=1). Accumulates per-system durations and
        // emits a sorted summary every _perfSystemsReportIntervalSeconds.
        private static readonly bool _perfSystemsEnabled = Environment.GetEnvironmentVariable("TORLAVAN_PERF_SYSTEMS") == "1";
        private const double _perfSystemsReportIntervalSeconds = 2.0;
        private readonly Dictionary<string, (double TotalMs, int Calls)> _perfSystemStats = new();
        private long _perfSystemReportTicks = Stopwatch.GetTimestamp();
        // Cached (entity by id) handle for the per-frame perf overlay component.
        // Resolved lazily on the first frame after a PerfOverlayComponent
        // has been seeded, and re-resolved if the cached entity no longer has it.
        private EntityId _perfUiEntityId = EntityId.Invalid;
        private double _perfAvgMs;
        private double _perfMaxMs;
        private bool _perfStatsInitialized;

        // Run intervals per system and the sim time each one last ran at.
        private readonly Dictionary<ISystem, double> _runIntervals = new Dictionary<ISystem, double>();
        private readonly Dictionary<ISystem, double> _lastRunSimTime = new Dictionary<ISystem, double>();

        private readonly IReplicationManager? _replicationManager;
        /// <summary>
        /// Starts at zero, so until TimeScale is set the accumulator never grows and no sim
        /// sub-step runs.
        /// </summary>
        private double _timeScale;
        /// <summary>
        /// Latched by the TimeScale setter and cleared only after time sync has gone out, so a
        /// change made on a frame with no sim step still reaches clients.
        /// </summary>
        private bool _timeScaleChangedThisFrame;

        public event EventHandler<TickCompletedEventArgs>? TickCompleted;

        public GameLoop(IWorld world, IGameLogger logger, IEventBus eventBus, ISystemRegistry systemRegistry, IReplicationManager? replicationManager = null)
        {
            _world = world;
            // Systems only ever see the safe view. GameLoop still sees the outer
            // `world` for world-level operations that systems can't reach.
            // See SafeWorld for what the splits cover.
            _safeWorld = world is World owned ? new SafeWorld(owned) : world;
            _logger = logger;
            _eventBus = eventBus;
            _replicationManager = replicationManager;
            _systemRegistry = systemRegistry;
            _allSystems = null;

            CategorizeSystems();
            // Only a flag is set here; the lambda does no work inside publish.
            _eventBus.Subscribe<UiCommandEvent>(_ => _uiCommandSeenThisFrame = true);
            _lastSlowFrameLogTicks = Stopwatch.GetTimestamp();
        }

        // Constructor variant that takes the systems list directly instead of
        // a SystemRegistry. Internal visibility keeps this out of the public
        // API surface.
        internal GameLoop(IWorld world, IGameLogger logger, IEventBus eventBus, IEnumerable<ISystem> systems, IReplicationManager? replicationManager = null)
        {
            _world = world;
            _safeWorld = world is World owned ? new SafeWorld(owned) : world;
            _logger = logger;
            _eventBus = eventBus;
            _replicationManager = replicationManager;
            _systemRegistry = null;
            _allSystems = systems;

            CategorizeSystems();
            _eventBus.Subscribe<UiCommandEvent>(_ => _uiCommandSeenThisFrame = true);
            _lastSlowFrameLogTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Every derived table is cleared before re-categorizing, so systems removed from the
        /// registry leave no stale interval or warp entries. Interval systems also reset to "never
        /// run".
        /// </summary>
        private void RebuildSystemBuckets()
        {
            _inputSystems.Clear();
            _simSystems.Clear();
            _renderSystems.Clear();
            _cleanupSystems.Clear();
            _warpCappedSystems.Clear();
            _warpTolerantSystems.Clear();
            _runIntervals.Clear();
            _lastRunSimTime.Clear();

            CategorizeSystems();
        }

        private void CategorizeSystems()
        {
            // An explicit list takes precedence over the registry. With a registry, each rebuild
            // picks up its current contents.
            var systems = _allSystems ?? _systemRegistry?.GetAll();
            if (systems == null)
            {
                throw new InvalidOperationException("GameLoop has no system source (system registry or system list). ");
            }

            var count = 0;
            foreach (var system in systems)
            {
                // Systems without RunPhaseAttribute default to the simulation phase.
                var phase = SystemRunPhase.SimulationSystems;
                var phaseAttr = system.GetType().GetCustomAttribute<RunPhaseAttribute>();
                if (phaseAttr is not null)
                {
                    phase = phaseAttr.Phase;
                }

                var intervalAttr = system.GetType().GetCustomAttribute<RunIntervalAttribute>();
                if (intervalAttr is not null)
                {
                    _runIntervals[system] = intervalAttr.IntervalSeconds;
                    // MinValue makes the first interval check pass, so an interval system runs on
                    // its first chance.
                    _lastRunSimTime[system] = double.MinValue;
                }

                count++;
                // A phase value outside the four known cases is counted in the log total but is
                // never added to any bucket, so that system never runs.
                switch (phase)
                {
                    case SystemRunPhase.InputSystems:
                        _inputSystems.Add(system);
                        break;
                    case SystemRunPhase.SimulationSystems:
                        _simSystems.Add(system);
                        break;
                    case SystemRunPhase.RenderSystems:
                        _renderSystems.Add(system);
                        break;
                    case SystemRunPhase.CleanupSystems:
                        _cleanupSystems.Add(system);
                        break;
                }
            }

            // Sort each bucket by its declared RunOrder. Ties fall back to the
            // order the system source hands us.
            SortBucketByRunOrder(_inputSystems);
            SortBucketByRunOrder(_simSystems);
            SortBucketByRunOrder(_renderSystems);
            SortBucketByRunOrder(_cleanupSystems);

            // Now that the sim bucket is sorted, split it into capped (has
            // IMaxStepDt) and tolerant partitions. The capped pool holds the
            // integrator + broadphase-style systems that need a max step dt
            // cap so position delta stays finite when a large leftover
            // accumulator is run as one tail step.
            PartitionSimForWarp();

            _logger.Debug("GameLoop", $"Categorized {count} systems (sim={_simSystems.Count}, input={_inputSystems.Count}, render={_renderSystems.Count}, cleanup={_cleanupSystems.Count})");
        }

        /// <summary>
        /// Stable sort by <see cref="RunOrderAttribute.Order"/>.
        /// Systems without the attribute default to order 0. Original list
        /// order breaks ties, so two systems that share a phase and an order
        /// keep deterministic relative execution between sessions.
        /// </summary>
        private static void SortBucketByRunOrder(List<ISystem> systems)
        {
            if (systems.Count <= 1)
            {
                return;
            }

            // List.Sort is not stable, so the original index is kept and used as the tie-breaker
            // to make ties deterministic.
            var entries = new List<(ISystem System, int Order, int Index)>(systems.Count);
            for (var i = 0; i < systems.Count; i++)
            {
                var system = systems[i];
                var attr = system.GetType().GetCustomAttribute<RunOrderAttribute>();
                entries.Add((system, attr?.Order ?? 0, i));
            }

            entries.Sort((left, right) =>
            {
                var byOrder = left.Order.CompareTo(right.Order);
                return byOrder != 0 ? byOrder : left.Index.CompareTo(right.Index);
            });

            systems.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                systems.Add(entries[i].System);
            }
        }

        /// <summary>
        /// The smallest MaxStepSeconds across all capped systems becomes the shared sub-step limit.
        /// For example, caps of 0.05 and 0.02 give 0.02 for every capped system.
        /// </summary>
        private void PartitionSimForWarp()
        {
            _warpCappedSystems.Clear();
            _warpTolerantSystems.Clear();
            _warpMaxStepSeconds = double.PositiveInfinity;

            foreach (var system in _simSystems)
            {
                var attr = system.GetType().GetCustomAttribute<MaxStepDtAttribute>();
                if (attr is not null)
                {
                    _warpCappedSystems.Add(system);
                    if (attr.MaxStepSeconds < _warpMaxStepSeconds)
                    {
                        _warpMaxStepSeconds = attr.MaxStepSeconds;
                    }
                }
                else
                {
                    _warpTolerantSystems.Add(system);
                }
            }
        }

        public void Run()
        {
            // A second call while running returns at once, so a re-entrant Run never starts a
            // nested loop.
            if (_running)
            {
                return;
            }
            _running = true;
            // Buckets are rebuilt on every start so systems registered after construction are
            // included.
            RebuildSystemBuckets();
            _logger.Debug("GameLoop", "Starting Game Loop...");

            _eventBus.Publish(new GameStartedEvent(_safeWorld));

            var stopwatch = Stopwatch.StartNew();
            _accumulator = 0;

            while (_running)
            {
                // Elapsed is read and then the stopwatch is restarted, so each frame measures the
                // time since the previous frame started, including the previous sleep.
                var currentTime = stopwatch.Elapsed.TotalSeconds;
                stopwatch.Restart();

                // Cap real elapsed so a debugger pause does not become one gigantic
                // scaled simulation step or time-sync jump.
                double rawDt = currentTime;
                double frameTime = Math.Min(rawDt, RenderFrameTimeCapSeconds);
                double simDt = Math.Min(rawDt, SimFrameTimeCapSeconds);

                RunSingleFrame(frameTime, simFrameTime: simDt);

                // If we are running faster than 1ms, give back a tiny yield so we don't spin at 100% CPU.
                if (rawDt < 0.001)
                {
                    // Sleep(1) often lasts longer than 1 ms, so the next frame's rawDt is usually
                    // larger.
                    System.Threading.Thread.Sleep(1);
                }
            }
            _logger.Debug("Core", "Game Loop Stopped.");
        }

        public double TimeScale
        {
            get => _timeScale;
            set
            {
                // Keep this in a property setter so every assignment path marks the
                // dirty flag once; other systems should use this value for one frame.
                if (value != _timeScale) _timeScaleChangedThisFrame = true;
                _timeScale = value;
            }
        }

        public void RestoreSimulationClock(double totalTime, double? timeScale = null)
        {
            // Persistence restores the canonical scaled timeline.
            _totalTime = totalTime < 0 ? 0 : totalTime;
            _accumulator = 0;
            foreach (var system in _runIntervals.Keys)
            {
                if (_lastRunSimTime.TryGetValue(system, out var lastRun) && lastRun > _totalTime)
                {
                    _lastRunSimTime[system] = double.MinValue;
                }
            }
            if (timeScale.HasValue) TimeScale = timeScale.Value;
        }

        public void RunSingleFrame(double frameTime, double? simFrameTime = null)
        {
            double scaledSimStep = simFrameTime ?? frameTime;
            _uiCommandSeenThisFrame = false;

            var frameSw = Stopwatch.StartNew();
            double inputMs = 0;
            double simMs = 0;
            double renderMs = 0;
            double cleanupMs = 0;
            double replicationMs = 0;

            var inputTime = new GameTime(_totalTime, frameTime, TimeScale);

            // Sample CPU time for just the input phase. Measuring it costs only
            // a handful of ticks per frame and the slow-frame log uses these
            // samples for triage.
            var inputSw = Stopwatch.StartNew();
            RunSystems(_inputSystems, inputTime);
            inputMs = inputSw.Elapsed.TotalMilliseconds;

            // The sim accumulator grows by the scaled sim step every frame.
            _accumulator += scaledSimStep * TimeScale;

            // The time scale at the start of the frame. If catch-up input lowers the scale below
            // this, the backlog is dropped rather than run at the new speed.
            double accumulatorSnapBaselineSeconds = TimeScale;
            bool skipAccumulatorSnap = false;
            int sim_substeps_this_frame = 0;
            // For example, a 0.1 s backlog runs 5 sub-steps (about 0.0833). The remaining ~0.0167
            // is still at least one FixedStep, so it goes to the tail step.
            while (_accumulator >= FixedStep && sim_substeps_this_frame < MaxStepsPerFrame)
            {
                // Pass the CURRENT _totalTime (start-of-step simulation time) so
                // every sim substep in this frame sees a DISTINCT GameTime.
                var simTime = new GameTime(_totalTime, FixedStep, TimeScale);

                var simSw = Stopwatch.StartNew();
                RunSystems(_simSystems, simTime);
                simMs += simSw.Elapsed.TotalMilliseconds;

                _totalTime += FixedStep;
                _accumulator -= FixedStep;
                sim_substeps_this_frame++;

                // Poll input between sim sub-steps.
                if (_accumulator >= FixedStep
                    && sim_substeps_this_frame < MaxStepsPerFrame)
                {
                    // Input reads use _totalTime directly after the sim-step
                    // advance above, so input systems see the scaled timeline
                    // position at the start of the next sim sub-step.
                    var catchupInputTime = new GameTime(_totalTime, 0, TimeScale);
                    var catchupInputSw = Stopwatch.StartNew();
                    RunSystems(_inputSystems, catchupInputTime);
                    inputMs += catchupInputSw.Elapsed.TotalMilliseconds;

                    // Breaking here leaves the accumulator at or above FixedStep, so the block
                    // below clears it without running a tail step.
                    if (_uiCommandSeenThisFrame || TimeScale < accumulatorSnapBaselineSeconds)
                    {
                        // Camera, selection, and metadata visibility must respond
                        // immediately. A low time-scale input also cannot undercut
                        // an accumulator already built by a faster game speed.
                        skipAccumulatorSnap = true;
                        break;
                    }
                }
            }

            // Reached both on a normal backlog and after an early break. A remainder below one
            // FixedStep is carried over to the next frame.
            if (_accumulator >= FixedStep)
            {
                // Leftover backlog. Unless the loop was cut short by a UI command
                // or a lowered time scale, collapse it into ONE tail step; in
                // either case the leftover accumulator is dropped afterwards.
                if (!skipAccumulatorSnap)
                {
                    // Tail GameTime starts at _totalTime (the time after the
                    // last advanced sim step) and runs for the leftover duration,
                    // so simulated time advances exactly by the accumulated
                    // scaled step.
                    double accumulator_snapshot = _accumulator;

                    var forcedTailInputTime = new GameTime(_totalTime, accumulator_snapshot, TimeScale);
                    // Tolerant systems run once with the whole leftover as dt, while the capped
                    // systems below run split into pieces.
                    RunSystems(_warpTolerantSystems, forcedTailInputTime);

                    // Capped systems get @max-step subdivisions.
                    if (_warpCappedSystems.Count > 0)
                    {
                        // ceil + clamp: sub-dt = wall / ceil(wall/MaxStepSeconds),
                        // bounded in [1, MaxWarpSubSteps]. The clamp keeps a
                        // pathological leftover accumulator from spewing 100+
                        // RunSystems calls in one frame.
                        int subStepCount = (int)Math.Ceiling(accumulator_snapshot / _warpMaxStepSeconds);
                        subStepCount = Math.Clamp(subStepCount, 1, MaxWarpSubSteps);
                        double subStepDt = accumulator_snapshot / subStepCount;
                        for (int i = 0; i < subStepCount; i++)
                        {
                            // Each capped sub-step starts at its own offset, and _totalTime is
                            // advanced only once after all of them.
                            var subStepTime = new GameTime(_totalTime + (i * subStepDt), subStepDt, TimeScale);
                            RunSystems(_warpCappedSystems, subStepTime);
                        }
                    }

                    // StepsExecuted below counts only the fixed sub-steps; the tail step is not
                    // included.
                    _totalTime += accumulator_snapshot;
                }
                _accumulator = 0;
            }

            OnTickCompleted(new TickCompletedEventArgs
            {
                TotalTime = _totalTime,
                TimeScale = TimeScale,
                StepsExecuted = sim_substeps_this_frame,
            });

            // Render and cleanup always run once per frame with the full scaled
            // frame duration, at the current timeline position.
            var renderTime = new GameTime(_totalTime, frameTime * TimeScale, TimeScale);
            {
                var renderSw = Stopwatch.StartNew();
                RunSystems(_renderSystems, renderTime);
                renderMs = renderSw.Elapsed.TotalMilliseconds;
            }

            {
                var cleanupSw = Stopwatch.StartNew();
                RunSystems(_cleanupSystems, renderTime);
                cleanupMs = cleanupSw.Elapsed.TotalMilliseconds;
            }

            // Poll input once more after Render + Cleanup so commands issued
            // this frame are handled without waiting for the next cycle.
            if (_inputSystems.Count > 0)
            {
                // Zero dt because no simulation time passes between this poll and the next frame.
                var postSimInputTime = new GameTime(_totalTime, 0, TimeScale);
                RunSystems(_inputSystems, postSimInputTime);
            }

            if (_replicationManager != null)
            {
                // UI response ownership is split intentionally: input systems stay
                // pure and only publish UiCommandEvents; GameLoop owns replication
                // dirtiness so every mouse/keyboard command reaches clients.
                if (_uiCommandSeenThisFrame) _replicationManager.MarkDirty();

                // Keep the scale current AFTER input systems may have
                // changed it.
                _replicationManager.SetTimeScale(TimeScale);

                var replicationSw = Stopwatch.StartNew();
                _replicationManager.DistributeState();
                // Pass the changed flag so time sync sees scale changes even on a
                // zero-backlog frame; the latch is cleared only AFTER this call.
                _replicationManager.DistributeTimeSync(_totalTime, _timeScaleChangedThisFrame);
                // Cleared only when a replication manager exists; without one the flag stays set.
                _timeScaleChangedThisFrame = false;
                replicationMs = replicationSw.Elapsed.TotalMilliseconds;
            }

            double frameMs = frameSw.Elapsed.TotalMilliseconds;
            // The threshold is 50 ms, and logging is throttled to at most once per two seconds so
            // a run of slow frames doesn't flood the log.
            if (frameSw.Elapsed.TotalSeconds >= SlowFrameThresholdSeconds)
            {
                long now = Stopwatch.GetTimestamp();
                double elapsedSinceLogSeconds = (double)(now - _lastSlowFrameLogTicks) / Stopwatch.Frequency;
                if (elapsedSinceLogSeconds >= SlowFrameLogThrottleSeconds)
                {
                    _lastSlowFrameLogTicks = now;
                    _logger.Debug("Core.Perf",
                        $"Slow frame: {frameMs:F1}ms (steps={sim_substeps_this_frame}, timeScale={TimeScale:F3}, input={inputMs:F1}ms, sim={simMs:F1}ms, render={renderMs:F1}ms, cleanup={cleanupMs:F1}ms, repl={replicationMs:F1}ms)");
                }
            }

            UpdatePerfOverlay(frameMs);
            MaybeReportPerSystemStats();
        }

        private void UpdatePerfOverlay(double frameMs)
        {
            if (!_perfStatsInitialized)
            {
                _perfStatsInitialized = true;
                _perfAvgMs = frameMs;
                _perfMaxMs = frameMs;
            }
            else
            {
                // Exponential moving average over a ~50-frame window. Cheap and
                // avoids a fixed-length sample array per frame.
                _perfAvgMs = (_perfAvgMs * 0.98) + (frameMs * 0.02);
                // The max never decays, so it holds the worst frame since startup.
                _perfMaxMs = Math.Max(_perfMaxMs, frameMs);
            }

            var perfEntity = TryGetPerfUiEntity();
            if (perfEntity == null)
            {
                return;
            }

            var component = perfEntity.Get<PerfOverlayComponent>();
            component.LastFrameMs = frameMs;
            component.AvgFrameMs = _perfAvgMs;
            component.MaxFrameMs = _perfMaxMs;
            component.OverlayText = component.Enabled
                ? $"Frame {frameMs:0.0}ms  Avg {_perfAvgMs:0.0}ms  Max {_perfMaxMs:0.0}ms"
                : string.Empty;
            perfEntity.Set(component);
        }

        private IEntityRef? TryGetPerfUiEntity()
        {
            if (_perfUiEntityId != EntityId.Invalid)
            {
                var cached = _world.GetEntity(_perfUiEntityId);
                if (cached != null && cached.Has<PerfOverlayComponent>())
                {
                    return cached;
                }
                // The cached id is dropped once its entity is gone or has lost the component,
                // which forces a fresh scan.
                _perfUiEntityId = EntityId.Invalid;
            }

            // Fall back to a scan via the backing EntityStore of the outer
            // world. The scan stops as soon as we find one match.
            var worldAsWorld = _world as World;
            var store = worldAsWorld?.Store;
            if (store == null)
            {
                return null;
            }

            // Runs every frame while no overlay entity exists, since a failed scan is not cached.
            foreach (var e in store.Entities)
            {
                if (e.IsNull || !ComponentBridge.Has<PerfOverlayComponent>(e))
                {
                    continue;
                }
                // The id is rebuilt with 0 as its second argument.
                _perfUiEntityId = new EntityId(e.Id, 0);
                return _world.GetEntity(_perfUiEntityId);
            }
            return null;
        }

        public void Stop()
        {
            _running = false;
        }

        private void RunSystems(List<ISystem> systems, GameTime time)
        {
            foreach (var system in systems)
            {
                if (_runIntervals.TryGetValue(system, out double interval) && interval > 0)
                {
                    // Interval systems fire based on sim time, not wall-clock.
                    // MinValue marks a system that has never run.
                    double lastRun = _lastRunSimTime.TryGetValue(system, out var lr) ? lr : double.MinValue;
                    // For example, with an interval of 0.5, a system last run at 10.0 is skipped
                    // until TotalTime reaches 10.5. The comparison uses the GameTime passed in, so
                    // it works the same for tail sub-steps and input passes.
                    if (time.TotalTime - lastRun < interval)
                    {
                        continue;
                    }
                    // The run time is recorded before Update, so a system that throws still waits
                    // a full interval.
                    _lastRunSimTime[system] = time.TotalTime;
                }

                try
                {
                    double ms;
                    if (_perfSystemsEnabled)
                    {
                        var swSys = System.Diagnostics.Stopwatch.StartNew();
                        system.Update(_safeWorld, time);
                        swSys.Stop();
                        ms = swSys.Elapsed.TotalMilliseconds;
                        // Accumulate per-system stats for the perf report.
                        var key = system.GetType().Name;
                        if (!_perfSystemStats.TryGetValue(key, out var prev)) prev = (0, 0);
                        _perfSystemStats[key] = (prev.TotalMs + ms, prev.Calls + 1);
                    }
                    else
                    {
                        var swSys = System.Diagnostics.Stopwatch.StartNew();
                        system.Update(_safeWorld, time);
                        swSys.Stop();
                        ms = swSys.Elapsed.TotalMilliseconds;
                    }
                    if (ms > 50)
                    {
                        _logger.Debug("Core.Perf", $"  Slow system: {system.GetType().Name} took {ms:F1}ms");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException($"System.{system.GetType().Name}", ex);
                }
            }
        }

        private void MaybeReportPerSystemStats()
        {
            if (!_perfSystemsEnabled || _perfSystemStats.Count == 0) return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            double elapsed = (double)(now - _perfSystemReportTicks) / System.Diagnostics.Stopwatch.Frequency;
            if (elapsed < _perfSystemsReportIntervalSeconds) return;
            _perfSystemReportTicks = now;
            double secs = elapsed;
            var rows = new List<(string Name, double TotalMs, int Calls)>(_perfSystemStats.Count);
            foreach (var kv in _perfSystemStats)
                rows.Add((kv.Key, kv.Value.TotalMs, kv.Value.Calls));
            // Stats are reset on every report, so each report covers only its own window.
            _perfSystemStats.Clear();
            // Sort by total ms descending — the top entries are what you optimize.
            rows.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
            double totalMs = 0;
            foreach (var r in rows) totalMs += r.TotalMs;
            _logger.Info("Core.Perf", $"Per-system stats over {secs:F1}s (timeScale={TimeScale:F0}, total={totalMs:F0}ms):");
            int show = Math.Min(25, rows.Count);
            for (int i = 0; i < show; i++)
            {
                var r = rows[i];
                double pct = totalMs > 0 ? (r.TotalMs * 100.0 / totalMs) : 0;
                _logger.Info("Core.Perf", $"  {r.Name,-42} {r.TotalMs,8:F1}ms  {r.Calls,6} calls  {pct,5:F1}%");
            }
        }

        private void OnTickCompleted(TickCompletedEventArgs e)
        {
            TickCompleted?.Invoke(this, e);
        }
    }
}
