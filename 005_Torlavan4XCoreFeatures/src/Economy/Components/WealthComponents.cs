
namespace Torlavan4X.Core.Features.Economy.Components;

/// <summary>
/// This is one wealth ledger entry with a signed amount and a category.
/// </summary>
public struct WealthTransaction
{
	public double Amount;
	public WealthUseCategory Category;
	public long Timestamp;
}

public struct WealthSnapshot
{
	public double Balance;
	public long Timestamp;
}

/// <summary>
/// The income categories come before the spending ones, but the category alone does not set the
/// sign of an Amount.
/// </summary>
public enum WealthUseCategory
{
	//Income Categories
	WorkerTaxes,
	/// <summary>
	/// Inserting a value in the middle shifts every later ordinal, which changes the meaning of any
	/// stored numeric category.
	/// </summary>
	FinancialCentres,
	StartingWealth,
	Scrap,
	ExcessFuelConversion,

	//Spending Categories
	Construction,
	Shipbuilding,
	Research,
	OrdnanceProduction,
	FighterProduction,
	ShipComponentProduction,
	GroundUnitTraining,
	MaintenanceSupplies,
	GroundUnitMaintenance,
	ShipyardModifications,
	ShipRepairs,
	ShipRefits,
	TaxOnShippingTradeGoods,
	TaxOnShippingColonists,
	CivilianContracts,
	TaxOnCivilianMining,
	PurchaseOfCivilianMinerals,
	CrossEmpireTradeIncome,
	LootedFromConqueredPopulation,
	LostDueToConqueredPopulation,
	RecoveredFromRuins,

	// Other names callers use: shipyard construction, repair and automatic refits are booked as
	// shipbuilding, and other industrial work as construction.
	MilitaryConstructionCost = Shipbuilding,
	Industry = Construction
}
