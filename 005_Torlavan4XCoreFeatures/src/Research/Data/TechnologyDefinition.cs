using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Research.Data;

/// <summary>
/// A technology, read from the game registry. Ids are namespaced ("tech:..." or "tech....");
/// category, field and prerequisites are named by id.
/// </summary>
public sealed class TechnologyDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    public string ResearchFieldId { get; set; } = string.Empty;

    /// <summary>
    /// Research points needed to complete the technology.
    /// </summary>
    public int DevelopCost { get; set; }

    public string Prerequisite1 { get; set; } = string.Empty;
    public string Prerequisite2 { get; set; } = string.Empty;

    /// <summary>
    /// The race and game the technology belongs to; 0 for a technology open to all.
    /// </summary>
    public int RaceId { get; set; }
    public int GameId { get; set; }

    public int AuroraTechId { get; set; }
    public int TechTypeId { get; set; }
    public bool AutomaticResearch { get; set; }
    public bool StartingSystem { get; set; }
    public bool ConventionalSystem { get; set; }
    public bool NoTechScan { get; set; }
    public bool RuinOnly { get; set; }
    public double AdditionalInfo1 { get; set; }
    public double AdditionalInfo2 { get; set; }
    public double AdditionalInfo3 { get; set; }
    public double AdditionalInfo4 { get; set; }

    public string[] Aliases { get; set; } = [];
}
