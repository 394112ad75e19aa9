using Torlavan.Api;
using Torlavan.Api.Modding;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

/// <summary>
/// Serialized by member name, so renaming a member changes the stored JSON text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CelestialType
{
    Star,
    Planet,
    DwarfPlanet,
    Moon,
    Asteroid,
    Comet,
    GasGiant,
    Superjovian,
    IceGiant,
    AsteroidBelt,
    GasCloud,
    Gas,
    Cloud,
    DustCloud,
    Deposit,
    Ring,
    Debris,
    TemporaryDebris,
    GasGiantAsteroids,
    None,

    // Other names that callers use for a star; a system is identified by its primary star.
    Sun = Star,
    System = Star,
    StarSystem = Star
}

/// <summary>
/// The mod key "core.celestial_body" is the stable identity of this component; changing it breaks
/// lookups by key.
/// </summary>
[ModComponent("core.celestial_body")]
public struct CelestialBodyComponent : IComponent
{
    public CelestialType Type;
    public double Mass;
    public double Radius;

    /// <summary>
    /// The raw id of the body this one orbits, the star for a planet or companion star; 0 for a
    /// body that orbits nothing, such as a system's primary star.
    /// </summary>
    public long ParentId;

    /// <summary>A star's luminosity in suns, its surface temperature in kelvin and its age in years; 0 when unknown.</summary>
    public double StellarLuminosity;
    public double StellarTemperature;
    public double StellarAge;
}
