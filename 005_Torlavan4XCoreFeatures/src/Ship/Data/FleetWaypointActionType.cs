namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>Action types that can be assigned to a fleet waypoint. Values are stable DB/component IDs.</summary>
public static class FleetWaypointActionType
{
    /// <summary>
    /// None is 0, so an unset int action field means no action.
    /// </summary>
    public const int None = 0;

    // ── Existing / implemented ──────────────────────────────────────────────
    public const int LoadColonists = 6;
    public const int UnloadColonists = 7;
    public const int StabilizeJumpPoint = 4;

    // ── Movement / navigation (60-66) ────────────────────────────────────────
    public const int MoveToPopulation = 60;
    public const int MoveToWaypoint = 61;
    public const int MoveToSystemBody = 62;
    public const int ExtendedOrbit = 63;        // Move to system body, set Extended Orbit flag
    public const int TransitAndDivideFleet = 64;
    public const int MoveToWreck = 65;
    public const int MoveToMineralSite = 66;

    // ── Transit actions (70-72) ──────────────────────────────────────────────
    public const int StandardTransit = 70;      // Standard transit action
    public const int SquadronTransit = 71;      // Squadron transit action
    public const int IntraSystemJump = 72;      // Intra-system jump

    // ── Survey actions (80-81) ───────────────────────────────────────────────
    public const int GeologicalSurvey = 80;
    public const int GravitationalSurvey = 81;

    // ── Cargo actions (54, 90-97, 150-156) ───────────────────────────────────
    public const int UnloadAllInstallations = 54;
    /// <summary>
    /// The cargo group is split: 54 above, 90–97 here, then 150–156 below.
    /// </summary>
    public const int LoadAllMinerals = 90;           // Load All Minerals
    public const int UnloadAllMinerals = 91;         // Unload All Minerals
    public const int LoadMineralType = 92;           // Load specific mineral type
    public const int UnloadMineralType = 93;         // Unload specific mineral type
    public const int LoadInstallation = 94;          // Load specific installation
    public const int UnloadInstallation = 95;        // Unload specific installation
    public const int LoadTradeGoods = 96;            // Load trade goods
    public const int UnloadTradeGoods = 97;          // Unload trade goods
    public const int LoadMineralWhenXAvailable = 150; // Wait for X to be available, then load
    public const int LoadAllMineralsUntilFull = 151;
    /// <summary>
    /// The batch transfers (152, 153) cover everything, while 154 moves one chosen installation.
    /// </summary>
    public const int TransferAllInstallations = 152;    // Batch transfer all installations
    public const int TransferAllMinerals = 153;         // Batch transfer all minerals
    public const int TransferInstallation = 154;        // Transfer specific installation
    public const int LoadShipComponent = 155;           // Load ship component to ship
    public const int UnloadShipComponent = 156;         // Unload ship component from ship

    // ── Fuel / supply actions (100-106) ──────────────────────────────────────
    public const int RefuelFromColony = 100;
    /// <summary>
    /// Refuelling from fleet tankers and from stationary tankers (143) are separate actions.
    /// </summary>
    public const int RefuelFromTankers = 101;
    public const int ResupplyFromColony = 102;
    public const int ResupplyFromSupplyShips = 103;
    public const int RefuelAndResupplyFromColony = 104;
    public const int TransferFuelToColony = 105;     // Transfer our fuel to colony
    public const int TransferMaintSuppliesToColony = 106; // Transfer our maintenance supplies to colony

    // ── Ordnance actions (110-112) ───────────────────────────────────────────
    public const int LoadOrdnanceFromColony = 110;
    /// <summary>
    /// 111 also appears as FuelWarningEventTypes.LowFuel. The two id sets are separate and must not
    /// be compared.
    /// </summary>
    public const int UnloadOrdnanceToColony = 111;
    public const int ReplaceOrdnanceAtColony = 112;

    // ── Fleet management (120-133) ───────────────────────────────────────────
    public const int JoinFleet = 120;             // Join Target Fleet
    public const int DivideFleet = 121;
    public const int FollowFleet = 122;
    /// <summary>
    /// 167 lies outside this group's 120–133 range, just past the combat block's 160–166. Check the
    /// whole class before adding an id.
    /// </summary>
    public const int InterceptFleet = 167;       // Intercept a hostile fleet
    public const int AbsorbFleet = 123;
    public const int BeginOverhaul = 124;        // Begin overhaul at target colony
    public const int JoinAndRefuelTargetFleet = 125;
    public const int JoinAndBeginOverhaul = 126;
    public const int EqualiseMaintenanceSupplies = 127;
    public const int DetachNonSurveyShips = 128;
    public const int DeployEscorts = 129;
    /// <summary>
    /// FleetConditionalOrder.CreateFleetWaypoint has the same name but is a bool flag, not this id.
    /// </summary>
    public const int CreateFleetWaypoint = 130;
    public const int DetachTankers = 131;
    public const int DetachColliers = 132;
    public const int SendMessage = 133;           // Send Message to Civilian Vessel

    // ── Fleet cargo/resupply combos (140-144) ────────────────────────────────
    public const int JoinAndResupplyTargetFleet = 140;
    public const int RefuelResupplyLoadOrdnance = 141;
    public const int JoinRefuelAndResupplyTargetFleet = 142;
    public const int RefuelFromStationaryTankers = 143;
    public const int ResupplyFromStationarySupplyShip = 144;

    // ── Ship management (145-146) ────────────────────────────────────────────
    public const int AddReplacementCrew = 145;           // Replace crew in one order
    public const int LoadUnloadMineralsToReserveLevel = 146; // Load/unload to reserve level

    // ── Combat / sensor actions (160-166) ────────────────────────────────────
    public const int ActivateShields = 160;
    public const int DeactivateShields = 161;
    public const int ActiveSensorsOn = 162;
    public const int ActiveSensorsOff = 163;
    /// <summary>
    /// Friendly and All are separate ids, while a single Deactivate id covers both.
    /// </summary>
    public const int ActivateTransponderFriendly = 164;
    public const int DeactivateTransponder = 165;
    public const int ActivateTransponderAll = 166;

    // ── Tractor / attachment actions (170-174) ───────────────────────────────
    public const int TractorShip = 170;      // Tractor Ship
    public const int TractorShipyard = 171;  // Tractor Shipyard
    /// <summary>
    /// The release actions cover the two target kinds a ShipTractorLink can hold, ships and
    /// shipyards.
    /// </summary>
    public const int ReleaseShips = 172;     // Release all tractored ships
    public const int ReleaseShipyards = 173; // Release all tractored shipyards
    public const int TractorAnyShipInFleet = 174; // Tractor any ship in fleet
}
