using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Base class for all component calculators providing shared utility methods
/// for tech parameter lookup, HTK, crew, tonnage, and development cost.
/// </summary>
public abstract class CalculatorBase : IComponentCalculator
{
    /// <inheritdoc />
    public abstract ComponentStats Calculate(CalculationInput input, IGameRegistry registry);

    /// <inheritdoc />
    public virtual double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        double totalCost = 0;
        foreach (var handle in input.SelectedTechHandles)
        {
            // Negative handles mark empty slots and are skipped.
            if (handle >= 0)
                totalCost += TechnologyRegistry.GetTechDevelopCost(registry, handle);
        }
        return totalCost;
    }

    /// <summary>
    /// Gets an AdditionalInfo value from a technology.
    /// Returns <paramref name="defaultValue"/> if the technology is not found
    /// or the value is zero.
    /// </summary>
    protected static double GetTechParam(IGameRegistry registry, int handle, int paramIndex, double defaultValue = 0d)
    {
        if (handle < 0) return defaultValue;
        var value = TechnologyRegistry.GetAdditionalInfo(registry, handle, paramIndex);
        // A stored value of 0 is treated as missing, so a tech can never set a parameter to 0
        // unless the default is already 0.
        return value != 0d ? value : defaultValue;
    }

    /// <summary>
    /// Gets a tech handle for the specified slot index from the input, or -1 if not present.
    /// </summary>
    protected static int GetTechHandle(CalculationInput input, int slotIndex)
    {
        // Out-of-range slots yield -1, which GetTechParam maps to the default value.
        if (slotIndex < 0 || slotIndex >= input.SelectedTechHandles.Length) return -1;
        return input.SelectedTechHandles[slotIndex];
    }

    /// <summary>
    /// Calculates HTK (Hits To Kill) from hull size using Aurora's formula:
    /// HTK = max(1, floor(size / 10))
    /// </summary>
    protected static int CalculateHtk(double sizeHs)
    {
        // Example: 25 HS gives 2, and any size under 20 gives 1.
        return Math.Max(1, (int)Math.Floor(sizeHs / 10.0));
    }

    /// <summary>
    /// Calculates crew size from hull size: CrewRequired = max(1, floor(moduleSize / 50)).
    /// </summary>
    protected static int CalculateCrew(double sizeHs)
    {
        return Math.Max(1, (int)Math.Floor(sizeHs / 50.0));
    }

    /// <summary>
    /// Converts hull size in HS to tonnage: TONS_PER_HS (50) × size.
    /// </summary>
    protected static int HsToTons(double sizeHs)
    {
        // Rounds to nearest even at a .5 midpoint (the default banker's rounding), for example
        // 0.01 HS becomes 0 tons.
        return (int)Math.Round(sizeHs * 50d);
    }
}
