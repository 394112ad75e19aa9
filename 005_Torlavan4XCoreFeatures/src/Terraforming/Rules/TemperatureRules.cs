/*
 * Estimates surface temperature by multiplying a base temperature by a greenhouse factor and by
 * albedo, then dividing by an anti-greenhouse factor. Both factors come from the partial pressures
 * of unfrozen gases flagged in GasCatalog.
 */
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Terraforming.Rules;

public static class TemperatureRules
{
    public static TemperatureResult ComputeSurfaceTemperature(
        in BodyEnvironmentComponent environment,
        double totalPressureAtm,
        IReadOnlyList<GasEntry> entries,
        double effectiveAlbedo)
    {
        var greenhousePressure = 0.0;
        var antiGreenhousePressure = 0.0;

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry.FrozenOut)
            {
                continue;
            }

            // A gas flagged both ways counts toward both sums.
            var gasType = GasCatalog.GetById(entry.GasId);
            if (gasType.IsGreenhouse)
            {
                greenhousePressure += entry.PartialPressureAtm;
            }

            if (gasType.IsAntiGreenhouse)
            {
                antiGreenhousePressure += entry.PartialPressureAtm;
            }
        }

        // Each factor is capped at 3.0. For example, 1 atm in total with 0.5 atm of greenhouse gas
        // gives 1 + 0.1 + 0.5 = 1.6.
        var greenhouseFactor = Math.Min(1.0 + totalPressureAtm / 10.0 + greenhousePressure, 3.0);
        var antiGreenhouseFactor = Math.Min(1.0 + environment.DustLevel / 20000.0 + antiGreenhousePressure, 3.0);
        // A non-positive BaseTemperature falls back to the current SurfaceTemperature.
        var baseSurfaceTemperature = environment.BaseTemperature > 0.0
            ? environment.BaseTemperature
            : environment.SurfaceTemperature;
        var albedo = effectiveAlbedo > 0.0 ? effectiveAlbedo : 1.0;
        // The result is at least 1.0. For example, a base of 250 with factors 1.6 and 1.0 and
        // albedo 1.0 gives 400.
        var temperature = Math.Max(1.0,
            baseSurfaceTemperature * greenhouseFactor * albedo / Math.Max(1.0, antiGreenhouseFactor));

        return new TemperatureResult(temperature, greenhouseFactor, antiGreenhouseFactor);
    }
}
