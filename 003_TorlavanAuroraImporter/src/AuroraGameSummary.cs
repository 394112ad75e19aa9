namespace Torlavan.AuroraImporter;

/// <summary><c>Game</c> row header.</summary>
public sealed record AuroraGameSummary(
    int GameId,
    string GameName,
    double GameTimeSeconds,
    int StartYear,
    int PopulationCount)
{
    /// <summary>Calendar year (float) = StartYear + GameTimeSeconds / (365.25 * 24 * 3600).</summary>
    public double GameYear => StartYear + (GameTimeSeconds / 31_557_600.0);
}
