/*
 * Answers two routing questions for a fleet: the fewest-hop route to one system, which can then be
 * turned into per-hop transit orders, and every system it could reach, ranked for display. Each
 * search first decides once, through FleetHasJumpCapability, whether the fleet may use
 * unstabilized jump points. It then asks SectorRangeCalculator for adjacency and lets
 * CanTraverseEdge filter every candidate edge. A caller wanting orders passes FindPath's list to
 * GenerateTransitOrders. Nothing is cached, so every call rebuilds adjacency and rescans
 * jump-point, ship and colony components.
 */
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Ship;

// Plain static class. Path-finding across the jump-point graph for
// multi-hop movement. Two modes:
//   FindPath       — BFS to one specific target (used to compute a chain of
//                    TransitOrders).
//   GetReachableSystems — BFS flood-fill from start, returns all connected
//                    systems annotated with colony count.
// Both modes gate edge-walking on jump capability: a fleet without jump
// capability can only walk jump points with JumpGateStrength >= 1000.
internal static class AutorouteService
{
    /// <summary>
    /// Returns the system ids from start to target inclusive. Returns null when either id is not
    /// positive or no walkable route exists. Because the search is breadth-first, the path found
    /// has the fewest hops.
    /// </summary>
    public static System.Collections.Generic.List<long>? FindPath(IWorld world, long startSystemId, long targetSystemId, EntityId fleetId = default)
    {
        if (startSystemId <= 0 || targetSystemId <= 0)
        {
            return null;
        }

        // One-element path; GenerateTransitOrders turns it into an empty order list.
        if (startSystemId == targetSystemId)
        {
            return new System.Collections.Generic.List<long> { startSystemId };
        }

        bool fleetCanJumpUnstabilized = FleetHasJumpCapability(world, fleetId);

        var adjacency = SectorRangeCalculator.BuildAdjacency(world);

        // Maps each discovered system to the system it was reached from. The start maps to itself
        // so the backtrack loop below has a fixed stopping point. A key being present also marks
        // the system as visited.
        var visited = new System.Collections.Generic.Dictionary<long, long>();
        var queue = new System.Collections.Generic.Queue<long>();
        queue.Enqueue(startSystemId);
        visited[startSystemId] = startSystemId;

        while (queue.Count > 0)
        {
            long current = queue.Dequeue();

            if (current == targetSystemId)
            {
                var path = new System.Collections.Generic.List<long>();
                // For a route 1 → 4 → 7, visited[7] is 4 and visited[4] is 1. The loop adds 7 and
                // 4, then 1 is appended and the reverse yields [1, 4, 7].
                long node = targetSystemId;
                while (node != startSystemId)
                {
                    path.Add(node);
                    node = visited[node];
                }

                path.Add(startSystemId);
                path.Reverse();
                return path;
            }

            // A system with no adjacency entry has no outgoing edges.
            if (!adjacency.TryGetValue(current, out var neighbours))
            {
                continue;
            }

            foreach (long neighbour in neighbours)
            {
                if (visited.ContainsKey(neighbour))
                {
                    continue;
                }

                // Blocked neighbours stay unvisited, so another route may still reach them.
                if (!CanTraverseEdge(world, current, neighbour, fleetCanJumpUnstabilized))
                {
                    continue;
                }

                visited[neighbour] = current;
                queue.Enqueue(neighbour);
            }
        }

        return null;
    }

    /// <summary>
    /// A path of n systems yields at most n - 1 orders, one per consecutive pair.
    /// </summary>
    public static System.Collections.Generic.List<TransitOrderData> GenerateTransitOrders(IWorld world, System.Collections.Generic.List<long> systemPath)
    {
        var orders = new System.Collections.Generic.List<TransitOrderData>();

        for (int i = 0; i < systemPath.Count - 1; i++)
        {
            long fromSystem = systemPath[i];
            long toSystem = systemPath[i + 1];

            EntityId? jumpPointId = FindJumpPoint(world, fromSystem, toSystem);
            // Generation stops at the first pair with no linking jump point and returns the orders
            // before the gap, so the result can be shorter than the path.
            if (!jumpPointId.HasValue)
            {
                break;
            }

            orders.Add(new TransitOrderData
            {
                JumpPointId = jumpPointId.Value,
                FromSystemId = fromSystem,
                ToSystemId = toSystem
            });
        }

        return orders;
    }

    /// <summary>
    /// Prefers a jump point located in fromSystem that links to toSystem. Only when none exists
    /// does it return one located in toSystem that links back. Within each direction the first
    /// match in ForEach order is kept, and null means the pair is not linked.
    /// </summary>
    internal static EntityId? FindJumpPoint(IWorld world, long fromSystem, long toSystem)
    {
        EntityId? found = null;
        EntityId? reverseFallback = null;

        world.ForEach<JumpPointComponent>((EntityId jpId, ref JumpPointComponent jp) =>
        {
            if (jp.SystemEntityId == fromSystem && jp.LinkedSystemEntityId == toSystem)
            {
                found ??= jpId;
            }
            else if (jp.SystemEntityId == toSystem && jp.LinkedSystemEntityId == fromSystem)
            {
                reverseFallback ??= jpId;
            }
        });

        return found ?? reverseFallback;
    }

