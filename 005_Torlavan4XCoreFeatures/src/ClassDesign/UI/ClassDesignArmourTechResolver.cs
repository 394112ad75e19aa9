/*
 * Finds the armour technology a class design should use and returns its display name,
 * armour-per-HS value and tech id. Resolve scans every tech of the armour tech type, keeps those
 * the race has unlocked, and picks the one with the highest value in additional-info field 1.
 * ResolveById instead looks up one tech by its id. Both use the same name fallback: tech name,
 * then component name, then a fixed label.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

internal static class ClassDesignArmourTechResolver
{
    internal const int ArmourTechTypeId = 84;

    internal readonly record struct ArmourTechInfo(string Name, double ArmourPerHS, string TechId);

    internal static ArmourTechInfo? Resolve(IFeatureContext context, EntityId raceId = default)
        => Resolve(context.World, context.Registry, raceId);

    internal static ArmourTechInfo? Resolve(IWorld world, IGameRegistry? registry, EntityId raceId = default)
    {
        if (registry == null)
            return null;

        HashSet<int> unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(
            world,
            registry,
            (int)raceId.Id);

        int[] armourTechs = TechnologyRegistry.GetTechsByTechTypeId(registry, ArmourTechTypeId);
        int bestTech = -1;
        double bestArmour = 0.0;

        foreach (int techHandle in armourTechs)
        {
            // An empty unlocked set lets every armour tech compete, so with no unlock data the
            // strongest tech in the registry wins.
            if (unlocked.Count > 0 && !unlocked.Contains(techHandle))
                continue;

            double armour = TechnologyRegistry.GetAdditionalInfo(registry, techHandle, 1);
            // The strict comparison keeps the first of tied techs, so for values 1.0, 2.0, 2.0 the
            // second tech is chosen.
            if (armour > bestArmour)
            {
                bestArmour = armour;
                bestTech = techHandle;
            }
        }

        if (bestTech < 0 || bestArmour <= 0.0)
            return null;

        string name = TechnologyRegistry.GetTechName(registry, bestTech);
        if (string.IsNullOrWhiteSpace(name))
            name = TechnologyRegistry.GetTechComponentName(registry, bestTech);
        if (string.IsNullOrWhiteSpace(name))
            name = bestArmour <= 1.0 ? "Conventional Steel" : "Armour";

        return new ArmourTechInfo(name, bestArmour, TechnologyRegistry.GetTechId(registry, bestTech));
    }

    internal static ArmourTechInfo? ResolveById(IGameRegistry registry, string techId)
    {
        if (registry == null || string.IsNullOrWhiteSpace(techId))
            return null;

        int techHandle = TechnologyRegistry.GetTechHandle(registry, techId);
        if (techHandle < 0)
            return null;

        double armour = TechnologyRegistry.GetAdditionalInfo(registry, techHandle, 1);
        // Unlike Resolve, a missing or non-positive value does not reject the tech. It is treated
        // as 1.0, which also selects the "Conventional Steel" fallback name.
        if (armour <= 0.0)
            armour = 1.0;

        string name = TechnologyRegistry.GetTechName(registry, techHandle);
        if (string.IsNullOrWhiteSpace(name))
            name = TechnologyRegistry.GetTechComponentName(registry, techHandle);
        if (string.IsNullOrWhiteSpace(name))
            name = armour <= 1.0 ? "Conventional Steel" : "Armour";

        return new ArmourTechInfo(name, armour, techId);
    }
}
