using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Research.Components;

/// <summary>Accumulated research points for the race.</summary>
[ModComponent("torlavan4x.core.race_research_accumulator")]
public struct RaceResearchAccumulator : IComponent
{
    public double AccumulatedRP;
}

/// <summary>Per-game record of a completed technology. Keyed by (RaceId, GameId).</summary>
[ModComponent("torlavan4x.core.completed_technology")]
public struct CompletedTechnologyComponent : IComponent
{
    public FixedString128 TechnologyId;
    public int RaceId;
    public int GameId;
}

/// <summary>Per-colony research allocation.</summary>
[ModComponent("torlavan4x.core.colony_research")]
public struct ColonyResearchComponent : IComponent
{
    /// <summary>
    /// These are whole-RP ints. AvailableLabs is tracked separately from LabCount.
    /// </summary>
    public int TotalResearchOutput;   // RP from this colony
    public int LabCount;
    public int AllocatedRP;           // RP directed to race research
    public int AvailableLabs;
}

/// <summary>Remaining research bonus points.</summary>
[ModComponent("torlavan4x.core.research_bonus_pool")]
public struct ResearchBonusPool : IComponent
{
    public double Remaining;
}

/// <summary>A technology that was paused (not abandoned). On resume, research continues
/// with this AccumulatedRP. GameTimePaused is simulation time when paused.</summary>
[ModComponent("torlavan4x.core.paused_research")]
public struct PausedResearchComponent : IComponent
{
    public FixedString128 TechnologyId;
    public int AccumulatedRP;
    public EntityId ColonyId;
    public int RaceId;
    public int GameId;
    public double GameTimePaused;
}
