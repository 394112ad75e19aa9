/*
 * Holds one operational group record as read from npc_operational_groups.json by
 * NpcOperationalGroupRegistry, which keys records by Id and filters them on MainFunction; element
 * records in NpcOperationalGroupElementRegistry refer back to a group through OperationalGroupId.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// A role-based group of NPC ships (main function + standing order), gated by a
/// propulsion/fuel tech. Source rows: DM_ARRAY_MASTER_OP_GROUP (original game rows).
/// </summary>
public sealed class NpcOperationalGroupDefinition
{
    /// <summary>
    /// Must be unique across the file, because the registry builds its dictionary from it.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Compared by NpcOperationalGroupRegistry.GetByMainFunction; an omitted key reads as 0.
    /// </summary>
    [JsonPropertyName("main_function")]
    public int MainFunction { get; init; }

    [JsonPropertyName("avoid_danger")]
    public bool AvoidDanger { get; init; }

    [JsonPropertyName("mobile_military")]
    public bool MobileMilitary { get; init; }

    [JsonPropertyName("offensive_force")]
    public bool OffensiveForce { get; init; }

    [JsonPropertyName("static_force")]
    public bool StaticForce { get; init; }

    [JsonPropertyName("primary_standing_order")]
    public int PrimaryStandingOrder { get; init; }

    [JsonPropertyName("secondary_standing_order")]
    public int SecondaryStandingOrder { get; init; }

    [JsonPropertyName("change_standing_to_refuel")]
    public bool ChangeStandingToRefuel { get; init; }

    [JsonPropertyName("main_function_priority")]
    public int MainFunctionPriority { get; init; }

    /// <summary>
    /// Stays empty when the record omits the key.
    /// </summary>
    [JsonPropertyName("tech_requirement")]
    public string TechRequirement { get; init; } = string.Empty;
}
