/*
 * Records a leader's current assignment entity, its type name and its duration in seconds.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_assignment")]
public struct LeaderAssignmentComponent : IComponent
{
    public EntityId CurrentAssignment;
    public FixedString32 AssignmentType;
    public double AssignmentDurationSeconds;
}
