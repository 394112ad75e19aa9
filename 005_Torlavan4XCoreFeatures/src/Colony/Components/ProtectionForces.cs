/*
 * Protection force strengths for a colony, both zero by default; the unrest system adds unrest
 * when actual falls short of required.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Colony.Components;

[ModComponent("torlavan4x.core.protection_forces")]
public struct ProtectionForces : IComponent
{
    public double RequiredStrength;
    public double ActualStrength;

    public static ProtectionForces CreateDefault()
    {
        return new ProtectionForces
        {
            RequiredStrength = 0.0,
            ActualStrength = 0.0
        };
    }
}
