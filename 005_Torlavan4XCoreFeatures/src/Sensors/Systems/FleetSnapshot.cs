/*
 * Records a fleet's system, race, speed and its current and previous coordinates as an immutable
 * readonly struct whose constructor sets every get-only property once.
 */
namespace Torlavan4X.Core.Features.Sensors.Systems;

internal readonly struct FleetSnapshot
{
    public FleetSnapshot(long systemId, long raceId, double x, double y, int speed, double previousX, double previousY)
    {
        SystemId = systemId;
        RaceId = raceId;
        X = x;
        Y = y;
        Speed = speed;
        PreviousX = previousX;
        PreviousY = previousY;
    }

    public long SystemId { get; }
    public long RaceId { get; }
    public double X { get; }
    public double Y { get; }
    public int Speed { get; }
    public double PreviousX { get; }
    public double PreviousY { get; }
}
