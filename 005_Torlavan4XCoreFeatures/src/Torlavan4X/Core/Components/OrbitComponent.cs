/*
 * Describes an orbit around a parent: distance, period, start angle, display distance,
 * eccentricity and argument of perihelion. DistanceInKm flags whether Distance is in kilometres.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.orbit")]
public struct OrbitComponent : IComponent
{
    public EntityId Parent;
    public float Distance;
    public double OrbitalPeriod;
    public double InitialAngle;
    public float DisplayDistance;
    public float Eccentricity;
    public double ArgumentOfPerihelion;
    public bool DistanceInKm;
}
