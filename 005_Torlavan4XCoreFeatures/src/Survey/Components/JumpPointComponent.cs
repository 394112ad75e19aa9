/*
 * Component placing a jump point in its system at X and Y and linking it to a destination system
 * and jump point. It also records distance, bearing, jump gate strength and the id of the faction
 * that built the gate.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.jump_point")]
public struct JumpPointComponent : IComponent
{
    public long SystemEntityId;
    public double X;
    public double Y;
    public long LinkedSystemEntityId;
    public long LinkedJumpPointEntityId;
    public double Distance;
    public int Bearing;
    public int JumpGateStrength;
    public long JumpGateBuilderFactionId;
}
