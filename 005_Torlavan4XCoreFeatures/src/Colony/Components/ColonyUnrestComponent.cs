/*
 * Per-colony unrest state: accumulated points and a modifier that the unrest system derives as one
 * minus points over 100; CreateDefault starts with no unrest and a neutral 1.0 modifier.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Colony.Components;

[ModComponent("torlavan4x.core.colony_unrest")]
public struct ColonyUnrestComponent : IComponent
{
    public const double DefaultModifier = 1.0;

    public double UnrestPoints;
    public double UnrestModifier;

    public static ColonyUnrestComponent CreateDefault()
    {
        return new ColonyUnrestComponent
        {
            UnrestPoints = 0.0,
            UnrestModifier = DefaultModifier
        };
    }
}
