using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Tracks a ship's Training Force (TF) progression.
/// Ships without this component have all TF sources at default (0 points: 0% C3, 60% BS Vet, 20% FC-ECM, -20% FC-Meson).
/// </summary>
[ModComponent("torlavan4x.core.ship_training_state")]
public struct ShipTrainingState : IComponent
{
    /// <summary>Maximum TF points a ship can accumulate (C# Ship.MaxTFPoints = 500).</summary>
    public const double MaxTFPoints = 500.0;

    /// <summary>Accumulated TF points — never decreases after gaining. Range 0..MaxTFPoints.</summary>
    public double TFPoints;
}
