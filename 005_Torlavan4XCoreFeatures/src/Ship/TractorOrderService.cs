/*
 * Runs fleet orders that tractor a ship, tractor a shipyard, or release either kind, and turns
 * each into a Result with a player-facing message. Each order checks its target through the world,
 * picks a tug with ShipTractorLinkService.FindBestTug, and then calls the link service to create
 * or remove links. Releasing shipyards also hands each shipyard to a colony of the fleet's race at
 * the release body, or destroys it when no such colony is found.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Ship;

/// <summary>
/// Handles tractor ship, cease-tractor, tractor-shipyard, and release-shipyard order execution.
/// </summary>
public static class TractorOrderService
{
    /// <summary>
    /// Every Result built in this class sets Consumed to true, including failures. Successes carry
    /// an empty Message, except when a shipyard was destroyed.
    /// </summary>
    public readonly record struct Result(bool Success, string Message, bool Consumed);

    public static Result TryTractorShip(IWorld world, long fleetId, long targetShipId, string fleetName)
    {
        var target = ResolveShip(world, targetShipId);
        if (target is null)
            return Fail(fleetName, "cannot complete tractor order as the target ship does not exist.");

        // The target has to be a member of the same fleet that supplies the tug, matched by raw id
        // and fleet id.
        if (!IsShipInFleet(world, targetShipId, fleetId))
            return Fail(fleetName, "cannot complete tractor order as the destination fleet does not contain the target ship.");

        // Rejects a target that is already linked on either side before a tug is chosen, so the
        // order fails with a message about the target and not about the tug.
        if (ShipTractorLinkService.IsBeingTowed(world, target.Id) || ShipTractorLinkService.IsTowing(world, target.Id))
            return Fail(fleetName, "cannot complete tractor order as the target ship is already linked by a tractor beam.");

        var tug = ShipTractorLinkService.FindBestTug(world, fleetId);
        if (tug == EntityId.Invalid)
            return Fail(fleetName, "cannot complete tractor order as the fleet does not contain any ship eligible to establish a tractor link.");

        // This fails only when an eligibility check inside EstablishLink rejects the link, which
        // is reported with the already-linked message.
        if (!ShipTractorLinkService.EstablishLink(world, tug, target.Id))
            return Fail(fleetName, "cannot complete tractor order as the target ship is already linked by a tractor beam.");

        return new Result(true, string.Empty, true);
    }

    /// <summary>
    /// Tows the first eligible fleet member found, other than the chosen tug, rather than a
    /// specific ship.
    /// </summary>
    public static Result TryTractorAnyShip(IWorld world, long fleetId, string fleetName)
    {
        var tug = ShipTractorLinkService.FindBestTug(world, fleetId);
        if (tug == EntityId.Invalid)
            return Fail(fleetName, "cannot complete tractor order as the fleet does not contain any ship eligible to establish a tractor link.");

        var pick = EntityId.Invalid;
        // ForEach cannot be stopped early, so the first guard makes every ship after the first
        // match a no-op.
        world.ForEach<ShipFleetRef>((shipId, ref fr) =>
        {
            if (pick != EntityId.Invalid) return;
            if (fr.FleetEntityId != fleetId) return;
            if (shipId == tug) return;
            if (ShipTractorLinkService.IsBeingTowed(world, shipId)) return;
            if (ShipTractorLinkService.IsTowing(world, shipId)) return;
            pick = shipId;
        });

        if (pick == EntityId.Invalid)
            return Fail(fleetName, "cannot complete tractor order as the target fleet does not contain any ships.");

        if (!ShipTractorLinkService.EstablishLink(world, tug, pick))
            return Fail(fleetName, "cannot complete tractor order as the target ship is already linked by a tractor beam.");

        return new Result(true, string.Empty, true);
    }

    /// <summary>
    /// Releases every ship-to-ship link held by this fleet's tugs, skipping shipyard links, and
    /// succeeds even when nothing was linked.
    /// </summary>
    public static Result TryReleaseShips(IWorld world, long fleetId, string fleetName)
    {
        var toRelease = new List<EntityId>();
        // Tugs are collected first and released only after the scan, so no component is removed
        // while ForEach is still visiting them.
        world.ForEach<ShipFleetRef, ShipTractorLink>((shipId, ref fr, ref link) =>
        {
            if (fr.FleetEntityId != fleetId) return;
            if (link.TargetIsShipyard) return;
            toRelease.Add(shipId);
        });

        if (toRelease.Count == 0)
            return new Result(true, string.Empty, true);

        foreach (var tugId in toRelease)
        {
            ShipTractorLinkService.ReleaseLink(world, tugId);
        }

        return new Result(true, string.Empty, true);
    }

    /// <summary>
    /// A shipyard can be tractored only when it exists and is inactive, meaning it has no
    /// ShipyardTask and no pending upgrade.
    /// </summary>
    public static Result TryTractorShipyard(IWorld world, long fleetId, long shipyardId, string fleetName)
    {
        var sy = ResolveEntity(world, shipyardId);
        if (sy is null || !sy.Has<ShipyardComponent>())
            return Fail(fleetName, "cannot complete tractor order as the target shipyard does not exist.");

        if (!IsShipyardInactive(world, sy.Id))
            return Fail(fleetName, "cannot complete tractor order as the target shipyard is active.");

        var tug = ShipTractorLinkService.FindBestTug(world, fleetId);
        if (tug == EntityId.Invalid)
            return Fail(fleetName, "cannot complete tractor order as the fleet does not contain any ship eligible to establish a tractor link.");

        if (!ShipTractorLinkService.EstablishShipyardLink(world, tug, sy.Id))
            return Fail(fleetName, "cannot complete tractor order as the target shipyard is already linked by a tractor beam.");

        return new Result(true, string.Empty, true);
    }

    /// <summary>
    /// Looks up the release colony once for all tugs. Each towed shipyard is then moved to that
    /// colony, or destroyed when the body has no colony of the fleet's race.
    /// </summary>
    public static Result TryReleaseShipyards(IWorld world, long fleetId, long releaseBodyId, long fleetRaceId, string fleetName)
    {
        var shipyardTugs = new List<(EntityId tugId, EntityId syId)>();
        world.ForEach<ShipFleetRef, ShipTractorLink>((shipId, ref fr, ref link) =>
        {
            if (fr.FleetEntityId != fleetId) return;
            if (!link.TargetIsShipyard) return;
            shipyardTugs.Add((shipId, link.TowedShipyardId));
        });

        if (shipyardTugs.Count == 0)
            return new Result(true, string.Empty, true);

        var targetColony = TryFindColonyAtBody(world, releaseBodyId, fleetRaceId);
        var anyDestroyed = false;

        foreach (var (tugId, syId) in shipyardTugs)
        {
            if (targetColony != EntityId.Invalid)
            {
                // Re-resolves with generation 0 from the raw Id, so the stored generation is not
                // used.
                var sy = ResolveEntity(world, syId.Id);
                if (sy is not null && sy.Has<ShipyardComponent>())
                    sy.Get<ShipyardComponent>().ColonyId = targetColony;
                ShipTractorLinkService.ReleaseShipyardLink(world, tugId);
            }
            else
            {
                // The link is released before the entity is destroyed, which clears the shipyard's
                // ParentShipId while the shipyard still exists.
                ShipTractorLinkService.ReleaseShipyardLink(world, tugId);
                world.DestroyEntity(syId);
                anyDestroyed = true;
            }
        }

        if (!anyDestroyed)
            return new Result(true, string.Empty, true);

        return new Result(true, $"{fleetName} released a shipyard away from a colony; it has been destroyed.", true);
    }

    /// <summary>
    /// Counts a shipyard as active if any ShipyardTask refers to it. A shipyard that cannot be
    /// resolved or has an upgrade type other than None also returns false.
    /// </summary>
    public static bool IsShipyardInactive(IWorld world, EntityId shipyardId)
    {
        var active = false;
        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            // The task check compares the full EntityId, while the later lookup uses only the raw
            // Id.
            if (!active && task.ShipyardId == shipyardId)
            {
                active = true;
            }
        });
        if (active) return false;

        var sy = ResolveEntity(world, shipyardId.Id);
        return sy is not null
            && sy.Has<ShipyardComponent>()
            && sy.Get<ShipyardComponent>().UpgradeType == ShipyardUpgradeType.None;
    }

    /// <summary>
    /// Returns the first colony, in iteration order, that is owned by the given race and whose
    /// resolved body has the given Id, or Invalid when bodyId is not positive.
    /// </summary>
    public static EntityId TryFindColonyAtBody(IWorld world, long bodyId, long raceId)
    {
        if (bodyId <= 0) return EntityId.Invalid;
        var targetRace = new EntityId(raceId, 0);
        var found = EntityId.Invalid;
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (found != EntityId.Invalid) return;
            if (colony.OwnerRaceId != targetRace) return;

            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null) return;
            // Matches on the body that PopulationGrowthRules resolves for the colony, and a colony
            // with no resolvable body is skipped.
            var preferredBody = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
            if (preferredBody is not null && preferredBody.Id.Id == bodyId)
            {
                found = colonyId;
            }
        });
        return found;
    }

    /// <summary>
    /// A positive long becomes an id with generation 0, and anything else yields null without a
    /// world lookup.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, long entityId)
    {
        var canonical = entityId <= 0 ? EntityId.Invalid : new EntityId(entityId, 0);
        if (canonical == EntityId.Invalid) return null;
        return world.GetEntity(canonical);
    }

    /// <summary>
    /// Failure messages are the fleet name followed by the reason, for example "Alpha cannot
    /// complete tractor order as ...".
    /// </summary>
    private static Result Fail(string fleetName, string reason)
    {
        return new Result(false, $"{fleetName} {reason}", true);
    }

    private static IEntityRef? ResolveShip(IWorld world, long shipId)
    {
        var canonical = shipId <= 0 ? EntityId.Invalid : new EntityId(shipId, 0);
        if (canonical == EntityId.Invalid) return null;
        return world.GetEntity(canonical);
    }

    /// <summary>
    /// Scans every ShipFleetRef and matches on the raw Id, so the generation of the ship id is not
    /// compared.
    /// </summary>
    private static bool IsShipInFleet(IWorld world, long shipId, long fleetId)
    {
        var found = false;
        world.ForEach<ShipFleetRef>((id, ref fr) =>
        {
            if (id.Id == shipId && fr.FleetEntityId == fleetId)
                found = true;
        });
        return found;
    }
}
