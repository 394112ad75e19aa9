using Torlavan.Api;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Helper methods for identifying Non-Player Races (NPRs).
/// </summary>
public static class NprRaceHelper
{
    /// <summary>
    /// Checks if a race entity ID corresponds to an NPR race.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="raceId">The race entity ID to check.</param>
    /// <returns>True if the race is an NPR (has NpcDesignPhilosophyComponent).</returns>
    public static bool IsNprRace(IWorld world, EntityId raceId)
    {
        if (raceId == EntityId.Invalid)
            return false;

        var race = world.GetEntity(raceId);
        // Race entities are stored with Generation 0; if the lookup failed, try normalizing.
        if (race == null && raceId.Generation != 0)
            race = world.GetEntity(new EntityId(raceId.Id, 0));

        return race != null && race.Has<NpcDesignPhilosophyComponent>();
    }

    /// <summary>
    /// Checks if a race entity ID (as long) corresponds to an NPR race.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="raceEntityId">The race entity ID (as long) to check.</param>
    /// <returns>True if the race is an NPR (has NpcDesignPhilosophyComponent).</returns>
    public static bool IsNprRace(IWorld world, long raceEntityId)
    {
        // Ids of zero or less are never treated as races.
        if (raceEntityId <= 0)
            return false;

        var raceId = new EntityId(raceEntityId, 0); // Race entities use generation 0
        return IsNprRace(world, raceId);
    }
}
