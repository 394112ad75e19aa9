/*
 * Checks and stores which colony a colony's mass driver sends to. TryGetColonyEntity turns an id
 * into an entity that carries a ColonyComponent, and the other two methods build on it.
 * IsEligibleDestination accepts a target only if it is a different colony, has the same
 * OwnerRaceId and resolves to the same star system. TrySetDestination writes the id into the
 * source's MassDriverConfig, and it also accepts EntityId.Invalid, which clears the destination.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Mining;

internal static class MassDriverDestinationRules
{
    internal static bool TryGetColonyEntity(IWorld world, EntityId colonyId, out IEntityRef colonyEntity)
    {
        // The out value is set before any early return, so callers always see null on failure.
        colonyEntity = null;
        if (colonyId == EntityId.Invalid)
        {
            return false;
        }

        colonyEntity = world.GetEntity(colonyId);
        // An entity that exists but has no ColonyComponent still counts as a failure.
        return colonyEntity != null && colonyEntity.Has<ColonyComponent>();
    }

    internal static bool IsEligibleDestination(IWorld world, EntityId sourceColonyId, EntityId destinationColonyId)
    {
        // A colony cannot target itself.
        if (destinationColonyId == EntityId.Invalid || destinationColonyId == sourceColonyId)
        {
            return false;
        }

        if (!TryGetColonyEntity(world, sourceColonyId, out var sourceColonyEntity) ||
            !TryGetColonyEntity(world, destinationColonyId, out var destinationColonyEntity))
        {
            return false;
        }

        var sourceColony = sourceColonyEntity.Get<ColonyComponent>();
        var destinationColony = destinationColonyEntity.Get<ColonyComponent>();
        if (sourceColony.OwnerRaceId != destinationColony.OwnerRaceId)
        {
            return false;
        }

        var sourceSystemId = FleetFactory.ResolveSystemEntityId(world, sourceColonyId);
        var destinationSystemId = FleetFactory.ResolveSystemEntityId(world, destinationColonyId);
        // If the source's system cannot be resolved, the check fails, so two colonies with
        // unresolved systems never match.
        return sourceSystemId != EntityId.Invalid && sourceSystemId == destinationSystemId;
    }

    internal static bool TrySetDestination(IWorld world, EntityId sourceColonyId, EntityId destinationColonyId)
    {
        if (!TryGetColonyEntity(world, sourceColonyId, out var sourceColonyEntity))
        {
            return false;
        }

        // An invalid destination skips the eligibility check, so it clears the target, but the
        // source must still be a colony.
        if (destinationColonyId != EntityId.Invalid &&
            !IsEligibleDestination(world, sourceColonyId, destinationColonyId))
        {
            return false;
        }

        // Updates only the destination and keeps the rest of any existing MassDriverConfig.
        var config = sourceColonyEntity.Has<MassDriverConfig>()
            ? sourceColonyEntity.Get<MassDriverConfig>()
            : new MassDriverConfig();
        config.DestinationColonyId = destinationColonyId;
        sourceColonyEntity.Set(config);
        return true;
    }
}
