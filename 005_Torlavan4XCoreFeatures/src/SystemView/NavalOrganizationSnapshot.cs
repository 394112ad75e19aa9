/*
 * Holds one race's naval organization data in memory: admin commands, fleets, sub-fleets, ships
 * with their per-ship component state, squadrons, class designs, civilian shipping, cargo
 * manifests and waypoints. Components sit in dictionaries keyed by a long entity id. Parent-child
 * structure is kept apart from the components, in index dictionaries that map a parent's id to a
 * list of child EntityIds. The class has no logic of its own: every collection starts empty and is
 * filled and read by callers.
 */
namespace Torlavan4X.Core.Features.SystemView;

using Torlavan.Api;
using Torlavan.Api.Data;
using Components = Torlavan4X.Core.Components;
using Combat = Torlavan4X.Core.Features.Combat.Components;
using Ship = Torlavan4X.Core.Features.Ship.Components;
using ClassDesign = Torlavan4X.Core.Features.ClassDesign.Components;
using CivilianShipping = Torlavan4X.Core.Features.CivilianShipping.Components;
using GroundCombat = Torlavan4X.Core.Features.GroundCombat.Components;
using ClassComponents = Torlavan4X.Core.Features.ClassDesign.Components;
using ShipData = Torlavan4X.Core.Features.Ship.Data;
using Sensors = Torlavan4X.Core.Features.Sensors.Components;

internal sealed class NavalOrganizationSnapshot
{
    /// <summary>
    /// Only the race id and registry are fixed here; World, GameTime and CurrentTick keep their
    /// defaults until a caller sets them.
    /// </summary>
    public NavalOrganizationSnapshot(EntityId raceId, IGameRegistry registry)
    {
        this.RaceId = raceId;
        this.Registry = registry;
    }

    public EntityId RaceId { get; }

    public IGameRegistry Registry { get; }

    /// <summary>
    /// World is nullable and is not set by the constructor, so readers must handle null.
    /// </summary>
    public IWorld? World { get; set; }

    public GameTimeComponent GameTime { get; set; }

    public int CurrentTick { get; set; }

    public Dictionary<long, string> MetadataNames { get; } = [];

    public Dictionary<long, Components.ColonyComponent> Colonies { get; } = [];

    public Dictionary<long, Ship.NavalAdminCommand> Admins { get; } = [];

    /// <summary>
    /// Top-level admin ids are listed here; lower levels are reached through ChildAdminIdsByParent,
    /// keyed by the parent's id.
    /// </summary>
    public List<EntityId> RootAdminIds { get; } = [];

    public Dictionary<long, List<EntityId>> ChildAdminIdsByParent { get; } = [];

    public Dictionary<long, Components.FleetComponent> Fleets { get; } = [];

    public Dictionary<long, List<EntityId>> FleetIdsByAdmin { get; } = [];

    public Dictionary<long, Ship.SubFleet> SubFleets { get; } = [];

    /// <summary>
    /// Sub-fleets form a second tree under each fleet: roots are listed per fleet here, deeper
    /// levels come from ChildSubFleetIdsByParent.
    /// </summary>
    public Dictionary<long, List<EntityId>> RootSubFleetIdsByFleet { get; } = [];

    public Dictionary<long, List<EntityId>> ChildSubFleetIdsByParent { get; } = [];

    public Dictionary<long, Ship.ShipInstance> Ships { get; } = [];

    public Dictionary<long, Ship.ShipClassRef> ShipClassRefs { get; } = [];

    public Dictionary<long, Ship.ShipMaintenanceState> ShipMaintenance { get; } = [];

    public Dictionary<long, Ship.ShipResources> ShipResources { get; } = [];

    public Dictionary<long, Ship.ShipTimestamps> ShipTimestamps { get; } = [];

    public Dictionary<long, Combat.ShipShieldState> ShipShields { get; } = [];

    public Dictionary<long, Sensors.SensorSettings> ShipSensorSettings { get; } = [];

    public Dictionary<long, Ship.ShipTrainingState> ShipTraining { get; } = [];

    public Dictionary<long, Combat.ShipArmourDamage> ShipArmour { get; } = [];

    public Dictionary<long, GroundCombat.ShipCrew> ShipCrew { get; } = [];

    /// <summary>
    /// Ships are indexed in two places, directly under a fleet and under a sub-fleet, so both lists
    /// need checking to find every ship of a fleet.
    /// </summary>
    public Dictionary<long, List<EntityId>> DirectShipIdsByFleet { get; } = [];

    public Dictionary<long, List<EntityId>> ShipIdsBySubFleet { get; } = [];

    public Dictionary<long, Ship.Squadron> Squadrons { get; } = [];

    /// <summary>
    /// Squadron membership is kept both ways, ship to squadrons and squadron to ships, plus the
    /// SquadronShipIds set for quick membership tests; changing one without the others leaves them
    /// out of step.
    /// </summary>
    public Dictionary<long, List<EntityId>> SquadronIdsByShip { get; } = [];

    public Dictionary<long, List<EntityId>> ShipIdsBySquadron { get; } = [];

    public HashSet<long> SquadronShipIds { get; } = [];

    /// <summary>
    /// Both the key and the value are raw long ids rather than EntityId values.
    /// </summary>
    public Dictionary<long, long> ShipMothershipRefs { get; } = [];

    public Dictionary<long, Components.LeaderAssignmentTargetComponent> LeaderTargets { get; } = [];

    public Dictionary<long, ClassDesign.ShipClass> Classes { get; } = [];

    public Dictionary<long, ClassDesign.ShipClassStats> ClassStats { get; } = [];

    // Civilian shipping: the race's shipping lines and the civilian fleets
    // indexed by their shipping-line parent.
    public Dictionary<long, CivilianShipping.ShippingLine> ShippingLines { get; } = [];

    public List<EntityId> RaceShippingLineIds { get; } = [];

    public Dictionary<long, List<EntityId>> FleetIdsByShippingLine { get; } = [];

    public HashSet<long> CivilianFleetIds { get; } = [];

    public Dictionary<long, CivilianShipping.CivilianShip> CivilianShips { get; } = [];

    // Cargo-manifest components indexed by ship entity id.
    public Dictionary<long, Ship.ShipInstallationCargo> ShipInstallationCargo { get; } = [];

    public Dictionary<long, Ship.ShipComponentCargo> ShipComponentCargo { get; } = [];

    public Dictionary<long, Ship.ShipOrdnanceCargo> ShipOrdnanceCargo { get; } = [];

    public Dictionary<long, Ship.ColonistCargoComponent> ColonistCargo { get; } = [];

    /// <summary>
    /// Mineral cargo is a list of (mineral type, tons) pairs per ship rather than a component.
    /// </summary>
    public Dictionary<long, List<(int MineralType, double Tons)>> MineralCargo { get; } = [];

    /// <summary>
    /// The default 31,536,000 equals 365 × 86,400, so it treats a year as 365 days at one tick per
    /// second.
    /// </summary>
    public int TicksPerYear { get; set; } = 31536000;

    public Dictionary<long, Ship.FleetWaypoint> Waypoints { get; } = [];

    /// <summary>
    /// Waypoint actions are stored as plain ints per waypoint id.
    /// </summary>
    public Dictionary<long, List<int>> WaypointActionsByWaypoint { get; } = [];

    public Dictionary<long, List<EntityId>> WaypointIdsByFleet { get; } = [];
}
