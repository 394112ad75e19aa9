using Torlavan.Api.Events;

namespace Torlavan.Api;

/// <summary>
/// The fixed-step game loop that runs the registered systems.
/// </summary>
public interface IGameLoop
{
    /// <summary>Raised after each frame with the simulated time and the steps it ran.</summary>
    event EventHandler<TickCompletedEventArgs>? TickCompleted;

    /// <summary>Simulated seconds per real second; 0 pauses the simulation.</summary>
    double TimeScale { get; set; }

    /// <summary>Runs frames until <see cref="Stop"/> is called.</summary>
    void Run();

    /// <summary>Sets the simulated clock, e.g. after a save is loaded.</summary>
    void RestoreSimulationClock(double totalTime, double? timeScale = null);

    /// <summary>Runs one frame of <paramref name="frameTime"/> real seconds.</summary>
    void RunSingleFrame(double frameTime, double? simFrameTime = null);

    void Stop();
}
