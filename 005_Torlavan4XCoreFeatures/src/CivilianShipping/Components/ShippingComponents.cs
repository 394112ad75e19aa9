/*
 * Declares the data for civilian shipping as plain component structs and the enums they use. The
 * structs cover ships with a role, orders naming source and destination colonies with a cargo
 * amount and load tick, ship state, source claims, shipping lines with wealth and tax rate, and
 * transaction records. Entities are linked by raw long ids, except in ColonyInstallationEntry,
 * which holds an EntityId. No struct carries logic, so the code that reads and writes these fields
 * keeps any rules between them.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.CivilianShipping.Components;

public enum TradeGoodCategory
{
    Standard,
    Rare,
    Infrastructure
}

/// <summary>
/// Source is 0, so a ColonistDestination left at its default reads as Source with ManualOverride
/// false.
/// </summary>
public enum ColonistDestinationType
{
    Source,
    Destination,
    Both
}

/// <summary>
/// Role values start at 1, so a default CivilianShip has Role 0, which matches no named role.
/// </summary>
public enum CivilianShipRole
{
    Freighter = 1,
    ColonyShip = 2,
    Liner = 3
}

/// <summary>
/// Idle is 0, so a CivilianShipStateComponent left at its default value reads as Idle.
/// </summary>
public enum CivilianShipState
{
    Idle,
    MovingToSource,
    Loading,
    MovingToDestination,
    Unloading
}

public enum CivilianCargoType
{
    Colonist,
    Installation,
    ShipComponent,
    TradeGood
}

[ModComponent("torlavan4x.core.civilian_ship")]
public struct CivilianShip : IComponent
{
    public long ShippingLineEntityId;
    public CivilianShipRole Role;
}

[ModComponent("torlavan4x.core.civilian_ship_order")]
public struct CivilianShipOrder : IComponent
{
    public long SourceColonyEntityId;
    public long DestinationColonyEntityId;
    public int LoadTick;
    public int TradeGoodId;
    public int InstallationTypeId;
    public double CargoAmount;
}

[ModComponent("torlavan4x.core.civilian_ship_state")]
public struct CivilianShipStateComponent : IComponent
{
    public CivilianShipState Value;
}

[ModComponent("torlavan4x.core.civilian_source_claim")]
public struct CivilianSourceClaim : IComponent
{
    public long ClaimedColonyEntityId;
}

[ModComponent("torlavan4x.core.colonist_destination")]
public struct ColonistDestination : IComponent
{
    public ColonistDestinationType Value;
    public bool ManualOverride;
}

[ModComponent("torlavan4x.core.shipping_line_owner")]
public struct ShippingLineOwner : IComponent
{
    public long ShippingLineEntityId;
}

/// <summary>
/// Nothing here bounds WealthBalance or TaxRate, and a default line has both at 0.
/// </summary>
[ModComponent("torlavan4x.core.shipping_line")]
public struct ShippingLine : IComponent
{
    public long RaceEntityId;
    public long HomeColonyEntityId;
    public FixedString32 ShortName;
    public FixedString128 CompanyName;
    public double WealthBalance;
    public long CommEngineEntityId;
    public int CommEngineCount;
    public int BuildTick;
    public double EstablishedGameTime;
    public double TaxRate;
}

[ModComponent("torlavan4x.core.colonization_pressure")]
public struct ColonizationPressure : IComponent
{
    public double PressureValue;
}

[ModComponent("torlavan4x.core.shipping_transaction")]
public struct ShippingTransaction : IComponent
{
    public long ShippingLineEntityId;
    public long ShipEntityId;
    public long SourceColonyEntityId;
    public long DestinationColonyEntityId;
    public double Amount;
    public int TransactionTick;
    public CivilianCargoType CargoType;
    public int TradeGoodId;
}

[ModComponent("torlavan4x.core.trade_good_production_rate")]
public struct TradeGoodProductionRate : IComponent
{
    public double TotalRate;
}

[ModComponent("torlavan4x.core.colony_installation_entry")]
public struct ColonyInstallationEntry : IComponent
{
    public EntityId ColonyEntityId;
    public FixedString128 InstallationType;
    public int Count;
}
