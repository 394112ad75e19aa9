/*
 * Holds a short UI label as a FixedString32.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.ui_label")]
public struct UiLabelComponent : IComponent
{
    public FixedString32 Text;
}
