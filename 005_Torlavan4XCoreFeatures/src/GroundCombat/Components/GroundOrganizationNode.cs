using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// OB hierarchy node (Org window). The Org tree nests across multiple levels.
/// </summary>
[ModComponent("torlavan4x.core.ground_organization_node")]
public struct GroundOrganizationNode : IComponent
{
    /// <summary>
    /// A node points to its parent node, which builds the organisation tree.
    /// </summary>
    public EntityId RaceEntityId;
    public EntityId ParentOrganizationNodeEntityId;
    public EntityId FormationTemplateEntityId;
    public GroundFieldPosition FieldPosition;
    public bool NodeExpanded;
}
