/*
 * Four fleet mix options, numbered 0 to 3 in declaration order.
 */
namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

public enum FleetComposition
{
    Balanced,
    MissileHeavy,
    BeamHeavy,
    SensorPicket
}