    /// <summary>
    /// Unlike FindPath, the start id is not checked for being positive; a start with no adjacency
    /// entry yields an empty list.
    /// </summary>
    public static System.Collections.Generic.List<ReachableSystemEntry> GetReachableSystems(
        IWorld world,
        long startSystemId,
        EntityId fleetId = default)
    {
        var adjacency = SectorRangeCalculator.BuildAdjacency(world);
        bool fleetCanJumpUnstabilized = FleetHasJumpCapability(world, fleetId);

        var visited = new System.Collections.Generic.HashSet<long> { startSystemId };
        var queue = new System.Collections.Generic.Queue<long>();
        queue.Enqueue(startSystemId);

        while (queue.Count > 0)
        {
            long current = queue.Dequeue();

            if (!adjacency.TryGetValue(current, out var neighbours))
            {
                continue;
            }

            foreach (long neighbour in neighbours)
            {
                if (visited.Contains(neighbour))
                {
                    continue;
                }

                if (!CanTraverseEdge(world, current, neighbour, fleetCanJumpUnstabilized))
                {
                    continue;
                }

                visited.Add(neighbour);
                queue.Enqueue(neighbour);
            }
        }

        visited.Remove(startSystemId);

        var result = new System.Collections.Generic.List<ReachableSystemEntry>();
        foreach (long systemId in visited)
        {
            // Falls back to "System {id}" when the entity is missing or has no MetadataComponent.
            IEntityRef? systemEntity = world.GetEntity(new EntityId(systemId, 0));
            string name = systemEntity?.Has<MetadataComponent>() == true
                ? systemEntity.Get<MetadataComponent>().Name.ToString()
                : $"System {systemId}";

            // Every colony is scanned and resolved for each reachable system, so the work grows
            // with reachable systems times colonies.
            int colonyCount = 0;
            world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent _) =>
            {
                if (FleetFactory.ResolveSystemEntityId(world, colonyId).Id == systemId)
                {
                    colonyCount++;
                }
            });

            result.Add(new ReachableSystemEntry
            {
                SystemId = systemId,
                Name = name,
                ColonyCount = colonyCount
            });
        }

        // Most colonies first; ties are ordered by name, ignoring case.
        return result
            .OrderByDescending(r => r.ColonyCount)
            .ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both search loops call this for every unvisited neighbour, and each call scans all jump
    /// points.
    /// </summary>
    private static bool CanTraverseEdge(IWorld world, long fromSystem, long toSystem, bool fleetCanJumpUnstabilized)
    {
        // Find the JP between these two systems (either direction).
        JumpPointComponent? jpNullable = FindJumpPointComponent(world, fromSystem, toSystem);
        if (!jpNullable.HasValue)
        {
            return false;
        }

        var jp = jpNullable.Value;

        // A fully-stabilized JP (gate strength 1000) can always be walked,
        // regardless of fleet jump capability.
        if (jp.JumpGateStrength >= 1000)
        {
            return true;
        }

        // Below full stabilization the edge is open only if FleetHasJumpCapability found a
        // qualifying drive.
        return fleetCanJumpUnstabilized;
    }

    /// <summary>
    /// Returns the first jump point in ForEach order that joins the pair. When several link the
    /// same two systems, only that one's gate strength is checked.
    /// </summary>
    private static JumpPointComponent? FindJumpPointComponent(IWorld world, long fromSystem, long toSystem)
    {
        JumpPointComponent? found = null;

        world.ForEach<JumpPointComponent>((EntityId _, ref JumpPointComponent jp) =>
        {
            // After a match the callbacks return early, but ForEach still visits every jump point.
            if (found.HasValue)
            {
                return;
            }

            if ((jp.SystemEntityId == fromSystem && jp.LinkedSystemEntityId == toSystem)
                || (jp.SystemEntityId == toSystem && jp.LinkedSystemEntityId == fromSystem))
            {
                found = jp;
            }
        });

        return found;
    }

    // True if at least one ship of the fleet has a jump drive that covers its
    // own size and the largest ship of the fleet, with no transit block.
    // A commercial jump drive only counts when every ship in the fleet is
    // commercial.
    internal static bool FleetHasJumpCapability(IWorld world, EntityId fleetId)
    {
        // An invalid fleet id means no capability, so only fully stabilized jump points can be
        // walked.
        if (fleetId == EntityId.Invalid)
        {
            return false;
        }

        // Gather per-ship transit profiles for this fleet's ships.
        var profiles = new System.Collections.Generic.List<TransitShipProfile>();
        world.ForEach<ShipFleetRef>((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
            {
                return;
            }
            // Ships whose profile cannot be resolved are left out of both the size maximum and the
            // commercial check below.
            if (JumpTransitValidationService.TryResolveShipProfile(world, shipId, out TransitShipProfile profile))
            {
                profiles.Add(profile);
            }
        });

        if (profiles.Count == 0)
        {
            return false;
        }

        // Largest size and the all-commercial flag are gathered first because each drive is judged
        // against the whole fleet.
        double fleetMaxSize = 0;
        bool everyShipCommercial = true;
        foreach (TransitShipProfile p in profiles)
        {
            if (p.SizeTons > fleetMaxSize)
            {
                fleetMaxSize = p.SizeTons;
            }
            if (!p.IsCommercial)
            {
                everyShipCommercial = false;
            }
        }

        foreach (TransitShipProfile p in profiles)
        {
            if (!p.HasJumpDrive)
            {
                continue;
            }

            // Capacity check: the drive must cover the ship's own size.
            if (p.JumpDriveCapacity < p.SizeTons)
            {
                continue;
            }

            // Profile can't survive unstabilized traversal.
            if (p.TransitBlockDuration > 0)
            {
                continue;
            }
            // Take ships of 400 and 1200 tons: a ship carrying a 1500-ton drive qualifies, while a
            // 1000-ton drive is skipped even on the 400-ton ship.
            if (p.JumpDriveCapacity < fleetMaxSize)
            {
                continue;
            }

            // Commercial isolation: a commercial drive counts only for an
            // all-commercial fleet.
            if (p.CommercialJumpDrive && !everyShipCommercial)
            {
                continue;
            }

            // One qualifying drive is enough for the whole fleet.
            return true;
        }

        return false;
    }
}
