using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// Live ground formation instance. SPEC.md Section 19.3.5.
/// </summary>
[ModComponent("torlavan4x.core.ground_formation")]
public struct GroundFormation : IComponent
{
    /// <summary>
    /// PopulationId, ParentFormationId, AssignedFormationId and ReplacementTemplateId are ints that
    /// use -1 as none, unlike the EntityId fields.
    /// </summary>
    public int FormationTemplateId;
    public EntityId RaceEntityId;    // owning race

    /// <summary>-1 = not embedded in a population; otherwise the owning colonized body's population id.</summary>
    public int PopulationId;

    /// <summary>The owning ship entity when embarked aboard a ship.</summary>
    public EntityId ShipEntityId;
    public int ParentFormationId;           // -1 = top-level; else live-instance parent
    public int AssignedFormationId;         // -1 = unassigned
    /// <summary>
    /// This is serialised by name through its enum converter.
    /// </summary>
    public GroundFieldPosition FieldPosition;
    public int RequiredRank;
    public bool ActiveSensorsOn;
    public bool Civilian;
    public bool DoNotRecover;
    public int ReplacementTemplateId;       // -1 = fall back to own template
    public bool UseForReplacements;
    public int ReplacementPriority;
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GroundFieldPosition
{
    FrontlineDefence,
    FrontlineAttack,
    Support,
    RearEchelon,
    // A support formation takes the side of its race's frontline formations on the body.
    SupportAttack = Support,
    SupportDefence = Support
}
