/*
 * Declares each standing order with an explicit number, because the fleet order components hold
 * the number rather than the member. The members cover every value from 0 to 57 exactly once, but
 * they are not listed in numeric order. To sort orders by their code, sort by the cast value, not
 * by where a member sits in this list. Renumbering a member would make every stored int point to a
 * different order, so a new order needs a fresh value, which would be 58 now.
 */
using System.ComponentModel;

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Standing orders a fleet can carry (FleetStandingOrder.StandingOrderType and
/// FleetConditionalOrder.StandingOrderType store the value as an int). The values are stable
/// codes: NPC operational groups name their primary standing order by the same number, the NPC fleet
/// order system treats the survey, stabilise and salvage codes accordingly, and
/// LandOnMothershipStandingOrderSystem acts on code 31. Description
/// supplies the display text read by FleetOrderRegistry.GetDisplayName.
/// </summary>
public enum AuroraStandingOrder
{
    /// <summary>
    /// Zero is the default of an int field, so an order record whose type was never set reads back
    /// as NoOrder.
    /// </summary>
    [Description("No Order")]
    NoOrder = 0,
    [Description("Survey Nearest Moon")]
    SurveyNearestMoon = 1,
    [Description("Survey Nearest Planet")]
    SurveyNearestPlanet = 2,
    /// <summary>
    /// This member is listed among the low survey codes but is worth 13; code 3 is declared further
    /// down as SurveyNearestPlanetorMoon.
    /// </summary>
    [Description("Survey Next Five System Bodies")]
    SurveyNextFiveSystemBodies = 13,
    [Description("Survey Nearest Body")]
    SurveyNearestBody = 4,
    [Description("Survey Nearest Survey Location")]
    SurveyNearestSurveyLocation = 5,
    /// <summary>
    /// Worth 49, the value just before LoadPassengers at 50, even though it is listed beside the
    /// other survey orders.
    /// </summary>
    [Description("Survey Next Thirty System Bodies")]
    SurveyNextThirtySystemBodies = 49,
    [Description("Survey Next Three System Bodies or Locations")]
    SurveyNextThreeSystemBodiesOrLocations = 7,
    [Description("Survey Deep Space to Gate Can")]
    SurveyDeepSpaceToGateCan = 8,
    [Description("Replenish at Colony")]
    ReplenishAtColony = 9,
    [Description("Replenish from Ship")]
    ReplenishFromShip = 10,
    [Description("Replenish and Overhaul")]
    ReplenishOverhaul = 11,
    [Description("Refuel from Tanker")]
    RefuelFromTanker = 12,
    /// <summary>
    /// This member fills code 3, the gap left between SurveyNearestPlanet (2) and SurveyNearestBody
    /// (4).
    /// </summary>
    [Description("Survey Nearest Planet or Moon")]
    SurveyNearestPlanetorMoon = 3,
    [Description("Survey Next Three System Locations")]
    SurveyNextThreeSystemLocations = 14,
    /// <summary>
    /// The three colony service orders are listed as 38, 40, 39, so here too the list order differs
    /// from the numbers.
    /// </summary>
    [Description("Refuel at Colony")]
    RefuelatColony = 38,
    [Description("Resupply at Colony")]
    ResupplyatColony = 40,
    [Description("Overhaul at Colony")]
    OverhaulatColony = 39,
    /// <summary>
    /// Codes 18 to 37 run in order from this member through DeliverAutomatedMineToMiningColony.
    /// </summary>
    [Description("Transfer Fuel to Colony")]
    TransferFuelToColony = 18,
    [Description("Unload Fuel at Colony and Return")]
    UnloadFuelatColonyandReturn = 19,
    [Description("Stabilise Nearest Jump Point")]
    StabiliseNearestJumpPoint = 20,
    [Description("Move to Entry Jump Point")]
    MovetoEntryJumpPoint = 21,
    [Description("Move to Fleet Waypoint")]
    MoveToFleetWaypoint = 22,
    [Description("Move to System Requiring Geosurvey")]
    MoveToSystemRequiringGeosurvey = 23,
    [Description("Move to System Requiring Gravsurvey")]
    MoveToSystemRequiringGravsurvey = 24,
    [Description("Join Operational Group")]
    JoinOperationalGroup = 25,
    [Description("Investigate Point of Interest")]
    InvestigatePOI = 26,
    [Description("Salvage Nearest Wreck")]
    SalvageNearestWreck = 27,
    [Description("Investigate Unusual Signals")]
    InvestigateUnusualSignals = 28,
    [Description("Move to Rendezvous Point")]
    MoveToRendezvousPoint = 29,
    [Description("Pick up Nearest Lifepod")]
    PickupNearestLifepod = 30,
    [Description("Land on Mothership")]
    LandOnMothership = 31,
    [Description("Move to Gas Giant with Sorium")]
    MovetoGasGiantwithSorium = 32,
    [Description("Move to Gas Giant with Sorium (10m Pop)")]
    MovetoGasGiantwithSorium10mPop = 33,
    [Description("Terraform Colony")]
    TerraformColony = 34,
    [Description("Move to Nearest Trade Location")]
    MovetoNearestTradeLocation = 35,
    [Description("Load Automated Mine from Populated Colony")]
    LoadAutomatedMineFromPopulatedColony = 36,
    [Description("Deliver Automated Mine to Mining Colony")]
    DeliverAutomatedMineToMiningColony = 37,
    /// <summary>
    /// The colonist orders are listed as 15, 17, 16; the unload order's number falls between the
    /// two load orders.
    /// </summary>
    [Description("Load Colonists from Colonist Source")]
    LoadColonistsFromColonistSource = 15,
    [Description("Unload Colonists")]
    UnloadColonists = 17,
    [Description("Load Colonists at Capital")]
    LoadColonistsatCapital = 16,
    /// <summary>
    /// Codes 41 to 48 pair up, each load order with the unload order that follows it at the next
    /// value.
    /// </summary>
    [Description("Load Components at Colony")]
    LoadComponentsAtColony = 41,
    [Description("Unload Components at Colony")]
    UnloadComponentsAtColony = 42,
    [Description("Load Installations at Colony")]
    LoadInstallationsAtColony = 43,
    [Description("Unload Installations at Colony")]
    UnloadInstallationsAtColony = 44,
    [Description("Load Minerals at Colony")]
    LoadMineralsAtColony = 45,
    [Description("Unload Minerals at Colony")]
    UnloadMineralsAtColony = 46,
    [Description("Load Ordnance at Colony")]
    LoadOrdnanceAtColony = 47,
    [Description("Unload Ordnance at Colony")]
    UnloadOrdnanceAtColony = 48,
    /// <summary>
    /// This member fills code 6, the last gap among the early survey codes.
    /// </summary>
    [Description("Survey Nearest Asteroid")]
    SurveyNearestAsteroid = 6,
    /// <summary>
    /// From here the numbers climb one by one from 50 to 57, the highest code.
    /// </summary>
    [Description("Load Passengers")]
    LoadPassengers = 50,
    [Description("Unload Passengers")]
    UnloadPassengers = 51,
    [Description("Load to Reserve Level at Colony")]
    LoadToReserveLevelAtColony = 52,
    [Description("Activate Shields")]
    ActivateShields = 53,
    [Description("Deactivate Shields")]
    DeactivateShields = 54,
    [Description("Active Sensors On")]
    ActiveSensorsOn = 55,
    [Description("Clear Order List")]
    ClearOrderList = 56,
    [Description("Change to Maximum Speed")]
    ChangetoMaximumSpeed = 57
}
