/*
 * Classifies wealth categories as income or not, and gives each a readable label for display, both
 * through switch expressions over the enum. The two switches are separate, so a new category needs
 * an arm in each. Without an arm in IsIncome it counts as non-income, and without one in
 * GetDisplayName it shows its raw enum name.
 */
namespace Torlavan4X.Core.Features.Economy.Components;

public static class WealthUseCategoryExtensions
{
    /// <summary>
    /// Returns true only for the 12 categories listed. Every other value falls to false, including
    /// spending categories such as Construction or Research and any value without a name.
    /// </summary>
    public static bool IsIncome(this WealthUseCategory category) => category switch
    {
        WealthUseCategory.WorkerTaxes => true,
        WealthUseCategory.FinancialCentres => true,
        WealthUseCategory.StartingWealth => true,
        WealthUseCategory.Scrap => true,
        WealthUseCategory.ExcessFuelConversion => true,
        WealthUseCategory.TaxOnShippingTradeGoods => true,
        WealthUseCategory.TaxOnShippingColonists => true,
        WealthUseCategory.CivilianContracts => true,
        WealthUseCategory.TaxOnCivilianMining => true,
        WealthUseCategory.CrossEmpireTradeIncome => true,
        WealthUseCategory.LootedFromConqueredPopulation => true,
        WealthUseCategory.RecoveredFromRuins => true,
        _ => false,
    };

    /// <summary>
    /// Unlisted values fall back to the enum's own ToString, which prints the member name, or the
    /// number for a value with no name.
    /// </summary>
    public static string GetDisplayName(this WealthUseCategory category) => category switch
    {
        WealthUseCategory.WorkerTaxes => "Worker Taxes",
        WealthUseCategory.FinancialCentres => "Financial Centres",
        WealthUseCategory.StartingWealth => "Starting Wealth",
        WealthUseCategory.Scrap => "Scrap",
        WealthUseCategory.ExcessFuelConversion => "Excess Fuel Conversion",
        WealthUseCategory.Construction => "Construction",
        WealthUseCategory.Shipbuilding => "Shipbuilding",
        WealthUseCategory.Research => "Research",
        WealthUseCategory.OrdnanceProduction => "Ordnance Production",
        WealthUseCategory.FighterProduction => "Fighter Production",
        WealthUseCategory.ShipComponentProduction => "Ship Component Production",
        WealthUseCategory.GroundUnitTraining => "Ground Unit Training",
        WealthUseCategory.MaintenanceSupplies => "Maintenance Supplies",
        WealthUseCategory.GroundUnitMaintenance => "Ground Unit Maintenance",
        WealthUseCategory.ShipyardModifications => "Shipyard Modifications",
        WealthUseCategory.ShipRepairs => "Ship Repairs",
        WealthUseCategory.ShipRefits => "Ship Refits",
        WealthUseCategory.TaxOnShippingTradeGoods => "Tax on Shipping Trade Goods",
        WealthUseCategory.TaxOnShippingColonists => "Tax on Shipping Colonists",
        WealthUseCategory.CivilianContracts => "Civilian Contracts",
        WealthUseCategory.TaxOnCivilianMining => "Tax on Civilian Mining",
        WealthUseCategory.PurchaseOfCivilianMinerals => "Purchase of Civilian Minerals",
        WealthUseCategory.CrossEmpireTradeIncome => "Cross-Empire Trade Income",
        WealthUseCategory.LootedFromConqueredPopulation => "Looted from Conquered Population",
        WealthUseCategory.LostDueToConqueredPopulation => "Lost due to Conquered Population",
        WealthUseCategory.RecoveredFromRuins => "Recovered from Ruins",
        _ => category.ToString(),
    };
}
