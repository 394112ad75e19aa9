/*
 * Estimates the cost of refitting from one class design to another and of retooling a shipyard for
 * a new class, leaving the final arithmetic to ShipyardRefitCost and ShipyardRetoolCost. The refit
 * figure matches the two classes' component lists as multisets and charges only for components the
 * target adds. It also adds a synthetic entry when the target carries more armour. The retool
 * figure reuses the refit cost from the shipyard's tooled class and is capped by the new class's
 * build cost and a hull figure derived from its size. Classes that cannot be resolved contribute
 * zero instead of failing.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Shipyard.Calculations;

internal static class ShipyardRefitAnalysis
{
    internal static double ComputeRetoolCost(IWorld world, ref Shipyard.Components.Shipyard shipyard, EntityId retoolClassId, double shipyardOps)
    {
        // No tooled class means no retool cost, and no refit comparison is made.
        if (shipyard.TooledClassId == EntityId.Invalid)
        {
            return 0;
        }

        if (!TryGetClassEntity(world, retoolClassId, out IEntityRef? classEntity, out ShipClass shipClass)
            || classEntity == null)
        {
            return 0;
        }

        // Missing stats arrive as a zero build cost, so the hull figure alone sets the retool cap.
        ShipClassStats classStats = classEntity.Has<ShipClassStats>()
            ? classEntity.Get<ShipClassStats>()
            : default;
        double refitCost = ComputeRefitCost(world, shipyard.TooledClassId, retoolClassId);
        // Hull figure is TotalSize × 50 rounded half away from zero, e.g. 12.37 gives 618.5 and
        // then 619.
        return ShipyardRetoolCost.Compute(ref shipyard, shipyardOps, refitCost, classStats.TotalBuildCost, (int)Math.Round(shipClass.TotalSize * 50, MidpointRounding.AwayFromZero));
    }

    internal static double ComputeRefitCost(IWorld world, EntityId originalClassId, EntityId targetClassId)
    {
        if (!TryGetClassEntity(world, originalClassId, out _, out ShipClass originalClass)
            || !TryGetClassEntity(world, targetClassId, out _, out ShipClass targetClass))
        {
            return 0;
        }

        List<ComponentDiff> diffs = BuildComponentDiffs(world, originalClassId, targetClassId);
        return ShipyardRefitCost.Compute(diffs, originalClass.TotalSize, targetClass.TotalSize, GetClassTotalBuildCost(world, targetClassId));
    }

    internal static double GetClassTotalBuildCost(IWorld world, EntityId classId)
    {
        IEntityRef? classEntity = world.GetEntity(classId);
        return classEntity?.Has<ShipClassStats>() ?? false
            ? classEntity.Get<ShipClassStats>().TotalBuildCost
            : 0;
    }

    internal static bool TryGetClassEntity(IWorld world, EntityId classId, out IEntityRef? classEntity, out ShipClass shipClass)
    {
        // Rejects the invalid id and negative ids before touching the world. On every false return
        // the out values are null and default.
        if (classId == EntityId.Invalid || classId.Id < 0)
        {
            classEntity = null;
            shipClass = default;
            return false;
        }

        classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            shipClass = default;
            return false;
        }

        shipClass = classEntity.Get<ShipClass>();
        return true;
    }

    private static List<ComponentDiff> BuildComponentDiffs(IWorld world, EntityId originalClassId, EntityId targetClassId)
    {
        var originalComponents = ClassDesign.Data.ClassComponentRegistry.GetClassComponentDesigns(world, originalClassId);
        var targetComponents = ClassDesign.Data.ClassComponentRegistry.GetClassComponentDesigns(world, targetClassId);
        // Pool of original counts keyed by GetComponentMatchKey. Designs with identical type,
        // category, stats and development cost count as the same part even under different entity
        // ids.
        var remainingCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        for (int i = 0; i < originalComponents.Count; i++)
        {
            (EntityId _, ComponentDesign design, int count) = originalComponents[i];
            string key = GetComponentMatchKey(design);
            remainingCounts.TryGetValue(key, out int existingCount);
            remainingCounts[key] = existingCount + count;
        }

        var diffs = new List<ComponentDiff>(targetComponents.Count);
        for (int i = 0; i < targetComponents.Count; i++)
        {
            (EntityId _, ComponentDesign design, int count) = targetComponents[i];
            string key = GetComponentMatchKey(design);
            // Suppose the original has 3 of a key. A target with 5 matches 3 and is charged for 2,
            // while a target with 2 adds nothing. Components the target drops are never charged,
            // and later target entries with the same key see only what remains.
            remainingCounts.TryGetValue(key, out int matchedCount);

            int matched = Math.Min(matchedCount, count);
            if (matched > 0)
            {
                remainingCounts[key] = matchedCount - matched;
            }

            int added = count - matched;
            if (added > 0)
            {
                diffs.Add(new ComponentDiff(added, GetComponentBuildCost(design)));
            }
        }

        AddSyntheticArmourDiff(world, originalClassId, targetClassId, diffs);
        return diffs;
    }

    private static void AddSyntheticArmourDiff(IWorld world, EntityId originalClassId, EntityId targetClassId, List<ComponentDiff> diffs)
    {
        if (!TryGetClassEntity(world, originalClassId, out _, out ShipClass originalClass)
            || !TryGetClassEntity(world, targetClassId, out _, out ShipClass targetClass))
        {
            return;
        }

        double originalArmourSize = GetSyntheticArmourBuildCost(world, originalClassId, originalClass);
        double targetArmourSize = GetSyntheticArmourBuildCost(world, targetClassId, targetClass);
        // Only growth is charged: the increase becomes one diff of amount 1 whose build cost
        // equals that increase. Equal or thinner armour adds nothing.
        double deltaArmourCost = targetArmourSize - originalArmourSize;

        if (deltaArmourCost <= 0)
        {
            return;
        }

        diffs.Add(new ComponentDiff(1, deltaArmourCost));
    }

    private static double GetSyntheticArmourBuildCost(IWorld world, EntityId classId, ShipClass shipClass)
    {
        if (shipClass.NoArmour || shipClass.ArmourThickness <= 0 || shipClass.TotalSize <= 0)
        {
            return 0;
        }

        double componentBaseSize = GetClassComponentTotalSize(world, classId);
        if (componentBaseSize <= 0)
        {
            return 0;
        }

        // When the class total exceeds its non-armour component size, the remainder is taken as
        // armour. Only otherwise is armour estimated from thickness.
        double armourSize = shipClass.TotalSize - componentBaseSize;
        if (armourSize > 0)
        {
            return armourSize;
        }

        return ComputeArmourSize(componentBaseSize, shipClass.ArmourThickness);
    }

    private static double GetClassComponentTotalSize(IWorld world, EntityId classId)
    {
        double total = 0;
        var components = ClassDesign.Data.ClassComponentRegistry.GetClassComponentDesigns(world, classId);
        for (int i = 0; i < components.Count; i++)
        {
            (EntityId _, ComponentDesign design, int count) = components[i];
            var stats = ClassDesign.Calculations.ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());

            // Values above 0.5 mark armour components, which are left out of the base size.
            if (GetStat(stats, "is_armour") > 0.5)
            {
                continue;
            }

            double size = GetStat(stats, "size_hs");
            if (size <= 0 || count <= 0)
            {
                continue;
            }

            total += size * count;
        }

        return total;
    }

    private static double ComputeArmourSize(double baseComponentSize, double armourThickness)
    {
        if (baseComponentSize <= 0 || armourThickness <= 0)
        {
            return 0;
        }

        double armourSize = 0;
        double prev = baseComponentSize;

        // Each step sets armour to a quarter of component-plus-armour size times thickness. With
        // base 100 and thickness 1 this gives 25, 31.25, 32.81, 33.20, 33.30, 33.33, and it stops
        // after seven steps once the total moves less than 0.01. At thickness 4 or more the values
        // keep growing and the 10-step cap ends the loop.
        for (int i = 0; i < 10; i++)
        {
            armourSize = (baseComponentSize + armourSize) / 4.0 * armourThickness;
            double next = baseComponentSize + armourSize;

            double delta = System.Math.Abs(next - prev);
            prev = next;

            if (delta < 0.01)
            {
                break;
            }
        }

        return armourSize;
    }

    private static double GetComponentBuildCost(ComponentDesign design)
    {
        string statsJson = design.StatsJson.ToString();
        if (!string.IsNullOrWhiteSpace(statsJson))
        {
            using JsonDocument doc = JsonDocument.Parse(statsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("cost", out JsonElement costElement)
                && costElement.TryGetDouble(out double cost))
            {
                return cost;
            }
        }

        return design.DevelopmentCost;
    }

    /// <summary>
    /// A missing stat reads as 0.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key)
        => stats.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// Development cost is formatted round-trip with the invariant culture so the key is exact and
    /// does not depend on the current culture.
    /// </summary>
    private static string GetComponentMatchKey(ComponentDesign design)
        => $"{design.ComponentType}|{design.CategoryId}|{design.StatsJson}|{design.DevelopmentCost.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
}
