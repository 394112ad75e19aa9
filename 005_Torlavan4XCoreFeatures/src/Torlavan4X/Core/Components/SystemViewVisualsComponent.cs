using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// Pre-resolved visual metadata for any entity that can appear in the System View.
/// </summary>
[ModComponent("torlavan4x.core.system_view_visuals")]
public struct SystemViewVisualsComponent : IComponent
{
	// ── Generic visual identity ─────────────────────────────────────────
	/// <summary>Rendering radius / display size.</summary>
	public float Radius;
	/// <summary>ARGB colour value. 0 = use default per entity kind.</summary>
	public uint Color;
	/// <summary>Display label text.</summary>
	public FixedString128 Label;
	/// <summary>Warp-tail start X in AU (fleets only).</summary>
	public float TailStartXAu;
	/// <summary>Warp-tail start Y in AU (fleets only).</summary>
	public float TailStartYAu;

	// ── Fleet marker fields ─────────────────────────────────────────────
	public bool IsCoLocatedWithBody;
	/// <summary>
	/// The co-location fields apply only when IsCoLocatedWithBody is true.
	/// </summary>
	public long CoLocatedBodyEntityId;
	public int CoLocatedFleetCount;
	/// <summary>
	/// Names and ids of co-located fleets are packed into 512-character strings, so long lists do
	/// not fit.
	/// </summary>
	public FixedString512 CoLocatedFleetNames;
	public FixedString512 CoLocatedFleetIds;

	/// <summary>Fleet detail data (pre-formatted strings).</summary>
	public FixedString32 FleetSpeed;
	/// <summary>
	/// Destination, distance and ETA are kept for the fleet detail panel.
	/// </summary>
	public FixedString128 FleetDestination;
	public float FleetDistanceKm;
	public float FleetEtaSeconds;
	public float FleetMinDistanceKm;
	/// <summary>
	/// Remaining order delay counted as a whole number.
	/// </summary>
	public int FleetOrderDelayRemaining;

	/// <summary>
	/// Name of the nearest named body an orbiting fleet is holding
	/// station over; empty when unresolved.
	/// </summary>
	public FixedString128 FleetOrbitBodyName;

	/// <summary>Fleet state percentages.</summary>
	public float FleetFuelPct;
	/// <summary>
	/// These percentages sit beside FleetFuelPct as fleet state values.
	/// </summary>
	public float FleetMspPct;
	public float FleetShieldPct;
	public float FleetDamagePct;

	/// <summary>Fleet weapon ranges in km.</summary>
	public float FleetOffensiveRangeKm;
	/// <summary>
	/// Point-defence range is in km, like the offensive range.
	/// </summary>
	public float FleetPointDefenseRangeKm;

	/// <summary>Relationship overlay (empty = no overlay).</summary>
	public FixedString32 DiplomaticStatus;

	/// <summary>
	/// The flags and packed text below describe fleet status for display.
	/// </summary>
	public bool FleetIsCivilian;
	public bool FleetJumpShock;
	public bool FleetActiveSensorsOn;
	public FixedString512 FleetComposition;
	public bool FleetIsMoving;
	public bool FleetIsOrbiting;
	/// <summary>
	/// Cargo list packed into a 512-character fixed string.
	/// </summary>
	public FixedString512 FleetTransportedItems;
	/// <summary>Already-serialized "x,y;x,y;..." waypoint path (AU).</summary>
	public FixedString512 WaypointPathAu;
	/// <summary>
	/// FleetOrderRevision is a counter stored with the waypoint path.
	/// </summary>
	public int FleetOrderRevision;
	/// <summary>Planetary body this fleet is orbiting.</summary>
	public EntityId OrbitParent;
	/// <summary>Orbit radius in AU; zero when not orbiting.</summary>
	public float OrbitRadius;

	/// <summary>Logical image name for a fleet marker (empty = derived on read).</summary>
	public FixedString32 SpriteId;

	/// <summary>Fleet marker badge variant (empty = no badge).</summary>
	public FixedString32 MarkerVariant;
	/// <summary>Fleet marker badge text.</summary>
	public FixedString32 MarkerText;
	/// <summary>Fleet marker tooltip.</summary>
	public FixedString128 MarkerTooltip;

	// ── Colony detail fields ────────────────────────────────────────────
	/// <summary>Colony marker badge variant.</summary>
	public FixedString32 ColonyMarkerVariant;
	/// <summary>Colony marker badge text.</summary>
	public FixedString32 ColonyMarkerText;
	/// <summary>Colony marker tooltip.</summary>
	public FixedString128 ColonyMarkerTooltip;
	/// <summary>
	/// Survey progress is held both as display text and as a ratio.
	/// </summary>
	public FixedString32 GeoSurveyProgressText;
	public FixedString128 GeoSurveyProgressTooltip;
	public float GeoSurveyProgressRatio;
	public bool GeoSurveyActive;
	/// <summary>
	/// The grav survey has only a ratio and an active flag, with no text fields.
	/// </summary>
	public float GravSurveyProgressRatio;
	public bool GravSurveyActive;

	/// <summary>
	/// Colony action state with a reason string to show.
	/// </summary>
	public bool ColonyActionVisible;
	public bool ColonyActionEnabled;
	public bool ColonyIsColonizable;
	public bool ColonySurveyComplete;
	public bool ColonyHasExistingColony;
	public FixedString128 ColonyActionReason;
	/// <summary>
	/// StellarClass and NebulaSeed are stored per visual entity.
	/// </summary>
	public FixedString32 StellarClass;
	public long NebulaSeed;
	/// <summary>
	/// Colony activity lists packed into 512-character fixed strings.
	/// </summary>
	public FixedString512 ColonyActiveResearch;
	public FixedString512 ColonyIndustryProjects;
	public FixedString512 ColonyShipyardTasks;

	/// <summary>Fleet/ship world position in AU.</summary>
	public float WorldXAu;
	/// <summary>
	/// Y half of the world position, in AU.
	/// </summary>
	public float WorldYAu;

	/// <summary>Orbit eccentricity (0 = circular).</summary>
	public float Eccentricity;
	/// <summary>Argument of perihelion in radians.</summary>
	public double ArgumentOfPerihelion;
	/// <summary>Orbital period in seconds.</summary>
	public double OrbitalPeriod;
	/// <summary>Initial orbit angle in radians.</summary>
	public double InitialAngle;

	/// <summary>Orbit predictability class tag.</summary>
	public FixedString32 PredictabilityClass;

	/// <summary>Entity-specific orbit prediction parameters.</summary>
	public FixedString512 CustomPredictionParams;

	/// <summary>Body surface water fraction (0-1).</summary>
	public float HydroExtent;

	/// <summary>Pre-computed habitable flag.</summary>
	public bool ColonyIsHabitable;

	/// <summary>Whether the jump point is explored.</summary>
	public bool JumpPointIsExplored;

	/// <summary>Pre-interpreted sovereign diplomatic status.</summary>
	public FixedString32 SovereignDiplomaticStatus;

	/// <summary>EntityId of the stellar system this entity belongs to.</summary>
	public long SystemEntityId;
}
