namespace Torlavan.Api.Events;

/// <summary>
/// Published when a game has been set up in <see cref="World"/> and starts.
/// </summary>
public readonly record struct GameStartedEvent(IWorld World);

/// <summary>
/// Raised by the game loop after each frame.
/// </summary>
public class TickCompletedEventArgs : EventArgs
{
    /// <summary>Simulated seconds since the game start.</summary>
    public double TotalTime { get; init; }

    public double TimeScale { get; init; }

    /// <summary>Fixed simulation steps run in the frame.</summary>
    public int StepsExecuted { get; init; }
}
