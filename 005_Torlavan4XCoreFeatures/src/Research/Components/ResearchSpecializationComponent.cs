using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Research.Components;

/// <summary>Cached data about a scientist's specialization, attached as a component on the entity.</summary>
[ModComponent("torlavan4x.core.research_specialization")]
public struct ResearchSpecializationComponent : IComponent
{
    public FixedString32 Field;
    /// <summary>
    /// Whole-number percent, so 15 means a 15% bonus, not 0.15.
    /// </summary>
    public int BonusPercent;
    public int MaxLabs;
    public int ResearchAdminBonus;
    public int Seniority;
}
