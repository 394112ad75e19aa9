/*
 * Describes a post a leader can fill: its requirement, its current leader, its name and its
 * category.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_assignment_target")]
public struct LeaderAssignmentTargetComponent : IComponent
{
    public LeaderAssignmentRequirement Requirement;
    public EntityId CurrentLeader;
    public FixedString32 AssignmentName;
    public FixedString32 AssignmentCategory;
}
