using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// Child table: one row per unit-composition line of a template.
/// </summary>
[ModComponent("torlavan4x.core.ground_formation_template_element")]
public struct GroundFormationTemplateElement : IComponent
{
    /// <summary>
    /// The rows here are summed up to give a template's full unit composition.
    /// </summary>
    public EntityId FormationTemplateEntityId;
    public EntityId UnitClassDefEntityId;
    public int Units;                           // how much of this class is in the formation
}
