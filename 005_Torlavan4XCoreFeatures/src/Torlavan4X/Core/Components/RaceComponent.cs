/*
 * Declares special NPR types, starting levels and the race record with its names, owner player,
 * government id and colonization skill. Both enums are written to JSON by member name.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SpecialNPRType
{
    None,
    Precursor,
    Swarm,
    Rakhas,
    Eldar
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RaceStartingLevel
{
    Spacefaring,
    ConventionalPlayer,
    ConventionalNPR,
    PreIndustrial,
    MinorTransNewtonian,
    Elevated,
    Conservative,
    Nuclear,
    NanotechEnhanced,
    Intermediate,
    Advanced,
    /// <summary>
    /// Conventional, declared next, shares the value 1 with ConventionalPlayer, so the two names
    /// compare equal and parse to the same value.
    /// </summary>
    Expert,
    /// <summary>The player's conventional start.</summary>
    Conventional = ConventionalPlayer
}

[ModComponent("core.race")]
public struct RaceComponent : IComponent
{
    public FixedString32 Name;
    public FixedString32 PluralName;
    public EntityId OwnerPlayerId;
    public RaceStartingLevel StartingLevel;
    public SpecialNPRType SpecialNPR;
    public int GovTypeID;
    public double ColonizationSkill;
}
