/*
 * Builds and caches handle-indexed lookup tables of research fields and research categories from a
 * game registry, so callers can turn loose text tokens into integer handles and read per-handle
 * properties without repeated registry queries. Every cached accessor calls EnsureCaches, which
 * rebuilds all tables whenever a different registry instance is passed. The field tables are built
 * first because category building resolves each category's field token through the field lookup.
 * Token resolution tries the registry's exact index first, then normalized spelling variants plus
 * built-in groups of equivalent field names. Other members read category definitions straight from
 * the registry, generate virtual dropdown options from tiers and unlocked technologies, and load
 * spec templates from JSON files found by walking up from the application base directory.
 */
using System.Text.Json;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Research.Data;

/// <summary>
/// All state is static and shared by every caller in the process, and the tables describe one
/// registry at a time.
/// </summary>
public static class ResearchRegistry
{
    /// <summary>
    /// The number of technology slots of a component design (ComponentDesign.SelectedTechHandles).
    /// </summary>
    public const int TechCountCapacity = 8;

    /// <summary>
    /// Serializes cache rebuilds and invalidation; readers of the tables take no lock and see
    /// whichever array references were last assigned.
    /// </summary>
    private static readonly object CacheLock = new();
    /// <summary>
    /// Registry instance the tables were built from; it is compared by reference, so passing a
    /// different instance, even one with identical content, forces a full rebuild.
    /// </summary>
    private static IGameRegistry? _cachedRegistry;

    /// <summary>
    /// Field tables are parallel arrays indexed by handle, which is the registry's index for the
    /// definition; slots with no definition keep a null id and are skipped by the enumerating
    /// methods.
    /// </summary>
    private static string[] _fieldIdByHandle = Array.Empty<string>();
    private static string[] _fieldNameByHandle = Array.Empty<string>();
    private static string[] _fieldShortNameByHandle = Array.Empty<string>();
    private static string[] _fieldAbbreviationByHandle = Array.Empty<string>();
    private static bool[] _fieldDoNotDisplayByHandle = Array.Empty<bool>();
    /// <summary>
    /// Maps every normalized variant of a field's id, names, abbreviation, aliases and matched
    /// equivalence rows to its handle; the first field to claim a variant keeps it.
    /// </summary>
    private static Dictionary<string, int> _fieldHandleByToken = new(StringComparer.Ordinal);

    private static string[] _categoryIdByHandle = Array.Empty<string>();
    private static string[] _categoryNameByHandle = Array.Empty<string>();
    /// <summary>
    /// The category's resolved field handle, or -1 when its research_field_id could not be resolved
    /// or the slot holds no category.
    /// </summary>
    private static int[] _categoryFieldHandleByHandle = Array.Empty<int>();
    private static Dictionary<string, int> _categoryHandleByToken = new(StringComparer.Ordinal);
    /// <summary>
    /// Field handle to the handles of the categories in that field, in ascending handle order;
    /// filled only after every category slot is written.
    /// </summary>
    private static Dictionary<int, int[]> _categoryHandlesByFieldHandle = new();

    private static string[] _categoryCalculationIdByHandle = Array.Empty<string>();
    private static string[] _categoryNoteFieldByHandle = Array.Empty<string>();
    /// <summary>
    /// Components flag per category; only the value 1 counts as a component category in the filters
    /// below.
    /// </summary>
    private static int[] _categoryComponentsByHandle = Array.Empty<int>();
    /// <summary>
    /// The value -1 marks a category that belongs to no class summary group.
    /// </summary>
    private static int[] _categoryClassSummaryGroupIdByHandle = Array.Empty<int>();
    private static string[] _categoryComponentTypeKeyByHandle = Array.Empty<string>();

    /// <summary>
    /// Numeric category_id to handle; only positive ids are stored, and a later category with the
    /// same id replaces an earlier one.
    /// </summary>
    private static Dictionary<int, int> _categoryHandleByCategoryIdInt = new();

    /// <summary>
    /// Group id to category handles in the order the registry enumerates the definitions; these
    /// arrays are handed to callers as they are.
    /// </summary>
    private static Dictionary<int, int[]> _categoryHandlesByClassSummaryGroupId = new();

    /// <summary>
    /// Display order of class summary groups; it is copied or filtered before being returned, so
    /// callers never hold this array.
    /// </summary>
    private static readonly int[] OrderedClassSummaryGroupIds =
        [7, 9, 2, 4, 8, 1, 3, 6, 0];

    /// <summary>
    /// Display name for each group id in OrderedClassSummaryGroupIds; GetClassSummaryGroupName
    /// returns an empty string for any id not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ClassSummaryGroupNames = new Dictionary<int, string>
    {
        [7] = "Essential Systems",
        [9] = "Production",
        [2] = "Propulsion",
        [4] = "Sensor Systems",
        [8] = "Transport and Logistics",
        [1] = "Combat - Beam",
        [3] = "Combat - Missile",
        [6] = "Defence",
        [0] = "Other",
    };

    /// <summary>
    /// Each row lists spellings that denote one field. If a field's id, name, short name,
    /// abbreviation or alias shares a normalized variant with any entry of a row, every entry of
    /// that row is indexed to that field. For example, 'Energy Weapons' then also resolves a field
    /// whose id is Core:DirectFireWeapons.
    /// </summary>
    private static readonly string[][] EquivalentFieldTokens =
    [
        ["Core:PowerAndPropulsion", "Core:PowerPropulsion", "Power and Propulsion", "Power & Propulsion"],
        ["Core:SensorsAndControlSystems", "Core:SensorsControl", "Sensors and Control Systems", "Sensors"],
        ["Core:DirectFireWeapons", "Core:EnergyWeapons", "Direct Fire Weapons", "Energy Weapons"],
        ["Core:Missiles", "Core:MissilesKinetic", "Missiles", "Missiles / Kinetic Weapons"],
        ["Core:ConstructionProduction", "Construction / Production", "Construction and Production"],
        ["Core:Logistics", "Logistics"],
        ["Core:DefensiveSystems", "Defensive Systems"],
        ["Core:BiologyGenetics", "Biology / Genetics", "Biology and Genetics", "Biology"],
        ["Core:GroundCombat", "Ground Combat"],
        ["Core:ComponentCreation", "Component Creation"],
    ];

