namespace Torlavan4X.Core.Features.Ship.Data;

// Named constants for Aurora C#-matching jump shock parameters and squadron transit offsets.
public static class JumpTransitConfig
{
    /// <summary>Base weapon cooldown for squadron transit (3 hours in seconds).</summary>
    public const double SquadronBaseShockSeconds = 10800.0;

    /// <summary>Base weapon cooldown for standard transit (10 hours in seconds).</summary>
    public const double StandardBaseShockSeconds = 36000.0;

    /// <summary>Minimum random factor for squadron shock.</summary>
    public const int SquadronShockRandomMin = 1;

    /// <summary>Maximum random factor for squadron shock.</summary>
    public const int SquadronShockRandomMax = 20;

    /// <summary>Divisor for squadron random factor calculation.</summary>
    public const double SquadronShockRandomDivisor = 10.0;

    /// <summary>Minimum random factor for standard shock.</summary>
    public const int StandardShockRandomMin = 1;

    /// <summary>Maximum random factor for standard shock.</summary>
    public const int StandardShockRandomMax = 60;

    /// <summary>Divisor for standard random factor calculation.</summary>
    public const double StandardShockRandomDivisor = 120.0;

    /// <summary>Jump gate stabilized strength — sufficient for all ship mass.</summary>
    public const int JumpGateStabilizedStrength = 1000;

    /// <summary>Per-index distance offset for squadron members (1000 km per index).</summary>
    public const int SquadronOffsetKmPerUnit = 1000;

    /// <summary>Minimum distance in km before transit triggers.</summary>
    public const double TransitProximityKm = 1.0;

    /// <summary>Default stabilization duration in game days (Aurora's JumpPointStabiliseDays).</summary>
    public const double DefaultJumpStabilisationDays = 180.0;
}
