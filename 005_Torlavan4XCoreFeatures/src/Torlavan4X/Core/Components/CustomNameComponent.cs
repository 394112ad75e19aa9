/*
 * Holds a user-set name for an entity as a FixedString32.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.custom_name")]
public struct CustomNameComponent : IComponent
{
    public FixedString32 CustomName;
}
