/*
 * Carries the results of a turret design calculation as one immutable positional record of sizes,
 * costs, crew, combat figures and material costs.
 */
namespace Torlavan4X.Core.Features.TurretDesigner.Calculations;

/// <summary>
/// Record equality compares MaterialCosts by array reference, so two outputs with equal costs in
/// different arrays are unequal.
/// </summary>
public sealed record TurretDesignOutput(
	double IndividualWeaponSize,
	double IndividualWeaponCost,
	double TotalWeaponSize,
	double TotalWeaponCost,
	double GearRatioPercent,
	double GearSize,
	double ArmourSize,
	double ArmourCost,
	double TurretSize,
	double TurretSizeTons,
	double Cost,
	int Crew,
	double Htk,
	double TrackingSpeed,
	double Power,
	double Recharge,
	double FiringInterval,
	double MaxRange,
	double RangeModifier,
	double Damage,
	double DevelopmentCost,
	double[] MaterialCosts,
	string WeaponCountLabel);
