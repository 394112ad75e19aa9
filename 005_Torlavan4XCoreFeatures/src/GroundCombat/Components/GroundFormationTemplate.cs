using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// One row per ground-force design the player has saved.
/// </summary>
[ModComponent("torlavan4x.core.ground_formation_template")]
public struct GroundFormationTemplate : IComponent
{
    /// <summary>
    /// The template counts how many formations have been trained from it.
    /// </summary>
    public EntityId RaceEntityId;
    public FixedString32 Abbreviation;
    public int RequiredRank;
    public int FormationsTrained;
    public bool Obsolete;
    /// <summary>
    /// An AutomatedTemplateId of -1 means the template is not auto-updated.
    /// </summary>
    public int AutomatedTemplateId;                // -1 = not auto-updated
    public EntityId ReplacementTemplateEntityId;
    public int ReplacementPriority;
}
