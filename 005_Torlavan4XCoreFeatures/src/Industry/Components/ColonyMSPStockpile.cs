using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Maintenance supply points (MSP) held at a colony and whether its maintenance facilities make
/// more. Attached to the colony entity.
/// </summary>
[ModComponent("torlavan4x.core.colony_msp_stockpile")]
public struct ColonyMSPStockpile : IComponent
{
    /// <summary>
    /// Maintenance supply points on hand.
    /// </summary>
    public double MSPAmount;

    /// <summary>
    /// Whether the maintenance facilities turn minerals into MSP.
    /// </summary>
    public bool MSPProductionEnabled;

    /// <summary>
    /// An empty stockpile with production enabled.
    /// </summary>
    public static ColonyMSPStockpile CreateDefault() => new()
    {
        MSPAmount = 0,
        MSPProductionEnabled = true
    };
}
