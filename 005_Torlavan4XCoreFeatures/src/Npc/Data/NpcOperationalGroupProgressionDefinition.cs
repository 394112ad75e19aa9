using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Npc.Data;

/// <summary>
/// One step of a shipyard's per-jump-order fleet progression (Tech_Setup line 6):
/// build up to NumGroups ships of this operational-group role registered to the
/// jump order. Progression steps run in ProgressionOrder sequence, then the
/// round-robin fallback; mandatory steps must finish before real needs count.
/// Source rows: DM_ARRAY_MASTER_OP_GROUP_PROGRESS (original game rows).
/// </summary>
public sealed class NpcOperationalGroupProgressionDefinition
{
    [JsonPropertyName("progression_type")]
    public int ProgressionType { get; init; }

    /// <summary>
    /// Missing keys default to 0, so records without an order tie at 0.
    /// </summary>
    [JsonPropertyName("progression_order")]
    public int ProgressionOrder { get; init; }

    [JsonPropertyName("num_groups")]
    public int NumGroups { get; init; }

    [JsonPropertyName("count_group_type")]
    public int CountGroupType { get; init; }

    /// <summary>
    /// Missing keys default to false, so a step is optional unless the data marks it.
    /// </summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    /// <summary>
    /// Empty when the key is absent.
    /// </summary>
    [JsonPropertyName("operational_group_id")]
    public string OperationalGroupId { get; init; } = string.Empty;
}
