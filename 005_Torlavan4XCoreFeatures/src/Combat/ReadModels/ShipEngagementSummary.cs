/*
 * Internal immutable read models holding each ship's engagement state, plus ships grouped under
 * their fleet.
 */
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.ReadModels
{
    internal sealed record ShipEngagementSummary(
        EntityId ShipId,
        string ShipName,
        EntityId FleetId,
        string FleetName,
        bool IsFiring,
        bool HasTarget,
        string PrimaryTargetName,
        int WeaponCount,
        int OutOfRangeCount,
        int FireControlCount);

    /// <summary>
    /// The list inside stays mutable, and record equality compares Ships by reference, not by
    /// content.
    /// </summary>
    internal sealed record ShipFleetGroup(
        EntityId FleetId,
        string FleetName,
        List<ShipEngagementSummary> Ships);
}
