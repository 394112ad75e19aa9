using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// A ground formation's boarding attempt against a ship, with its progress.
/// </summary>
[ModComponent("torlavan4x.core.boarding_attempt")]
public struct BoardingAttempt : IComponent
{
    /// <summary>
    /// The boarding completes once ProgressSeconds reaches RequiredSeconds.
    /// </summary>
    public EntityId AttackerFormationEntityId;
    public EntityId TargetShipEntityId;
    public double ProgressSeconds;
    public double RequiredSeconds;
}
