namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Places an orbit against its star's habitable zone. The score is the orbit's flux-equivalent
/// distance scaled to a star of one solar luminosity, so 1.0 is an Earth-like insolation whatever
/// the star.
/// </summary>
internal static class HabitableZoneCalculator
{
    /// <summary>Inner edge of the zone, in Earth-equivalent AU.</summary>
    public const double ZoneOptimalStart = 0.95;

    /// <summary>Outer edge of the zone, in Earth-equivalent AU.</summary>
    public const double ZoneOptimalEnd = 1.37;

    /// <summary>
    /// An eccentric orbit receives on average the light of a circle of radius a(1 - e²)^(1/4). A
    /// luminosity of zero or less is treated as one solar luminosity.
    /// </summary>
    public static double EvaluateZone(double luminositySolar, double semiMajorAxisAu, double eccentricity)
    {
        var equivalentDistance = semiMajorAxisAu * Math.Pow(1.0 - (eccentricity * eccentricity), 0.25);
        return equivalentDistance / Math.Sqrt(luminositySolar > 0 ? luminositySolar : 1.0);
    }
}
