using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

/// <summary>
/// Attached to an ancient construct entity (research platform, guardian, minefield, etc.).
/// Stores colony-relative data about the construct's research bonus contribution.
/// </summary>
[ModComponent("torlavan4x.core.ancient_construct")]
public struct AncientConstructComponent : IComponent
{
    /// <summary>
    /// An int field here, whereas research assignments name the field with a FixedString32.
    /// </summary>
    public int ResearchField;
    public double ResearchBonus;
    public bool IsActive;
}
