/*
 * Checks that the system registry orders systems by their RunPhase attribute rather than by the
 * order they were registered. Four recorder systems write their class names into one shared list
 * when they update. The test runs one frame and then compares the recorded order.
 */
using Torlavan.Api;
using Torlavan.Engine.Core;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;

namespace Torlavan.Tests.Api;

public sealed class RunPhaseAliasTests
{
    /// <summary>
    /// All four recorders share this list, so it shows the order in which they ran relative to each
    /// other.
    /// </summary>
    private readonly List<string> _ran = new();

    private abstract class Recorder(List<string> ran) : ISystem
    {
        /// <summary>
        /// Records the concrete class name, which the assertion compares with the expected phase
        /// order.
        /// </summary>
        public void Update(IWorld world, GameTime time) => ran.Add(GetType().Name);
    }

    [RunPhase(SystemRunPhase.OnPlayerInput)] private sealed class OnPlayerInput(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.Update)] private sealed class Update(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.PostSimulate)] private sealed class PostSimulate(List<string> ran) : Recorder(ran) { }
    [RunPhase(SystemRunPhase.EndTurn)] private sealed class EndTurn(List<string> ran) : Recorder(ran) { }

    [Fact]
    public void ASystemTaggedWithASynonymRunsInThePhaseItsAliasNames()
    {
        var logger = new GameLogger(writeToConsole: false);
        var registry = new SystemRegistry();
        // Registered in reverse, so only the phases put them in order.
        registry.Register(new EndTurn(_ran));
        registry.Register(new PostSimulate(_ran));
        registry.Register(new Update(_ran));
        registry.Register(new OnPlayerInput(_ran));

        // Runs one frame with a delta of 1/60 of a second through every registered system.
        new GameLoop(new World(), logger, new EventBus(logger), registry) { TimeScale = 1 }.RunSingleFrame(1.0 / 60.0);

        // OnPlayerInput is expected twice in this single frame, first and last; the other three
        // systems are expected once each, in phase order.
        Assert.Equal(new[] { "OnPlayerInput", "Update", "PostSimulate", "EndTurn", "OnPlayerInput" }, _ran);
    }
}
