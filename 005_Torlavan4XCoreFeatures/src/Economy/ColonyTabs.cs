namespace Torlavan4X.Core.Features.Economy;

/// <summary>
/// Canonical Colony (C4X02) tab mapping: tab name -> bottom-tab index. MapOverlay's
/// population-selection auto-open reaches tabs by index; scripted tab surfaces
/// (ShowUIView.tab) address them by name. Both resolve through here so the two
/// mechanisms can never disagree. Tab order and indices mirror
/// Data/gui/EconomyWindow.uitxt.
/// </summary>
internal static class ColonyTabs
{
    /// <summary>Resolves a tab name (case-insensitive; a "tabitem_colony_" prefix and _ . - separators are ignored) to its index.</summary>
    public static int? TryIndexFromName(string name)
    {
        // Null, empty or blank names resolve to no tab.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var key = name.Trim();
        // The prefix is stripped once, before normalizing, so "tabitem_colony_Mining" matches
        // "mining".
        if (key.StartsWith("tabitem_colony_", StringComparison.OrdinalIgnoreCase))
        {
            key = key["tabitem_colony_".Length..];
        }

        return ByCanonicalName.TryGetValue(Normalize(key), out var index) ? index : null;
    }

    /// <summary>
    /// Lowercases letters and digits and collapses any run of other characters into one underscore;
    /// leading separators are dropped, e.g. "--Shipyard  Tasks" becomes "shipyard_tasks".
    /// </summary>
    private static string Normalize(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        var pendingSeparator = false;
        foreach (var c in key)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
                pendingSeparator = true;
            }
            else if (pendingSeparator)
            {
                sb.Append('_');
                pendingSeparator = false;
            }
        }

        // A trailing separator would normalize "Shipyard_Tasks_" differently from
        // "Shipyard_Tasks"; drop it so those always match.
        if (sb.Length > 0 && sb[^1] == '_')
        {
            sb.Length--;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Several aliases map to one index; every key must already be in normalized form or it can
    /// never be matched.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ByCanonicalName =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["summary"] = 0,
            ["industry"] = 1,
            ["mining"] = 2,
            ["shipyards"] = 3,
            ["shipyard_tasks"] = 4,
            ["sy_tasks"] = 4,
            ["sytasks"] = 4,
            ["research"] = 5,
            ["gu_training"] = 6,
            ["wealth"] = 7,
            ["civilian_flags"] = 8,
            ["civilian"] = 8,
            ["flags"] = 8,
            ["ground_training"] = 9,
            ["gu_stockpiles"] = 9,
            ["stockpiles"] = 9,
            ["terraform"] = 10,
            ["environment"] = 10,
            ["governor_misc"] = 11,
            ["governor"] = 11,
            ["misc"] = 11,
            ["pows"] = 12,
            ["empire_mining"] = 13,
            ["ancient_constructs"] = 14,
            ["constructs"] = 14,
        };
}
