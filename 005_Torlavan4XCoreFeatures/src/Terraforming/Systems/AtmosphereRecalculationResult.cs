namespace Torlavan4X.Core.Features.Terraforming.Systems;

/// <summary>
/// Summary of a planetary atmosphere recalculation.
/// </summary>
/// <param name="Iterations">Fixed-point iterations actually performed.</param>
/// <param name="Converged">True when the iteration converged within tolerance.</param>
/// <param name="TotalPressureAtm">Final atmospheric pressure in atm.</param>
public readonly record struct AtmosphereRecalculationResult(int Iterations, bool Converged, double TotalPressureAtm);
