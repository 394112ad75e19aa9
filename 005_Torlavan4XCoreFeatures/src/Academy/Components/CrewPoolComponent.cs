using System;
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Academy.Components;

/// <summary>
/// Crew training pool per colony. Crews are stored as abstract counts by training level.
/// </summary>
[ModComponent("torlavan4x.core.crew_pool")]
public struct CrewPoolComponent : IComponent
{
    public int Level1Crew;
    public int Level2Crew;
    public int Level3Crew;
    public int Level4Crew;
    public int Level5Crew;

    /// <summary>
    /// Gets the crew count for a specific training level.
    /// </summary>
    public readonly int GetCrew(CrewTrainingLevel level)
    {
        // Unknown levels read as 0.
        return level switch
        {
            CrewTrainingLevel.Level1 => Level1Crew,
            CrewTrainingLevel.Level2 => Level2Crew,
            CrewTrainingLevel.Level3 => Level3Crew,
            CrewTrainingLevel.Level4 => Level4Crew,
            CrewTrainingLevel.Level5 => Level5Crew,
            _ => 0
        };
    }

    /// <summary>
    /// Adds crew to the pool for a specific training level.
    /// </summary>
    public void AddCrew(CrewTrainingLevel level, int amount)
    {
        // The amount is not checked, so a negative amount lowers the count, and unknown levels are
        // ignored.
        switch (level)
        {
            case CrewTrainingLevel.Level1:
                Level1Crew += amount;
                break;
            case CrewTrainingLevel.Level2:
                Level2Crew += amount;
                break;
            case CrewTrainingLevel.Level3:
                Level3Crew += amount;
                break;
            case CrewTrainingLevel.Level4:
                Level4Crew += amount;
                break;
            case CrewTrainingLevel.Level5:
                Level5Crew += amount;
                break;
        }
    }

    /// <summary>
    /// Consumes (reserves) crew from the pool for a specific training level.
    /// Returns the amount actually consumed (may be less than requested if insufficient crew).
    /// </summary>
    public int ConsumeCrew(CrewTrainingLevel level, int requestedAmount)
    {
        int available = GetCrew(level);
        // Capped at what is available, so counts never go below zero from this call; a negative
        // request would raise the count.
        int consumed = Math.Min(requestedAmount, available);

        switch (level)
        {
            case CrewTrainingLevel.Level1:
                Level1Crew -= consumed;
                break;
            case CrewTrainingLevel.Level2:
                Level2Crew -= consumed;
                break;
            case CrewTrainingLevel.Level3:
                Level3Crew -= consumed;
                break;
            case CrewTrainingLevel.Level4:
                Level4Crew -= consumed;
                break;
            case CrewTrainingLevel.Level5:
                Level5Crew -= consumed;
                break;
        }

        // Returns 0 for unknown levels, since GetCrew reports 0 and no field changes.
        return consumed;
    }
}
