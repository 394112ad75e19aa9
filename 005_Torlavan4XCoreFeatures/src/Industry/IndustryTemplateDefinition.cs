/*
 * Registry item describing one industry template, with settable cost, worker and production-value
 * properties filled by whatever loads the registry. InstallationType drives
 * IndustryInstallationCounter, and the two conversion fields turn a completion into a move between
 * counts. GetResolvedProductionCategory derives the category production actually uses.
 */
namespace Torlavan4X.Core.Features.Industry;

using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Shipyard.Components;

public sealed class IndustryTemplateDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public ProductionCategory ProductionCategory { get; set; } = ProductionCategory.Construction;
    /// <summary>
    /// None makes IndustryInstallationCounter fall back to matching the template's Id against known
    /// ids.
    /// </summary>
    public InstallationType InstallationType { get; set; } = InstallationType.None;
    /// <summary>
    /// Both this and ConversionTarget must be set for completion to be treated as a conversion.
    /// This one alone is enough for availability to require source installations.
    /// </summary>
    public InstallationType ConversionSource { get; set; } = InstallationType.None;
    public InstallationType ConversionTarget { get; set; } = InstallationType.None;
    public bool NoBuild { get; set; }
    public double BpCost { get; set; }
    public int Workers { get; set; }
    public double WealthCostPerBp { get; set; } = 1.0;
    public double ConstructionValue { get; set; }
    public double OrdnanceProductionValue { get; set; }
    public double FighterProductionValue { get; set; }
    public double RefineryProductionValue { get; set; }
    public double MaintenanceProductionValue { get; set; }
    public double MiningProductionValue { get; set; }
    public double FinancialProductionValue { get; set; }
    public double InfrastructureValue { get; set; }
    public ShipyardType? ShipyardType { get; set; }

    public Dictionary<string, float> ResourceCosts { get; set; } = new();
    public string[] Aliases { get; set; } = Array.Empty<string>();

    /// <summary>
    /// An explicit InstallationType or a non-default ProductionCategory is returned as is.
    /// Otherwise the free-text Category is matched ignoring case. For example, InstallationType
    /// None, ProductionCategory Construction and Category "msp" give Maintenance. A Category such
    /// as "Mining" that matches nothing stays Construction.
    /// </summary>
    public ProductionCategory GetResolvedProductionCategory()
    {
        if (InstallationType != InstallationType.None)
        {
            return ProductionCategory;
        }

        if (ProductionCategory != ProductionCategory.Construction)
        {
            return ProductionCategory;
        }

        if (string.Equals(Category, "Ordnance", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionCategory.Ordnance;
        }
        if (string.Equals(Category, "Fighter", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionCategory.Fighter;
        }
        if (string.Equals(Category, "Refinery", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionCategory.Refinery;
        }
        if (string.Equals(Category, "Maintenance", StringComparison.OrdinalIgnoreCase) || string.Equals(Category, "MSP", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionCategory.Maintenance;
        }
        if (string.Equals(Category, "Conversion", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionCategory.Conversion;
        }
        return ProductionCategory.Construction;
    }
}
