/*
 * Helpers shared by the class-design feature: they read per-connection session state, find the
 * selected ship class and refuse edits to locked ones, seed a new class with basic-system
 * component designs found by category and name, register user-made hull descriptions, and pick
 * naming themes with fallbacks. Most methods take the feature context and a connection id, and the
 * selected class or hull comes from ClassDesignUiFeature's session state rather than from
 * arguments. Component removal parses each design's stats JSON so callers can filter on stat
 * values, with GetStat reading missing keys as zero.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ClassDesign;

internal static class ClassDesignFeatureSupport
{
    /// <summary>
    /// Looks up the bridge, engineering, quarters and fuel storage designs, then adds each to the
    /// class; a design that is not found comes back as EntityId.Invalid and is skipped, so a class
    /// can end up with fewer than four components.
    /// </summary>
    internal static void AddDefaultComponents(IFeatureContext context, EntityId classId)
    {
        EntityId bridge = FindBasicSystemDesign(context, "Bridge");
        EntityId engineering = FindBasicSystemDesign(context, "Engineering Section");
        EntityId quarters = FindBasicSystemDesign(context, "Crew Quarters");
        // Fuel storage goes through its own resolver, which prefers the large variant when its
        // technology is unlocked.
        EntityId fuelStorage = ResolveDefaultFuelStorageDesign(context);

        AddDesignIfPresent(context, classId, bridge);
        AddDesignIfPresent(context, classId, engineering);
        AddDesignIfPresent(context, classId, quarters);
        AddDesignIfPresent(context, classId, fuelStorage);
    }

    internal static void CreateNewHull(IFeatureContext context, string connectionId, string description, string abbreviation)
    {
        // Both inputs are trimmed first so whitespace-only text counts as empty; if either is
        // empty nothing is created and the session is left untouched.
        description = description.Trim();
        abbreviation = abbreviation.Trim();
        if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(abbreviation))
            return;

        IEnumerable<HullDescription> existingHulls = context.Registry.Get<HullDescription>().GetAll();
        // The new id is one more than the largest existing HullDescriptionId, starting at 1: with
        // hulls 1, 2 and 7 it becomes 8, and gaps are not reused.
        int nextHullId = 1;
        foreach (HullDescription hull in existingHulls)
        {
            if (hull.HullDescriptionId >= nextHullId)
                nextHullId = hull.HullDescriptionId + 1;
        }

        // The registry key is built from the numeric id, so it is unique whenever the scan above
        // yields an unused id.
        context.Registry.Get<HullDescription>().Add(new HullDescription
        {
            Id = $"User:Hull_{nextHullId}",
            HullDescriptionId = nextHullId,
            Description = description,
            HullAbbr = abbreviation
        });
        // Cached hull lookups are invalidated after the add so later reads through
        // HullDescriptionRegistry see the new hull.
        HullDescriptionRegistry.InvalidateCaches();

        ClassDesignSessionState sessionState = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
        // The new hull becomes the session's selection even when no class is selected.
        sessionState.SelectedHullId = nextHullId;

        if (TryGetSelectedClass(context, connectionId, out EntityId classId, out ShipClass shipClass))
        {
            IEntityRef? classEntity = context.World.GetEntity(classId);
            if (classEntity is not null)
            {
                shipClass.HullDescriptionId = nextHullId;
                // The modified class value is stored back on the entity before the class is
                // recalculated, so the recalculation sees the new hull.
                classEntity.Set(shipClass);
                ClassDesignUiController.RecalculateClass(context, classId);
            }
        }
    }

    /// <summary>
    /// Resets the new-hull modal to closed, first step, and empty name and input, so the next
    /// opening starts fresh.
    /// </summary>
    internal static void ClearNewHullState(string connectionId)
    {
        ClassDesignSessionState session = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
        session.NewHullModalOpen = false;
        session.NewHullModalStep = 1;
        session.NewHullName = string.Empty;
        session.NewHullInput = string.Empty;
    }

    /// <summary>
    /// Picks a class-name theme and a ship-name theme, starting from the handles found on
    /// DefaultNamingPolicyComponent entities and replacing either with a fallback when it is
    /// missing or unusable; -1 means no theme was found. The third value returned is always 1.0.
    /// </summary>
    internal static (int ClassThemeHandle, int ShipNameThemeHandle, double ShipNameNumberGap) ResolveRaceDefaults(IFeatureContext context)
    {
        int classThemeHandle = -1;
        int shipNameThemeHandle = -1;

        // Each handle is taken from the first policy that has a non-negative value for it, so the
        // two handles may come from different policies and iteration order decides which policy
        // wins.
        context.World.ForEach((EntityId _, ref DefaultNamingPolicyComponent policy) =>
        {
            if (classThemeHandle < 0 && policy.ShipClassThemeHandle >= 0)
                classThemeHandle = policy.ShipClassThemeHandle;
            if (shipNameThemeHandle < 0 && policy.ShipNameThemeHandle >= 0)
                shipNameThemeHandle = policy.ShipNameThemeHandle;
        });

        // The class theme must exist in the ShipClass category and hold at least one name;
        // otherwise a warning is logged and the first available theme with names is used.
        if (classThemeHandle < 0
            || !ClassDesignUiFeature.Naming.ThemeExists(context.Registry, classThemeHandle, NamingThemeCategory.ShipClass)
            || NamingThemeRegistry.GetThemeNames(context.Registry, classThemeHandle).Length == 0)
        {
            context.Logger.Warn("ClassDesign",
                $"Class theme fallback triggered: handle={classThemeHandle}, " +
                $"exists={classThemeHandle >= 0 && ClassDesignUiFeature.Naming.ThemeExists(context.Registry, classThemeHandle, NamingThemeCategory.ShipClass)}, " +
                $"names={(classThemeHandle >= 0 ? NamingThemeRegistry.GetThemeNames(context.Registry, classThemeHandle).Length : 0)}");
            System.Collections.Generic.List<ClassNamingThemeOption> availableClassThemes = ClassDesignUiFeature.Naming.GetAvailableThemes(context.Registry);
            // Reset so that, if no available theme has names, the result is -1 instead of the
            // rejected handle.
            classThemeHandle = -1;
            for (int i = 0; i < availableClassThemes.Count; i++)
            {
                if (NamingThemeRegistry.GetThemeNames(context.Registry, availableClassThemes[i].Handle).Length > 0)
                {
                    classThemeHandle = availableClassThemes[i].Handle;
                    break;
                }
            }
        }

        // The ship-name handle is checked against the ShipName category here, as is the fallback
        // search below.
        if (shipNameThemeHandle < 0 || !ClassDesignUiFeature.Naming.ThemeExists(context.Registry, shipNameThemeHandle, NamingThemeCategory.ShipName))
        {
            // Unlike the class theme, the ship-name theme is not checked for names: the named
            // preferred theme wins whenever its handle resolves, and only otherwise is the
            // category searched for the first theme with names, leaving -1 if none has any.
            int preferred = NamingThemeRegistry.GetThemeHandle(context.Registry, "Core:Name_Plus_Number");
            if (preferred >= 0)
            {
                shipNameThemeHandle = preferred;
            }
            else
            {
                int[] shipNameThemes = NamingThemeRegistry.GetThemesByCategory(context.Registry, NamingThemeCategory.ShipName);
                shipNameThemeHandle = -1;
                for (int i = 0; i < shipNameThemes.Length; i++)
                {
                    if (NamingThemeRegistry.GetThemeNames(context.Registry, shipNameThemes[i]).Length > 0)
                    {
                        shipNameThemeHandle = shipNameThemes[i];
                        break;
                    }
                }
            }
        }

        return (classThemeHandle, shipNameThemeHandle, 1.0);
    }

    internal static ClassNamingService ResolveNamingService(CommandContext ctx)
    {
        // Prefers a ClassNamingService registered in the command's services and falls back to the
        // shared instance on ClassDesignUiFeature when none is registered.
        return (ctx.Services.GetService(typeof(ClassNamingService)) as ClassNamingService) ?? ClassDesignUiFeature.Naming;
    }

    /// <summary>
    /// Returns the session's hull when it is positive; otherwise the first hull in the registry's
    /// list, or 0 when there are no hulls. The fallback is not stored back in the session.
    /// </summary>
    internal static long ResolveSelectedHullId(IFeatureContext context, string connectionId)
    {
        long selectedHullId = ClassDesignUiFeature.GetOrCreateSessionState(connectionId).SelectedHullId;
        if (selectedHullId > 0)
            return selectedHullId;

        System.Collections.Generic.List<HullDescription> hulls = HullDescriptionRegistry.GetAll(context.Registry);
        return hulls.Count > 0 ? hulls[0].HullDescriptionId : 0;
    }

    internal static bool TryGetSelectedClass(IFeatureContext context, string connectionId, out EntityId classId, out ShipClass shipClass)
    {
        // A selected id with no entity, or an entity without a ShipClass, yields false with
        // classId set to EntityId.Invalid and shipClass left at default.
        classId = ClassDesignUiFeature.GetOrCreateSessionState(connectionId).SelectedClassId;
        shipClass = default;
        IEntityRef? classEntity = context.World.GetEntity(classId);
        if (classEntity is null || !classEntity.Has<ShipClass>())
        {
            classId = EntityId.Invalid;
            return false;
        }

        shipClass = classEntity.Get<ShipClass>();
        return true;
    }

    /// <summary>
    /// Same lookup as TryGetSelectedClass plus a refusal, with a logged warning, when the class is
    /// locked; on that path classId and shipClass still hold the found class.
    /// </summary>
    internal static bool TryGetEditableSelectedClass(IFeatureContext context, string connectionId, out EntityId classId, out ShipClass shipClass)
    {
        if (!TryGetSelectedClass(context, connectionId, out classId, out shipClass))
            return false;

        if (shipClass.Locked)
        {
            context.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only when the command has a player id, an IPlayerPersistence service is registered, and
    /// the loaded profile has the SpaceMaster role with its mode flag on. The profile load is
    /// waited on synchronously, and any exception during it yields false.
    /// </summary>
    internal static bool IsSpaceMasterModeActive(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return false;

        if (ctx.Services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;

        try
        {
            PlayerProfile? profile = persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            return profile is not null && profile.Roles.HasRole(PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the class's component designs, parses each design's stats JSON into a key-to-value
    /// map, and removes the instance when the predicate accepts those stats; removal is by design
    /// id and instance id, so only matching instances go.
    /// </summary>
    internal static void RemoveComponentsMatching(IWorld world, EntityId classId, Func<IReadOnlyDictionary<string, double>, bool> predicate)
    {
        foreach ((EntityId designEntityId, ComponentDesign design, int instanceId) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            if (!predicate(stats))
                continue;

            ClassComponentRegistry.RemoveComponent(world, classId, designEntityId.Id, instanceId);
        }
    }

    internal static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        // Missing keys read as 0.0, so a predicate can test stats a design does not define.
        return stats.TryGetValue(key, out double value) ? value : 0.0;
    }

    private static void AddDesignIfPresent(IFeatureContext context, EntityId classId, EntityId designId)
    {
        // Invalid ids are skipped so callers can pass lookup results straight through.
        if (designId == EntityId.Invalid)
            return;

        ClassComponentRegistry.AddComponent(context.World, classId, designId.Id, 1);
    }

    /// <summary>
    /// When the large fuel storage technology is unlocked and its basic-system design exists, that
    /// design is used; otherwise the plain Fuel Storage design, which may itself be
    /// EntityId.Invalid.
    /// </summary>
    private static EntityId ResolveDefaultFuelStorageDesign(IFeatureContext context)
    {
        if (IsTechnologyUnlocked(context, "tech.aurora_43529_fuel_storage_large"))
        {
            EntityId largeFuelStorage = FindBasicSystemDesign(context, "Fuel Storage - Large");
            if (largeFuelStorage != EntityId.Invalid)
                return largeFuelStorage;
        }

        return FindBasicSystemDesign(context, "Fuel Storage");
    }

    /// <summary>
    /// Scans ComponentDesign entities for the first whose category is Core:BasicSystems and whose
    /// name matches, both compared case-insensitively, and returns EntityId.Invalid when none
    /// matches. The callback cannot stop the scan, so once a match is found later entities are
    /// still visited but ignored.
    /// </summary>
    private static EntityId FindBasicSystemDesign(IFeatureContext context, string name)
    {
        EntityId found = EntityId.Invalid;
        context.World.ForEach((EntityId entityId, ref ComponentDesign design) =>
        {
            if (found != EntityId.Invalid)
                return;

            if (string.Equals(design.CategoryId.ToString(), "Core:BasicSystems", StringComparison.OrdinalIgnoreCase)
                && string.Equals(design.ComponentName.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                found = entityId;
            }
        });

        return found;
    }

    private static bool IsTechnologyUnlocked(IFeatureContext context, string techId)
    {
        // A tech id the registry cannot resolve counts as locked; otherwise the handle is looked
        // up in the unlocked set returned for the 0 passed as the last argument.
        int techHandle = TechnologyRegistry.GetTechHandle(context.Registry, techId);
        if (techHandle < 0)
            return false;

        return TechnologyUnlockState.GetPlayerViewUnlockedTechnologies(context.World, context.Registry, 0).Contains(techHandle);
    }
}
