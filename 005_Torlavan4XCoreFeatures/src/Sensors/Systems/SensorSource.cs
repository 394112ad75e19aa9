
/*
 * Holds sensor sources as immutable values: an active source carries range, strength, resolution
 * and ECCM level, and a passive one carries only a sensitivity.
 */
namespace Torlavan4X.Core.Features.Sensors.Systems;

internal readonly struct ActiveSensorSource
{
    public ActiveSensorSource(double x, double y, double rangeKm, float strength, float resolution, int eccmLevel)
    {
        X = x;
        Y = y;
        RangeKm = rangeKm;
        Strength = strength;
        Resolution = resolution;
        EccmLevel = eccmLevel;
    }

    public double X { get; }
    public double Y { get; }
    public double RangeKm { get; }
    public float Strength { get; }
    public float Resolution { get; }
    public int EccmLevel { get; }
}

/// <summary>
/// In DetectionSupport.CalculatePassiveRange, sensitivity 1 with signature 4 gives sqrt(4) × 250000
/// = 500000, and either value at zero or below gives 0.
/// </summary>
internal readonly struct PassiveSensorSource
{
    public PassiveSensorSource(double x, double y, float sensitivity)
    {
        X = x;
        Y = y;
        Sensitivity = sensitivity;
    }

    public double X { get; }
    public double Y { get; }
    public float Sensitivity { get; }
}
