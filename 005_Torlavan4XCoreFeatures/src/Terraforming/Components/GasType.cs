/*
 * Immutable, value-compared record of one gas's properties, including greenhouse and
 * anti-greenhouse flags and danger and toxicity levels.
 */
namespace Torlavan4X.Core.Features.Terraforming.Components;

public readonly record struct GasType(
    int Id,
    string Name,
    string Symbol,
    int MolecularWeight,
    int BoilingPointK,
    bool IsGreenhouse,
    bool IsAntiGreenhouse,
    int DangerousLevel,
    double ToxicThreshold
);
