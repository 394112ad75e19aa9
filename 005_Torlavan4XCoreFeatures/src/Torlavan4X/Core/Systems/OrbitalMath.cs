using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Systems;

/// <summary>
/// Pure-math orbital geometry helpers shared by all body-positioning systems.
/// All public methods are static and free of world access.
/// </summary>
public static class OrbitalMath
{
    // ---------------------------------------------------------------
    // Constants
    // ---------------------------------------------------------------

    /// <summary>Kilometres per Astronomical Unit.</summary>
    public const double AU_KM = 1.496e8;

    /// <summary>Solar radius in AU.</summary>
    public const double SolarRadiusAu = 0.00465047;

    /// <summary>Epsilon threshold below which an orbit is treated as circular.</summary>
    public const double CircularEpsilon = 1e-6;

    // ---------------------------------------------------------------
    // Bearing → deltaX / deltaY
    // ---------------------------------------------------------------

    /// <summary>
    /// Converts a scalar distance and a compass bearing (0 = north/up, clockwise) to
    /// screen-space deltaX/deltaY offsets.
    /// </summary>
    public static (double deltaX, double deltaY) BearingToDeltaKm(double distanceKm, double bearingDegrees)
    {
        // Subtracting 90° makes bearing 0 point up and rotate clockwise in screen space, where Y
        // grows downward. For example, bearing 90° gives (+d, 0).
        double angleRad = (bearingDegrees - 90.0) * Math.PI / 180.0;
        return (distanceKm * Math.Cos(angleRad), distanceKm * Math.Sin(angleRad));
    }

    // ---------------------------------------------------------------
    // Keplerian position
    // ---------------------------------------------------------------

    /// <summary>
    /// Computes the local XY offset of a body along its orbital ellipse.
    ///
    /// For circular orbits (e &lt; CircularEpsilon), the body is placed at radius=sma.
    /// For elliptical orbits, the centre offset is d = (Rp−Ra)/2 along the omega
    /// direction, and the semi-minor axis is computed via the sawtooth radius formula:
    /// <code>
    ///   Rcen    = (Rp - Ra) / 2
    ///   semiB   = sma * sqrt(1 - e²)
    ///   sawtooth = ((2π - bearing + π/2) % 2π + 2π) % 2π
    ///   semiR   = sqrt(semiB²·cos²sawtooth + sma²·sin²sawtooth)
    ///   x = Rcen·cos(omega) + (sma·semiB / semiR)·cos(bearing + omega − π/2)
    ///   y = Rcen·sin(omega) + (sma·semiB / semiR)·sin(bearing + omega − π/2)
    /// </code>
    /// </summary>
    /// <param name="sma">Semi-major axis in AU for planets, or a normalised
    /// radius fraction (0–1) for moons (set <paramref name="isMoon"/> = true).</param>
    /// <param name="e">Eccentricity in [0, 1).</param>
    /// <param name="omega">Argument of perihelion in radians.</param>
    /// <param name="bearing">True anomaly proxy — current orbital bearing in radians.</param>
    /// <param name="isMoon">When true, <paramref name="sma"/> is treated as a dimensionless
    /// radius and the returned value is NOT multiplied by <see cref="AU_KM"/>.</param>
    /// <returns>(deltaX, deltaY) in kilometres for planets; raw value for moons.</returns>
    public static (double deltaX, double deltaY) ComputePosition(double sma, double e, double omega, double bearing, bool isMoon = false)
    {
        double localX, localY;

        // Near-zero eccentricity skips the ellipse maths, which would only add rounding error.
        if (e < CircularEpsilon)
        {
            // Circular orbit: body sits at a constant radius along its compass bearing.
            double angle = bearing - Math.PI / 2.0; // rotate so 0 = East (screen-right)
            if (isMoon)
            {
                localX = sma * Math.Cos(angle);
                localY = sma * Math.Sin(angle);
            }
            else
            {
                // Planet distances are in AU. For example, 1 AU gives 1.496e8 km.
                double r = sma * AU_KM;
                localX = r * Math.Cos(angle);
                localY = r * Math.Sin(angle);
            }
            return (localX, localY);
        }

        // Derive the periapsis (Ra) and apoapsis (Rp) distances from sma and eccentricity.
        double Ra = sma * (1.0 - e);
        double Rp = sma * (1.0 + e);
        double semiB = sma * Math.Sqrt(1.0 - e * e);

        // Centre offset along the omega direction.
        double Rcen = (Rp - Ra) / 2.0;
        double Rcx = Rcen * Math.Cos(omega);
        double Rcy = Rcen * Math.Sin(omega);

        // Sawtooth radius — produces a smooth ellipse centred at (Rcx, Rcy).
        double sawtooth = ((2.0 * Math.PI - bearing + Math.PI / 2.0) % (2.0 * Math.PI) + (2.0 * Math.PI)) % (2.0 * Math.PI);
        double cosSaw = Math.Cos(sawtooth);
        double sinSaw = Math.Sin(sawtooth);
        // semiR is never zero for e in [0, 1), since semiB and sma are both positive; e ≥ 1 makes
        // semiB NaN.
        double semiR = Math.Sqrt(semiB * cosSaw * (semiB * cosSaw) + sma * sinSaw * (sma * sinSaw));
        // scale is the ellipse radius along this direction. At sawtooth 0 it equals sma, and at
        // π/2 it equals semiB.
        double scale = (sma * semiB) / semiR;

        // Rotate so that 0 bearing = North (screen-up), matching compass convention.
        double rotatedAngle = bearing + omega - Math.PI / 2.0;
        localX = Rcx + scale * Math.Cos(rotatedAngle);
        localY = Rcy + scale * Math.Sin(rotatedAngle);

        // Moon values are returned unscaled, in the same unit as sma.
        return isMoon ? (localX, localY) : (localX * AU_KM, localY * AU_KM);
    }

    /// <summary>
    /// Convenience overload for planets — assumes star-centred coordinate frame.
    /// </summary>
    public static (double deltaX, double deltaY) ComputePosition(double sma, double e, double omega, double bearing)
        => ComputePosition(sma, e, omega, bearing, isMoon: false);

    // ---------------------------------------------------------------
    // Placement helper
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns <c>true</c> when <paramref name="distance"/> is at least 1000.0.
    /// </summary>
    public static bool IsMoonDistance(float distance) => distance >= 1000f;
}
