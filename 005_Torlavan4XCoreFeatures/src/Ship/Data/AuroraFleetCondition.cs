using System.ComponentModel;

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Conditions that trigger a fleet's conditional order (FleetConditionalOrder.ConditionType stores
/// the value as an int). NoCondition is 0, so an unset condition never fires.
/// </summary>
public enum AuroraFleetCondition
{
    [Description("No Condition")]
    NoCondition = 0,
    [Description("Fuel Tanks Full")]
    FuelTanksFull = 1,
    [Description("Fuel Less Than 50%")]
    FuelLessThan50 = 2,
    [Description("Fuel Less Than 40%")]
    FuelLessThan40 = 3,
    [Description("Fuel Less Than 30%")]
    FuelLessThan30 = 4,
    [Description("Fuel Less Than 20%")]
    FuelLessThan20 = 5,
    [Description("Fuel Less Than 10%")]
    FuelLessThan10 = 6,
    [Description("Supply Points Less Than 30%")]
    SupplyPointsLessThan30 = 7,
    [Description("Supply Points Less Than 20%")]
    SupplyPointsLessThan20 = 8,
    [Description("Supply Points Less Than 10%")]
    SupplyPointsLessThan10 = 9,
    [Description("Current Speed Not Equal to Max")]
    CurrentSpeedNotEqualtoMax = 10,
    [Description("Deployment Exceeded")]
    DeploymentExceeded = 11,
    [Description("Hostile Active Ship Contact in System")]
    HostileActiveShipContactinSystem = 12
}
