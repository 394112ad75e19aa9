/*
 * Checks GameLoop's frame order using recorder systems that add their own class name to a shared
 * list when updated. Each system's phase, order and interval come from its RunPhase, RunOrder and
 * RunInterval attributes. The tests register the systems out of order, run one frame and compare
 * the list with the expected sequence. Other tests cover a paused loop and an interval system
 * after the simulation clock is set back.
 */
using Torlavan.Api;
using Torlavan.Engine.Core;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;

namespace Torlavan.Tests.Engine;

public sealed class GameLoopTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test starts with an empty list.
    /// </summary>
    private readonly List<string> _ran = new();

    private abstract class Recorder(List<string> ran) : ISystem
    {
        /// <summary>
        /// GetType().Name gives the concrete subclass, such as "InputEarly", so the list shows
        /// exactly which recorders ran and in what order.
        /// </summary>
        public void Update(IWorld world, GameTime time) => ran.Add(GetType().Name);
    }

    [RunPhase(SystemRunPhase.InputSystems), RunOrder(2)] private sealed class InputLate(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.InputSystems), RunOrder(-1)] private sealed class InputEarly(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.SimulationSystems), RunOrder(10)] private sealed class SimLate(List<string> ran) : Recorder(ran) { }
    /// <summary>
    /// It has no RunPhase, yet the first test expects it among the simulation systems, ahead of
    /// SimLate with RunOrder 10.
    /// </summary>
    [RunOrder(1)] private sealed class SimDefaultPhase(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.RenderSystems)] private sealed class Render(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.Pre)] private sealed class Pre(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.CleanupSystems), RunOrder(5)] private sealed class CleanupLate(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.CleanupSystems), RunOrder(0)] private sealed class CleanupEarly(List<string> ran) : Recorder(ran) { }
    /// <summary>
    /// It has no RunPhase, so like SimDefaultPhase it is a simulation system, updated only when its
    /// one-second interval allows.
    /// </summary>
    [RunInterval(1.0)] private sealed class SimEverySecond(List<string> ran) : Recorder(ran) { }

    [Fact]
    public void AFrameRunsEachPhaseInRunOrderAndPollsInputAgainAtTheEnd()
    {
        var logger = new GameLogger(writeToConsole: false);
        var registry = new SystemRegistry();
        // Registered against their run order, so only sorting puts them right.
        foreach (var system in new ISystem[]
                 {
                     new CleanupLate(_ran), new Render(_ran), new SimLate(_ran), new InputLate(_ran),
                     new CleanupEarly(_ran), new SimDefaultPhase(_ran), new InputEarly(_ran),
                 })
            registry.Register(system);

        var loop = new GameLoop(new World(), logger, new EventBus(logger), registry) { TimeScale = 1 };
        loop.RunSingleFrame(1.0 / 60.0);

        // The input phase appears twice, once at the start and again after cleanup. Within each
        // phase the lower RunOrder runs first, and -1 runs before 2.
        Assert.Equal(
            new[]
            {
                "InputEarly", "InputLate",
                "SimDefaultPhase", "SimLate",
                "Render",
                "CleanupEarly", "CleanupLate",
                "InputEarly", "InputLate",
            },
            _ran);
    }

    [Fact]
    public void APausedLoopSkipsSimulationButStillRendersAndTakesInput()
    {
        var logger = new GameLogger(writeToConsole: false);
        var registry = new SystemRegistry();
        registry.Register(new SimLate(_ran));
        registry.Register(new Render(_ran));
        registry.Register(new InputEarly(_ran));
        // Pre-phase systems (the HUD's race selector among them) refresh while paused too.
        registry.Register(new Pre(_ran));
        // A TimeScale of 0 is how this test pauses the loop.
        var loop = new GameLoop(new World(), logger, new EventBus(logger), registry) { TimeScale = 0 };

        loop.RunSingleFrame(0.1);

        // SimLate does not run. Pre runs after Render here, and input is still polled at both ends
        // of the frame.
        Assert.Equal(new[] { "InputEarly", "Render", "Pre", "InputEarly" }, _ran);
    }

    [Fact]
    public void AnIntervalSystemRunsAgainRightAfterTheClockIsRestoredToAnEarlierTime()
    {
        var logger = new GameLogger(writeToConsole: false);
        var registry = new SystemRegistry();
        registry.Register(new SimEverySecond(_ran));
        var loop = new GameLoop(new World(), logger, new EventBus(logger), registry) { TimeScale = 1 };
        // With the clock at 100, the first frame runs the interval system and records that run.
        loop.RestoreSimulationClock(100);
        loop.RunSingleFrame(1.0 / 60.0);
        _ran.Clear();

        // Loading an earlier save puts the clock back.
        loop.RestoreSimulationClock(0);
        loop.RunSingleFrame(1.0 / 60.0);

        // Once the clock is set back to 0, the system runs again on the next frame instead of
        // waiting for the clock to pass the earlier run time.
        Assert.Equal(new[] { "SimEverySecond" }, _ran);
    }
}
