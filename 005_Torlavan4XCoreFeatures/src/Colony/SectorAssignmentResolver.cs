using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Colony;

/// <summary>
/// Shared resolver for the sector assignment of a system entity.
/// Returns the canonical (Generation = 0) sector EntityId, or
/// <see cref="EntityId.Invalid"/> when no assignment exists or matches.
/// </summary>
internal static class SectorAssignmentResolver
{
    /// <summary>
    /// Resolve the assigned sector EntityId for <paramref name="systemId"/>.
    /// If <paramref name="raceId"/> is provided, the assignment must match
    /// the requested race.
    /// </summary>
    public static EntityId ResolveAssignedSectorEntityId(
        IWorld world,
        EntityId systemId,
        EntityId raceId)
    {
        // Stripping the generation lets a stale or generation-bearing id still find the system.
        var normalizedSystemId = NormalizeEntityId(systemId);
        if (normalizedSystemId == EntityId.Invalid)
            return EntityId.Invalid;

        var systemEntity = world.GetEntity(normalizedSystemId);
        if (systemEntity is null || !systemEntity.Has<SectorAssignment>())
            return EntityId.Invalid;

        var assignment = systemEntity.Get<SectorAssignment>();

        if (assignment.SectorEntityId <= 0)
            return EntityId.Invalid;

        // An assignment with no race (0 or below) matches any race; a race filter applies only
        // when both sides are set.
        if (raceId != EntityId.Invalid &&
            assignment.RaceEntityId > 0 &&
            assignment.RaceEntityId != raceId.Id)
        {
            return EntityId.Invalid;
        }

        // Sectors are always looked up at generation 0, and the sector entity must still exist and
        // carry SectorEntity.
        var sectorEntityId = new EntityId(assignment.SectorEntityId, 0);
        var sectorEntity = world.GetEntity(sectorEntityId);

        if (sectorEntity is null || !sectorEntity.Has<SectorEntity>())
            return EntityId.Invalid;

        return NormalizeEntityId(sectorEntityId);
    }

    /// <summary>
    /// Resolve the assigned sector entity reference for <paramref name="systemId"/>.
    /// Returns null when no assignment exists or matches.
    /// </summary>
    public static IEntityRef? ResolveAssignedSectorEntity(
        IWorld world,
        EntityId systemId,
        EntityId raceId)
    {
        var sectorId = ResolveAssignedSectorEntityId(world, systemId, raceId);
        return sectorId == EntityId.Invalid ? null : world.GetEntity(sectorId);
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId != EntityId.Invalid ? new EntityId(entityId.Id) : EntityId.Invalid;
}
