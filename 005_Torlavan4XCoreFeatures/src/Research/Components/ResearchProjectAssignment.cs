using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Research.Components;

/// <summary>
/// Assignment data for a scientist's research project.
/// </summary>
[ModComponent("torlavan4x.core.research_project_assignment")]
public struct ResearchProjectAssignment : IComponent
{
    // --- Project assignment ---
    public FixedString128 TechnologyId;
    public FixedString32 Field;
    public int ProgressRP;
    /// <summary>
    /// Fractional RP kept beside the integer ProgressRP, so small per-tick gains can accumulate
    /// instead of being truncated.
    /// </summary>
    public double ProgressRPFraction;
    public int TotalCostRP;

    // --- Research lab allocation ---
    public int AnnualRP;
    public int LabCount;
    public EntityId AssignedScientist;
    public EntityId ColonyId;
    public int RaceId;
    public int GameId;

    // --- Queue state (used by queue entries) ---
    public bool IsPaused;
    public bool IsActive;
    public bool AssignNew;
    public int QueueIndex;
    public int RPRemaining;
    /// <summary>
    /// A DateTime value, unlike the double game-time fields used elsewhere.
    /// </summary>
    public System.DateTime CompletionDate;
}
