namespace Torlavan.Api;

/// <summary>
/// The simulation clock handed to a system: seconds since the game start, the step length and the
/// time scale.
/// </summary>
public readonly record struct GameTime(double TotalTime, double DeltaTime, double SpeedFactor)
{
    /// <summary>The calendar date of simulation time zero.</summary>
    public static readonly DateTime Epoch = new(2050, 1, 1);

    /// <summary>The calendar date <see cref="TotalTime"/> seconds after <see cref="Epoch"/>.</summary>
    public DateTime SimulationDate => Epoch.AddSeconds(TotalTime);
}

/// <summary>
/// Singleton component holding the game clock: the calendar <see cref="Ticks"/>, the simulated
/// seconds and the current speed.
/// </summary>
public struct GameTimeComponent : IComponent
{
    public long Ticks;
    public double TotalTime;
    public double SpeedFactor;

    public readonly double TotalTimeSeconds => TotalTime;

    /// <summary>The calendar date and time of <see cref="Ticks"/>, as the HUD clock shows it.</summary>
    public readonly string FormattedDate => new DateTime(Ticks).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
