/*
 * Component with three sensor toggles. Constructed with new(), it starts with active sensors on
 * and the transponder and jammer off, whereas default() leaves all three false.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Sensors.Components;

[ModComponent("torlavan4x.core.sensor_settings")]
public struct SensorSettings : IComponent
{
    public bool ActiveSensorsOn;
    public bool TransponderActive;
    public bool ActiveJammerOn;

    public SensorSettings()
    {
        ActiveSensorsOn = true;
        TransponderActive = false;
        ActiveJammerOn = false;
    }
}
