
/*
 * Immutable value-equality struct carrying a surface temperature alongside GHFactor and AGHFactor.
 */
namespace Torlavan4X.Core.Features.Terraforming.Rules;

public readonly record struct TemperatureResult(
    double SurfaceTemperature,
    double GHFactor,
    double AGHFactor);
