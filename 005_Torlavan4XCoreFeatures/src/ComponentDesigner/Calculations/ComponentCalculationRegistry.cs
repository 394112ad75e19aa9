using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Service locator for calculation implementations.
/// Stores and retrieves IComponentCalculator instances by calculation_id.
/// Enables dynamic registration of calculation logic without hardcoding.
/// </summary>
public static class ComponentCalculationRegistry
{
    /// <summary>
    /// Keyed by calculation ID with the default ordinal, case-sensitive comparer, so "Laser" and
    /// "laser" are distinct entries. Every access locks on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, IComponentCalculator> _calculators = [];

    /// <summary>
    /// Register a calculation implementation for a specific calculation_id.
    /// The calculation_id should come from ComponentTemplate.CalculationId.
    /// Throws if the ID is already registered.
    /// </summary>
    public static void Register(string calculationId, IComponentCalculator calculator)
    {
        // Whitespace-only IDs are rejected the same as null or empty, so no such key can ever be
        // stored.
        if (string.IsNullOrWhiteSpace(calculationId))
            throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculationId));
        if (calculator == null)
            throw new ArgumentNullException(nameof(calculator));

        lock (_calculators)
        {
            // Duplicate registration is an error rather than an overwrite, so a second
            // registration can never silently replace a calculator already in use.
            if (_calculators.ContainsKey(calculationId))
            {
                throw new InvalidOperationException(
                    $"Calculator already registered for calculation ID '{calculationId}'.");
            }
            _calculators[calculationId] = calculator;
        }
    }

    /// <summary>
    /// Retrieve the calculator for a specific calculation_id.
    /// Throws KeyNotFoundException if not found.
    /// </summary>
    public static IComponentCalculator Get(string calculationId)
    {
        if (string.IsNullOrWhiteSpace(calculationId))
            throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculationId));

        // The lock covers only the lookup; the not-found exception is thrown after it is released.
        lock (_calculators)
        {
            if (_calculators.TryGetValue(calculationId, out var calculator))
                return calculator;
        }

        throw new KeyNotFoundException(
            $"No calculator registered for calculation ID '{calculationId}'.");
    }

    /// <summary>
    /// Perform calculation using the registered calculator.
    /// Convenience method: looks up calculator and delegates.
    /// </summary>
    public static ComponentStats Calculate(string calculationId, CalculationInput input, IGameRegistry registry)
        => Get(calculationId).Calculate(input, registry);

    /// <summary>
    /// Calculate development cost using the registered calculator.
    /// </summary>
    public static double CalculateDevelopmentCost(
        string calculationId,
        CalculationInput input,
        IGameRegistry registry)
        => Get(calculationId).CalculateDevelopmentCost(input, registry);

    /// <summary>
    /// Check if a calculator is registered for a calculation ID.
    /// </summary>
    public static bool HasCalculator(string calculationId)
    {
        // Returns false rather than throwing, so callers can probe with any string before calling
        // Get.
        if (string.IsNullOrWhiteSpace(calculationId))
            return false;

        lock (_calculators)
        {
            return _calculators.ContainsKey(calculationId);
        }
    }

    /// <summary>
    /// Get all registered calculation IDs.
    /// </summary>
    public static string[] GetRegisteredIds()
    {
        lock (_calculators)
        {
            // The keys are copied into a new array under the lock, so the caller can enumerate it
            // while other threads register or clear.
            var keys = new string[_calculators.Count];
            _calculators.Keys.CopyTo(keys, 0);
            return keys;
        }
    }

    /// <summary>
    /// Clear all registered calculators.
    /// Useful for testing or re-initialization.
    /// </summary>
    public static void Clear()
    {
        lock (_calculators)
        {
            _calculators.Clear();
        }
    }

    /// <summary>
    /// Replace the whole calculator registry contents with a new set.
    /// This clears existing entries before registering the supplied calculators.
    /// </summary>
    public static void ReplaceAll(IEnumerable<(string CalculationId, IComponentCalculator Calculator)> calculators)
    {
        if (calculators == null)
            throw new ArgumentNullException(nameof(calculators));

        // Clearing and re-registering happen under one lock, so no reader sees a half-filled
        // registry between the two steps.
        lock (_calculators)
        {
            _calculators.Clear();
            // If an entry fails validation, the loop throws partway. Entries already added stay in
            // place and the previous contents are not restored.
            foreach (var (calculationId, calculator) in calculators)
            {
                if (string.IsNullOrWhiteSpace(calculationId))
                    throw new ArgumentException("Calculation ID cannot be null or empty.", nameof(calculators));
                if (calculator == null)
                    throw new ArgumentException("Calculator cannot be null.", nameof(calculators));
                // This rejects a duplicate ID within the supplied set itself, since the old
                // entries were cleared just above.
                if (_calculators.ContainsKey(calculationId))
                {
                    throw new InvalidOperationException(
                        $"Calculator already registered for calculation ID '{calculationId}'.");
                }

                _calculators[calculationId] = calculator;
            }
        }
    }
}