    /// <summary>
    /// Directory located by FindSpecsTemplatePath, reused by later calls while the directory still
    /// exists.
    /// </summary>
    private static string? _specsTemplateDir;

    /// <summary>
    /// Clears the cached registry and swaps every table for an empty one, so the next accessor
    /// rebuilds from scratch. Needed when a registry's contents change while its instance stays the
    /// same, because EnsureCaches only compares references.
    /// </summary>
    public static void InvalidateCaches()
    {
        lock (CacheLock)
        {
            _cachedRegistry = null;
            _fieldIdByHandle = Array.Empty<string>();
            _fieldNameByHandle = Array.Empty<string>();
            _fieldShortNameByHandle = Array.Empty<string>();
            _fieldAbbreviationByHandle = Array.Empty<string>();
            _fieldDoNotDisplayByHandle = Array.Empty<bool>();
            _fieldHandleByToken = new Dictionary<string, int>();
            _categoryIdByHandle = Array.Empty<string>();
            _categoryNameByHandle = Array.Empty<string>();
            _categoryFieldHandleByHandle = Array.Empty<int>();
            _categoryHandleByToken = new Dictionary<string, int>();
            _categoryHandlesByFieldHandle = new Dictionary<int, int[]>();
            _categoryCalculationIdByHandle = Array.Empty<string>();
            _categoryNoteFieldByHandle = Array.Empty<string>();
            _categoryComponentsByHandle = Array.Empty<int>();
            _categoryClassSummaryGroupIdByHandle = Array.Empty<int>();
            _categoryComponentTypeKeyByHandle = Array.Empty<string>();
            _categoryHandleByCategoryIdInt = new Dictionary<int, int>();
            _categoryHandlesByClassSummaryGroupId = new Dictionary<int, int[]>();
        }
    }

    /// <summary>
    /// Resolves a field token in two stages: an exact registry id match wins, otherwise each
    /// normalized variant is looked up in order and the first hit is returned. Blank or unmatched
    /// tokens give -1.
    /// </summary>
    private static int ResolveFieldHandle(IGameRegistry registry, string fieldToken, Dictionary<string, int> lookup)
    {
        if (string.IsNullOrWhiteSpace(fieldToken))
            return -1;

        // The exact id index comes first, so a real field id is never shadowed by a variant that
        // another field claimed in the lookup.
        int directIndex = registry.Get<ResearchFieldDefinition>().GetIndex(fieldToken);
        if (directIndex >= 0)
            return directIndex;

        foreach (string token in GetLookupTokens(fieldToken))
        {
            if (lookup.TryGetValue(token, out int handle))
                return handle;
        }

        return -1;
    }

    /// <summary>
    /// Same two-stage resolution as ResolveFieldHandle, run against the category registry and the
    /// category lookup.
    /// </summary>
    private static int ResolveCategoryHandle(IGameRegistry registry, string categoryToken, Dictionary<string, int> lookup)
    {
        if (string.IsNullOrWhiteSpace(categoryToken))
            return -1;

        int directIndex = registry.Get<ResearchCategoryDefinition>().GetIndex(categoryToken);
        if (directIndex >= 0)
            return directIndex;

        foreach (string token in GetLookupTokens(categoryToken))
        {
            if (lookup.TryGetValue(token, out int handle))
                return handle;
        }

        return -1;
    }

    /// <summary>
    /// TryAdd keeps the first handle registered for a variant, so when two definitions normalize to
    /// the same text, the one enumerated earlier wins.
    /// </summary>
    private static void AddLookupToken(Dictionary<string, int> lookup, string token, int handle)
    {
        foreach (string value in GetLookupTokens(token))
        {
            lookup.TryAdd(value, handle);
        }
    }

    /// <summary>
    /// Produces the distinct spelling variants used as lookup keys, in a fixed order. Example:
    /// 'Power &amp; Propulsion' gives 'power &amp; propulsion', then 'powerandpropulsion', then
    /// 'powerpropulsion'; the dotted variant is dropped as a duplicate because there is no dot.
    /// 'Core:PowerAndPropulsion' ends with 'corepowerpropulsion', the same variant as
    /// 'Core:PowerPropulsion', which is how those two spellings meet.
    /// </summary>
    private static IEnumerable<string> GetLookupTokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            yield break;

        string normalized = NormalizeWhitespace(value);
        if (normalized.Length == 0)
            yield break;

        // Build variants: lowercased, dotted, transliterated.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new List<string>();

        void Add(string candidate)
        {
            // Skips empty results and repeats; for example, a token made only of punctuation
            // compacts to an empty string and adds nothing.
            if (!string.IsNullOrEmpty(candidate) && seen.Add(candidate))
                tokens.Add(candidate);
        }

        string lower = normalized.ToLowerInvariant();
        Add(lower);
        // Dots become colons, so 'Core.Logistics' and 'Core:Logistics' share a variant.
        string dotted = lower.Replace('.', ':');
        Add(dotted);

        // Transliterate '&'→'and', '/'→' ', '_'→' ', '-'→' ' then keep
        // only letters and digits.
        string translit = dotted
            .Replace("&", " and ", StringComparison.Ordinal)
            .Replace("/", " ", StringComparison.Ordinal)
            .Replace("_", " ", StringComparison.Ordinal)
            .Replace("-", " ", StringComparison.Ordinal);

