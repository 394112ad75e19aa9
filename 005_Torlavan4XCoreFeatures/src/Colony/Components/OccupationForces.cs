/*
 * Per-colony occupation force figures, all zero through CreateDefault. The unrest system adds
 * unrest when actual strength falls short of required, and uses police strength with the annual
 * reduction rate to remove it.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Colony.Components;

[ModComponent("torlavan4x.core.occupation_forces")]
public struct OccupationForces : IComponent
{
    public double RequiredStrength;
    public double ActualStrength;
    public double PoliceStrength;
    public double Resistance;
    public double AnnualReductionRate;

    public static OccupationForces CreateDefault()
    {
        return new OccupationForces
        {
            RequiredStrength = 0.0,
            ActualStrength = 0.0,
            PoliceStrength = 0.0,
            Resistance = 0.0,
            AnnualReductionRate = 0.0
        };
    }
}
