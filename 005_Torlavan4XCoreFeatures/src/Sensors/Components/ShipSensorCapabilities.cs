/*
 * A ship's sensor profile in one mod component: active sensor range, resolution and strength,
 * passive sensitivities, and ECCM and jammer levels.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Sensors.Components;

[ModComponent("torlavan4x.core.ship_sensor_capabilities")]
public struct ShipSensorCapabilities : IComponent
{
    public double ActiveSensorRangeKm;
    public float ActiveSensorResolution;
    public float ActiveSensorStrength;
    public float MaxThermalSensitivity;
    public float MaxEMSensitivity;
    public float MaxELINTSensitivity;
    public int EccmLevel;
    public int JammerStrength;
    /// <summary>
    /// The Has flags record which sensor kinds the ship carries, set apart from the numeric values
    /// above.
    /// </summary>
    public bool HasActiveSensors;
    public bool HasThermalSensors;
    public bool HasEMSensors;
    public bool HasELINTSensors;
}
