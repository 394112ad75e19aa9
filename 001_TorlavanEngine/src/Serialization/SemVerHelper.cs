using Torlavan.Api.Serialization;

namespace Torlavan.Engine.Serialization;

/// <summary>
/// Compares the version strings stored in save headers with the running ones. A version is
/// <c>[v]MAJOR[.MINOR[.PATCH]][-prerelease][+build]</c>; build metadata is ignored and a
/// prerelease sorts before its release.
/// </summary>
internal static class SemVerHelper
{
    /// <summary>
    /// Unknown when either version does not parse; Compatible when a save of
    /// <paramref name="saved"/> is readable as is (<see cref="IsCompatible"/>); OlderButCompatible
    /// when it is older across a major version; Breaking when it is newer than
    /// <paramref name="current"/>.
    /// </summary>
    public static VersionCompatibility Compare(string saved, string current)
    {
        if (!TryParse(saved, out _) || !TryParse(current, out _))
            return VersionCompatibility.Unknown;
        if (IsCompatible(saved, current))
            return VersionCompatibility.Compatible;
        return IsOlderVersion(saved, current) ? VersionCompatibility.OlderButCompatible : VersionCompatibility.Breaking;
    }

    /// <summary>Same major version, and <paramref name="saved"/> is not newer than <paramref name="current"/>.</summary>
    public static bool IsCompatible(string saved, string current)
        => TryParse(saved, out var s) && TryParse(current, out var c) && s.Major == c.Major && CompareParsed(s, c) <= 0;

    /// <summary><paramref name="saved"/> sorts before <paramref name="current"/>.</summary>
    public static bool IsOlderVersion(string saved, string current)
        => TryParse(saved, out var s) && TryParse(current, out var c) && CompareParsed(s, c) < 0;

    private readonly record struct Parsed(int Major, int Minor, int Patch, string Prerelease);

    private static int CompareParsed(Parsed a, Parsed b)
    {
        int byNumber = (a.Major, a.Minor, a.Patch).CompareTo((b.Major, b.Minor, b.Patch));
        if (byNumber != 0) return byNumber;
        if (a.Prerelease == b.Prerelease) return 0;
        // A release sorts after any of its prereleases.
        if (a.Prerelease.Length == 0) return 1;
        if (b.Prerelease.Length == 0) return -1;
        return string.CompareOrdinal(a.Prerelease, b.Prerelease);
    }

    private static bool TryParse(string? text, out Parsed version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var value = text.Trim().TrimStart('v', 'V');
        var plus = value.IndexOf('+');
        if (plus >= 0) value = value[..plus];
        var dash = value.IndexOf('-');
        var prerelease = dash >= 0 ? value[(dash + 1)..] : string.Empty;
        if (dash >= 0) value = value[..dash];

        var parts = value.Split('.');
        if (parts.Length is < 1 or > 3) return false;
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        version = new Parsed(numbers[0], numbers[1], numbers[2], prerelease);
        return true;
    }
}
