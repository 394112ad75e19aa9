using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Npc;

public static partial class NpcComponentAutoDesignService
{
    /// <summary>
    /// Order here sets the order in which designs are created; each entry yields at most one new
    /// design per call, and entries with no registered handle or calculator are skipped without
    /// error.
    /// </summary>
    private static readonly string[] AutoDesignCategories =
    [
        "Core:Engines",
        "Core:JumpEngines",
        "Core:PowerPlants",
        "Core:Lasers",
        "Core:PlasmaCarronade",
        "Core:ParticleBeam",
        "Core:Railgun",
        "Core:MesonCannon",
        "Core:GaussCannon",
        "Core:DirectFireControl",
        "Core:MissileFireControl",
        "Core:ActiveSensors",
        "Core:ThermalSensors",
        "Core:EMDetectionSensors",
        "Core:MissileLaunchers",
        "Core:Magazine",
        "Core:SurveySensors",
        "Core:SurveySensorsGrav",
        "Core:ShieldGenerators",
    ];

    /// <summary>
    /// Looked up case-insensitively; categories not listed here use their own id as the stored
    /// design category, so these three sensor kinds and two fire-control kinds are all stored under
    /// one shared category each.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Core:DirectFireControl"] = "Core:FireControl",
        ["Core:MissileFireControl"] = "Core:FireControl",
        ["Core:ActiveSensors"] = "Core:Sensors",
        ["Core:ThermalSensors"] = "Core:Sensors",
        ["Core:EMDetectionSensors"] = "Core:Sensors",
    };

    /// <summary>
    /// Creates auto-designs for components unlocked by any race.
    /// Uses the highest-cost single tech per source type from all unlocked techs.
    /// Returns count of new designs created.
    /// </summary>
    public static int EnsureBestComponents(IWorld world, IGameRegistry registry, int raceId = 0)
    {
        // One set serves every category, so the world is scanned only once per call rather than
        // once per category.
        HashSet<int> allUnlockedTechs = CollectAllUnlockedTechnologies(world, registry);
        if (allUnlockedTechs.Count == 0)
        {
            // With no unlocked techs no slot can resolve, so returning early just avoids the
            // category loop.
            return 0;
        }

        int created = 0;
        foreach (string categoryId in AutoDesignCategories)
        {
            // A negative handle means the category id is not registered, for example when a listed
            // category is absent from the loaded data.
            int categoryHandle = ResearchRegistry.GetCategoryHandle(registry, categoryId);
            if (categoryHandle < 0)
            {
                continue;
            }

            string calculationId = ResearchRegistry.GetCalculationId(registry, categoryHandle);
            // Both a non-blank calculation id and a registered calculator are needed; otherwise
            // Calculate below would have nothing to run.
            if (string.IsNullOrWhiteSpace(calculationId)
                || !ComponentCalculationRegistry.HasCalculator(calculationId))
            {
                continue;
            }

            // Tech types are positional: index i gives the tech type for calculation slot i, and 0
            // or a negative value means the slot is unused.
            int[] sourceTechTypes = ResearchRegistry.GetSourceTechTypes(registry, categoryHandle);
            Dictionary<string, VirtualDropdownDefinition> virtualDropdowns =
                ResearchRegistry.GetVirtualDropdowns(registry, categoryHandle);
            // The array holds tech handles, not counts: eight entries, with -1 where a slot is
            // unused, virtual or unresolved; null means no slot resolved at all.
            int[]? techCount = ResolveBestTechs(registry, sourceTechTypes, virtualDropdowns, allUnlockedTechs);
            if (techCount is null)
            {
                continue;
            }

            // Use a canonical umbrella category for aliased categories.
            string umbrellaCategory = CategoryAlias.TryGetValue(categoryId, out string? mapped)
                ? mapped
                : categoryId;

            // Compared against the umbrella category, so two aliased categories that resolve to
            // the same handle array count as one design, and the second is skipped.
            if (DesignWithTechHandlesExists(world, umbrellaCategory, techCount))
            {
                continue;
            }

            // Apply virtual dropdown defaults based on the resolved tech tier.
            Dictionary<int, double>? virtualDefaults = BuildVirtualDefaults(virtualDropdowns);

            var input = new CalculationInput(categoryId, techCount, 0, [], virtualDefaults);
            ComponentStats stats;
            double developmentCost;
            // Any exception from either calculation skips only this category; the loop goes on
            // with the next one and created is not incremented.
            try
            {
                stats = ComponentCalculationRegistry.Calculate(calculationId, input, registry);
                developmentCost = ComponentCalculationRegistry.CalculateDevelopmentCost(
                    calculationId, input, registry);
            }
            catch
            {
                continue;
            }

            // An empty stats result is treated as a failed calculation and produces no design.
            if (stats is null || stats.Count <= 0)
            {
                continue;
            }

            string designName = BuildDesignName(registry, sourceTechTypes, techCount, categoryId);
            // This is the only path that increments created, so the return value counts categories
            // that reached this line.
            CreateDesignEntity(world, registry, categoryHandle, umbrellaCategory, techCount, stats, developmentCost, designName);
            created++;
        }

        return created;
    }

    /// <summary>
    /// Returns one handle per slot, picked as the unlocked tech with the highest development cost
    /// for that slot's tech type. Example: candidates costing 500, 2000 and 2000, all unlocked,
    /// yield the first 2000 one because only a strictly higher cost replaces the current pick.
    /// </summary>
    private static int[]? ResolveBestTechs(
        IGameRegistry registry,
        int[] sourceTechTypes,
        Dictionary<string, VirtualDropdownDefinition>? virtualDropdowns,
        HashSet<int> unlocked)
    {
        // Eight slots are always filled, whatever the length of sourceTechTypes; every slot starts
        // at -1 so skipped slots read as unresolved.
        var best = new int[8];
        bool anyResolved = false;

        for (int slot = 0; slot < 8; slot++)
        {
            best[slot] = -1;
            if (slot >= sourceTechTypes.Length)
            {
                continue;
            }

            int techType = sourceTechTypes[slot];
            if (techType <= 0)
            {
                continue;
            }

            // Skip slots that have virtual dropdowns configured — they provide
            // their own defaults via virtualDefaults.
            if (virtualDropdowns is not null &&
                virtualDropdowns.ContainsKey(slot.ToString()))
            {
                continue;
            }

            int[] candidates = TechnologyRegistry.GetTechsByTechTypeId(registry, techType);
            if (candidates is null || candidates.Length == 0)
            {
                continue;
            }

            int bestHandle = -1;
            // Starting at -1 means a tech with a negative development cost can never be picked.
            int bestCost = -1;
            foreach (int handle in candidates)
            {
                if (!unlocked.Contains(handle))
                {
                    continue;
                }

                int cost = TechnologyRegistry.GetTechDevelopCost(registry, handle);
                if (cost > bestCost)
                {
                    bestCost = cost;
                    bestHandle = handle;
                }
            }

            if (bestHandle >= 0)
            {
                best[slot] = bestHandle;
                anyResolved = true;
            }
        }

        // Null rather than an all -1 array lets the caller skip the category outright.
        if (!anyResolved)
        {
            return null;
        }

        return best;
    }

    /// <summary>
    /// Builds virtual dropdown default values indexed by slot for the calculation.
    /// </summary>
    private static Dictionary<int, double>? BuildVirtualDefaults(
        Dictionary<string, VirtualDropdownDefinition>? virtualDropdowns)
    {
        // Keys are slot numbers as strings, matching the slot.ToString() keys that
        // ResolveBestTechs leaves to these defaults.
        if (virtualDropdowns is null || virtualDropdowns.Count == 0)
        {
            return null;
        }

        var defaults = new Dictionary<int, double>();
        foreach (KeyValuePair<string, VirtualDropdownDefinition> kvp in virtualDropdowns)
        {
            // Non-numeric keys and non-positive defaults are dropped. Example: {"3": 2.0, "x":
            // 1.0, "5": 0} becomes {3: 2.0}.
            if (!int.TryParse(kvp.Key, out int slot) || kvp.Value.DefaultValue <= 0d)
            {
                continue;
            }

            defaults[slot] = kvp.Value.DefaultValue;
        }

        // Null instead of an empty map when nothing survives the filter.
        return defaults.Count > 0 ? defaults : null;
    }

    /// <summary>
    /// Returns tech handles: completed technology ids are converted to handles, and the starting
    /// technologies are added to the same set as returned.
    /// </summary>
    private static HashSet<int> CollectAllUnlockedTechnologies(IWorld world, IGameRegistry registry)
    {
        var unlocked = new HashSet<int>();

        // Every CompletedTechnologyComponent in the world is visited, so the set is the union over
        // all owners; ids that do not resolve to a handle are dropped.
        world.ForEach<CompletedTechnologyComponent>(
            (EntityId _, ref CompletedTechnologyComponent completed) =>
            {
                int handle = TechnologyRegistry.GetTechHandle(registry, completed.TechnologyId.ToString());
                if (handle >= 0)
                {
                    unlocked.Add(handle);
                }
            });

        foreach (int techId in TechnologyRegistry.GetStartingTechnologies(registry))
        {
            unlocked.Add(techId);
        }

        return unlocked;
    }

    /// <summary>
    /// Matches a design by category and by the full slot-by-slot handle array, so designs that
    /// differ in even one slot count as distinct.
    /// </summary>
    private static unsafe bool DesignWithTechHandlesExists(
        IWorld world,
        string categoryId,
        int[] techHandles)
    {
        bool found = false;
        world.ForEach<ComponentDesign>(
            (EntityId _, ref ComponentDesign design) =>
            {
                // ForEach cannot be stopped early, so after a match the remaining entities return
                // at once.
                if (found)
                {
                    return;
                }

                if (design.CategoryId.ToString() != categoryId)
                {
                    return;
                }

                for (int i = 0; i < ResearchRegistry.TechCountCapacity; i++)
                {
                    // Slots past the supplied array are expected to hold -1, so a shorter array
                    // still matches a design whose extra slots are empty.
                    int expected = i < techHandles.Length ? techHandles[i] : -1;
                    if (design.SelectedTechHandles[i] != expected)
                    {
                        return;
                    }
                }

                found = true;
            });

        return found;
    }

    /// <summary>
    /// Names the design after the first slot that has both a resolved handle and a positive tech
    /// type and whose tech has a non-blank name, prefixed by the short category name, e.g.
    /// "JumpEngines: " plus that tech's name.
    /// </summary>
    private static string BuildDesignName(
        IGameRegistry registry,
        int[] sourceTechTypes,
        int[] techHandles,
        string researchCategoryId)
    {
        // Use the first resolved tech name as the base, prefixed with category type
        for (int slot = 0; slot < 8; slot++)
        {
            if (slot >= techHandles.Length || techHandles[slot] < 0)
            {
                continue;
            }

            if (slot >= sourceTechTypes.Length || sourceTechTypes[slot] <= 0)
            {
                continue;
            }

            string techName = TechnologyRegistry.GetTechName(registry, techHandles[slot]);
            if (!string.IsNullOrWhiteSpace(techName))
            {
                string categoryPrefix = ExtractCategoryShortName(researchCategoryId);
                return $"{categoryPrefix}: {techName}";
            }
        }

        // Used when no slot yields a name, for example "Auto: Core:Engines".
        return $"Auto: {researchCategoryId}";
    }

    /// <summary>
    /// Takes the text after the last colon, so "A:B:C" gives "C"; an id with no colon is returned
    /// whole.
    /// </summary>
    private static string ExtractCategoryShortName(string researchCategoryId)
    {
        int colonIndex = researchCategoryId.LastIndexOf(':');
        return colonIndex >= 0
            ? researchCategoryId[(colonIndex + 1)..]
            : researchCategoryId;
    }

    /// <summary>
    /// Maps "materialN" stat keys (from recipes) to component module stat keys.
    /// </summary>
    private static readonly string[] MaterialStatKeys =
    [
        "mat_duranium",     // material0
        "mat_neutronium",   // material1
        "mat_corbomite",    // material2
        "mat_tritanium",    // material3
        "mat_boronide",     // material4
        "mat_mercassium",   // material5
        "mat_vendarite",    // material6
        "mat_sorium",       // material7
        "mat_uridium",      // material8
        "mat_corundium",    // material9
        "mat_gallicite",    // material10
    ];

    /// <summary>
    /// The registry's component type key wins when non-empty; otherwise the slots are walked in
    /// order and the first one with a resolved handle, a positive type id and a known key decides;
    /// otherwise the result is an empty string.
    /// </summary>
    private static string ResolveComponentType(IGameRegistry registry, int categoryHandle, int[] techHandles)
    {
        string typeKey = ResearchRegistry.GetComponentTypeKey(registry, categoryHandle);
        if (!string.IsNullOrEmpty(typeKey))
        {
            return typeKey;
        }

        // Fallback: look up via source tech type IDs
        int[] sourceTechTypes = ResearchRegistry.GetSourceTechTypes(registry, categoryHandle);
        if (sourceTechTypes.Length == 0)
        {
            return string.Empty;
        }

        // Stops at the shorter of the two arrays, so slots without a matching source tech type are
        // never consulted.
        for (int i = 0; i < techHandles.Length && i < sourceTechTypes.Length; i++)
        {
            if (techHandles[i] < 0)
            {
                continue;
            }

            int typeId = sourceTechTypes[i];
            if (typeId <= 0)
            {
                continue;
            }

            string key = ComponentTypeRegistry.GetKeyByComponentTypeId(typeId);
            if (!string.IsNullOrEmpty(key))
            {
                return key;
            }
        }

        return string.Empty;
    }
}
