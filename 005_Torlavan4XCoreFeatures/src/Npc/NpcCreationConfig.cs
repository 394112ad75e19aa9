using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Optional creation overrides for an NPC race being generated.
/// </summary>
public sealed class NpcCreationConfig
{
    /// <summary>Philosophy id (e.g. "commerce").</summary>
    public string? PhilosophyId { get; set; }

    /// <summary>Force a specific <c>GovernmentType</c> row.</summary>
    public int? GovernmentTypeId { get; set; }

    /// <summary>Force a specific home star system.</summary>
    public EntityId? HomeSystemEntityId { get; set; }

    /// <summary>Race population in millions; defaults to 500.</summary>
    public double PopulationMillions { get; set; } = 500d;

    /// <summary>Extra tech-speed bonus years.</summary>
    public double BonusResearchYears { get; set; }

    /// <summary>Optional race name seed.</summary>
    public string? RaceName { get; set; }

    /// <summary>Optional race title seed.</summary>
    public string? RaceTitle { get; set; }

    /// <summary>Starting technology level.</summary>
    public RaceStartingLevel StartingLevel { get; set; }
}
