namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Named stat values produced by a component calculator (for example "size", "cost",
/// "engine_power"). A stat that was never set reads as 0.
/// </summary>
public sealed class ComponentStats
{
    private readonly Dictionary<string, double> _values;

    public ComponentStats(Dictionary<string, double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        _values = values;
    }

    /// <summary>Number of stats that have been set.</summary>
    public int Count => _values.Count;

    /// <summary>All stats that have been set, by name.</summary>
    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>Sets (or replaces) the value of a stat.</summary>
    public void Set(string key, double value) => _values[key] = value;

    /// <summary>Returns the value of a stat, or 0 when it was not set.</summary>
    public double Get(string key) => _values.TryGetValue(key, out var value) ? value : 0d;
}
