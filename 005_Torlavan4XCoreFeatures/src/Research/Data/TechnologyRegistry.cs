/*
 * Keeps a per-registry cache of technology definitions as parallel arrays indexed by the handle
 * that the technology registry's GetIndex returns, plus grouped lookups by category, field, tech
 * type, prerequisite and Aurora tech ID. Each public getter rejects a negative key, then calls
 * EnsureCaches, which rebuilds everything under a lock when a different registry object is passed
 * or the cache is empty. Getters then read the arrays and return a fixed fallback (empty string,
 * -1, 0 or false) for out-of-range or unfilled slots. Filtering, prerequisite checks and cycle
 * detection run over the same cached arrays. ValidateTechnologies checks its definitions against
 * the registry directly and adds the cycle results from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Research.Data;

public static class TechnologyRegistry
{
    /// <summary>
    /// Guards rebuilds and invalidation. Monitor locks are reentrant, so BuildTechnologyCache can
    /// call InvalidateCaches while EnsureCaches already holds this lock.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>
    /// The registry the arrays were built from. EnsureCaches compares it by reference, so a new
    /// registry object forces a rebuild even if its contents are the same.
    /// </summary>
    private static IGameRegistry? _cachedRegistry;
    /// <summary>
    /// Slot i holds the ID of the technology whose handle is i, or null where no technology has
    /// that index. A null or empty entry marks a gap, and every scan uses it to skip the slot.
    /// </summary>
    private static string[] _techIdByHandle = Array.Empty<string>();
    private static string[] _techNameByHandle = Array.Empty<string>();
    private static string[] _techDescriptionByHandle = Array.Empty<string>();
    private static string[] _techComponentNameByHandle = Array.Empty<string>();
    /// <summary>
    /// Category and field handles default to -1 for gaps and for technologies with no category or
    /// field. Handle 0 is a real handle, so 0 cannot mean "none".
    /// </summary>
    private static int[] _techCategoryHandleByHandle = Array.Empty<int>();
    private static int[] _techFieldHandleByHandle = Array.Empty<int>();
    private static int[] _techDevelopCostByHandle = Array.Empty<int>();
    private static int[] _techRaceIdByHandle = Array.Empty<int>();
    private static int[] _techGameIdByHandle = Array.Empty<int>();
    private static int[] _techAuroraTechIdByHandle = Array.Empty<int>();
    private static int[] _techTypeIdByHandle = Array.Empty<int>();
    /// <summary>
    /// Prerequisite slots hold the technology handle of each prerequisite, or -1 when the
    /// prerequisite string is null or empty.
    /// </summary>
    private static int[] _techPrereq1HandleByHandle = Array.Empty<int>();
    private static int[] _techPrereq2HandleByHandle = Array.Empty<int>();
    private static bool[] _techAutomaticResearchByHandle = Array.Empty<bool>();
    private static bool[] _techStartingSystemByHandle = Array.Empty<bool>();
    private static bool[] _techConventionalSystemByHandle = Array.Empty<bool>();
    private static bool[] _techNoTechScanByHandle = Array.Empty<bool>();
    private static bool[] _techRuinOnlyByHandle = Array.Empty<bool>();
    private static double[] _techAdditionalInfo1ByHandle = Array.Empty<double>();
    private static double[] _techAdditionalInfo2ByHandle = Array.Empty<double>();
    private static double[] _techAdditionalInfo3ByHandle = Array.Empty<double>();
    private static double[] _techAdditionalInfo4ByHandle = Array.Empty<double>();
    /// <summary>
    /// These reverse lookups map a group key to the ascending list of technology handles in that
    /// group. Keys with no members are absent rather than mapped to empty arrays.
    /// </summary>
    private static Dictionary<int, int[]> _techHandlesByCategoryHandle = new();
    private static Dictionary<int, int[]> _techHandlesByFieldHandle = new();
    private static Dictionary<int, int[]> _techHandlesByTechTypeId = new();
    private static Dictionary<int, int[]> _techHandlesByPrereqHandle = new();
    /// <summary>
    /// Maps a positive Aurora tech ID to a handle. When two technologies share an ID, the one with
    /// the higher handle wins, because later entries overwrite earlier ones during the build.
    /// </summary>
    private static Dictionary<int, int> _handleByAuroraTechId = new();
    /// <summary>
    /// Refers to the same array as the Aurora tech ID column after a build; both are assigned from
    /// one local.
    /// </summary>
    private static int[] _auroraIdByHandle = Array.Empty<int>();

    /// <summary>
    /// Invalidates the cached technology registry data.
    /// This should be called whenever the registry is updated.
    /// </summary>
    public static void InvalidateCaches()
    {
        // Clearing _cachedRegistry here makes the next EnsureCaches call fail its fast path and
        // rebuild from whatever registry it is given.
        lock (CacheLock)
        {
            _cachedRegistry = null;
            _techIdByHandle = Array.Empty<string>();
            _techNameByHandle = Array.Empty<string>();
            _techDescriptionByHandle = Array.Empty<string>();
            _techComponentNameByHandle = Array.Empty<string>();
            _techCategoryHandleByHandle = Array.Empty<int>();
            _techFieldHandleByHandle = Array.Empty<int>();
            _techDevelopCostByHandle = Array.Empty<int>();
            _techRaceIdByHandle = Array.Empty<int>();
            _techGameIdByHandle = Array.Empty<int>();
            _techAuroraTechIdByHandle = Array.Empty<int>();
            _techPrereq1HandleByHandle = Array.Empty<int>();
            _techPrereq2HandleByHandle = Array.Empty<int>();
            _techAutomaticResearchByHandle = Array.Empty<bool>();
            _techStartingSystemByHandle = Array.Empty<bool>();
            _techConventionalSystemByHandle = Array.Empty<bool>();
            _techNoTechScanByHandle = Array.Empty<bool>();
            _techRuinOnlyByHandle = Array.Empty<bool>();
            _techAdditionalInfo1ByHandle = Array.Empty<double>();
            _techAdditionalInfo2ByHandle = Array.Empty<double>();
            _techAdditionalInfo3ByHandle = Array.Empty<double>();
            _techAdditionalInfo4ByHandle = Array.Empty<double>();
            _techHandlesByCategoryHandle = new Dictionary<int, int[]>();
            _techHandlesByFieldHandle = new Dictionary<int, int[]>();
            _techHandlesByPrereqHandle = new Dictionary<int, int[]>();
            _handleByAuroraTechId = new Dictionary<int, int>();
            _auroraIdByHandle = Array.Empty<int>();
        }
    }

    /// <summary>
    /// Double-checked build: an unlocked check first, then the same check repeated under the lock.
    /// This way concurrent first callers build only once. The cache counts as valid only when both
    /// the registry reference matches and at least one ID slot exists.
    /// </summary>
    private static void EnsureCaches(IGameRegistry registry)
    {
        // Volatile.Read pairs with the Volatile.Write after the build. A thread that sees the new
        // registry reference also sees the arrays assigned before it.
        if (ReferenceEquals(Volatile.Read(ref _cachedRegistry), registry) && _techIdByHandle.Length > 0)
        {
            return;
        }

        lock (CacheLock)
        {
            // Another thread may have finished the build while this one waited for the lock, so
            // the check is repeated before rebuilding.
            if (ReferenceEquals(_cachedRegistry, registry) && _techIdByHandle.Length > 0)
            {
                return;
            }

            // This is cleared before the build and set only after every array has been swapped in.
            // An empty build leaves the Length check failing, so later calls retry instead of
            // caching an empty result.
            _cachedRegistry = null;
            BuildTechnologyCache(registry);
            Volatile.Write(ref _cachedRegistry, registry);
        }
    }

    /// <summary>
    /// Builds every array and lookup into locals, then assigns them to the static fields at the
    /// end. Array size is the highest index plus one, so the arrays are sparse when indices skip
    /// values. For example, indices 0, 2 and 5 give arrays of length 6, with slots 1, 3 and 4 left
    /// as gaps.
    /// </summary>
    private static void BuildTechnologyCache(IGameRegistry registry)
    {
        var techRegistry = registry.Get<TechnologyDefinition>();
        var technologies = techRegistry.GetAll().ToArray();
        // Starts at -1 so that an empty registry, or one whose GetIndex values are all negative,
        // is detected below.
        var maxIndex = -1;
        var indices = new int[technologies.Length];
        for (var i = 0; i < technologies.Length; i++)
        {
            // Indices are fetched once and reused by both passes, so every column for one
            // technology lands in the same slot.
            indices[i] = techRegistry.GetIndex(technologies[i].Id);
            if (indices[i] > maxIndex)
            {
                maxIndex = indices[i];
            }
        }

        // With no usable index, the cache is reset to empty. EnsureCaches still writes the
        // registry reference afterwards, but the Length check keeps failing, so the next call
        // tries again.
        if (maxIndex < 0)
        {
            InvalidateCaches();
            return;
        }

        var idArray = new string[maxIndex + 1];
        var nameArray = new string[maxIndex + 1];
        var descriptionArray = new string[maxIndex + 1];
        var componentNameArray = new string[maxIndex + 1];
        var categoryHandleArray = new int[maxIndex + 1];
        var fieldHandleArray = new int[maxIndex + 1];
        var developCostArray = new int[maxIndex + 1];
        var raceIdArray = new int[maxIndex + 1];
        var gameIdArray = new int[maxIndex + 1];
        var auroraTechIdArray = new int[maxIndex + 1];
        var techTypeIdArray = new int[maxIndex + 1];
        var prereq1HandleArray = new int[maxIndex + 1];
        var prereq2HandleArray = new int[maxIndex + 1];
        var autoResearchArray = new bool[maxIndex + 1];
        var startingSystemArray = new bool[maxIndex + 1];
        var conventionalSystemArray = new bool[maxIndex + 1];
        var noTechScanArray = new bool[maxIndex + 1];
        var ruinOnlyArray = new bool[maxIndex + 1];
        var addInfo1Array = new double[maxIndex + 1];
        var addInfo2Array = new double[maxIndex + 1];
        var addInfo3Array = new double[maxIndex + 1];
        var addInfo4Array = new double[maxIndex + 1];

        // New int arrays are all zero, and zero is a valid handle. Pre-filling these four columns
        // with -1 keeps gap slots from pointing at handle 0.
        for (var i = 0; i <= maxIndex; i++)
        {
            categoryHandleArray[i] = -1;
            fieldHandleArray[i] = -1;
            prereq1HandleArray[i] = -1;
            prereq2HandleArray[i] = -1;
        }

        // First pass: populate all data
        for (var i = 0; i < technologies.Length; i++)
        {
            var index = indices[i];
            // Skips any technology whose index is negative, so it never lands in a slot. The upper
            // bound cannot be exceeded, since the arrays are sized from the largest index.
            if (index < 0 || index >= idArray.Length)
            {
                continue;
            }

            var tech = technologies[i];
            idArray[index] = tech.Id;
            nameArray[index] = tech.Name;
            descriptionArray[index] = tech.Description;
            componentNameArray[index] = tech.ComponentName;
            developCostArray[index] = tech.DevelopCost;
            raceIdArray[index] = tech.RaceId;
            gameIdArray[index] = tech.GameId;
            auroraTechIdArray[index] = tech.AuroraTechId;
            techTypeIdArray[index] = tech.TechTypeId;

            // Category and field IDs are turned into handles through ResearchRegistry using the
            // same registry. A null or empty ID stays at -1 without a lookup.
            categoryHandleArray[index] = !string.IsNullOrEmpty(tech.CategoryId)
                ? ResearchRegistry.GetCategoryHandle(registry, tech.CategoryId)
                : -1;
            fieldHandleArray[index] = !string.IsNullOrEmpty(tech.ResearchFieldId)
                ? ResearchRegistry.GetFieldHandle(registry, tech.ResearchFieldId)
                : -1;

            autoResearchArray[index] = tech.AutomaticResearch;
            startingSystemArray[index] = tech.StartingSystem;
            conventionalSystemArray[index] = tech.ConventionalSystem;
            noTechScanArray[index] = tech.NoTechScan;
            ruinOnlyArray[index] = tech.RuinOnly;
            addInfo1Array[index] = tech.AdditionalInfo1;
            addInfo2Array[index] = tech.AdditionalInfo2;
            addInfo3Array[index] = tech.AdditionalInfo3;
            addInfo4Array[index] = tech.AdditionalInfo4;
        }

        // Second pass: resolve prerequisites
        for (var i = 0; i < technologies.Length; i++)
        {
            var index = indices[i];
            if (index < 0 || index >= idArray.Length)
            {
                continue;
            }

            var tech = technologies[i];
            prereq1HandleArray[index] = !string.IsNullOrEmpty(tech.Prerequisite1)
                ? techRegistry.GetIndex(tech.Prerequisite1)
                : -1;
            prereq2HandleArray[index] = !string.IsNullOrEmpty(tech.Prerequisite2)
                ? techRegistry.GetIndex(tech.Prerequisite2)
                : -1;
        }

        // Build grouped handle lookups
        var categoryToHandles = new Dictionary<int, List<int>>();
        var fieldToHandles = new Dictionary<int, List<int>>();
        var techTypeToHandles = new Dictionary<int, List<int>>();
        for (var i = 0; i < idArray.Length; i++)
        {
            // Gap slots carry the pre-filled -1 handles and a tech type of zero, but they are
            // skipped so they never enter a group.
            if (string.IsNullOrEmpty(idArray[i]))
            {
                continue;
            }

            var catHandle = categoryHandleArray[i];
            // Since i rises through the loop, each group's list is in ascending handle order.
            if (catHandle >= 0)
            {
                if (!categoryToHandles.TryGetValue(catHandle, out var list))
                {
                    list = new List<int>();
                    categoryToHandles[catHandle] = list;
                }
                list.Add(i);
            }

            var fieldHandle = fieldHandleArray[i];
            if (fieldHandle >= 0)
            {
                if (!fieldToHandles.TryGetValue(fieldHandle, out var list))
                {
                    list = new List<int>();
                    fieldToHandles[fieldHandle] = list;
                }
                list.Add(i);
            }

            var typeId = techTypeIdArray[i];
            // Tech type uses zero, not -1, as "none": only positive type IDs are grouped.
            // GetTechsByTechTypeId likewise rejects values of zero or less.
            if (typeId > 0)
            {
                if (!techTypeToHandles.TryGetValue(typeId, out var list))
                {
                    list = new List<int>();
                    techTypeToHandles[typeId] = list;
                }
                list.Add(i);
            }
        }

        // Build prerequisite -> dependent handles
        var prereqHandleToHandles = new Dictionary<int, List<int>>();
        for (var i = 0; i < idArray.Length; i++)
        {
            if (string.IsNullOrEmpty(idArray[i]))
            {
                continue;
            }

            // Each technology is added as a dependent of both its prerequisites. If both
            // prerequisites name the same technology, the dependent appears twice in that
            // technology's list.
            foreach (var prereqHandle in new[] { prereq1HandleArray[i], prereq2HandleArray[i] })
            {
                if (prereqHandle >= 0)
                {
                    if (!prereqHandleToHandles.TryGetValue(prereqHandle, out var list))
                    {
                        list = new List<int>();
                        prereqHandleToHandles[prereqHandle] = list;
                    }
                    list.Add(i);
                }
            }
        }

        // Build auroraTechId -> handle lookup
        var auroraIdToHandle = new Dictionary<int, int>();
        for (var i = 0; i < idArray.Length; i++)
        {
            if (string.IsNullOrEmpty(idArray[i]))
            {
                continue;
            }

            var auroraId = auroraTechIdArray[i];
            // Zero and negative Aurora IDs are not indexed. GetHandleByAuroraTechId rejects them
            // before looking up.
            if (auroraId > 0)
            {
                auroraIdToHandle[auroraId] = i;
            }
        }

        // Assign results at the end
        _techIdByHandle = idArray;
        _techNameByHandle = nameArray;
        _techDescriptionByHandle = descriptionArray;
        _techComponentNameByHandle = componentNameArray;
        _techCategoryHandleByHandle = categoryHandleArray;
        _techFieldHandleByHandle = fieldHandleArray;
        _techDevelopCostByHandle = developCostArray;
        _techRaceIdByHandle = raceIdArray;
        _techGameIdByHandle = gameIdArray;
        _techAuroraTechIdByHandle = auroraTechIdArray;
        _techPrereq1HandleByHandle = prereq1HandleArray;
        _techPrereq2HandleByHandle = prereq2HandleArray;
        _techAutomaticResearchByHandle = autoResearchArray;
        _techStartingSystemByHandle = startingSystemArray;
        _techConventionalSystemByHandle = conventionalSystemArray;
        _techNoTechScanByHandle = noTechScanArray;
        _techRuinOnlyByHandle = ruinOnlyArray;
        _techAdditionalInfo1ByHandle = addInfo1Array;
        _techAdditionalInfo2ByHandle = addInfo2Array;
        _techAdditionalInfo3ByHandle = addInfo3Array;
        _techAdditionalInfo4ByHandle = addInfo4Array;
        // Lists are frozen into arrays so the query methods can hand back stored arrays without
        // building a new one on each call.
        _techHandlesByCategoryHandle = categoryToHandles.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToArray());
        _techHandlesByFieldHandle = fieldToHandles.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToArray());
        _techHandlesByTechTypeId = techTypeToHandles.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToArray());
        _techHandlesByPrereqHandle = prereqHandleToHandles.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToArray());
        _handleByAuroraTechId = auroraIdToHandle;
        _auroraIdByHandle = auroraTechIdArray;
    }

    /// <summary>
    /// Gets the handle (index) for a technology by its ID.
    /// </summary>
    public static int GetTechHandle(IGameRegistry registry, string techId)
    {
        // Reads straight from the registry and never touches the cache. It works before any build
        // has happened and reflects the registry passed in, not the cached one.
        return registry.Get<TechnologyDefinition>().GetIndex(techId);
    }

    /// <summary>
    /// Gets the technology ID from its handle.
    /// </summary>
    public static string GetTechId(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return string.Empty;
        }

        EnsureCaches(registry);
        // Returns an empty string both for a handle past the end and for a gap slot whose ID is
        // null. Callers cannot tell the two apart.
        return handle < _techIdByHandle.Length ? _techIdByHandle[handle] ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Gets the tech name from its handle.
    /// </summary>
    public static string GetTechName(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return string.Empty;
        }

        EnsureCaches(registry);
        return handle < _techNameByHandle.Length ? _techNameByHandle[handle] ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Gets the tech description from its handle.
    /// </summary>
    public static string GetTechDescription(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return string.Empty;
        }

        EnsureCaches(registry);
        return handle < _techDescriptionByHandle.Length ? _techDescriptionByHandle[handle] ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Gets the tech component name from its handle.
    /// </summary>
    public static string GetTechComponentName(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return string.Empty;
        }

        EnsureCaches(registry);
        return handle < _techComponentNameByHandle.Length ? _techComponentNameByHandle[handle] ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Gets the technology category handle from its index.
    /// </summary>
    public static int GetTechCategoryHandle(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return -1;
        }

        EnsureCaches(registry);
        // A valid technology with no category also yields -1, so -1 means "no category" as well as
        // "no technology".
        return handle < _techCategoryHandleByHandle.Length ? _techCategoryHandleByHandle[handle] : -1;
    }

    /// <summary>
    /// Gets the research field handle from its index.
    /// </summary>
    public static int GetTechFieldHandle(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return -1;
        }

        EnsureCaches(registry);
        return handle < _techFieldHandleByHandle.Length ? _techFieldHandleByHandle[handle] : -1;
    }

    /// <summary>
    /// Gets the develop cost from its index.
    /// </summary>
    public static int GetTechDevelopCost(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return 0;
        }

        EnsureCaches(registry);
        // Zero is both the fallback for a bad handle and a possible real cost, so it does not by
        // itself signal a missing technology.
        return handle < _techDevelopCostByHandle.Length ? _techDevelopCostByHandle[handle] : 0;
    }

    /// <summary>
    /// Gets all technology handles.
    /// </summary>
    public static int[] GetAllTechHandles(IGameRegistry registry)
    {
        // Scans the whole ID column on every call and returns a new array of the non-gap handles
        // in ascending order. For indices 0, 2 and 5 the result is [0, 2, 5].
        EnsureCaches(registry);
        if (_techIdByHandle.Length == 0)
        {
            return Array.Empty<int>();
        }

        var handles = new List<int>();
        for (var i = 0; i < _techIdByHandle.Length; i++)
        {
            if (!string.IsNullOrEmpty(_techIdByHandle[i]))
            {
                handles.Add(i);
            }
        }
        return handles.ToArray();
    }

    /// <summary>
    /// Gets technologies by category handle.
    /// </summary>
    public static int[] GetTechsByCategory(IGameRegistry registry, int categoryHandle)
    {
        if (categoryHandle < 0)
        {
            return Array.Empty<int>();
        }

        EnsureCaches(registry);
        // Returns the cached array itself, so a caller that writes into it changes what later
        // callers see. The same holds for the field, type and dependent lookups.
        return _techHandlesByCategoryHandle.TryGetValue(categoryHandle, out var handles)
            ? handles
            : Array.Empty<int>();
    }

    /// <summary>
    /// Gets technologies by research field handle.
    /// </summary>
    public static int[] GetTechsByField(IGameRegistry registry, int fieldHandle)
    {
        if (fieldHandle < 0)
        {
            return Array.Empty<int>();
        }

        EnsureCaches(registry);
        return _techHandlesByFieldHandle.TryGetValue(fieldHandle, out var handles)
            ? handles
            : Array.Empty<int>();
    }

    /// <summary>
    /// Gets technologies by Aurora tech type ID.
    /// </summary>
    public static int[] GetTechsByTechTypeId(IGameRegistry registry, int techTypeId)
    {
        // Unlike the handle-based lookups, zero is rejected here too, matching the build, which
        // groups only positive type IDs.
        if (techTypeId <= 0)
        {
            return Array.Empty<int>();
        }

        EnsureCaches(registry);
        return _techHandlesByTechTypeId.TryGetValue(techTypeId, out var handles)
            ? handles
            : Array.Empty<int>();
    }

    /// <summary>
    /// Gets the prerequisite 1 handle for a technology.
    /// </summary>
    public static int GetPrerequisite1Handle(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return -1;
        }

        EnsureCaches(registry);
        // A prerequisite handle that is positive but past the end of the array is returned as
        // stored. Only the handle being asked about is bounds-checked.
        return handle < _techPrereq1HandleByHandle.Length ? _techPrereq1HandleByHandle[handle] : -1;
    }

    /// <summary>
    /// Gets the prerequisite 2 handle for a technology.
    /// </summary>
    public static int GetPrerequisite2Handle(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return -1;
        }

        EnsureCaches(registry);
        return handle < _techPrereq2HandleByHandle.Length ? _techPrereq2HandleByHandle[handle] : -1;
    }

    /// <summary>
    /// Checks if all prerequisites for a technology have been satisfied.
    /// </summary>
    /// <param name="completedTechHandles">Set of completed technology handles.</param>
    public static bool ArePrerequisitesSatisfied(IGameRegistry registry, int techHandle, HashSet<int> completedTechHandles)
    {
        // A technology with no prerequisites, whose two slots are both -1, passes. Otherwise every
        // non-negative prerequisite handle must be in the completed set.
        if (techHandle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        // These go through the public getters, which call EnsureCaches again. Because the cache
        // was just built, each of those calls ends at the unlocked fast path.
        var prereq1 = GetPrerequisite1Handle(registry, techHandle);
        var prereq2 = GetPrerequisite2Handle(registry, techHandle);

        if (prereq1 >= 0 && !completedTechHandles.Contains(prereq1))
        {
            return false;
        }

        if (prereq2 >= 0 && !completedTechHandles.Contains(prereq2))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets all technologies that depend on the given technology handle.
    /// </summary>
    public static int[] GetDependentTechHandles(IGameRegistry registry, int techHandle)
    {
        if (techHandle < 0)
        {
            return Array.Empty<int>();
        }

        EnsureCaches(registry);
        // Lists the technologies that name this handle as prerequisite 1 or 2, in ascending order.
        // A handle that no technology depends on gets an empty array.
        return _techHandlesByPrereqHandle.TryGetValue(techHandle, out var handles)
            ? handles
            : Array.Empty<int>();
    }

    /// <summary>
    /// Gets technologies that can be researched given the current state.
    /// </summary>
    /// <param name="completedTechHandles">Set of completed technology handles.</param>
    /// <param name="raceId">Optional: filter to specific race.</param>
    /// <param name="gameId">Optional: filter to specific game.</param>
    /// <param name="includeStarting">Include starting technologies.</param>
    /// <param name="includeConventional">Include conventional technologies.</param>
    public static int[] GetAvailableTechnologies(
        IGameRegistry registry,
        HashSet<int> completedTechHandles,
        int raceId = 0,
        int gameId = 0,
        bool includeStarting = true,
        bool includeConventional = true)
    {
        // Checks run from cheapest to dearest, with the prerequisite test last. The result lists
        // handles in ascending order.
        EnsureCaches(registry);

        var available = new List<int>();

        for (var i = 0; i < _techIdByHandle.Length; i++)
        {
            if (string.IsNullOrEmpty(_techIdByHandle[i]))
            {
                continue;
            }

            // Skip if already completed
            if (completedTechHandles.Contains(i))
            {
                continue;
            }

            // Filter by race
            var techRaceId = _techRaceIdByHandle[i];
            if (techRaceId != 0 && techRaceId != raceId)
            {
                continue;
            }

            // Filter by game
            var techGameId = _techGameIdByHandle[i];
            if (techGameId != 0 && techGameId != gameId)
            {
                continue;
            }

            // Filter ruins
            if (_techRuinOnlyByHandle[i])
            {
                continue;
            }

            // Filter starting/conventional if required
            if (!includeStarting && _techStartingSystemByHandle[i])
            {
                continue;
            }

            if (!includeConventional && _techConventionalSystemByHandle[i])
            {
                continue;
            }

            // Check prerequisites
            if (ArePrerequisitesSatisfied(registry, i, completedTechHandles))
            {
                available.Add(i);
            }
        }

        return available.ToArray();
    }

    /// <summary>
    /// Gets starting system technologies for the given race and game.
    /// </summary>
    public static int[] GetStartingTechnologies(IGameRegistry registry, int raceId = 0, int gameId = 0)
    {
        EnsureCaches(registry);

        var starting = new List<int>();
        // Uses the same race and game rule as GetAvailableTechnologies, but ignores completion,
        // prerequisites and the ruin-only flag.
        for (var i = 0; i < _techIdByHandle.Length; i++)
        {
            if (string.IsNullOrEmpty(_techIdByHandle[i]))
            {
                continue;
            }

            if (!_techStartingSystemByHandle[i])
            {
                continue;
            }

            var techRaceId = _techRaceIdByHandle[i];
            if (techRaceId != 0 && techRaceId != raceId)
            {
                continue;
            }

            var techGameId = _techGameIdByHandle[i];
            if (techGameId != 0 && techGameId != gameId)
            {
                continue;
            }

            starting.Add(i);
        }

        return starting.ToArray();
    }

    /// <summary>
    /// Gets conventional system technologies for the given race and game.
    /// </summary>
    public static int[] GetConventionalTechnologies(IGameRegistry registry, int raceId = 0, int gameId = 0)
    {
        EnsureCaches(registry);

        var conventional = new List<int>();
        // Same race and game rule as GetStartingTechnologies, selecting on the conventional flag
        // instead of the starting flag.
        for (var i = 0; i < _techIdByHandle.Length; i++)
        {
            if (string.IsNullOrEmpty(_techIdByHandle[i]))
            {
                continue;
            }

            if (!_techConventionalSystemByHandle[i])
            {
                continue;
            }

            var techRaceId = _techRaceIdByHandle[i];
            if (techRaceId != 0 && techRaceId != raceId)
            {
                continue;
            }

            var techGameId = _techGameIdByHandle[i];
            if (techGameId != 0 && techGameId != gameId)
            {
                continue;
            }

            conventional.Add(i);
        }

        return conventional.ToArray();
    }

    /// <summary>
    /// Checks if a technology is automatically researched.
    /// </summary>
    public static bool IsAutomaticResearch(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        // Each flag query returns false both for a bad handle and for a technology whose flag is
        // unset.
        return handle < _techAutomaticResearchByHandle.Length ? _techAutomaticResearchByHandle[handle] : false;
    }

    /// <summary>
    /// Checks if a technology is a starting system technology.
    /// </summary>
    public static bool IsStartingSystem(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        return handle < _techStartingSystemByHandle.Length ? _techStartingSystemByHandle[handle] : false;
    }

    /// <summary>
    /// Checks if a technology is a conventional system technology.
    /// </summary>
    public static bool IsConventionalSystem(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        return handle < _techConventionalSystemByHandle.Length ? _techConventionalSystemByHandle[handle] : false;
    }

    /// <summary>
    /// Checks if a technology is excluded from tech scans.
    /// </summary>
    public static bool IsNoTechScan(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        return handle < _techNoTechScanByHandle.Length ? _techNoTechScanByHandle[handle] : false;
    }

    /// <summary>
    /// Checks if a technology can only be found in ruins.
    /// </summary>
    public static bool IsRuinOnly(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        EnsureCaches(registry);
        return handle < _techRuinOnlyByHandle.Length ? _techRuinOnlyByHandle[handle] : false;
    }

    /// <summary>
    /// Gets additional info values (1-4).
    /// </summary>
    public static double GetAdditionalInfo(IGameRegistry registry, int handle, int index)
    {
        // The slot number is 1-based. A value outside 1 to 4 returns 0 before the cache is
        // touched, so such a call never triggers a build.
        if (handle < 0 || index < 1 || index > 4)
        {
            return 0;
        }

        EnsureCaches(registry);
        return index switch
        {
            1 => handle < _techAdditionalInfo1ByHandle.Length ? _techAdditionalInfo1ByHandle[handle] : 0,
            2 => handle < _techAdditionalInfo2ByHandle.Length ? _techAdditionalInfo2ByHandle[handle] : 0,
            3 => handle < _techAdditionalInfo3ByHandle.Length ? _techAdditionalInfo3ByHandle[handle] : 0,
            4 => handle < _techAdditionalInfo4ByHandle.Length ? _techAdditionalInfo4ByHandle[handle] : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Gets the handle for a technology by its Aurora tech ID.
    /// </summary>
    public static int GetHandleByAuroraTechId(IGameRegistry registry, int auroraTechId)
    {
        if (auroraTechId <= 0)
        {
            return -1;
        }

        EnsureCaches(registry);
        // If several technologies share this Aurora ID, the one with the highest handle is
        // returned.
        return _handleByAuroraTechId.TryGetValue(auroraTechId, out var handle) ? handle : -1;
    }

    /// <summary>
    /// Gets the Aurora tech ID for a technology by its handle.
    /// </summary>
    public static int GetAuroraTechId(IGameRegistry registry, int handle)
    {
        if (handle < 0)
        {
            return 0;
        }

        EnsureCaches(registry);
        // A technology with no Aurora ID stores 0, the same value returned for a bad handle.
        return handle < _auroraIdByHandle.Length ? _auroraIdByHandle[handle] : 0;
    }

    /// <summary>
    /// Validates all technologies in the registry for consistency.
    /// Returns a list of error messages if any issues are found.
    /// </summary>
    public static string[] ValidateTechnologies(IGameRegistry registry)
    {
        // The per-technology checks read definitions directly from the registry. The cycle check
        // at the end builds and uses the cache. All problems are collected into messages and
        // nothing is thrown, so an empty result means every check passed.
        var errors = new List<string>();
        var techRegistry = registry.Get<TechnologyDefinition>();

        foreach (var tech in techRegistry.GetAll())
        {
            // Check ID namespace
            if (!tech.Id.StartsWith("tech.") && !tech.Id.StartsWith("tech:"))
            {
                errors.Add($"Technology '{tech.Id}' must be namespaced (e.g., 'tech:engine_name' or 'tech.engine_name').");
            }

            // Check category references
            if (!string.IsNullOrEmpty(tech.CategoryId))
            {
                // Category and field are only checked when set. An empty reference counts as
                // absent, not as an error.
                var catHandle = ResearchRegistry.GetCategoryHandle(registry, tech.CategoryId);
                if (catHandle < 0)
                {
                    errors.Add($"Technology '{tech.Id}' references unknown category '{tech.CategoryId}'.");
                }
            }

            // Check research field references
            if (!string.IsNullOrEmpty(tech.ResearchFieldId))
            {
                var fieldHandle = ResearchRegistry.GetFieldHandle(registry, tech.ResearchFieldId);
                if (fieldHandle < 0)
                {
                    errors.Add($"Technology '{tech.Id}' references unknown research field '{tech.ResearchFieldId}'.");
                }
            }

            // Check develop cost
            if (tech.DevelopCost < 0)
            {
                errors.Add($"Technology '{tech.Id}' has negative develop_cost ({tech.DevelopCost}).");
            }

            // Check prerequisites exist
            if (!string.IsNullOrEmpty(tech.Prerequisite1) && !techRegistry.TryGet(tech.Prerequisite1, out _))
            {
                errors.Add($"Technology '{tech.Id}' references unknown prerequisite1 '{tech.Prerequisite1}'.");
            }

            if (!string.IsNullOrEmpty(tech.Prerequisite2) && !techRegistry.TryGet(tech.Prerequisite2, out _))
            {
                errors.Add($"Technology '{tech.Id}' references unknown prerequisite2 '{tech.Prerequisite2}'.");
            }
        }

        // Check for circular dependencies
        var cycleErrors = DetectCircularDependencies(registry);
        errors.AddRange(cycleErrors);

        return errors.ToArray();
    }

    /// <summary>
    /// Detects circular prerequisite dependencies in the technology tree.
    /// </summary>
    public static string[] DetectCircularDependencies(IGameRegistry registry)
    {
        // Depth-first search over the prerequisite edges. The visited set is shared across start
        // nodes, so each technology is explored at most once overall. recursionStack holds the
        // handles on the current path.
        EnsureCaches(registry);

        var errors = new List<string>();
        var visited = new HashSet<int>();
        var recursionStack = new HashSet<int>();

        for (var i = 0; i < _techIdByHandle.Length; i++)
        {
            if (string.IsNullOrEmpty(_techIdByHandle[i]) || visited.Contains(i))
            {
                continue;
            }

            // A fresh path list for each start node. On a cycle, HasCycle leaves the full walk in
            // it, from the start node to the repeated handle. For example, edges A to B, B to C
            // and C to B give "A -> B -> C -> B".
            var path = new List<int>();
            if (HasCycle(registry, i, visited, recursionStack, path))
            {
                var cyclePath = string.Join(" -> ", path.Select(h => _techIdByHandle[h]));
                errors.Add($"Circular dependency detected: {cyclePath}");
                // HasCycle returns early without removing its entries from the stack, so the stack
                // is cleared before the next start node. Handles on the reported path stay in
                // visited and are not searched again.
                recursionStack.Clear();
            }
        }

        return errors.ToArray();
    }

    /// <summary>
    /// Returns true as soon as an edge leads back to a handle on the current stack. In that case
    /// the handle and path entries are left in place so the caller can print the path. On a false
    /// return it pops its own handle from both, leaving them as they were on entry.
    /// </summary>
    private static bool HasCycle(
        IGameRegistry registry,
        int handle,
        HashSet<int> visited,
        HashSet<int> recursionStack,
        List<int> path)
    {
        visited.Add(handle);
        recursionStack.Add(handle);
        path.Add(handle);

        // Prerequisites are read through the cache. A handle past the array end reads as -1 and
        // ends that branch.
        var prereq1 = GetPrerequisite1Handle(registry, handle);
        var prereq2 = GetPrerequisite2Handle(registry, handle);

        foreach (var prereqHandle in new[] { prereq1, prereq2 })
        {
            if (prereqHandle < 0)
            {
                continue;
            }

            // An unvisited prerequisite is explored recursively. A visited one that is not on the
            // stack was fully explored before and is not part of a cycle through this path.
            if (!visited.Contains(prereqHandle))
            {
                if (HasCycle(registry, prereqHandle, visited, recursionStack, path))
                {
                    return true;
                }
            }
            else if (recursionStack.Contains(prereqHandle))
            {
                // The repeated handle is appended so the printed path ends where the loop closes.
                path.Add(prereqHandle);
                return true;
            }
        }

        recursionStack.Remove(handle);
        path.RemoveAt(path.Count - 1);
        return false;
    }
}
