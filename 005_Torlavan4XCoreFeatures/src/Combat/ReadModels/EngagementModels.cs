/*
 * Records describing fire-control engagements: each EngagementEntry links one ship's fire control
 * to a target, with range and weapon readiness, and the two group records gather entries under a
 * shared ship or target.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.ReadModels;

internal sealed record EngagementEntry(
    EntityId ShipId,
    string ShipName,
    long ShipRaceId,
    EntityId FireControlId,
    EntityId FireControlDesignEntityId,
    string FireControlDesignName,
    FireControlType FireControlType,
    bool OpenFire,
    int PointDefenceMode,
    EntityId TargetEntityId,
    EntityId TargetFleetId,
    string TargetName,
    long TargetRaceId,
    bool InRange,
    double RangeKm,
    IReadOnlyList<EngagementWeapon> Weapons);

internal sealed record EngagementWeapon(
    EntityId WeaponId,
    string DesignName,
    double RechargeSeconds,
    bool Ready);

/// <summary>
/// Entries is a mutable List, unlike Weapons, so callers can append entries after the group is
/// created.
/// </summary>
internal sealed record AttackerGroup(
    EntityId ShipId,
    string ShipName,
    long ShipRaceId,
    List<EngagementEntry> Entries);

internal sealed record TargetGroup(
    EntityId TargetEntityId,
    string TargetName,
    EntityId TargetFleetId,
    long TargetRaceId,
    List<EngagementEntry> Entries);
