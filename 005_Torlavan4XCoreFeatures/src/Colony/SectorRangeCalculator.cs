/*
 * Finds the star systems within a given number of jump links of a headquarters system.
 * BuildAdjacency turns every jump point into an undirected edge between its two systems.
 * ComputeDistances runs a breadth-first search over that map from the headquarters and stops at
 * the radius. ComputeBfs chains the two and returns the ids that were reached.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Colony;

internal static class SectorRangeCalculator
{
    public static List<long> ComputeBfs(
        IWorld world,
        long hqSystemEntityId,
        int radius)
    {
        var adjacency = BuildAdjacency(world);
        var distances = ComputeDistances(adjacency, hqSystemEntityId, radius);

        // The result includes the headquarters itself, and the order of ids follows dictionary
        // enumeration.
        return new List<long>(distances.Keys);
    }

    public static int ComputeRadius(int level)
        => Features.Industry.AdminLevelCalculator.ComputeRadius(level);

    internal static Dictionary<long, List<long>> BuildAdjacency(
        IWorld world)
    {
        // Sets remove duplicate edges when several jump points link the same pair of systems.
        var adjacency = new Dictionary<long, HashSet<long>>();

        world.ForEach((EntityId jpId, ref JumpPointComponent jumpPoint) =>
        {
            // Jump points missing either end are ignored instead of creating an edge to a
            // non-positive id.
            if (jumpPoint.SystemEntityId <= 0)
                return;

            if (jumpPoint.LinkedSystemEntityId <= 0)
                return;

            if (!adjacency.TryGetValue(jumpPoint.SystemEntityId, out var fromNeighbours))
            {
                fromNeighbours = new HashSet<long>();
                adjacency[jumpPoint.SystemEntityId] = fromNeighbours;
            }

            fromNeighbours.Add(jumpPoint.LinkedSystemEntityId);

            if (!adjacency.TryGetValue(jumpPoint.LinkedSystemEntityId, out var toNeighbours))
            {
                toNeighbours = new HashSet<long>();
                adjacency[jumpPoint.LinkedSystemEntityId] = toNeighbours;
            }

            toNeighbours.Add(jumpPoint.SystemEntityId);
        });

        var result = new Dictionary<long, List<long>>(adjacency.Count);

        foreach (var pair in adjacency)
            result[pair.Key] = new List<long>(pair.Value);

        return result;
    }

    internal static Dictionary<long, int> ComputeDistances(
        IReadOnlyDictionary<long, List<long>> adjacency,
        long hqSystemEntityId,
        int radius)
    {
        var distances = new Dictionary<long, int>();

        // A non-positive headquarters id returns an empty map.
        if (hqSystemEntityId <= 0)
            return distances;

        var queue = new Queue<long>();

        distances[hqSystemEntityId] = 0;
        queue.Enqueue(hqSystemEntityId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            var distance = distances[current];

            // Systems at the radius are kept but not expanded. In a chain A-B-C-D with radius 2,
            // A, B and C get distances 0, 1 and 2, and D is never reached; a radius of 0 or less
            // yields only the headquarters.
            if (distance >= radius)
                continue;

            if (!adjacency.TryGetValue(current, out var connections))
                continue;

            for (var i = 0; i < connections.Count; i++)
            {
                var next = connections[i];

                // A system's first recorded distance is its shortest hop count, because the queue
                // processes systems in order of distance.
                if (distances.ContainsKey(next))
                    continue;

                distances[next] = distance + 1;

                queue.Enqueue(next);
            }
        }

        return distances;
    }
}
