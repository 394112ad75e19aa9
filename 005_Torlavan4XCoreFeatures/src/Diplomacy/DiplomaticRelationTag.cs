using Torlavan.Api;

namespace Torlavan4X.Core.Features.Diplomacy;

/// <summary>
/// Sibling tag carrying the same paired EntityId data as the relation component.
/// </summary>
internal struct DiplomaticRelationTag : IComponent
{
    /// <summary>
    /// This mirrors the viewer and other race ids of the matching DiplomaticRelation; both must be
    /// kept in step.
    /// </summary>
    public EntityId ViewerRaceId;
    public EntityId OtherRaceId;
}