        // Keeps only letters and digits, so spacing, colons and punctuation stop mattering:
        // 'core:ground combat' becomes 'coregroundcombat'.
        var sb = new List<char>(translit.Length);
        foreach (char ch in translit)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Add(ch);
        }
        string compact = new string(sb.ToArray());
        Add(compact);
        // Removes every occurrence of 'and', including inside words, so names joined by 'and' or
        // '&' meet the plain concatenation.
        Add(compact.Replace("and", string.Empty, StringComparison.Ordinal));

        // Variants are collected in full before yielding, so the order is lowercased, dotted,
        // compact, then compact without 'and', with duplicates left out.
        foreach (string token in tokens)
            yield return token;
    }

    /// <summary>
    /// Trims both ends and collapses every run of whitespace characters, tabs and newlines
    /// included, into one space: '  Ground \t Combat ' becomes 'Ground Combat'.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        var sb = new List<char>(value.Length);
        bool lastWasSpace = false;

        foreach (char ch in value.Trim())
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    sb.Add(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Add(ch);
                lastWasSpace = false;
            }
        }

        return new string(sb.ToArray());
    }

    /// <summary>
    /// True when the two strings share at least one variant from GetLookupTokens; a blank side
    /// yields no variants and so never matches.
    /// </summary>
    private static bool TokensMatch(string left, string right)
    {
        string[] leftTokens = GetLookupTokens(left).ToArray();
        string[] rightTokens = GetLookupTokens(right).ToArray();
        return leftTokens.Intersect(rightTokens, StringComparer.Ordinal).Any();
    }

    /// <summary>
    /// Tests every entry of one equivalence row against the field's id, name, short name,
    /// abbreviation and aliases, using variant overlap rather than exact text.
    /// </summary>
    private static bool FieldMatchesEquivalentGroup(ResearchFieldDefinition field, string[] equivalentTokens)
    {
        foreach (string token in equivalentTokens)
        {
            if (TokensMatch(field.Id, token)
                || TokensMatch(field.Name, token)
                || TokensMatch(field.ShortName, token)
                || TokensMatch(field.Abbreviation, token)
                || field.Aliases.Any(alias => TokensMatch(alias, token)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Registers the field's own spellings, then every entry of each equivalence row the field
    /// matches, all under the same handle.
    /// </summary>
    private static void IndexFieldTokens(Dictionary<string, int> lookup, int handle, ResearchFieldDefinition field)
    {
        AddLookupToken(lookup, field.Id, handle);
        AddLookupToken(lookup, field.Name, handle);
        AddLookupToken(lookup, field.ShortName, handle);
        AddLookupToken(lookup, field.Abbreviation, handle);

        foreach (string alias in field.Aliases)
            AddLookupToken(lookup, alias, handle);

        foreach (string[] equivalentTokens in EquivalentFieldTokens)
        {
            if (!FieldMatchesEquivalentGroup(field, equivalentTokens))
                continue;

            foreach (string token in equivalentTokens)
                AddLookupToken(lookup, token, handle);
        }
    }

    /// <summary>
    /// Categories have no equivalence rows; only the id, the name and the aliases are indexed.
    /// </summary>
    private static void IndexCategoryTokens(Dictionary<string, int> lookup, int handle, ResearchCategoryDefinition category)
    {
        AddLookupToken(lookup, category.Id, handle);
        AddLookupToken(lookup, category.Name, handle);

        foreach (string alias in category.Aliases)
            AddLookupToken(lookup, alias, handle);
    }

    /// <summary>
    /// Double-checked rebuild: the unlocked check returns early when the tables already describe
    /// this registry, and the check is repeated under the lock so concurrent callers do not rebuild
    /// twice. Because the check also needs a non-empty field table, a registry with no fields
    /// triggers a rebuild on every call.
    /// </summary>
    private static void EnsureCaches(IGameRegistry registry)
    {
        if (ReferenceEquals(_cachedRegistry, registry) && _fieldIdByHandle.Length > 0)
            return;

        lock (CacheLock)
        {
            if (ReferenceEquals(_cachedRegistry, registry) && _fieldIdByHandle.Length > 0)
                return;

            _cachedRegistry = registry;
            // Fields must be built before categories, because BuildCategoryCache resolves each
            // category's research_field_id through _fieldHandleByToken.
            BuildFieldCache(registry);
            BuildCategoryCache(registry);
        }
    }

    /// <summary>
    /// Sizes the field arrays by the largest registry index rather than by the definition count, so
    /// a handle indexes them directly; indices with no definition leave null entries.
    /// </summary>
    private static void BuildFieldCache(IGameRegistry registry)
    {
        IRegistry<ResearchFieldDefinition> fields = registry.Get<ResearchFieldDefinition>();
        var all = fields.GetAll().ToArray();

        // Pre-compute handle indices and find max in one pass
        var handles = new int[all.Length];
        int maxHandle = -1;
        int i;
        for (i = 0; i < all.Length; i++)
        {
            // The handle is the registry's index for the id, not the definition's position in the
            // GetAll result.
            handles[i] = fields.GetIndex(all[i].Id);
            if (handles[i] > maxHandle) maxHandle = handles[i];
        }

        // No definition has a non-negative index, so there is nothing to store and the id and name
        // arrays become empty.
        if (maxHandle < 0)
        {
            _fieldIdByHandle = Array.Empty<string>();
            _fieldNameByHandle = Array.Empty<string>();
            _fieldShortNameByHandle = Array.Empty<string>();
            _fieldAbbreviationByHandle = Array.Empty<string>();
            return;
        }

        var ids = new string[maxHandle + 1];
        var names = new string[maxHandle + 1];
        var shortNames = new string[maxHandle + 1];
        var abbrevs = new string[maxHandle + 1];
        var doNotDisplay = new bool[maxHandle + 1];
        var lookup = new Dictionary<string, int>(StringComparer.Ordinal);

        for (int h = 0; h < all.Length; h++)
        {
            int handle = handles[h];
            // Skips definitions whose id the registry could not index.
            if (handle < 0 || handle >= ids.Length) continue;

            ids[handle] = all[h].Id;
            names[handle] = all[h].Name;
            shortNames[handle] = all[h].ShortName;
            abbrevs[handle] = all[h].Abbreviation;
            doNotDisplay[handle] = all[h].DoNotDisplay;
            IndexFieldTokens(lookup, handle, all[h]);
        }

        // Each table is swapped in only once it is fully built, so no partly filled array is
        // published.
        _fieldIdByHandle = ids;
        _fieldNameByHandle = names;
        _fieldShortNameByHandle = shortNames;
        _fieldAbbreviationByHandle = abbrevs;
        _fieldDoNotDisplayByHandle = doNotDisplay;
        _fieldHandleByToken = lookup;
    }

    /// <summary>
    /// Builds the category tables the same way as the field tables, plus the per-field, numeric-id
    /// and class-summary-group indexes derived from each definition.
    /// </summary>
    private static void BuildCategoryCache(IGameRegistry registry)
    {
        IRegistry<ResearchCategoryDefinition> categories = registry.Get<ResearchCategoryDefinition>();
        var all = categories.GetAll().ToArray();

        // Pre-compute handle indices and find max
        var handles = new int[all.Length];
        int maxHandle = -1;
        int i;
        for (i = 0; i < all.Length; i++)
        {
            handles[i] = categories.GetIndex(all[i].Id);
            if (handles[i] > maxHandle) maxHandle = handles[i];
        }

        if (maxHandle < 0)
        {
            _categoryIdByHandle = Array.Empty<string>();
            _categoryNameByHandle = Array.Empty<string>();
            _categoryFieldHandleByHandle = Array.Empty<int>();
            _categoryHandlesByFieldHandle = new Dictionary<int, int[]>();
            _categoryCalculationIdByHandle = Array.Empty<string>();
            _categoryNoteFieldByHandle = Array.Empty<string>();
            _categoryComponentsByHandle = Array.Empty<int>();
            _categoryClassSummaryGroupIdByHandle = Array.Empty<int>();
            _categoryHandlesByClassSummaryGroupId = new Dictionary<int, int[]>();
            return;
        }

        var ids = new string[maxHandle + 1];
        var names = new string[maxHandle + 1];
        var fieldHandles = new int[maxHandle + 1];
        var lookup = new Dictionary<string, int>(StringComparer.Ordinal);

        var calcIds = new string[maxHandle + 1];
        var noteFields = new string[maxHandle + 1];
        var components = new int[maxHandle + 1];
        var classSummaryGroupIds = new int[maxHandle + 1];
        var componentTypeKeys = new string[maxHandle + 1];
        var categoryIdIntToHandle = new Dictionary<int, int>();
        var classSummaryGroupToHandles = new Dictionary<int, List<int>>();

        // -1 marks slots with no definition, no resolved field or no group, keeping them distinct
        // from field handle 0 and group 0.
        Array.Fill(fieldHandles, -1);
        Array.Fill(classSummaryGroupIds, -1);

        for (int c = 0; c < all.Length; c++)
        {
            int handle = handles[c];
            if (handle < 0 || handle >= ids.Length) continue;

            ids[handle] = all[c].Id;
            names[handle] = all[c].Name;
            IndexCategoryTokens(lookup, handle, all[c]);

            // Null calculation ids and note fields are stored as empty strings.
            calcIds[handle] = all[c].CalculationId ?? string.Empty;
            noteFields[handle] = all[c].NoteField ?? string.Empty;
            components[handle] = all[c].Components;
            classSummaryGroupIds[handle] = all[c].ClassSummaryGroupId;
            componentTypeKeys[handle] = all[c].ComponentTypeKey;

            // Only positive numeric ids are indexed; categories with zero or negative ids cannot
            // be reached through GetHandleByCategoryIdInt.
            if (all[c].CategoryId > 0)
                categoryIdIntToHandle[all[c].CategoryId] = handle;

            // A negative group id leaves the category out of every class summary group.
            if (all[c].ClassSummaryGroupId >= 0)
            {
                if (!classSummaryGroupToHandles.TryGetValue(all[c].ClassSummaryGroupId, out List<int>? csgList))
                {
                    csgList = new List<int>();
                    classSummaryGroupToHandles[all[c].ClassSummaryGroupId] = csgList;
                }
                csgList.Add(handle);
            }

            // Uses the field lookup that was just built, so a category can name its field by any
            // spelling the field was indexed under; an unresolved field stores -1.
            int fieldHandle = ResolveFieldHandle(registry, all[c].ResearchFieldId, _fieldHandleByToken);
            fieldHandles[handle] = fieldHandle;
        }

        _categoryIdByHandle = ids;
        _categoryNameByHandle = names;
        _categoryFieldHandleByHandle = fieldHandles;
        _categoryHandleByToken = lookup;
        _categoryCalculationIdByHandle = calcIds;
        _categoryNoteFieldByHandle = noteFields;
        _categoryComponentsByHandle = components;
        _categoryClassSummaryGroupIdByHandle = classSummaryGroupIds;
        _categoryComponentTypeKeyByHandle = componentTypeKeys;
        _categoryHandleByCategoryIdInt = categoryIdIntToHandle;
        // The lists become arrays keyed by group id, and those arrays are what callers receive.
        _categoryHandlesByClassSummaryGroupId = classSummaryGroupToHandles.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());

        var fieldToHandles = new Dictionary<int, List<int>>();
        // Walks handles in ascending order, so each field's category array is sorted by handle;
        // empty slots and categories without a resolved field are left out.
        for (int handle = 0; handle < _categoryIdByHandle.Length; handle++)
        {
            if (string.IsNullOrEmpty(_categoryIdByHandle[handle]))
                continue;

            int fieldHandle = _categoryFieldHandleByHandle[handle];
            if (fieldHandle < 0)
                continue;

            if (!fieldToHandles.TryGetValue(fieldHandle, out List<int>? list))
            {
                list = new List<int>();
                fieldToHandles[fieldHandle] = list;
            }
            list.Add(handle);
        }

        _categoryHandlesByFieldHandle = fieldToHandles.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());
    }

    /// <summary>
    /// Returns -1 for blank or unresolvable tokens; otherwise returns the handle of the field that
    /// matches by exact id or by any normalized variant.
    /// </summary>
    public static int GetFieldHandle(IGameRegistry registry, string fieldId)
    {
        if (string.IsNullOrWhiteSpace(fieldId))
            return -1;

        EnsureCaches(registry);
        return ResolveFieldHandle(registry, fieldId, _fieldHandleByToken);
    }

    /// <summary>
    /// Resolves the token and returns the field's Name. It falls back to the token itself when the
    /// token resolves to nothing or to a field with a blank name.
    /// </summary>
    public static string GetFieldDisplayName(IGameRegistry registry, string fieldToken)
    {
        if (string.IsNullOrWhiteSpace(fieldToken))
            return string.Empty;

        int handle = GetFieldHandle(registry, fieldToken);
        if (handle < 0)
            return fieldToken;

        string displayName = GetFieldName(registry, handle);
        return string.IsNullOrWhiteSpace(displayName) ? fieldToken : displayName;
    }

    /// <summary>
    /// Blank input falls back to a trimmed, case-insensitive comparison, so two blanks or two nulls
    /// are equal but null and empty are not. When both sides resolve, equality is decided by
    /// handle. When either side does not resolve, the strings count as equivalent if they share a
    /// normalized variant, as 'Energy Weapons' and 'energy_weapons' do.
    /// </summary>
    public static bool AreEquivalentFieldTokens(IGameRegistry registry, string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

        int leftHandle = GetFieldHandle(registry, left);
        int rightHandle = GetFieldHandle(registry, right);
        if (leftHandle >= 0 && rightHandle >= 0)
            return leftHandle == rightHandle;

        return TokensMatch(left, right);
    }

    /// <summary>
    /// Shared handle-getter pattern: a negative handle returns empty before the caches are touched,
    /// and a handle past the table or on an empty slot also returns an empty string.
    /// </summary>
    public static string GetFieldId(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _fieldIdByHandle.Length) return string.Empty;
        return _fieldIdByHandle[handle] ?? string.Empty;
    }

    public static string GetFieldName(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _fieldNameByHandle.Length) return string.Empty;
        return _fieldNameByHandle[handle] ?? string.Empty;
    }

    public static string GetFieldShortName(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _fieldShortNameByHandle.Length) return string.Empty;
        return _fieldShortNameByHandle[handle] ?? string.Empty;
    }

    public static string GetFieldAbbreviation(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _fieldAbbreviationByHandle.Length) return string.Empty;
        return _fieldAbbreviationByHandle[handle] ?? string.Empty;
    }

    /// <summary>
    /// Handles of all filled slots in ascending order; gaps in the registry's indices are skipped.
    /// </summary>
    public static int[] GetAllFieldHandles(IGameRegistry registry)
    {
        EnsureCaches(registry);
        if (_fieldIdByHandle.Length == 0) return Array.Empty<int>();

        var handles = new List<int>();
        for (int i = 0; i < _fieldIdByHandle.Length; i++)
        {
            if (!string.IsNullOrEmpty(_fieldIdByHandle[i]))
                handles.Add(i);
        }
        return handles.ToArray();
    }

    /// <summary>
    /// Returns field handles filtered to only those fields that should appear in UI displays
    /// (field selector, stacked bars, sort menus, etc.).
    /// Filters out fields marked as do-not-display.
    /// </summary>
    public static int[] GetDisplayableFieldHandles(IGameRegistry registry)
    {
        EnsureCaches(registry);
        if (_fieldIdByHandle.Length == 0) return Array.Empty<int>();

        var handles = new List<int>();
        for (int i = 0; i < _fieldIdByHandle.Length; i++)
        {
            // _fieldDoNotDisplayByHandle is built alongside the id table and has the same length.
            if (!string.IsNullOrEmpty(_fieldIdByHandle[i]) && !_fieldDoNotDisplayByHandle[i])
                handles.Add(i);
        }
        return handles.ToArray();
    }

    /// <summary>
    /// Returns <c>true</c> if the field at the given handle should be excluded from
    /// display UI (field selector, stacked bars, sort menus, etc.).
    /// </summary>
    public static bool IsFieldDoNotDisplay(IGameRegistry registry, int handle)
    {
        // Negative or out-of-range handles count as displayable.
        if (handle < 0) return false;
        EnsureCaches(registry);
        if (handle >= _fieldDoNotDisplayByHandle.Length) return false;
        return _fieldDoNotDisplayByHandle[handle];
    }

    /// <summary>
    /// Category counterpart of GetFieldHandle; resolves by exact id, then by normalized variants of
    /// ids, names and aliases, with no equivalence rows.
    /// </summary>
    public static int GetCategoryHandle(IGameRegistry registry, string categoryId)
    {
        if (string.IsNullOrWhiteSpace(categoryId))
            return -1;

        EnsureCaches(registry);
        return ResolveCategoryHandle(registry, categoryId, _categoryHandleByToken);
    }

    public static string GetCategoryId(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _categoryIdByHandle.Length) return string.Empty;
        return _categoryIdByHandle[handle] ?? string.Empty;
    }

    public static string GetCategoryName(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _categoryNameByHandle.Length) return string.Empty;
        return _categoryNameByHandle[handle] ?? string.Empty;
    }

    public static int GetCategoryFieldHandle(IGameRegistry registry, int categoryHandle)
    {
        if (categoryHandle < 0)
            return -1;

        EnsureCaches(registry);
        if (categoryHandle >= _categoryFieldHandleByHandle.Length)
            return -1;

        // May be -1 for a category whose field did not resolve.
        return _categoryFieldHandleByHandle[categoryHandle];
    }

    public static int[] GetCategoriesByField(IGameRegistry registry, int fieldHandle)
    {
        if (fieldHandle < 0)
            return Array.Empty<int>();

        EnsureCaches(registry);
        // Returns the cached array itself, so changes a caller makes to it would be seen by every
        // later caller; an unknown field gets an empty array.
        if (!_categoryHandlesByFieldHandle.TryGetValue(fieldHandle, out int[]? handles))
            return Array.Empty<int>();

        return handles;
    }

    public static int[] GetAllCategoryHandles(IGameRegistry registry)
    {
        EnsureCaches(registry);
        if (_categoryIdByHandle.Length == 0) return Array.Empty<int>();

        var handles = new List<int>();
        for (int i = 0; i < _categoryIdByHandle.Length; i++)
        {
            if (!string.IsNullOrEmpty(_categoryIdByHandle[i]))
                handles.Add(i);
        }
        return handles.ToArray();
    }

    /// <summary>Returns the class summary group id (0-9) for a category handle. Returns -1 if not found.</summary>
    public static int GetClassSummaryGroupId(IGameRegistry registry, int categoryHandle)
    {
        // Returns -1 for negative or out-of-range handles, and also for categories that belong to
        // no group.
        if (categoryHandle < 0) return -1;
        EnsureCaches(registry);
        if (categoryHandle >= _categoryClassSummaryGroupIdByHandle.Length) return -1;
        return _categoryClassSummaryGroupIdByHandle[categoryHandle];
    }

    /// <summary>
    /// Needs no registry; the name comes from the fixed table.
    /// </summary>
    public static string GetClassSummaryGroupName(int classSummaryGroupId)
    {
        return ClassSummaryGroupNames.TryGetValue(classSummaryGroupId, out string? name) ? name : string.Empty;
    }

    /// <summary>
    /// Returns group ids in display order. With includeEmpty, a copy of the full order comes back.
    /// Otherwise a group is kept only if it has at least one category with Components == 1, so
    /// groups holding only non-component categories are dropped.
    /// </summary>
    public static int[] GetOrderedClassSummaryGroupIds(IGameRegistry registry, bool includeEmpty = false)
    {
        EnsureCaches(registry);
        if (includeEmpty)
            return OrderedClassSummaryGroupIds.ToArray();

        return OrderedClassSummaryGroupIds
            .Where(classSummaryGroupId => GetComponentCategoriesByClassSummaryGroup(registry, classSummaryGroupId).Length > 0)
            .ToArray();
    }

    /// <summary>Returns category handles for a given class summary group id. Caller must not mutate the returned array.</summary>
    public static int[] GetCategoriesByClassSummaryGroup(IGameRegistry registry, int classSummaryGroupId)
    {
        EnsureCaches(registry);
        return _categoryHandlesByClassSummaryGroupId.TryGetValue(classSummaryGroupId, out int[]? arr) ? arr : Array.Empty<int>();
    }

    /// <summary>
    /// Filters the group's cached handles to those whose Components flag is exactly 1; builds a new
    /// array on every call.
    /// </summary>
    public static int[] GetComponentCategoriesByClassSummaryGroup(IGameRegistry registry, int classSummaryGroupId)
    {
        EnsureCaches(registry);
        if (!_categoryHandlesByClassSummaryGroupId.TryGetValue(classSummaryGroupId, out int[]? handles))
            return Array.Empty<int>();

        return handles
            .Where(handle => handle >= 0 && handle < _categoryComponentsByHandle.Length && _categoryComponentsByHandle[handle] == 1)
            .ToArray();
    }

    /// <summary>Returns category handles where Components == 1.</summary>
    public static int[] GetComponentCategories(IGameRegistry registry)
    {
        EnsureCaches(registry);
        if (_categoryIdByHandle.Length == 0) return Array.Empty<int>();

        var handles = new List<int>();
        for (int i = 0; i < _categoryIdByHandle.Length; i++)
        {
            // Ascending handle order; empty slots are skipped before the flag is read.
            if (!string.IsNullOrEmpty(_categoryIdByHandle[i]) && _categoryComponentsByHandle[i] == 1)
                handles.Add(i);
        }
        return handles.ToArray();
    }

    /// <summary>Returns the calculation id for a category handle.</summary>
    public static string GetCalculationId(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _categoryCalculationIdByHandle.Length) return string.Empty;
        return _categoryCalculationIdByHandle[handle] ?? string.Empty;
    }

    /// <summary>Returns the stat group definitions for a category handle.</summary>
    public static List<StatGroupDefinition>? GetStatGroups(IGameRegistry registry, int handle)
    {
        // Reads the definition from the registry rather than from the cache: the handle is mapped
        // to an id through the cached table, then looked up. Returns null when either step fails
        // or the category has no stat groups.
        if (handle < 0) return null;
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return null;
        var cat = categories.Get(catId);
        return cat?.StatGroups;
    }

    /// <summary>Reads the specs JSON file for a given calculation id and returns the template string.</summary>
    public static string? GetSpecsTemplate(string calculationId)
    {
        // Returns the string value of the top-level 'template' property of '<calculationId>.json'
        // in the specs directory. A missing directory, file or property, or an empty file, gives
        // null. Unreadable JSON, a non-object root or a non-string property also end in null
        // through the catch-all.
        if (string.IsNullOrWhiteSpace(calculationId))
            return null;

        string? specsPath = FindSpecsTemplatePath(calculationId);
        if (specsPath == null)
            return null;

        try
        {
            string json = File.ReadAllText(specsPath);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("template", out JsonElement tmplElement)
                ? tmplElement.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Resolves the absolute path to a calculation's specs template, walking up from the host base dir.</summary>
    private static string? FindSpecsTemplatePath(string calculationId)
    {
        // Fast-path: use cached directory if still valid
        string? cachedDir = _specsTemplateDir;
        // A cached directory is reused only while it exists; if it disappears, the search runs
        // again from the base directory.
        if (cachedDir != null && Directory.Exists(cachedDir))
        {
            string path = Path.Combine(cachedDir, calculationId + ".json");
            return File.Exists(path) ? path : null;
        }

        // Walk up from base dir looking for src/Torlavan4X.Core/Assets/Data/ComponentDesigner/specs/
        string? dir = AppDomain.CurrentDomain.BaseDirectory;
        // Checks the base directory and up to nine ancestors, ten directories in all. The first
        // directory that holds the specs folder is cached, even when the requested file is not in
        // it.
        for (int i = 0; i < 10 && dir != null; i++)
        {
            string candidate = Path.Combine(dir, "src", "Torlavan4X.Core", "Assets", "Data", "ComponentDesigner", "specs");
            if (Directory.Exists(candidate))
            {
                _specsTemplateDir = candidate;
                string path = Path.Combine(candidate, calculationId + ".json");
                return File.Exists(path) ? path : null;
            }
            dir = Directory.GetParent(dir)?.FullName;
        }
        return null;
    }

    /// <summary>Returns dropdown label arrays from a category's DropdownLabels.</summary>
    public static string[] GetDropdownLabels(IGameRegistry registry, int handle)
    {
        // Same handle-to-definition path as GetStatGroups; returns an empty array when the handle
        // or the definition is missing or the definition has no labels.
        if (handle < 0) return Array.Empty<string>();
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return Array.Empty<string>();
        var cat = categories.Get(catId);
        return cat?.DropdownLabels ?? Array.Empty<string>();
    }

    public static string GetNoteField(IGameRegistry registry, int handle)
    {
        if (handle < 0) return string.Empty;
        EnsureCaches(registry);
        if (handle >= _categoryNoteFieldByHandle.Length) return string.Empty;
        return _categoryNoteFieldByHandle[handle] ?? string.Empty;
    }

    public static int GetComponents(IGameRegistry registry, int handle)
    {
        if (handle < 0) return 0;
        EnsureCaches(registry);
        if (handle >= _categoryComponentsByHandle.Length) return 0;
        return _categoryComponentsByHandle[handle];
    }

    /// <summary>Returns the registry handle for a category by its numeric category_id.</summary>
    public static int GetHandleByCategoryIdInt(IGameRegistry registry, int categoryId)
    {
        // Numeric ids of zero or less are never indexed, so they return -1 without building the
        // caches.
        if (categoryId <= 0) return -1;
        EnsureCaches(registry);
        return _categoryHandleByCategoryIdInt.TryGetValue(categoryId, out int handle) ? handle : -1;
    }

    /// <summary>
    /// Returns eight values, SourceTechType0 through SourceTechType7 in slot order, when the
    /// category exists, and an empty array otherwise.
    /// </summary>
    public static int[] GetSourceTechTypes(IGameRegistry registry, int handle)
    {
        if (handle < 0) return Array.Empty<int>();
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return Array.Empty<int>();
        var cat = categories.Get(catId);
        if (cat == null) return Array.Empty<int>();
        return new[] { cat.SourceTechType0, cat.SourceTechType1, cat.SourceTechType2,
                       cat.SourceTechType3, cat.SourceTechType4, cat.SourceTechType5,
                       cat.SourceTechType6, cat.SourceTechType7 };
    }

    /// <summary>
    /// Returns eight sort values in slot order, resolved the same way as in GetSourceTechTypes.
    /// </summary>
    public static int[] GetSortValues(IGameRegistry registry, int handle)
    {
        if (handle < 0) return Array.Empty<int>();
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return Array.Empty<int>();
        var cat = categories.Get(catId);
        if (cat == null) return Array.Empty<int>();
        return new[] { cat.Sort0, cat.Sort1, cat.Sort2, cat.Sort3,
                       cat.Sort4, cat.Sort5, cat.Sort6, cat.Sort7 };
    }

    /// <summary>
    /// Falls back to (0, empty) when the handle or the definition is missing; a null RadioText
    /// becomes an empty string.
    /// </summary>
    public static (int RadioNumber, string RadioText) GetRadioConfig(IGameRegistry registry, int handle)
    {
        if (handle < 0) return (0, string.Empty);
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return (0, string.Empty);
        var cat = categories.Get(catId);
        if (cat == null) return (0, string.Empty);
        return (cat.RadioNumber, cat.RadioText ?? string.Empty);
    }

    /// <summary>
    /// Returns 0 when the handle or the definition is missing.
    /// </summary>
    public static int GetCompanyNameType(IGameRegistry registry, int handle)
    {
        if (handle < 0) return 0;
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return 0;
        var cat = categories.Get(catId);
        return cat?.CompanyNameType ?? 0;
    }

    public static Dictionary<string, VirtualDropdownDefinition>? GetVirtualDropdowns(IGameRegistry registry, int handle)
    {
        if (handle < 0) return null;
        var categories = registry.Get<ResearchCategoryDefinition>();
        string catId = GetCategoryId(registry, handle);
        if (string.IsNullOrEmpty(catId)) return null;
        var cat = categories.Get(catId);
        return cat?.VirtualDropdowns;
    }

    /// <summary>
    /// Builds options from the tier Start and End values alone, with no technology-based limits.
    /// </summary>
    public static List<(string label, string value)> GenerateVirtualDropdownOptions(VirtualDropdownDefinition def)
    {
        return GenerateVirtualDropdownOptions(def, null, null);
    }

    /// <summary>
    /// Emits one option per step of each tier, in tier order; each option's label comes from
    /// FormatVirtualLabel and its value is 'virtual:' plus the rounded number. Tier bounds come
    /// from the definition unless both a registry and an unlocked set are given. In that case, a
    /// TechTypeIdMin or TechTypeIdMax above zero replaces the matching bound with a value taken
    /// from technologies.
    /// </summary>
    public static List<(string label, string value)> GenerateVirtualDropdownOptions(
        VirtualDropdownDefinition def,
        IGameRegistry? registry,
        HashSet<int>? unlockedTechs)
    {
        var options = new List<(string label, string value)>();
        bool hasLabelFormat = !string.IsNullOrEmpty(def.LabelFormat);
        foreach (var tier in def.Tiers)
        {
            double tierStart = tier.Start;
            double tierEnd = tier.End;

            // Use tech unlock data to determine actual min/max when game state is available
            if (registry != null && unlockedTechs != null)
            {
                // Min: pick the lowest value among unlocked techs
                if (tier.TechTypeIdMin > 0)
                {
                    // pickLowest makes the start the smallest matching technology value; it falls
                    // back to tier.Start when none is found.
                    tierStart = GetBestUnlockedTechValue(registry, unlockedTechs, tier.TechTypeIdMin, tier.Start, pickLowest: true);
                }
                // Max: pick the highest value among unlocked techs
                if (tier.TechTypeIdMax > 0)
                {
                    tierEnd = GetBestUnlockedTechValue(registry, unlockedTechs, tier.TechTypeIdMax, tier.End);
                }
            }

            bool hasNormalLabel = !string.IsNullOrEmpty(def.LabelNormal);
            // The 1e-9 slack keeps the end value despite floating-point drift from repeated
            // addition: start 0.5, end 1.5 and step 0.25 give 0.5, 0.75, 1, 1.25 and 1.5.
            for (double v = tierStart; v <= tierEnd + 1e-9; v += tier.Step)
            {
                // Rounding to four places hides accumulated error such as 0.30000000000000004 in
                // both labels and values.
                double rounded = Math.Round(v, 4);
                string label = FormatVirtualLabel(rounded, def.LabelFormat, hasLabelFormat, hasNormalLabel ? def.LabelNormal : null);
                options.Add((label, $"virtual:{rounded}"));
            }
        }
        return options;
    }

    /// <summary>
    /// Scans every technology of the given tech type and returns the extreme of their
    /// GetAdditionalInfo values at index 1. For the maximum, best starts at 0, so only positive
    /// values can win: with 0.8 and 1.2 unlocked the result is 1.2, and with no positive value the
    /// fallback is returned. For the minimum, any found value is returned, even zero or a negative
    /// one.
    /// </summary>
    public static double GetBestUnlockedTechValue(
        IGameRegistry registry,
        HashSet<int> unlockedTechs,
        int techTypeId,
        double fallbackValue,
        bool pickLowest = false)
    {
        if (techTypeId <= 0) return fallbackValue;
        int[] techIds = TechnologyRegistry.GetTechsByTechTypeId(registry, techTypeId);
        double best = pickLowest ? double.MaxValue : 0.0;
        bool found = false;
        for (int i = 0; i < techIds.Length; i++)
        {
            // An empty unlocked set means every technology of the type is considered.
            if (unlockedTechs.Count == 0 || unlockedTechs.Contains(techIds[i]))
            {
                double val = TechnologyRegistry.GetAdditionalInfo(registry, techIds[i], 1);
                if (pickLowest ? val < best : val > best)
                {
                    best = val;
                    found = true;
                }
            }
        }
        return found && (pickLowest || best > 0) ? best : fallbackValue;
    }

    /// <summary>
    /// Builds the label for one option. The value 1.0 returns the normal label when one is given,
    /// even if a format string is set. Otherwise the number is returned bare unless a format
    /// exists, whose {value}, {tons}, {pct} and {fuel_size} placeholders are then filled. For 0.5
    /// these are '0.5', '25', '50' and '4.47'; for 2 they are '2', '100', '200' and '2.24'.
    /// </summary>
    private static string FormatVirtualLabel(
        double value,
        string labelFormat,
        bool hasLabelFormat,
        string? labelNormal)
    {
        // "Normal" label for the value 1.0
        if (labelNormal != null && Math.Abs(value - 1.0) < 1e-9)
            return labelNormal;

        // Under the invariant culture, whole values such as 1500 become '1,500', while fractional
        // values such as 0.75 print as '0.75'.
        string valueStr = value == Math.Floor(value)
            ? ((int)value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        if (!hasLabelFormat) return valueStr;

        // Apply engineered rounding based on variable type
        string tonsStr = ((int)Math.Round(value * 50)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        string pctStr = ((int)Math.Round(value * 100)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        // Fuel size = sqrt(10 / fuel_consumption), engineered to 2 d.p. only
        string fuelSizeStr = Math.Round(Math.Sqrt(10.0 / value), 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return labelFormat
            .Replace("{value}", valueStr)
            .Replace("{tons}", tonsStr)
            .Replace("{pct}", pctStr)
            .Replace("{fuel_size}", fuelSizeStr);
    }

    /// <summary>Returns the component type key for a category handle.</summary>
    public static string? GetComponentTypeKey(IGameRegistry registry, int handle)
    {
        // Unlike the other string getters, this returns null for negative or out-of-range handles
        // and passes a stored null through unchanged.
        if (handle < 0) return null;
        EnsureCaches(registry);
        if (handle >= _categoryComponentTypeKeyByHandle.Length) return null;
        return _categoryComponentTypeKeyByHandle[handle];
    }

    /// <summary>
    /// Returns one message per category whose research_field_id is empty or does not resolve
    /// through GetFieldHandle. GetFieldHandle accepts any normalized spelling or equivalent field
    /// name, and an empty result means every category resolved.
    /// </summary>
    public static string[] ValidateCategories(IGameRegistry registry)
    {
        var errors = new List<string>();
        var cats = registry.Get<ResearchCategoryDefinition>();
        foreach (var cat in cats.GetAll())
        {
            if (string.IsNullOrEmpty(cat.ResearchFieldId))
            {
                errors.Add("Category '" + cat.Id + "' has no research_field_id.");
            }
            else if (GetFieldHandle(registry, cat.ResearchFieldId) < 0)
            {
                errors.Add("Category '" + cat.Id + "' references unknown field '" + cat.ResearchFieldId + "'.");
            }
        }
        return errors.ToArray();
    }
}
