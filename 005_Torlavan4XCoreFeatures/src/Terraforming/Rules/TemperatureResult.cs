using Torlavan.Api;
using Torlavan4X.Core.Game;
using Torlavan4X.Core.Features.Pathogen.Data;
using Torlavan4X.Core.Features.Terraforming.Data;
using Torlavan4X.Core.World.Planet;

namespace Torlavan4X.Core.Features.Terraforming.Rules;

/// <summary>
/// Immutable; two results are equal when all three fields match.
/// </summary>
public readonly record struct TemperatureResult(
    double SurfaceTemperature,
    double GHFactor,
    double AGHFactor);
