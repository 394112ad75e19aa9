/*
 * Keeps a process-wide, case-insensitive map from calculation IDs to ordnance calculators, with
 * every read and write taken under a lock on that map. Callers register or look up a calculator by
 * ID, and Calculate forwards the design input and game registry to the matching one.
 * OrdnanceCalculatorRegistration installs the built-in set, replacing whatever is present, and can
 * empty the map again.
 */
using Torlavan.Api.Data;
using System.Collections.Concurrent;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;

public static class OrdnanceCalculationRegistry
{
    /// <summary>
    /// Keys compare ordinal-ignoring-case, so "Missile_Design" and "missile_design" are the same
    /// entry and the second registration throws.
    /// </summary>
    private static readonly Dictionary<string, IOrdnanceCalculator> Calculators =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Register(string calculationId, IOrdnanceCalculator calculator)
    {
        if (string.IsNullOrWhiteSpace(calculationId))
            throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculationId));

        ArgumentNullException.ThrowIfNull(calculator);

        lock (Calculators)
        {
            if (Calculators.ContainsKey(calculationId))
                throw new InvalidOperationException($"Calculator already registered for calculation ID '{calculationId}'.");

            Calculators[calculationId] = calculator;
        }
    }

    public static IOrdnanceCalculator Get(string calculationId)
    {
        if (string.IsNullOrWhiteSpace(calculationId))
            throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculationId));

        lock (Calculators)
        {
            // The lock is released before the throw, so a missing ID fails without holding the
            // map.
            if (Calculators.TryGetValue(calculationId, out var calculator))
                return calculator;
        }

        throw new KeyNotFoundException($"No ordnance calculator registered for calculation ID '{calculationId}'.");
    }

    public static bool HasCalculator(string calculationId)
    {
        // Blank IDs report false here, where Get and Register throw for them.
        if (string.IsNullOrWhiteSpace(calculationId))
            return false;

        lock (Calculators)
        {
            return Calculators.ContainsKey(calculationId);
        }
    }

    public static OrdnanceStats Calculate(
        string calculationId,
        MissileDesignInput input,
        IGameRegistry registry)
    {
        var calculator = Get(calculationId);
        // The calculator runs outside the lock, so concurrent calculations do not block one
        // another.
        return calculator.Calculate(input, registry);
    }

    public static void Clear()
    {
        lock (Calculators)
        {
            Calculators.Clear();
        }
    }

    public static void ReplaceAll(IEnumerable<(string CalculationId, IOrdnanceCalculator Calculator)> calculators)
    {
        ArgumentNullException.ThrowIfNull(calculators);

        lock (Calculators)
        {
            // Clearing happens before validation, so if an entry fails, the earlier entries stay
            // registered and the previous set is not restored.
            Calculators.Clear();

            foreach (var (calculationId, calculator) in calculators)
            {
                if (string.IsNullOrWhiteSpace(calculationId))
                    throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculators));

                if (calculator is null)
                    throw new ArgumentException("Calculator cannot be null.", nameof(calculators));

                if (Calculators.ContainsKey(calculationId))
                    throw new InvalidOperationException($"Calculator already registered for calculation ID '{calculationId}'.");

                Calculators[calculationId] = calculator;
            }
        }
    }
}

public static class OrdnanceCalculatorRegistration
{
    /// <summary>
    /// The same calculator instances are reused on every RegisterAll call.
    /// </summary>
    private static readonly (string CalculationId, IOrdnanceCalculator Calculator)[] _builtInCalculators =
    [
        ("missile_design", new MissileDesignCalculator())
    ];

    public static void RegisterAll()
    {
        // Replaces rather than adds, so calling it twice does not throw, and anything added
        // through Register is dropped.
        OrdnanceCalculationRegistry.ReplaceAll(_builtInCalculators);
    }

    public static void Reset()
    {
        // After this, Get throws for every ID until RegisterAll runs again.
        OrdnanceCalculationRegistry.Clear();
    }
}
