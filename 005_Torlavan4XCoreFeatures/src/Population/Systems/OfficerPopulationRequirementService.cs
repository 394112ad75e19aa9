namespace Torlavan4X.Core.Features.Population.Systems;

/// <summary>
/// The personnel and the ground supply one unit of a ground unit class needs, from the class's
/// ground supply cost (GSP per unit). The starting infantry class costs 0.5 GSP, so one unit of it
/// needs 1,200 personnel and draws 0.5 supply.
/// </summary>
public static class OfficerPopulationRequirementService
{
    /// <summary>
    /// Personnel per point of ground supply cost.
    /// </summary>
    private const double PopulationPerSupplyPoint = 2_400d;

    /// <summary>
    /// The personnel one unit needs: its supply cost times 2,400, rounded to whole people; e.g. 0.5
    /// gives 1,200. A zero or negative cost needs none.
    /// </summary>
    public static int GetPopulationPerUnit(float unitSupplyCost)
        => (int)Math.Round(Math.Max(0d, unitSupplyCost) * PopulationPerSupplyPoint, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The ground supply one unit draws, which is its class's supply cost; e.g. 2.5 per unit. A
    /// negative cost draws nothing.
    /// </summary>
    public static double GetSupplyRequiredPerUnit(float unitSupplyCost)
        => Math.Max(0d, unitSupplyCost);
}
