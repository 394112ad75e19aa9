/*
 * Stores one race's production and simulation rates as sixteen double fields, each paired with a
 * Default constant, plus a factory that fills every field from its constant. A component created
 * with plain default has every rate at zero, so CreateDefault is the way to build a usable profile
 * for a new race. The one non-default constant, MaxGroundFormationConstructionRate, is only an
 * upper bound on that rate in the settings UI.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Economy.Components;

/// <summary>
/// Per-race production and simulation rate knobs stored on a race entity.
/// </summary>
[ModComponent("torlavan4x.core.race_production_rates")]
public struct RaceProductionRates : IComponent
{
	/// <summary>
	/// These defaults are copied into the instance fields, so changing one affects only profiles
	/// built afterwards by CreateDefault, not rates already stored on race entities.
	/// </summary>
	public const double DefaultConstructionRate = 12;
	public const double DefaultShipbuildingRate = 400;
	public const double DefaultMineProductionRate = 10;
	public const double DefaultMaxOrbitalMiningDiameter = 100;
	public const double DefaultOrdnanceProductionRate = 10;
	public const double DefaultFighterProductionRate = 10;
	public const double DefaultRefineryRate = 40000;
	public const double DefaultMaxRefuellingRate = 50000;
	public const double DefaultMspProductionRate = 20;
	public const double DefaultMaintenanceCapacity = 1000;
	public const double DefaultShipyardOperationsRate = 1;
	public const double DefaultResearchRate = 200;

	/// <summary>
	/// Native annual terraforming capacity per 100 PD.
	/// </summary>
	public const double DefaultTerraformingRate = 0.00025;

	/// <summary>
	/// Aurora-style ground-force construction rate (GP/month) per GF Construction Complex.
	/// </summary>
	public const double DefaultGroundFormationConstructionRate = 250;

	/// <summary>Upper bound for <see cref="GroundFormationConstructionRate"/> in race settings UI.</summary>
	public const double MaxGroundFormationConstructionRate = 2000;

	// Common 4X extensions.
	public const double DefaultTrackingBonus = 5;
	public const double DefaultGeneticConversionRate = 0.5;

	/// <summary>
	/// No clamping or validation happens here, so any value written to these fields, including zero
	/// or negative, is kept as is. Where a Default constant documents its units, the matching field
	/// uses the same units.
	/// </summary>
	public double ConstructionRate;
	public double ShipbuildingRate;
	public double MineProductionRate;
	public double MaxOrbitalMiningDiameter;
	public double OrdnanceProductionRate;
	public double FighterProductionRate;
	public double RefineryRate;
	public double MaxRefuellingRate;
	public double MspProductionRate;
	public double MaintenanceCapacity;
	public double ShipyardOperationsRate;
	public double ResearchRate;
	public double TerraformingRate;
	public double GroundFormationConstructionRate;
	public double TrackingBonus;
	public double GeneticConversionRate;

	/// <summary>
	/// Returns a race production profile initialized with the Aurora-compatible defaults.
	/// </summary>
	public static RaceProductionRates CreateDefault()
	{
		// The initializer sets every rate field, so a new field also needs a line here or it stays
		// 0 in default profiles.
		return new RaceProductionRates
		{
			ConstructionRate = DefaultConstructionRate,
			ShipbuildingRate = DefaultShipbuildingRate,
			MineProductionRate = DefaultMineProductionRate,
			MaxOrbitalMiningDiameter = DefaultMaxOrbitalMiningDiameter,
			OrdnanceProductionRate = DefaultOrdnanceProductionRate,
			FighterProductionRate = DefaultFighterProductionRate,
			RefineryRate = DefaultRefineryRate,
			MaxRefuellingRate = DefaultMaxRefuellingRate,
			MspProductionRate = DefaultMspProductionRate,
			MaintenanceCapacity = DefaultMaintenanceCapacity,
			ShipyardOperationsRate = DefaultShipyardOperationsRate,
			ResearchRate = DefaultResearchRate,
			TerraformingRate = DefaultTerraformingRate,
			GroundFormationConstructionRate = DefaultGroundFormationConstructionRate,
			TrackingBonus = DefaultTrackingBonus,
			GeneticConversionRate = DefaultGeneticConversionRate
		};
	}
}
