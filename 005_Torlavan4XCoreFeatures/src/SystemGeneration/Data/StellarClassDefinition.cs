using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.SystemGeneration.Data;

/// <summary>
/// A stellar class read from the game registry, e.g. "G2-V": its surface temperature and the
/// ranges of mass, radius and luminosity a star of the class takes, and the system profile that
/// generation uses for it by default.
/// </summary>
public sealed class StellarClassDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();
    /// <summary>Spectral class with its luminosity class after a dash, e.g. "K5-III".</summary>
    public string Name { get; set; } = string.Empty;
    public double TemperatureK { get; set; }
    public double MassMinSolar { get; set; }
    public double MassMaxSolar { get; set; }
    public double RadiusMinKm { get; set; }
    public double RadiusMaxKm { get; set; }
    public double LuminosityMinSolar { get; set; }
    public double LuminosityMaxSolar { get; set; }
    public string DefaultSystemProfileId { get; set; } = string.Empty;
}
