/*
 * Component for one gas in an atmosphere: its id, its partial pressure in atmospheres, its
 * percentage share and a frozen-out flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Terraforming.Components;

[ModComponent("torlavan4x.core.gas_entry")]
public struct GasEntry : IComponent
{
    public int GasId;
    public double PartialPressureAtm;
    public double Percentage;
    public bool FrozenOut;
}
