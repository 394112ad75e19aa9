using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Runs after the combat pulse and drops links to what combat removed: fire controls lose a target
/// that no longer exists or is a destroyed ship, so they can acquire a new one, and weapons lose an
/// assignment to a fire control that no longer exists, so they can be assigned again.
/// </summary>
[RunOrder(-5)]
public sealed class TargetCleanupSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<ShipFireControlInstance>((EntityId _, ref ShipFireControlInstance fireControl) =>
        {
            if (fireControl.TargetEntityId == EntityId.Invalid)
                return;

            IEntityRef? target = world.GetEntity(fireControl.TargetEntityId);
            if (target is null || (target.Has<ShipInstance>() && target.Get<ShipInstance>().Destroyed))
                fireControl.TargetEntityId = EntityId.Invalid;
        });

        world.ForEach<WeaponAssignment>((EntityId _, ref WeaponAssignment assignment) =>
        {
            if (assignment.AssignedFCId == EntityId.Invalid)
                return;

            IEntityRef? fireControl = world.GetEntity(assignment.AssignedFCId);
            if (fireControl is null || !fireControl.Has<ShipFireControlInstance>())
                assignment.AssignedFCId = EntityId.Invalid;
        });
    }
}
