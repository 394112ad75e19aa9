using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Single-authority helper for Lagrange point auto-insert and shortcut lookup.
/// Pure logic, no command buffer (callers handle queueing).
/// </summary>
public static class LagrangePointService
{
    /// <summary>
    /// Aurora-style behavior: when a fleet is ordered to a destination,
    /// check if jumping between two LPs would reduce travel distance. If yes,
    /// suggest routing through the LP pair.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="systemEntityId">The star system entity.</param>
    /// <param name="fleetX">Fleet X position.</param>
    /// <param name="fleetY">Fleet Y position.</param>
    /// <param name="destX">Destination X.</param>
    /// <param name="destY">Destination Y.</param>
    /// <param name="shortcut">The LP pair to route through, if a shortcut exists.</param>
    /// <returns>True if a shortcut exists that would reduce travel distance.</returns>
    public static bool TryFindShortcut(
        IWorld world,
        long systemEntityId,
        double fleetX, double fleetY,
        double destX, double destY,
        out LpShortcut shortcut)
    {
        // Direct distance without any LP
        double directDistance = Distance(fleetX, fleetY, destX, destY);
        var best = default(LpShortcut);
        bool found = false;
        double bestDistance = double.MaxValue;

        // Query all Lagrange points in the system
        world.ForEach<LagrangePointComponent>((Torlavan.Api.EntityId lpAId, ref LagrangePointComponent lpA) =>
        {
            if (lpA.SystemEntityId != systemEntityId)
                return;
            // Zero or negative counterpart ids mean the point is unpaired and cannot form a
            // shortcut.
            if (lpA.CounterpartEntityId <= 0)
                return;

            // Find the counterpart LP
            var lpBId = new Torlavan.Api.EntityId(lpA.CounterpartEntityId, 0);
            var lpBRef = world.GetEntity(lpBId);
            if (lpBRef == null || !lpBRef.Has<LagrangePointComponent>())
                return;

            var lpB = lpBRef.Get<LagrangePointComponent>();
            // A counterpart in another system is skipped, so both ends of the pair lie in the
            // queried system.
            if (lpB.SystemEntityId != systemEntityId)
                return;

            // Distance via this pair: fleet → LP-A → LP-B → destination
            double viaPair = Distance(fleetX, fleetY, lpA.X, lpA.Y) +
                             Distance(lpB.X, lpB.Y, destX, destY);

            // A pair counts only if it beats both the straight-line trip and every earlier pair,
            // so ties keep the first pair found. Example: direct 100, pair at 60, then another at
            // 60: the first 60 stays.
            if (viaPair < directDistance && viaPair < bestDistance)
            {
                bestDistance = viaPair;
                best = new LpShortcut(lpAId.Id, lpA.CounterpartEntityId, viaPair);
                found = true;
            }
        });

        // With no qualifying pair, shortcut is the default struct and only the return value tells
        // failure apart.
        shortcut = best;
        return found;
    }

    /// <summary>
    /// Check if auto-insert should happen for a fleet move command.
    /// Returns false for jump-point destinations, if the fleet can't jump,
    /// or if no LP shortcut exists.
    /// </summary>
    public static bool ShouldAutoInsert(
        IWorld world,
        EntityId fleetId,
        in FleetComponent fleet,
        double destX, double destY,
        int destinationType)
    {
        // No auto-insert for jump-point destinations (they handle their own transit)
        if (destinationType == (int)DestinationType.JumpPoint)
            return false;

        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef == null || !fleetRef.Has<FleetMovementOptions>())
            return false;

        var opts = fleetRef.Get<FleetMovementOptions>();
        // A fleet without FleetMovementOptions, or not flagged jump-capable, never gets a
        // shortcut.
        if (!opts.AssumeJumpCapable)
            return false;

        var sysId = NormalizeEntityId(fleet.SystemEntityId);
        if (sysId == EntityId.Invalid)
            return false;

        return TryFindShortcut(world, sysId.Id, fleet.X, fleet.Y, destX, destY, out _);
    }

    // ---- Helpers ----

    public readonly struct LpShortcut
    {
        public readonly long LpAId;
        public readonly long LpBId;
        public readonly double Distance;

        public LpShortcut(long lpAId, long lpBId, double distance)
        {
            LpAId = lpAId;
            LpBId = lpBId;
            Distance = distance;
        }
    }

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        // Zero and negative raw ids map to EntityId.Invalid, which callers treat as "no system".
        // Positive ids are built with a second argument of 0, the same form used for counterpart
        // lookups.
        return rawEntityId > 0 ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
    }
}
