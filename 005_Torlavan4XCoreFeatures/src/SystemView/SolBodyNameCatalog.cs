using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Loads canonical Sol body names from Assets/Data/sol_body_names.json.
/// All index arguments are 1-based ordinal positions.
/// </summary>
internal sealed class SolBodyNameCatalog
{
    private const string DataFilePath = "Assets/Data/sol_body_names.json";
    private static SolBodyNameCatalog? _instance;
    private static readonly object _loadLock = new();

    private readonly string[] _planets;

    /// <summary>Keyed by 1-based planet ordinal; value is ordered moon-name array.</summary>
    private readonly Dictionary<int, string[]> _moons;

    private readonly string[] _asteroids;

    private readonly string[] _comets;

    private SolBodyNameCatalog(string[] planets, Dictionary<int,string[]> moons, string[] asteroids, string[] comets)
    {
        _planets   = planets;
        _moons     = moons;
        _asteroids = asteroids;
        _comets    = comets;
    }

    /// <summary>Returns the singleton instance, loading the JSON file on first call.</summary>
    public static SolBodyNameCatalog Load()
    {
        // Lock-free fast path once the instance exists; the lock below only guards the first load
        // so concurrent callers never parse the file twice.
        if (_instance is not null) return _instance;
        lock (_loadLock)
        {
            // Re-check under the lock: another thread may have finished loading between the
            // unlocked check and acquiring the lock.
            _instance ??= LoadFromDisk();
            return _instance;
        }
    }

    /// <summary>Test-only: reset the loaded singleton so the next Load() call reads a fresh file.</summary>
    internal static void ResetForTests()
    {
        lock (_loadLock) { _instance = null; }
    }

    /// <summary>Returns the canonical name for planet <paramref name="ordinal"/> (1-based).</summary>
    public string? GetPlanetName(int ordinal)
    {
        // Out-of-range ordinals, including 0 and negatives, return null instead of throwing;
        // ordinal 1 maps to index 0.
        if (ordinal < 1 || ordinal > _planets.Length) return null;
        return _planets[ordinal - 1];
    }

    /// <summary>Returns the canonical name for moon <paramref name="moonOrdinal"/> of planet <paramref name="planetOrdinal"/> (both 1-based).</summary>
    public string? GetMoonName(int planetOrdinal, int moonOrdinal)
    {
        // Planets with no entry in the moons object have no moon names, so any moon ordinal for
        // them yields null.
        if (!_moons.TryGetValue(planetOrdinal, out string[]? moonList)) return null;
        if (moonOrdinal < 1 || moonOrdinal > moonList.Length) return null;
        return moonList[moonOrdinal - 1];
    }

    private static SolBodyNameCatalog LoadFromDisk()
    {
        // Resolves the data file relative to the assembly's folder, not the working directory, so
        // launching from elsewhere still finds it.
        string assemblyDir = Path.GetDirectoryName(typeof(SolBodyNameCatalog).Assembly.Location)
            ?? throw new InvalidOperationException("Cannot resolve assembly directory.");
        string jsonPath = Path.Combine(assemblyDir, DataFilePath);
        using FileStream stream = File.OpenRead(jsonPath);
        JsonElement root = JsonDocument.Parse(stream).RootElement;

        string[] planets = root.GetProperty("planets")
            .EnumerateArray()
            .Select(e => e.GetString()!)
            .ToArray();

        var moons = new Dictionary<int, string[]>();
        foreach (var planetProp in root.GetProperty("moons").EnumerateObject())
        {
            // Moon keys are JSON property names holding the planet ordinal as text, e.g. "3"; a
            // non-numeric key makes int.Parse throw and the load fails.
            int planetOrdinal = int.Parse(planetProp.Name);
            // A repeated planet key overwrites the earlier moon list rather than merging with it.
            moons[planetOrdinal] = planetProp.Value.EnumerateArray()
                .Select(e => e.GetString()!)
                .ToArray();
        }

        // Asteroids and comets are optional sections and default to empty arrays, while "planets"
        // and "moons" are required and GetProperty throws when either is absent.
        string[] asteroids = root.TryGetProperty("asteroids", out JsonElement asteroidsProp)
            ? asteroidsProp.EnumerateArray().Select(e => e.GetString()!).ToArray()
            : [];

        string[] comets = root.TryGetProperty("comets", out JsonElement cometsProp)
            ? cometsProp.EnumerateArray().Select(e => e.GetString()!).ToArray()
            : [];

        return new SolBodyNameCatalog(planets, moons, asteroids, comets);
    }
}
