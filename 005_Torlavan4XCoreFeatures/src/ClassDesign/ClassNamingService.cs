/*
 * Picks, checks and stores names and naming themes for ship-class entities. Auto-naming collects
 * the class names already in use in the world, ignoring case. It then walks the trimmed names of a
 * naming theme, shuffled if asked, and returns the first name not in use, or null. Renaming and
 * theme assignment look up the entity, read its ShipClass component, change one field and write it
 * back with Set. The theme listings read the registry through NamingThemeRegistry and return
 * sorted lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.ClassDesign;

internal sealed class ClassNamingService
{
    /// <summary>
    /// Builds the used-name set from the world, leaving out excludeClassId so that a class can keep
    /// or reuse its own current name.
    /// </summary>
    public string? GenerateAutoName(
        IGameRegistry registry,
        IWorld world,
        int themeHandle,
        EntityId? excludeClassId = null,
        bool randomize = false,
        Random? random = null)
    {
        var existingNames = GetExistingClassNames(world, excludeClassId);
        return GenerateAutoName(registry, themeHandle, existingNames, randomize, random);
    }

    /// <summary>
    /// Returns null when the theme has no names, only blank names, or every name is taken. The
    /// lookup uses existingClassNames' own comparer, and the set from GetExistingClassNames ignores
    /// case. Example: theme names [Aurora, Borealis] with existing {aurora} give "Borealis" when
    /// not randomized.
    /// </summary>
    public string? GenerateAutoName(
        IGameRegistry registry,
        int themeHandle,
        ISet<string> existingClassNames,
        bool randomize = false,
        Random? random = null)
    {
        var themeNames = NamingThemeRegistry.GetThemeNames(registry, themeHandle);
        if (themeNames.Length == 0)
        {
            return null;
        }

        var candidates = new List<string>(themeNames.Length);
        foreach (var themeName in themeNames)
        {
            if (!string.IsNullOrWhiteSpace(themeName))
            {
                candidates.Add(themeName.Trim());
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Without randomize the theme's own order decides, so the same inputs always give the same
        // name.
        if (randomize)
        {
            Shuffle(candidates, random ?? Random.Shared);
        }

        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (!existingClassNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public HashSet<string> GetExistingClassNames(IWorld world, EntityId? excludeClassId = null)
    {
        // A null exclusion becomes EntityId.Invalid, which the check below treats as excluding
        // nothing.
        var excluded = excludeClassId ?? EntityId.Invalid;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        world.ForEach((EntityId entityId, ref ShipClass shipClass) =>
        {
            if (excluded != EntityId.Invalid && entityId == excluded)
            {
                return;
            }

            // Names are trimmed before being stored so that they compare equal to the trimmed
            // candidates.
            var name = shipClass.ClassName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        });

        return names;
    }

    public bool RenameClass(IWorld world, EntityId classId, string newName, out string normalizedName)
    {
        // Only surrounding whitespace is removed, and the trimmed value is handed back even when
        // false is returned. Uniqueness against other classes is not checked here.
        normalizedName = NormalizeName(newName);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        // A missing entity or one without ShipClass fails before anything is written.
        var classRef = world.GetEntity(classId);
        if (classRef is null || !classRef.Has<ShipClass>())
        {
            return false;
        }

        var shipClass = classRef.Get<ShipClass>();
        shipClass.ClassName = (FixedString128)normalizedName;
        classRef.Set(shipClass);
        return true;
    }

    public bool SetNameTheme(IGameRegistry registry, IWorld world, EntityId classId, int themeHandle)
    {
        // The handle must be listed under the ShipClass category, and negative handles are
        // rejected.
        if (!ThemeExists(registry, themeHandle, NamingThemeCategory.ShipClass))
        {
            return false;
        }

        var classRef = world.GetEntity(classId);
        if (classRef is null || !classRef.Has<ShipClass>())
        {
            return false;
        }

        var shipClass = classRef.Get<ShipClass>();
        shipClass.NameThemeHandle = themeHandle;
        classRef.Set(shipClass);
        return true;
    }

    public List<ClassNamingThemeOption> GetAvailableThemes(IGameRegistry registry)
    {
        var themeHandles = NamingThemeRegistry.GetThemesByCategory(registry, NamingThemeCategory.ShipClass);
        _ = registry.Get<NamingThemeDefinition>();

        // Themes whose name is blank are left out of the options.
        var options = new List<ClassNamingThemeOption>(themeHandles.Length);
        for (var i = 0; i < themeHandles.Length; i++)
        {
            var themeName = NamingThemeRegistry.GetThemeName(registry, themeHandles[i]);
            if (string.IsNullOrWhiteSpace(themeName))
            {
                continue;
            }

            var displayName = NamingThemeRegistry.GetThemeDisplayName(registry, themeHandles[i]);
            options.Add(new ClassNamingThemeOption(themeHandles[i], themeName, displayName));
        }

        // Options are ordered by Description, ignoring case.
        options.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Description, right.Description));
        return options;
    }

    public List<string> GetThemeNames(IGameRegistry registry, int themeHandle)
    {
        var themeNames = NamingThemeRegistry.GetThemeNames(registry, themeHandle);
        var names = new List<string>(themeNames.Length);

        for (var i = 0; i < themeNames.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(themeNames[i]))
            {
                names.Add(themeNames[i].Trim());
            }
        }

        // Sorted for display, unlike GenerateAutoName, which keeps the theme's order.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    public bool ThemeExists(IGameRegistry registry, int themeHandle, NamingThemeCategory category = NamingThemeCategory.ShipClass)
    {
        // Negative handles never match; any other handle is checked by a linear scan of the
        // category's handles.
        if (themeHandle < 0)
        {
            return false;
        }

        var availableThemeHandles = NamingThemeRegistry.GetThemesByCategory(registry, category);
        for (var i = 0; i < availableThemeHandles.Length; i++)
        {
            if (availableThemeHandles[i] == themeHandle)
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeName(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static void Shuffle(List<string> names, Random random)
    {
        // Fisher–Yates shuffle: each slot from the end is swapped with a random index at or below
        // it. Example: with 3 names, i=2 draws from 0..2 and then i=1 draws from 0..1.
        for (var i = names.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            (names[i], names[swapIndex]) = (names[swapIndex], names[i]);
        }
    }
}
