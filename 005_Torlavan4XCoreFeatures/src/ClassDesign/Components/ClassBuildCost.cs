/*
 * Holds one double amount for each of eleven named materials in a class's build cost, each 0 until
 * set.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.ClassDesign.Components;

[ModComponent("torlavan4x.core.class_build_cost")]
public struct ClassBuildCost : IComponent
{
    public double Duranium;
    public double Neutronium;
    public double Corbomite;
    public double Tritanium;
    public double Boronide;
    public double Mercassium;
    public double Vendarite;
    public double Sorium;
    public double Uridium;
    public double Corundium;
    public double Gallicite;
}
