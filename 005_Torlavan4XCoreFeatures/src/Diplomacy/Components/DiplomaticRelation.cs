using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Diplomacy.Components;

/// <summary>
/// One directional diplomatic relation from a viewer race's perspective — per-direction storage, so
/// both directions may disagree (SPEC p.778-782).
/// </summary>
[ModComponent("diplomacy.diplomatic_relation")]
public struct DiplomaticRelation : IComponent
{
    /// <summary>The observing race this record is held by.</summary>
    public EntityId ViewerRaceId;

    /// <summary>The other race under relation.</summary>
    public EntityId OtherRaceId;

    /// <summary>Communication status. None until the first exchange.</summary>
    public CommStatus CommStatus;

    /// <summary>Diplomatic Status.</summary>
    public DiplomaticStatus DiplomaticStatus;

    /// <summary>0-100 (SPEC BR p.782).</summary>
    public double DiplomaticPoints;

    /// <summary>Stored separately because Comm Modifier is banked, not live (SPEC BR p.783-784).</summary>
    public double CommModifier;

    /// <summary>
    /// Each treaty is stored only on this one direction's record, so the two races' records can
    /// disagree.
    /// </summary>
    public bool TradeTreaty;
    public bool GeoTreaty;
    public bool GravTreaty;
    public bool TechTreaty;

    /// <summary>
    /// A fixed relation is not meant to change through normal diplomacy.
    /// </summary>
    public bool IsFixedRelation;

    /// <summary>Display name of the other race, 32-char capped.</summary>
    public FixedString32 DisplayName;

    /// <summary>Game seconds at first detection.</summary>
    public double FirstDetectedTime;

    /// <summary>Game seconds comms were established (SPEC p.611-612).</summary>
    public double CommEstablishedTime;

    /// <summary>Game seconds communication failed (SPEC p.611-612).</summary>
    public double CommImpossibleTime;

    /// <summary>Accumulated damage credited to this viewer race by OtherRaceId's ships / installations (SPEC BR p.786).</summary>
    public double DamageCausedByOtherRace;
}
