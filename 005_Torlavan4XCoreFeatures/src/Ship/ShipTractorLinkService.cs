/*
 * Manages tractor beam links between ships, where the link is a ShipTractorLink component on the
 * towing ship (the tug) that points at either a towed ship or a towed shipyard, chosen by
 * TargetIsShipyard. The query methods check the tug side by looking for the component, and the
 * towed side by scanning every link in the world. The Establish methods run those checks before
 * setting the component, and the Release methods remove it. All lookups go through ResolveEntity
 * or NormalizeLongId, which rebuild ids with generation 0, so callers may pass ids from either
 * form.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Ship;

/// <summary>
/// Static helper for tractor beam ship-link logic.
/// </summary>
public static class ShipTractorLinkService
{
    /// <summary>
    /// Follows the ship's ShipClassRef to its class entity and reads ShipClassStats.HasTractorBeam,
    /// returning false if the ship, the reference, the class or the stats are missing.
    /// </summary>
    public static bool HasTractorBeam(IWorld world, EntityId shipId)
    {
        var shipEntity = ResolveEntity(world, shipId);
        if (shipEntity is null || !shipEntity.Has<ShipClassRef>()) return false;
        var cls = ResolveEntity(world, NormalizeLongId(shipEntity.Get<ShipClassRef>().ClassEntityId));
        return cls is not null && cls.Has<ShipClassStats>() && cls.Get<ShipClassStats>().HasTractorBeam;
    }

    /// <summary>
    /// A tug qualifies only if it has a tractor beam, is not itself being towed and does not
    /// already hold a link, so each tug tows at most one target.
    /// </summary>
    public static bool CanEstablishLink(IWorld world, EntityId tugId)
    {
        if (!HasTractorBeam(world, tugId)) return false;
        if (IsBeingTowed(world, tugId)) return false;
        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null || tugEntity.Has<ShipTractorLink>()) return false;
        return true;
    }

    /// <summary>
    /// Scans every link and compares against the id field selected by TargetIsShipyard, so this
    /// answers for ships and shipyards alike.
    /// </summary>
    public static bool IsBeingTowed(IWorld world, EntityId entityId)
    {
        var found = false;
        world.ForEach<ShipTractorLink>((_, ref link) =>
        {
            if ((link.TargetIsShipyard ? link.TowedShipyardId : link.TowedShipId) == entityId)
                found = true;
        });
        return found;
    }

    public static bool IsTowing(IWorld world, EntityId tugId)
    {
        var entity = ResolveEntity(world, tugId);
        return entity is not null && entity.Has<ShipTractorLink>();
    }

    /// <summary>
    /// Picks the fleet member with a tractor beam and the highest TotalEnginePower among ships that
    /// are neither towing nor towed, or EntityId.Invalid if none qualifies.
    /// </summary>
    public static EntityId FindBestTug(IWorld world, long fleetEntityId)
    {
        var candidates = new List<(EntityId shipId, long classEntityId)>();
        world.ForEach<ShipFleetRef, ShipClassRef>((shipId, ref fleetRef, ref classRef) =>
        {
            if (fleetRef.FleetEntityId != fleetEntityId)
                return;
            candidates.Add((shipId, classRef.ClassEntityId));
        });

        // Both sets are built in one pass so that each candidate check is a set lookup instead of
        // a fresh scan over all links.
        var towingIds = new HashSet<EntityId>();
        var towedIds = new HashSet<EntityId>();
        world.ForEach<ShipTractorLink>((tugId, ref link) =>
        {
            towingIds.Add(tugId);
            towedIds.Add(link.TargetIsShipyard ? link.TowedShipyardId : link.TowedShipId);
        });

        EntityId best = EntityId.Invalid;
        // Starting at -1 lets a ship with 0 engine power still win, and the strict greater-than
        // keeps the earlier candidate on a tie: with powers 5, 8, 8 the first 8 is chosen.
        double bestThrust = -1;
        foreach (var (shipId, classEntityId) in candidates)
        {
            if (towingIds.Contains(shipId)) continue;
            if (towedIds.Contains(shipId)) continue;

            var cls = ResolveEntity(world, NormalizeLongId(classEntityId));
            if (cls is null || !cls.Has<ShipClassStats>()) continue;
            var stats = cls.Get<ShipClassStats>();
            if (!stats.HasTractorBeam) continue;
            if (!(stats.TotalEnginePower > bestThrust)) continue;

            bestThrust = stats.TotalEnginePower;
            best = shipId;
        }

        return best;
    }

    /// <summary>
    /// A ship cannot tow itself, and the target must be neither towed nor towing, which keeps links
    /// from forming chains.
    /// </summary>
    public static bool EstablishLink(IWorld world, EntityId tugId, EntityId targetShipId)
    {
        if (tugId == targetShipId) return false;
        if (!CanEstablishLink(world, tugId)) return false;
        if (IsBeingTowed(world, targetShipId)) return false;
        if (IsTowing(world, targetShipId)) return false;

        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null) return false;
        tugEntity.Set(new ShipTractorLink
        {
            TowedShipId = targetShipId,
            TowedShipyardId = EntityId.Invalid,
            TargetIsShipyard = false,
        });
        return true;
    }

    /// <summary>
    /// Only removes the component and leaves any shipyard's ParentShipId untouched;
    /// ReleaseShipyardLink also resets that field.
    /// </summary>
    public static void ReleaseLink(IWorld world, EntityId tugId)
    {
        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null) return;
        if (!tugEntity.Has<ShipTractorLink>()) return;
        tugEntity.Remove<ShipTractorLink>();
    }

    public static bool EstablishShipyardLink(IWorld world, EntityId tugId, EntityId shipyardId)
    {
        if (!CanEstablishLink(world, tugId)) return false;

        var syEntity = ResolveEntity(world, shipyardId);
        if (syEntity is null || !syEntity.Has<ShipyardComponent>()) return false;

        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null) return false;
        tugEntity.Set(new ShipTractorLink
        {
            TowedShipId = EntityId.Invalid,
            TowedShipyardId = shipyardId,
            TargetIsShipyard = true,
        });

        // Records the tug on the shipyard, and ReleaseShipyardLink clears it again.
        syEntity.Get<ShipyardComponent>().ParentShipId = tugId;
        return true;
    }

    /// <summary>
    /// Works for either kind of link: the shipyard's parent is cleared only when the link targets a
    /// shipyard, and the component is removed in both cases.
    /// </summary>
    public static void ReleaseShipyardLink(IWorld world, EntityId tugId)
    {
        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null) return;
        if (!tugEntity.Has<ShipTractorLink>()) return;

        var link = tugEntity.Get<ShipTractorLink>();
        if (link.TargetIsShipyard)
        {
            var syEntity = ResolveEntity(world, link.TowedShipyardId);
            if (syEntity is not null && syEntity.Has<ShipyardComponent>())
                syEntity.Get<ShipyardComponent>().ParentShipId = EntityId.Invalid;
        }

        tugEntity.Remove<ShipTractorLink>();
    }

    public static ShipTractorLink? GetLink(IWorld world, EntityId tugId)
    {
        var tugEntity = ResolveEntity(world, tugId);
        if (tugEntity is null || !tugEntity.Has<ShipTractorLink>()) return null;
        return tugEntity.Get<ShipTractorLink>();
    }

    /// <summary>
    /// Fills towedShipIds with the raw Id of each towed ship (shipyards are left out) and maps each
    /// tug's raw Id to the mass it tows, which is the shipyard Capacity or the towed ship's class
    /// TotalSize.
    /// </summary>
    public static void BuildTowingState(IWorld world, out HashSet<long> towedShipIds, out Dictionary<long, double> tugTowedMass)
    {
        towedShipIds = new HashSet<long>();
        tugTowedMass = new Dictionary<long, double>();

        // C# lambdas cannot capture out parameters, so the lambda writes through these locals,
        // which refer to the same collections.
        var localTowed = towedShipIds;
        var localMass = tugTowedMass;
        world.ForEach<ShipTractorLink>((tugId, ref link) =>
        {
            double towedMass = 0;
            if (link.TargetIsShipyard)
            {
                var syEntity = ResolveEntity(world, link.TowedShipyardId);
                if (syEntity is not null && syEntity.Has<ShipyardComponent>())
                    towedMass = syEntity.Get<ShipyardComponent>().Capacity;
            }
            else
            {
                localTowed.Add(link.TowedShipId.Id);
                towedMass = ResolveShipMass(world, link.TowedShipId);
            }
            // Any target that cannot be resolved leaves the mass at 0, but the tug still gets an
            // entry.
            localMass[tugId.Id] = towedMass;
        });
    }

    /// <summary>
    /// Reads TotalSize from the ShipClass component on the class entity, not from ShipClassStats,
    /// and returns 0 if any step is missing.
    /// </summary>
    public static double ResolveShipMass(IWorld world, EntityId shipId)
    {
        var shipEntity = ResolveEntity(world, shipId);
        if (shipEntity is null || !shipEntity.Has<ShipClassRef>()) return 0;
        var cls = ResolveEntity(world, NormalizeLongId(shipEntity.Get<ShipClassRef>().ClassEntityId));
        if (cls is null || !cls.Has<ShipClass>()) return 0;
        return cls.Get<ShipClass>().TotalSize;
    }

    /// <summary>
    /// Drops the generation by rebuilding the id with generation 0, and returns null for Invalid or
    /// a non-positive Id without asking the world.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        var canonical = entityId == EntityId.Invalid || entityId.Id <= 0 ? EntityId.Invalid : new EntityId(entityId.Id, 0);
        if (canonical == EntityId.Invalid) return null;
        return world.GetEntity(canonical);
    }

    /// <summary>
    /// Turns a stored long class reference into an id with generation 0, and any value of 0 or
    /// below becomes EntityId.Invalid.
    /// </summary>
    private static EntityId NormalizeLongId(long raw)
    {
        return raw > 0 ? new EntityId((int)raw, 0) : EntityId.Invalid;
    }
}
