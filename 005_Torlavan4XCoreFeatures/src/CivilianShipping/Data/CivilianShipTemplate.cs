using Torlavan4X.Core.Features.CivilianShipping.Components;

namespace Torlavan4X.Core.Features.CivilianShipping.Data;

/// <summary>
/// One civilian ship design a shipping line builds: its role and size tier, the hull, the number of
/// engines and of each cargo module, and how long it is meant to stay out. The line's class of it
/// is named from the line's short name and ShippingLineNameSuffix.
/// </summary>
public sealed class CivilianShipTemplate
{
    public CivilianShipRole Role { get; init; }

    /// <summary>
    /// 1 is the smallest; lines with larger fleets build higher tiers.
    /// </summary>
    public int Tier { get; init; } = 1;

    public string ShippingLineNameSuffix { get; init; } = string.Empty;
    public string ShipNamePrefix { get; init; } = string.Empty;
    public long HullDescriptionId { get; init; }
    public int EngineCount { get; init; } = 1;
    public int DeploymentMonths { get; init; }

    /// <summary>
    /// Months of fuel to carry; 0 or less means fuel for the whole deployment.
    /// </summary>
    public double FuelDurationMonths { get; init; }

    public int CargoHolds { get; init; }
    public int CryoModules { get; init; }
    public int CargoShuttles { get; init; }
}
