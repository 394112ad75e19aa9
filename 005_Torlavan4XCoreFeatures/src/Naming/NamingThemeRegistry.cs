/*
 * Serves naming-theme and rank-theme data from flat arrays indexed by registry handle, which
 * EnsureCaches fills from a game registry's NamingThemeDefinition and RankThemeDefinition entries.
 * Each lookup first rejects a negative handle, then calls EnsureCaches, then bounds-checks and
 * returns the cached slot, giving an empty array or string in place of a missing or null value.
 * The caches belong to one registry at a time: passing a different registry instance triggers a
 * full rebuild, and InvalidateCaches clears them so the next lookup rebuilds. Resolving a handle
 * from an id and looking up a description go straight to the registry, not to the caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Naming
{
    /// <summary>
    /// Facade over the naming-theme registries (<see cref="NamingThemeDefinition"/>
    /// and <see cref="RankThemeDefinition"/>). Lookups are served from per-handle caches
    /// that are rebuilt whenever a different registry is passed in or the caches are invalidated.
    /// </summary>
    public static class NamingThemeRegistry
    {
        /// <summary>
        /// Guards rebuilding and clearing; the lookup methods read the arrays without taking it.
        /// </summary>
        private static readonly object CacheLock = new object();

        /// <summary>
        /// Holds the registry the arrays were built from; EnsureCaches compares it by reference.
        /// </summary>
        private static Torlavan.Api.Data.IGameRegistry _cachedRegistry;
        /// <summary>
        /// This array and the ones below are sized to the highest handle plus one and indexed
        /// directly by handle, so a handle without a definition leaves a null slot.
        /// </summary>
        private static string[][] _namesByHandle = Array.Empty<string[]>();
        private static string[] _themeIdByHandle = Array.Empty<string>();
        private static NamingThemeCategory[] _categoryByHandle = Array.Empty<NamingThemeCategory>();
        private static LeaderFirstNameEntry[][] _leaderFirstNamesByHandle = Array.Empty<LeaderFirstNameEntry[]>();
        private static RankEntry[][] _rankEntriesByHandle = Array.Empty<RankEntry[]>();
        private static string[] _rankThemeIdByHandle = Array.Empty<string>();
        private static string[] _rankThemeNameByHandle = Array.Empty<string>();
        /// <summary>
        /// Naming-theme handles grouped by category, each group in ascending handle order.
        /// </summary>
        private static Dictionary<NamingThemeCategory, int[]> _handlesByCategory
            = new Dictionary<NamingThemeCategory, int[]>();

        /// <summary>
        /// After this, the next lookup finds _cachedRegistry null and rebuilds from whatever
        /// registry it is given.
        /// </summary>
        public static void InvalidateCaches()
        {
            lock (CacheLock)
            {
                _cachedRegistry = null;
                _namesByHandle = Array.Empty<string[]>();
                _themeIdByHandle = Array.Empty<string>();
                _categoryByHandle = Array.Empty<NamingThemeCategory>();
                _leaderFirstNamesByHandle = Array.Empty<LeaderFirstNameEntry[]>();
                _rankEntriesByHandle = Array.Empty<RankEntry[]>();
                _rankThemeNameByHandle = Array.Empty<string>();
                _handlesByCategory = new Dictionary<NamingThemeCategory, int[]>();
            }
        }

        private static void EnsureCaches(Torlavan.Api.Data.IGameRegistry registry)
        {
            // The fast check also requires a non-empty naming cache, so a registry with no naming
            // themes is rebuilt on every call even when it is the cached one.
            if (_cachedRegistry == registry && _themeIdByHandle.Length > 0)
            {
                return;
            }

            lock (CacheLock)
            {
                // Checked again under the lock because another caller may have finished the
                // rebuild while this one waited.
                if (_cachedRegistry == registry && _themeIdByHandle.Length > 0)
                {
                    return;
                }

                _cachedRegistry = registry;

                var namingRegistry = registry.Get<NamingThemeDefinition>();
                var definitions = namingRegistry.GetAll()
                    .Where(theme => theme != null)
                    .ToArray();

                // First pass: ask the registry for each definition's handle and track the largest;
                // null definitions were already dropped above.
                int maxNamingHandle = -1;
                var handleByIndex = new int[definitions.Length];
                for (int i = 0; i < definitions.Length; i++)
                {
                    handleByIndex[i] = namingRegistry.GetIndex(definitions[i].Id);
                    if (handleByIndex[i] > maxNamingHandle)
                    {
                        maxNamingHandle = handleByIndex[i];
                    }
                }

                // Example: handles 0, 2 and 5 give arrays of length 6 with slots 1, 3 and 4 left
                // null. A maximum of -1 means no definition had a handle, so all naming caches
                // become empty.
                if (maxNamingHandle >= 0)
                {
                    var namesByHandle = new string[maxNamingHandle + 1][];
                    var themeIdByHandle = new string[maxNamingHandle + 1];
                    var categoryByHandle = new NamingThemeCategory[maxNamingHandle + 1];
                    var firstNamesByHandle = new LeaderFirstNameEntry[maxNamingHandle + 1][];
                    for (int i = 0; i < definitions.Length; i++)
                    {
                        int handle = handleByIndex[i];
                        // A negative handle from GetIndex is skipped here, so that definition is
                        // absent from every lookup.
                        if (handle < 0 || handle >= namesByHandle.Length)
                        {
                            continue;
                        }

                        // Null Names or FirstNames are stored as empty arrays, so a defined
                        // theme's slot is never null.
                        namesByHandle[handle] = definitions[i].Names ?? Array.Empty<string>();
                        firstNamesByHandle[handle] = definitions[i].FirstNames ?? Array.Empty<LeaderFirstNameEntry>();
                        themeIdByHandle[handle] = definitions[i].Id;
                        categoryByHandle[handle] = definitions[i].Category;
                    }

                    _namesByHandle = namesByHandle;
                    _themeIdByHandle = themeIdByHandle;
                    _categoryByHandle = categoryByHandle;
                    _leaderFirstNamesByHandle = firstNamesByHandle;

                    var categoryLists = new Dictionary<NamingThemeCategory, List<int>>();
                    // Built from the new arrays; slots with a null or empty id are gap handles and
                    // join no category.
                    for (int handle = 0; handle < _themeIdByHandle.Length; handle++)
                    {
                        if (string.IsNullOrEmpty(_themeIdByHandle[handle]))
                        {
                            continue;
                        }

                        var category = _categoryByHandle[handle];
                        if (!categoryLists.TryGetValue(category, out var list))
                        {
                            list = new List<int>();
                            categoryLists[category] = list;
                        }

                        list.Add(handle);
                    }

                    _handlesByCategory = categoryLists
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());
                }
                else
                {
                    _namesByHandle = Array.Empty<string[]>();
                    _themeIdByHandle = Array.Empty<string>();
                    _categoryByHandle = Array.Empty<NamingThemeCategory>();
                    _leaderFirstNamesByHandle = Array.Empty<LeaderFirstNameEntry[]>();
                    _handlesByCategory = new Dictionary<NamingThemeCategory, int[]>();
                }

                // Rank caches are rebuilt in the same locked pass from the same registry and with
                // the same max-handle sizing; they are never rebuilt on their own.
                var rankRegistry = registry.Get<RankThemeDefinition>();
                var rankDefinitions = rankRegistry.GetAll()
                    .Where(theme => theme != null)
                    .ToArray();

                int maxRankHandle = -1;
                var rankHandleByIndex = new int[rankDefinitions.Length];
                for (int i = 0; i < rankDefinitions.Length; i++)
                {
                    rankHandleByIndex[i] = rankRegistry.GetIndex(rankDefinitions[i].Id);
                    if (rankHandleByIndex[i] > maxRankHandle)
                    {
                        maxRankHandle = rankHandleByIndex[i];
                    }
                }

                if (maxRankHandle < 0)
                {
                    _rankEntriesByHandle = Array.Empty<RankEntry[]>();
                    _rankThemeIdByHandle = Array.Empty<string>();
                    _rankThemeNameByHandle = Array.Empty<string>();
                    // Returns with empty rank caches; the naming caches set above are kept.
                    return;
                }

                var rankEntriesByHandle = new RankEntry[maxRankHandle + 1][];
                var rankThemeIdByHandle = new string[maxRankHandle + 1];
                var rankThemeNameByHandle = new string[maxRankHandle + 1];
                for (int i = 0; i < rankDefinitions.Length; i++)
                {
                    int handle = rankHandleByIndex[i];
                    if (handle < 0 || handle >= rankEntriesByHandle.Length)
                    {
                        continue;
                    }

                    // Null Ranks and ThemeName become empty values, so GetAllRankThemes still
                    // counts this handle.
                    rankEntriesByHandle[handle] = rankDefinitions[i].Ranks ?? Array.Empty<RankEntry>();
                    rankThemeIdByHandle[handle] = rankDefinitions[i].Id;
                    rankThemeNameByHandle[handle] = rankDefinitions[i].ThemeName ?? string.Empty;
                }

                _rankEntriesByHandle = rankEntriesByHandle;
                _rankThemeIdByHandle = rankThemeIdByHandle;
                _rankThemeNameByHandle = rankThemeNameByHandle;
            }
        }

        /// <summary>
        /// Resolves a theme id (for example <c>vanilla:latin</c>) to its registry handle.
        /// </summary>
        public static int GetThemeHandle(Torlavan.Api.Data.IGameRegistry registry, string themeId)
        {
            // Goes to the registry directly without touching the caches.
            return registry.Get<NamingThemeDefinition>().GetIndex(themeId);
        }

        public static int GetRankThemeHandle(Torlavan.Api.Data.IGameRegistry registry, string themeId)
        {
            return registry.Get<RankThemeDefinition>().GetIndex(themeId);
        }

        /// <summary>
        /// This and the other handle lookups share one shape: a negative handle returns before any
        /// cache build, and a handle past the end or on a gap yields an empty result.
        /// </summary>
        public static string[] GetThemeNames(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return Array.Empty<string>();
            }

            EnsureCaches(registry);

            if (handle >= _namesByHandle.Length)
            {
                return Array.Empty<string>();
            }

            return _namesByHandle[handle] ?? Array.Empty<string>();
        }

        public static LeaderFirstNameEntry[] GetLeaderFirstNames(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return Array.Empty<LeaderFirstNameEntry>();
            }

            EnsureCaches(registry);

            if (handle >= _leaderFirstNamesByHandle.Length)
            {
                return Array.Empty<LeaderFirstNameEntry>();
            }

            return _leaderFirstNamesByHandle[handle] ?? Array.Empty<LeaderFirstNameEntry>();
        }

        public static RankEntry[] GetRankEntries(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return Array.Empty<RankEntry>();
            }

            EnsureCaches(registry);

            if (handle >= _rankEntriesByHandle.Length)
            {
                return Array.Empty<RankEntry>();
            }

            return _rankEntriesByHandle[handle] ?? Array.Empty<RankEntry>();
        }

        public static int[] GetThemesByCategory(Torlavan.Api.Data.IGameRegistry registry, NamingThemeCategory category)
        {
            // Returns the cached handle array for the category, or an empty array when no theme
            // has that category.
            EnsureCaches(registry);

            if (!_handlesByCategory.TryGetValue(category, out var handles))
            {
                return Array.Empty<int>();
            }

            return handles;
        }

        public static string GetThemeDisplayName(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return string.Empty;
            }

            EnsureCaches(registry);

            if (handle >= _themeIdByHandle.Length)
            {
                return string.Empty;
            }

            var themeId = _themeIdByHandle[handle];
            if (string.IsNullOrEmpty(themeId))
            {
                return string.Empty;
            }

            // Prefer the definition's description; fall back to a spaced rendering of
            // the id's suffix.
            var def = registry.Get<NamingThemeDefinition>().Get(themeId);
            // The description is looked up in the registry on each call rather than cached.
            var description = def?.Description;
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }

            return ThemeIdToDisplayName(themeId);
        }

        /// <summary>
        /// Drops the id's prefix up to the colon, turns underscores into spaces and splits
        /// camel-cased words: <c>"vanilla:new_world"</c> -&gt; <c>"new world"</c>.
        /// </summary>
        public static string ThemeIdToDisplayName(string themeId)
        {
            // Example: "vanilla:NewWorld" becomes "New World", with a space inserted only where an
            // uppercase letter follows a lowercase one; "ABC" stays "ABC".
            ReadOnlySpan<char> span = themeId.AsSpan();

            int colonIdx = span.IndexOf(':');
            // A colon at the very end is not treated as a prefix separator: "vanilla:" is returned
            // unchanged.
            if (colonIdx >= 0 && colonIdx < span.Length - 1)
            {
                span = span.Slice(colonIdx + 1);
            }

            // The extra capacity leaves room for a few inserted spaces; the builder grows if more
            // are needed.
            var sb = new StringBuilder(span.Length + 8);
            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                if (c == '_')
                {
                    sb.Append(' ');
                    continue;
                }

                if (i > 0 && char.IsUpper(c) && char.IsLower(span[i - 1]))
                {
                    sb.Append(' ');
                    sb.Append(c);
                    continue;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the theme id itself, not a display name.
        /// </summary>
        public static string GetThemeName(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return string.Empty;
            }

            EnsureCaches(registry);

            if (handle >= _themeIdByHandle.Length)
            {
                return string.Empty;
            }

            return _themeIdByHandle[handle] ?? string.Empty;
        }

        /// <summary>
        /// Returns the rank definition's ThemeName, or empty for a missing or gap handle.
        /// </summary>
        public static string GetRankThemeName(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return string.Empty;
            }

            EnsureCaches(registry);

            if (handle >= _rankThemeNameByHandle.Length)
            {
                return string.Empty;
            }

            return _rankThemeNameByHandle[handle] ?? string.Empty;
        }

        public static string GetRankThemeId(Torlavan.Api.Data.IGameRegistry registry, int handle)
        {
            if (handle < 0)
            {
                return string.Empty;
            }

            EnsureCaches(registry);

            if (handle >= _rankThemeIdByHandle.Length)
            {
                return string.Empty;
            }

            return _rankThemeIdByHandle[handle] ?? string.Empty;
        }

        /// <summary>
        /// Lists every rank handle that had a definition. These are the non-null slots, since a
        /// defined handle stores at least an empty array. Example: rank handles 0 and 3 give [0,
        /// 3].
        /// </summary>
        public static int[] GetAllRankThemes(Torlavan.Api.Data.IGameRegistry registry)
        {
            EnsureCaches(registry);

            if (_rankEntriesByHandle.Length == 0)
            {
                return Array.Empty<int>();
            }

            var list = new List<int>();
            for (int handle = 0; handle < _rankEntriesByHandle.Length; handle++)
            {
                if (_rankEntriesByHandle[handle] != null)
                {
                    list.Add(handle);
                }
            }

            return list.ToArray();
        }
    }
}
