using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Industry;

namespace Torlavan4X.Core.Features.CivilianShipping.Components;

/// <summary>
/// Installations a colony wants delivered by civilian freighters, counted per installation type.
/// </summary>
[ModComponent("torlavan4x.core.colony_demand_entries")]
public unsafe struct ColonyDemandEntries : IComponent
{
    /// <summary>
    /// One slot per installation type value, so every type of InstallationType has a slot.
    /// </summary>
    public const int SlotCount = 32;

    public fixed int Amounts[SlotCount];

    /// <summary>
    /// The demand for the type; 0 for a type outside the slots.
    /// </summary>
    public int GetDemand(InstallationType type)
    {
        var index = (int)type;
        return index >= 0 && index < SlotCount ? Amounts[index] : 0;
    }

    /// <summary>
    /// Stores the demand for the type as given; a type outside the slots is ignored.
    /// </summary>
    public void SetDemand(InstallationType type, int amount)
    {
        var index = (int)type;
        if (index >= 0 && index < SlotCount)
            Amounts[index] = amount;
    }
}

/// <summary>
/// Installations a colony offers to civilian freighters, counted per installation type.
/// </summary>
[ModComponent("torlavan4x.core.colony_supply_entries")]
public unsafe struct ColonySupplyEntries : IComponent
{
    /// <summary>
    /// One slot per installation type value, so every type of InstallationType has a slot.
    /// </summary>
    public const int SlotCount = 32;

    public fixed int Amounts[SlotCount];

    /// <summary>
    /// The supply of the type; 0 for a type outside the slots.
    /// </summary>
    public int GetSupply(InstallationType type)
    {
        var index = (int)type;
        return index >= 0 && index < SlotCount ? Amounts[index] : 0;
    }

    /// <summary>
    /// Stores the supply of the type as given; a type outside the slots is ignored.
    /// </summary>
    public void SetSupply(InstallationType type, int amount)
    {
        var index = (int)type;
        if (index >= 0 && index < SlotCount)
            Amounts[index] = amount;
    }
}

/// <summary>
/// Marks a colony closed to civilian shipping: no civilian ship picks it as source or destination.
/// </summary>
[ModComponent("torlavan4x.core.military_restricted_colony")]
public struct MilitaryRestrictedColony : IComponent
{
}

/// <summary>
/// Marks a colony where fleets on automatic refuelling orders may take on fuel.
/// </summary>
[ModComponent("torlavan4x.core.colony_auto_refuel_destination")]
public struct ColonyAutoRefuelDestination : IComponent
{
}

/// <summary>
/// A colony's trade goods: the balance of each good (positive is a surplus to export, negative a
/// need) and its production rate, where 1.0 is break-even. Trade good ids run from 1 to 17.
/// </summary>
[ModComponent("torlavan4x.core.colony_trade_balance")]
public unsafe struct ColonyTradeBalance : IComponent
{
    /// <summary>
    /// Slots 0 to 17; slot 0 stands for "no trade good" and stays unused.
    /// </summary>
    public const int SlotCount = 18;

    public fixed double Balances[SlotCount];
    public fixed double ProductionRates[SlotCount];

    public double GetBalance(int tradeGoodId) =>
        tradeGoodId >= 0 && tradeGoodId < SlotCount ? Balances[tradeGoodId] : 0.0;

    /// <summary>
    /// Adds the amount (negative to take away) to the good's balance.
    /// </summary>
    public void AddBalance(int tradeGoodId, double amount)
    {
        if (tradeGoodId >= 0 && tradeGoodId < SlotCount)
            Balances[tradeGoodId] += amount;
    }

    public double GetProductionRate(int tradeGoodId) =>
        tradeGoodId >= 0 && tradeGoodId < SlotCount ? ProductionRates[tradeGoodId] : 0.0;
}
