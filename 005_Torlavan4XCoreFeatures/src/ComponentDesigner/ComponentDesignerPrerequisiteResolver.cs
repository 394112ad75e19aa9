/*
 * Builds the technology choices for a designer dropdown. Candidate techs come from
 * TechnologyRegistry, by tech type id when one is given and by category handle otherwise. They are
 * kept only if the given prerequisite tech appears somewhere in their prerequisite chain. Each
 * kept tech is tagged Researched, Available or Locked against the unlocked set. The chain test is
 * a depth-first walk over each tech's two prerequisite slots, with a visited set shared across the
 * walk.
 */
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner;

internal static class ComponentDesignerPrerequisiteResolver
{
    internal static List<TechOption> GetOptionsForDropdown(
        IGameRegistry registry,
        int sourceTechTypeHandle,
        int sourceTechTypeId,
        int? prerequisiteTechHandle,
        bool showNextTech,
        HashSet<int> unlockedTechHandles,
        bool sortAscending)
    {
        int[] candidateTechHandles;
        // A type id of 0 or below means none was given, so the category handle is used instead.
        if (sourceTechTypeId > 0)
        {
            candidateTechHandles = TechnologyRegistry.GetTechsByTechTypeId(registry, sourceTechTypeId);
        }
        else
        {
            candidateTechHandles = TechnologyRegistry.GetTechsByCategory(registry, sourceTechTypeHandle);
        }
        // Returns an empty list when the registry has no candidate techs.
        if (candidateTechHandles.Length == 0) return new List<TechOption>();

        var options = new List<TechOption>();
        var nextTechAssigned = false;

        foreach (var techHandle in candidateTechHandles)
        {
            var techName = TechnologyRegistry.GetTechName(registry, techHandle);
            // A null or negative prerequisite handle turns the chain filter off, so every
            // candidate is kept.
            if (!prerequisiteTechHandle.HasValue || prerequisiteTechHandle.Value < 0
                || HasPrerequisiteInChain(registry, techHandle, prerequisiteTechHandle.Value))
            {
                var state = DetermineTechState(techHandle, unlockedTechHandles, registry);
                var highlight = false;
                // Only the first Available tech in registry order is highlighted. The sort happens
                // afterwards, so the highlighted entry need not end up first in the list.
                if (showNextTech && !nextTechAssigned && state == TechState.Available)
                {
                    highlight = true;
                    nextTechAssigned = true;
                }
                options.Add(new TechOption(techHandle, techName, state, highlight));
            }
        }

        // Sort options by development cost
        options.Sort(delegate (TechOption a, TechOption b)
        {
            // Costs are looked up inside the comparer, so the registry is queried again for every
            // comparison the sort makes.
            var costA = TechnologyRegistry.GetTechDevelopCost(registry, a.TechHandle);
            var costB = TechnologyRegistry.GetTechDevelopCost(registry, b.TechHandle);
            if (!sortAscending)
            {
                return costA.CompareTo(costB);
            }
            return costB.CompareTo(costA);
        });

        return options;
    }

    internal static TechState DetermineTechState(int techHandle, HashSet<int> unlockedHandles, IGameRegistry registry)
    {
        // Being unlocked wins over the prerequisite check, so an unlocked tech is always
        // Researched.
        if (unlockedHandles.Contains(techHandle))
        {
            return TechState.Researched;
        }

        if (TechnologyRegistry.ArePrerequisitesSatisfied(registry, techHandle, unlockedHandles))
        {
            return TechState.Available;
        }

        return TechState.Locked;
    }

    private static bool HasPrerequisiteInChain(IGameRegistry registry, int techHandle, int prerequisiteHandle)
    {
        // A negative handle means "no tech", so the search fails at once.
        if (techHandle < 0 || prerequisiteHandle < 0)
        {
            return false;
        }

        var visited = new HashSet<int>();
        return WalkPrerequisiteChain(registry, techHandle, prerequisiteHandle, visited);
    }

    private static bool WalkPrerequisiteChain(IGameRegistry registry, int currentHandle, int targetHandle, HashSet<int> visited)
    {
        if (currentHandle < 0)
        {
            return false;
        }

        // Add returns false for a handle already seen. This stops endless loops on cyclic data and
        // skips shared ancestors reached by a second path.
        if (!visited.Add(currentHandle))
        {
            return false;
        }

        var p1 = TechnologyRegistry.GetPrerequisite1Handle(registry, currentHandle);
        var p2 = TechnologyRegistry.GetPrerequisite2Handle(registry, currentHandle);

        // Both direct prerequisites are checked before recursing. For example, if tech A needs B
        // and C, and C needs target T, the walk first searches B's whole chain, then finds T as
        // C's first prerequisite.
        if (p1 == targetHandle || p2 == targetHandle)
        {
            return true;
        }

        if (p1 >= 0 && WalkPrerequisiteChain(registry, p1, targetHandle, visited))
        {
            return true;
        }

        if (p2 >= 0 && WalkPrerequisiteChain(registry, p2, targetHandle, visited))
        {
            return true;
        }

        return false;
    }

    internal sealed record TechOption(int TechHandle, string TechName, TechState State, bool Highlight);
}
