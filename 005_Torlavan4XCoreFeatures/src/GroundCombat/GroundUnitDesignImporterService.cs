/*
 * Immutable request records describe a ground unit design and a formation template, whose elements
 * each pair a unit class entity with a unit count, while a result record reports success or
 * failure through two factory methods.
 */
using System.Collections.Generic;

using Torlavan.Api;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// IncludeEccm is optional and defaults to false when callers omit it.
/// </summary>
internal readonly record struct GroundUnitDesignRequest(
    EntityId RaceEntityId,
    string Name,
    GroundUnitBaseType BaseType,
    int ArmourType,
    IReadOnlyList<int> ComponentIds,
    IReadOnlyList<int> CapabilityIds,
    bool NonCombat,
    bool PointDefence,
    int GuClassType,
    EntityId StoWeaponDesignEntityId,
    bool IncludeEccm = false);

internal readonly record struct GroundFormationTemplateElementRequest(
    EntityId UnitClassDefEntityId,
    int Units);

internal readonly record struct GroundFormationTemplateRequest(
    EntityId RaceEntityId,
    string Name,
    string Abbreviation,
    int RequiredRank,
    EntityId ReplacementTemplateEntityId,
    int ReplacementPriority,
    IReadOnlyList<GroundFormationTemplateElementRequest> Elements);

internal readonly record struct GroundUnitDesignResult(
    bool IsValid,
    EntityId EntityId,
    float TotalBp,
    string FailureReason)
{
    /// <summary>
    /// Pairs the reason with EntityId.Invalid and a zero total BP.
    /// </summary>
    public static GroundUnitDesignResult Invalid(string reason) =>
        new(false, EntityId.Invalid, 0f, reason);

    /// <summary>
    /// FailureReason is set to an empty string, and totalBp is zero when omitted.
    /// </summary>
    public static GroundUnitDesignResult Valid(EntityId entityId, float totalBp = 0f) =>
        new(true, entityId, totalBp, string.Empty);
}
