/*
 * Holds four trait id fields with a separate Count beside them, in place of a collection.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_trait_assignment")]
public struct LeaderTraitAssignmentComponent : IComponent
{
    public int TraitId1;
    public int TraitId2;
    public int TraitId3;
    public int TraitId4;
    public int Count;
}
