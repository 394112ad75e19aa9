/*
 * Groups one faction's sensors in one system, keeping active, thermal and EM sources in separate
 * lists that start empty and are filled through the get-only properties.
 */
namespace Torlavan4X.Core.Features.Sensors.Systems;

internal sealed class FactionSensorSuite
{
    public FactionSensorSuite(long factionId, long systemId)
    {
        FactionId = factionId;
        SystemId = systemId;
    }

    public long FactionId { get; }
    public long SystemId { get; }
    public List<ActiveSensorSource> ActiveSensors { get; } = [];
    public List<PassiveSensorSource> ThermalSensors { get; } = [];
    public List<PassiveSensorSource> EmSensors { get; } = [];
}
