using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.SystemGeneration;

/// <summary>
/// A real star system from the known-star catalogue, read from the game registry: its name, its
/// primary star's spectral type, the mass of all its stars, its distance from Sol in light years
/// with its catalogue coordinates, and its companion stars.
/// </summary>
public sealed class KnownStarSystemDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Spectral type of the primary star, e.g. "G2-V"; matched against the stellar classes.
    /// </summary>
    public string SpectralType { get; set; } = string.Empty;

    /// <summary>
    /// Mass of all the system's stars in solar masses; 0 when unknown.
    /// </summary>
    public double TotalMass { get; set; }

    public double DistanceFromSol { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    /// <summary>
    /// The companion stars, in catalogue order.
    /// </summary>
    public KnownStarComponentDefinition[] Components { get; set; } = [];

    public string[] Aliases { get; set; } = [];
}

/// <summary>
/// One companion star of a known system: its spectral type and its distance from the primary in AU.
/// </summary>
public sealed class KnownStarComponentDefinition
{
    public string SpectralType { get; set; } = string.Empty;
    public double OrbitAu { get; set; }
}
