using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Academy.Components;

/// <summary>
/// Members start at 1, so the default zero value of a new struct is not a named level.
/// </summary>
public enum CrewTrainingLevel
{
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5
}

/// <summary>
/// CommandantType is a copy and must be updated when CommandantId changes.
/// </summary>
[ModComponent("torlavan4x.core.colony_academy")]
public struct ColonyAcademyComponent : IComponent
{
    /// <summary>Crew training level produced by this academy.</summary>
    public CrewTrainingLevel TrainingLevel;

    /// <summary>The leader commanding this academy.</summary>
    public EntityId CommandantId;

    /// <summary>Cached leader type for faster lookups.</summary>
    public LeaderType CommandantType;

    /// <summary>Accumulated fractional crew production.</summary>
    public double CrewProductionAccumulator;

    /// <summary>Accumulated leader generation progress.</summary>
    public double LeaderGenerationAccumulator;

    /// <summary>Total leaders generated across the academy's lifetime.</summary>
    public int TotalLeadersGenerated;

    /// <summary>Total crew members generated across the academy's lifetime.</summary>
    public int TotalCrewGenerated;
}
