/*
 * Holds a body's physical surface conditions as plain values: gravity, temperatures, albedo,
 * greenhouse factors, water and dust, radiation, oxygen, pressure, rotation, tilt and a terrain
 * code. This struct does not fix their units.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.body_environment")]
public struct BodyEnvironmentComponent : IComponent
{
    public double SurfaceGravity;
    public double SurfaceTemperature;
    public double BaseTemperature;
    public double Albedo;
    public double GHFactor;
    public double AGHFactor;
    public double HydroExtent;
    public double DustLevel;
    public double RadiationLevel;
    public double OxygenFraction;
    public double AtmosphericPressure;
    public bool TidalLocked;
    public bool FixedBody;
    public int TectonicActivity;
    public double MagneticField;
    public double DayLengthHours;
    public double AxialTilt;
    public int DominantTerrain;
}
