using Torlavan.Api;
using Torlavan4X.Core.Features.Academy.Components;

namespace Torlavan4X.Core.Features.Academy.Systems;

/// <summary>
/// Service for recruiting crew from a race's CrewPool
/// Falls back one training level lower when the requested level runs short
/// </summary>
public static class CrewRecruitmentService
{
    /// <summary>
    /// Recruit crew from a race with fallback to the next lower training level
    /// Returns the number of crew actually consumed
    /// </summary>
    public static int RecruitCrew(IWorld world, EntityId raceId, 
                                     int requiredCrew, CrewTrainingLevel trainingLevel)
    {
        // The result can be less than requiredCrew, and whatever was taken stays consumed. Callers
        // have to check the returned count.
        if (requiredCrew <= 0) return 0;

        var race = world.GetEntity(raceId);
        if (race is null || !race.Has<CrewPoolComponent>())
        {
            return 0;
        }

        ref var pool = ref race.Get<CrewPoolComponent>();
        
        // Try to consume at exact training level first
        int consumed = pool.ConsumeCrew(trainingLevel, requiredCrew);
        
        // If not enough at exact level, try the next lower level
        if (consumed < requiredCrew)
        {
            int remaining = requiredCrew - consumed;
            
            // Falls back only one level, and not at all from Level1. Example: asking for 100 at
            // Level3 with 60 at Level3 and 30 at Level2 returns 90.
            if (trainingLevel > CrewTrainingLevel.Level1)
            {
                // Relies on the enum's underlying values being consecutive, so subtracting 1 gives
                // the level directly below.
                CrewTrainingLevel lowerLevel = trainingLevel - 1;
                consumed += pool.ConsumeCrew(lowerLevel, remaining);
            }
        }

        return consumed;
    }

    /// <summary>
    /// Get available crew at a specific training level
    /// </summary>
    public static int GetAvailableCrew(IWorld world, EntityId raceId, CrewTrainingLevel level)
    {
        var race = world.GetEntity(raceId);
        if (race is null || !race.Has<CrewPoolComponent>()) return 0;
        
        ref var pool = ref race.Get<CrewPoolComponent>();
        return pool.GetCrew(level);
    }

    /// <summary>
    /// Get total crew available across all levels
    /// </summary>
    public static int GetTotalAvailableCrew(IWorld world, EntityId raceId)
    {
        var race = world.GetEntity(raceId);
        if (race is null || !race.Has<CrewPoolComponent>()) return 0;
        
        ref var pool = ref race.Get<CrewPoolComponent>();
        // Total crew is sum of all training levels
        return pool.Level1Crew + pool.Level2Crew + pool.Level3Crew + pool.Level4Crew + pool.Level5Crew;
    }
}
