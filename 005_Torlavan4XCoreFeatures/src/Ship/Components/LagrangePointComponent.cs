using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Lagrange point entity — deterministic geometric position derived from two parent bodies.
/// Protected by setting LastOrbitalPositionTime before creation.
/// </summary>
[ModComponent("torlavan4x.core.lagrange_point")]
public struct LagrangePointComponent : IComponent
{
    public long SystemEntityId;
    public long BodyEntityId;
    /// <summary>
    /// Body and counterpart are the two parent bodies that X and Y are derived from.
    /// </summary>
    public long CounterpartEntityId;
    public double X;
    public double Y;
}
