/*
 * Holds an entity's name as a FixedString32.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.metadata")]
public struct MetadataComponent : IComponent
{
    public FixedString32 Name;
}
