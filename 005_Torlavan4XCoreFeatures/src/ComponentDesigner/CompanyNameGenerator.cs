/*
 * Builds random company names from a surname list and a list of suffixes tagged with an integer
 * type. The lists are read from JSON files, where any read or parse failure leaves the list empty,
 * or they are passed in directly. Generate picks one surname and sometimes joins a second one. It
 * then may append a suffix chosen from those whose Type matches the requested type.
 */
using System.Text.Json;

namespace Torlavan4X.Core.Features.ComponentDesigner;

public sealed class CompanyNameGenerator
{
    private readonly string[] _surnames;
    private readonly List<CompanySuffixEntry> _suffixes;
    private readonly Random _random;

    public CompanyNameGenerator(string surnamesPath, string suffixesPath, Random? random = null)
    {
        _random = random ?? Random.Shared;
        _surnames = LoadSurnames(surnamesPath);
        _suffixes = LoadSuffixes(suffixesPath);
    }

    public CompanyNameGenerator(string[] surnames, List<CompanySuffixEntry> suffixes, Random? random = null)
    {
        _surnames = surnames;
        _suffixes = suffixes;
        _random = random ?? Random.Shared;
    }

    public string Generate(int companyNameType)
    {
        // With no surnames, for example after a failed file load, the result is an empty string.
        if (_surnames.Length == 0) return string.Empty;

        var baseName = _surnames[_random.Next(_surnames.Length)];
        var hasSecondSurname = false;
        // Only the values 3 and 4 of the five pass, so a second surname is added 2 times in 5. The
        // joiner is " & " 1 time in 5 and "-" otherwise.
        if (_random.Next(5) >= 3)
        {
            hasSecondSurname = true;
            var separator = _random.Next(5) == 0 ? " & " : "-";
            var secondSurname = _surnames[_random.Next(_surnames.Length)];
            baseName += separator + secondSurname;
        }

        // A suffix is less likely on double names. A double name gets one 1 time in 3 (only a 0
        // passes). A single name gets one 2 times in 3 (0 or 1 pass).
        var shouldAddSuffix = hasSecondSurname ? (_random.Next(3) == 0) : (_random.Next(3) < 2);
        if (shouldAddSuffix)
        {
            var filteredSuffixes = FilterSuffixesByType(companyNameType);
            // If no suffix has the requested type, the name is returned without a suffix even when
            // one was rolled.
            if (filteredSuffixes.Count > 0)
            {
                var suffixEntry = filteredSuffixes[_random.Next(filteredSuffixes.Count)];
                baseName += " " + suffixEntry.Suffix;
            }
        }

        return baseName;
    }

    /// <summary>
    /// Returns a new list on each call, keeping the file order of the matching entries.
    /// </summary>
    internal List<CompanySuffixEntry> FilterSuffixesByType(int companyNameType)
    {
        var result = new List<CompanySuffixEntry>();
        foreach (var entry in _suffixes)
        {
            if (entry.Type == companyNameType)
            {
                result.Add(entry);
            }
        }
        return result;
    }

    private static string[] LoadSurnames(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch
        {
            // A missing file, bad JSON or any other exception yields an empty array, so Generate
            // then returns an empty string.
            return Array.Empty<string>();
        }
    }

    private static List<CompanySuffixEntry> LoadSuffixes(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            // Case-insensitive matching lets the JSON keys "type" and "suffix" fill Type and
            // Suffix.
            return JsonSerializer.Deserialize<List<CompanySuffixEntry>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new List<CompanySuffixEntry>();
        }
        catch
        {
            return new List<CompanySuffixEntry>();
        }
    }

    public sealed class CompanySuffixEntry
    {
        public int Type { get; set; }
        public string Suffix { get; set; } = string.Empty;
    }
}
