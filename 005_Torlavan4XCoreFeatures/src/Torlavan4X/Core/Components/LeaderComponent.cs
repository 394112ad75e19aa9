/*
 * Declares the leader types and the core leader record. LeaderType is written to JSON by member
 * name, so renaming a member changes its serialized text.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LeaderType
{
    NavalCommander,
    GroundForceCommander,
    Scientist,
    CivilianAdministrator
}

[ModComponent("core.leader")]
public struct LeaderComponent : IComponent
{
    public LeaderType Type;
    public FixedString32 LeaderId;
    public int RankLevel;
    public bool IsActive;
    public LeaderGender Gender;
}
