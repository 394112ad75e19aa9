/*
 * Links a ship class to a component design by raw long ids, with the number of units fitted.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.ClassDesign.Components;

[ModComponent("torlavan4x.core.class_component")]
public struct ClassComponent : IComponent
{
    public long ShipClassEntityId;
    public long ComponentDesignEntityId;
    public int Quantity;
}
