/*
 * Shifts albedo by 0.0015 per unit of hydrosphere extent, up below 273.0 and down otherwise,
 * clamped to 0.3–2.0; a non-positive base albedo counts as 1.0.
 */
namespace Torlavan4X.Core.Features.Terraforming.Rules;

public static class HydrosphereRules
{
    public static double ComputeHydrosphereAdjustedAlbedo(double baseAlbedo, double hydroExtent, double surfaceTemperature)
    {
        var adjusted = baseAlbedo > 0.0 ? baseAlbedo : 1.0;
        if (hydroExtent <= 0.0)
        {
            return adjusted;
        }

        var magnitude = 0.0015 * hydroExtent;
        return Math.Clamp(surfaceTemperature < 273.0 ? adjusted + magnitude : adjusted - magnitude, 0.3, 2.0);
    }
}
