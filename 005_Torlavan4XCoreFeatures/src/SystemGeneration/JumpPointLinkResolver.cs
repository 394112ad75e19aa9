using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration.Systems;

namespace Torlavan4X.Core.Features.SystemGeneration;

/// <summary>
/// Decides where an unexplored jump point leads, the first time something goes through it.
/// </summary>
public static class JumpPointLinkResolver
{
    /// <summary>
    /// Links an unlinked jump point to another star system, both ways. The nearest system not
    /// already linked from the source system is chosen (the nearest other system when every one is
    /// linked), and its first unlinked jump point becomes the far end; a system without one gets a
    /// new jump point. True when the jump point is linked afterwards, including when it already was;
    /// false when it is no jump point or no other system exists.
    /// </summary>
    public static bool ResolveUnexploredDestination(IWorld world, EntityId jumpPointId)
    {
        var source = world.GetEntity(jumpPointId);
        if (source is null || !source.Has<JumpPointComponent>())
            return false;

        var sourceJp = source.Get<JumpPointComponent>();
        if (sourceJp.LinkedSystemEntityId != 0 && sourceJp.LinkedJumpPointEntityId != 0)
            return true;

        var destinationSystemId = FindDestinationSystem(world, sourceJp.SystemEntityId);
        if (destinationSystemId == EntityId.Invalid)
            return false;

        var destination = FindUnlinkedJumpPoint(world, destinationSystemId.Id)
                          ?? JumpPointGenerationSystem.CreateUnlinkedJumpPoint(world, destinationSystemId, Random.Shared);

        ref var destinationJp = ref destination.Get<JumpPointComponent>();
        destinationJp.LinkedSystemEntityId = sourceJp.SystemEntityId;
        destinationJp.LinkedJumpPointEntityId = source.Id.Id;

        ref var linkedSource = ref source.Get<JumpPointComponent>();
        linkedSource.LinkedSystemEntityId = destinationSystemId.Id;
        linkedSource.LinkedJumpPointEntityId = destination.Id.Id;
        return true;
    }

    private static EntityId FindDestinationSystem(IWorld world, long sourceSystemId)
    {
        var linkedFromSource = new HashSet<long>();
        world.ForEach((EntityId _, ref JumpPointComponent jp) =>
        {
            if (jp.SystemEntityId == sourceSystemId && jp.LinkedSystemEntityId > 0)
                linkedFromSource.Add(jp.LinkedSystemEntityId);
        });

        var sourceSystem = world.GetEntity(new EntityId(sourceSystemId));
        var origin = sourceSystem is not null && sourceSystem.Has<PositionComponent>()
            ? sourceSystem.Get<PositionComponent>()
            : default;

        var best = EntityId.Invalid;
        var bestDistance = double.MaxValue;
        var bestIsLinked = true;
        world.ForEach((EntityId id, ref CelestialBodyComponent body, ref PositionComponent position) =>
        {
            if (id.Id == sourceSystemId || body.Type != CelestialType.Star || !JumpPointGenerationSystem.IsPrimaryStar(world, id))
                return;

            var isLinked = linkedFromSource.Contains(id.Id);
            var dx = (double)position.X - origin.X;
            var dy = (double)position.Y - origin.Y;
            var distance = dx * dx + dy * dy;
            // A system not yet linked from the source always beats a linked one.
            if ((bestIsLinked && !isLinked) || (bestIsLinked == isLinked && distance < bestDistance))
            {
                best = id;
                bestDistance = distance;
                bestIsLinked = isLinked;
            }
        });

        return best;
    }

    private static IEntityRef? FindUnlinkedJumpPoint(IWorld world, long systemId)
    {
        var found = EntityId.Invalid;
        world.ForEach((EntityId id, ref JumpPointComponent jp) =>
        {
            if (found == EntityId.Invalid && jp.SystemEntityId == systemId && jp.LinkedJumpPointEntityId <= 0)
                found = id;
        });

        return found == EntityId.Invalid ? null : world.GetEntity(found);
    }
}
