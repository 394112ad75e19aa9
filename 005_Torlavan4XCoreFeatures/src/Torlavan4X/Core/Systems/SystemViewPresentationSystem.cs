/*
 * Builds the SystemViewVisualsComponent that the system map draws for celestial bodies, fleets,
 * survey locations, standalone waypoints, jump points and mass-driver packets. Update reads the
 * viewer and display settings each frame, and on every RuntimeFullUpdateInterval-th frame it also
 * prebuilds survey, jump-point, colony and fleet lookups into one context struct. The Render
 * methods read that context and queue finished visuals in _updates, or ids to strip in
 * _visualsToRemove. Between full frames only entities without a visual are built, so drawn ones
 * keep their last values. FlushVisualUpdates applies the queue last, and RenderBodies must run
 * before RenderFleets because it fills the body positions that co-location checks read.
 */
using System.Text;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using System.Linq;
using SourcePositionComponent = Torlavan4X.Core.Components.PositionComponent;

namespace Torlavan4X.Core.Systems;

[ModSystem(SystemGroup.View)]
[RunPhase(SystemRunPhase.View)]
public sealed class SystemViewPresentationSystem : ISystem
{
    /// <summary>
    /// Fleet colors chosen by ResolveFleetDiplomaticStatus: DefaultFleetColor marks the viewer's
    /// own fleets (and packets from human-owned colonies), the others mark neutral, hostile and
    /// friendly or allied races.
    /// </summary>
    private const uint DefaultFleetColor = 0x5AD8F0;
    private const uint NeutralFleetColor = 0xF2C200;
    /// <summary>
    /// Default number of frames between full rebuilds, copied into RuntimeFullUpdateInterval at
    /// type load.
    /// </summary>
    private const int DefaultFullUpdateInterval = 5;
    private const uint EnemyFleetColor = 0xD45B5B;
    private const uint AllyFleetColor = 0x54B27F;
    /// <summary>
    /// Colony cost must be at least zero and below this for ColonyIsHabitable; e.g. 1.5 passes,
    /// while 2.0 or any negative cost fails.
    /// </summary>
    private const double HabitableColonyCostThreshold = 2d;

    /// <summary>
    /// Static, so it is shared by every instance and read fresh on each Update, which lets it
    /// change at runtime. It must be at least 1: Update takes the frame counter modulo this value
    /// and a zero divisor throws a DivideByZeroException. With 5, frames 5, 10 and 15 are full and
    /// the rest partial.
    /// </summary>
    public static int RuntimeFullUpdateInterval { get; set; } = DefaultFullUpdateInterval;

    /// <summary>
    /// Counts Update calls; only its remainder against RuntimeFullUpdateInterval is used.
    /// </summary>
    private int _frameCounter;

    private readonly IRegistry<GameResource> _resources;
    private readonly IGameRegistry _gameRegistry;
    /// <summary>
    /// Visuals queued this frame, keyed by entity; a later write for the same id replaces an
    /// earlier one. Cleared at the start of every Update and written out by FlushVisualUpdates.
    /// </summary>
    private readonly Dictionary<EntityId, SystemViewVisualsComponent> _updates = new();
    /// <summary>
    /// Raw, unconverted body coordinates recorded by RenderBodies so RenderFleets can test exact
    /// co-location in the same units as FleetComponent; rebuilt every frame.
    /// </summary>
    private readonly List<BodyPositionEntry> _bodyPositions = [];
    /// <summary>
    /// Entities whose existing visual is to be removed at flush; QueueVisualRemoval only adds ids
    /// that currently carry one.
    /// </summary>
    private readonly List<EntityId> _visualsToRemove = [];
    /// <summary>
    /// Body id to root star id cache. Unlike the buffers above it is not cleared by Update, so
    /// entries carry over between frames until ResolveRootSystemId finds them stale.
    /// </summary>
    private readonly Dictionary<long, long> _rootSystemByBody = [];
    /// <summary>
    /// Resource handle to display name, built on first use by EnsureResourceNameLookup and then
    /// kept for the lifetime of this system.
    /// </summary>
    private Dictionary<int, string>? _resourceNameByHandle;

    /// <summary>
    /// Per-frame snapshot passed by value to every Render method. On partial frames its nullable
    /// lookups are null and SurveyVisibility and JumpPointDisplay hold their Empty instances, so
    /// each consumer treats missing data as not known this frame rather than as a negative answer.
    /// </summary>
    private readonly struct SystemViewUpdateContext
    {
        public bool IsFullUpdate { get; init; }

        public MapDisplaySettingsComponent DisplaySettings { get; init; }

        public EntityId ViewerRaceId { get; init; }

        /// <summary>
        /// Update fills this from the same race id as ViewerRaceId, so the two are always equal in
        /// the context it builds.
        /// </summary>
        public EntityId ViewerFactionId { get; init; }

        public SurveyVisibilityIndex SurveyVisibility { get; init; }

        public Dictionary<long, JumpPointDisplayEntry> JumpPointDisplay { get; init; }

        public Dictionary<long, int>? MineralCountsByBody { get; init; }

        public Dictionary<long, SystemViewSurveyPresentation.GeoSurveyProgressEntry>? GeoProgressByBody { get; init; }

        public Dictionary<long, SystemViewSurveyPresentation.GeoSurveyProgressEntry>? GravProgressByLocation { get; init; }

        public HashSet<long>? ActiveSurveyBodies { get; init; }

        public SpeciesComponent ViewerSpecies { get; init; }

        public HashSet<long>? SurveyedBodies { get; init; }

        public Dictionary<long, string>? ColonyResearchJson { get; init; }

        public Dictionary<long, string>? ColonyIndustryJson { get; init; }

        public Dictionary<long, string>? ColonyShipyardJson { get; init; }

        public IReadOnlyDictionary<long, FleetAggregateData>? FleetAggregates { get; init; }
    }

    /// <summary>
    /// Leaves _resources and _gameRegistry null; EnsureResourceNameLookup then yields an empty map
    /// and BuildFleetTransportedJson falls back to numbered mineral names.
    /// </summary>
    public SystemViewPresentationSystem()
    {
    }

    public SystemViewPresentationSystem(
        IRegistry<GameResource>? resources,
        IGameRegistry? gameRegistry = null)
    {
        // Null arguments are stored as they are; the null-forgiving operator only silences the
        // compiler and the same null handling as the parameterless constructor applies.
        _resources = resources!;
        _gameRegistry = gameRegistry!;
    }

    /// <summary>
    /// Returns the cached handle-to-name map, building it on the first call from every resource in
    /// _resources whose registry index is non-negative. Resources registered after that first call
    /// are not picked up, and later calls never touch the registry again.
    /// </summary>
    private Dictionary<int, string> EnsureResourceNameLookup()
    {
        if (_resourceNameByHandle != null)
            return _resourceNameByHandle;

        // Assigned before the registry null check so a missing registry is cached as an empty map
        // instead of being retried on every call; packet minerals then stay unnamed and are left
        // out of packet mineral lists.
        _resourceNameByHandle = [];
        if (_resources == null)
            return _resourceNameByHandle;

        foreach (GameResource resource in _resources.GetAll())
        {
            int handle = _resources.GetIndex(resource.Id);
            if (handle >= 0)
                _resourceNameByHandle[handle] = resource.Name;
        }

        return _resourceNameByHandle;
    }

    /// <summary>
    /// Body id with its raw position, kept small so the co-location scan over _bodyPositions stays
    /// a plain list walk.
    /// </summary>
    private readonly struct BodyPositionEntry
    {
        public BodyPositionEntry(EntityId id, double x, double y)
        {
            Id = id;
            X = x;
            Y = y;
        }

        public EntityId Id { get; }

        public double X { get; }

        public double Y { get; }
    }

    public void Update(IWorld world, GameTime time)
    {
        _frameCounter++;
        // Example with an interval of 5: counters 1 to 4 give partial frames and 5 gives a full
        // one. Partial frames skip every world-wide lookup build below.
        bool isFullUpdate = _frameCounter % RuntimeFullUpdateInterval == 0;

        // Only the per-frame buffers are cleared here; _rootSystemByBody and the resource name map
        // are left as they are across frames.
        _updates.Clear();
        _bodyPositions.Clear();
        _visualsToRemove.Clear();

        MapDisplaySettingsComponent displaySettings = ResolveDisplaySettings(world);
        EntityId viewerRaceId = ResolveViewerRaceId(world);
        // The viewer race id also serves as the faction id for survey, jump-point and waypoint
        // filtering.
        EntityId viewedFaction = viewerRaceId;

        // Full frames rebuild each lookup from the world; partial frames get empty instances or
        // null, which the Render methods read as skip this decoration.
        SurveyVisibilityIndex surveyVisibility = isFullUpdate
            ? SurveyVisibilityIndex.Build(world)
            : SurveyVisibilityIndex.Empty;

        Dictionary<long, JumpPointDisplayEntry> jumpPointDisplay = isFullUpdate
            ? JumpPointDisplaySupport.Build(world, viewedFaction)
            : JumpPointDisplaySupport.Empty;

        Dictionary<long, int>? mineralCountsByBody = isFullUpdate
            ? SystemViewSurveyPresentation.BuildMineralCountsByBody(world)
            : null;
        Dictionary<long, SystemViewSurveyPresentation.GeoSurveyProgressEntry>? geoProgressByBody = isFullUpdate
            ? SystemViewSurveyPresentation.BuildGeoSurveyProgressByBody(world, viewedFaction)
            : null;
        Dictionary<long, SystemViewSurveyPresentation.GeoSurveyProgressEntry>? gravProgressByLocation = isFullUpdate
            ? SystemViewSurveyPresentation.BuildGravSurveyProgressByLocation(world, viewedFaction)
            : null;
        HashSet<long>? activeSurveyBodies = isFullUpdate
            ? SystemViewSurveyPresentation.BuildActiveSurveyBodySet(world)
            : null;

        // Resolved on every frame, not only full ones, because RenderBodies tests habitability for
        // any body it builds, including bodies drawn for the first time on a partial frame.
        SpeciesComponent viewerSpecies = ResolveViewerSpecies(world, viewerRaceId);
        HashSet<long>? surveyedBodies = isFullUpdate
            ? SystemViewSurveyPresentation.BuildSurveyedBodySet(world, viewedFaction)
            : null;

        Dictionary<long, string>? colonyResearchJson = isFullUpdate
            ? ColonyPresentationPreBuilder.BuildResearch(world, _gameRegistry)
            : null;
        Dictionary<long, string>? colonyIndustryJson = isFullUpdate
            ? ColonyPresentationPreBuilder.BuildIndustry(world, _gameRegistry)
            : null;
        Dictionary<long, string>? colonyShipyardJson = isFullUpdate
            ? ColonyPresentationPreBuilder.BuildShipyard(world)
            : null;

        Dictionary<long, FleetAggregateData>? fleetAggregates = isFullUpdate
            ? FleetAggregateBuilder.Build(world, _gameRegistry)
            : null;

        SystemViewUpdateContext ctx = new()
        {
            IsFullUpdate = isFullUpdate,
            DisplaySettings = displaySettings,
            ViewerRaceId = viewerRaceId,
            ViewerFactionId = viewedFaction,
            SurveyVisibility = surveyVisibility,
            JumpPointDisplay = jumpPointDisplay,
            MineralCountsByBody = mineralCountsByBody,
            GeoProgressByBody = geoProgressByBody,
            GravProgressByLocation = gravProgressByLocation,
            ActiveSurveyBodies = activeSurveyBodies,
            ViewerSpecies = viewerSpecies,
            SurveyedBodies = surveyedBodies,
            ColonyResearchJson = colonyResearchJson,
            ColonyIndustryJson = colonyIndustryJson,
            ColonyShipyardJson = colonyShipyardJson,
            FleetAggregates = fleetAggregates
        };

        // Order matters: RenderBodies fills _bodyPositions, which RenderFleets reads through
        // TryFindCoLocatedBody.
        RenderBodies(world, ctx);
        RenderFleets(world, ctx);
        RenderSurveyLocations(world, ctx);
        RenderStandaloneWaypoints(world, ctx);
        RenderJumpPoints(world, ctx);
        RenderMassDriverPackets(world, ctx);

        // Writes happen only after all Render passes, so every pass sees the visuals as they stood
        // at the end of the previous frame.
        FlushVisualUpdates(world);
    }

    /// <summary>
    /// Builds visuals for each entity with metadata and a celestial body: display radius, fill
    /// color, label, position in AU, orbit parameters, survey, colony and habitability state, plus
    /// the raw position for fleet co-location.
    /// </summary>
    private void RenderBodies(IWorld world, SystemViewUpdateContext ctx)
    {
        Torlavan4X.Core.Features.Economy.Components.SpeciesComponent viewerSpecies = ctx.ViewerSpecies;
        world.ForEach<MetadataComponent, CelestialBodyComponent>((id, ref meta, ref body) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            // Partial frame and already drawn: the existing visual is kept, but the position is
            // still recorded so fleets built this frame can detect co-location. A body without
            // SourcePositionComponent records nothing.
            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                if (entity.Has<SourcePositionComponent>())
                {
                    SourcePositionComponent pos = entity.Get<SourcePositionComponent>();
                    _bodyPositions.Add(new BodyPositionEntry(id, pos.X, pos.Y));
                }
                return;
            }

            // Resolved even when the body is later skipped; results go through the
            // _rootSystemByBody cache and end up as the visual's SystemEntityId.
            long rootSystemId = ResolveRootSystemId(world, id);
            long viewedSystemId = SystemViewContext.CurrentViewedSystemId;
            // On full frames, bodies whose root star is not the viewed system are skipped without
            // removal, so a visual they already carry stays as last written and their positions
            // are not recorded. A zero viewed id or an unresolved root disables the filter, and
            // partial frames never apply it.
            if (ctx.IsFullUpdate && viewedSystemId > 0L && rootSystemId > 0L && rootSystemId != viewedSystemId)
                return;

            // Diameter prefers DimensionsComponent and otherwise doubles body.Radius; zero means
            // no size is known.
            double diameterKm = 0d;
            if (entity.Has<DimensionsComponent>())
            {
                diameterKm = entity.Get<DimensionsComponent>().DiameterInKm;
            }
            else if (body.Radius > 0d)
            {
                diameterKm = body.Radius * 2d;
            }

            // Display radius is diameter^0.6 × 0.00014, with 0.01 used only when no size is known.
            // Example: a diameter of 12,742 gives 12,742^0.6 ≈ 290.5, so a radius of about 0.041.
            float radius = 0.01f;
            if (diameterKm > 0d)
            {
                radius = (float)(Math.Pow(diameterKm, 0.6) * 0.00014d);
            }

            // Caps the radius at a fifth of the orbit radius in AU, so a disc never exceeds 20% of
            // its orbit. Example: diameter 3,474 gives ≈0.0187, but an orbit distance of 384,400
            // (≈0.00257 AU) caps it at ≈0.000514.
            if (entity.Has<OrbitComponent>())
            {
                float orbitRadius = NormalizeOrbitRadiusToAu(entity.Get<OrbitComponent>());
                if (orbitRadius > 0f)
                {
                    radius = Math.Min(radius, (float)(orbitRadius * 0.2d));
                }
            }

            // Fill color by celestial type; any type not listed falls back to the planet color.
            uint color = body.Type switch
            {
                CelestialType.Star => 0xFFFF00,
                CelestialType.Planet => 0x4488FF,
                CelestialType.GasGiant => 0xD4A574,
                CelestialType.Superjovian => 0xC8A040,
                CelestialType.Moon => 0xAAAAAA,
                CelestialType.DwarfPlanet => 0x9988AA,
                CelestialType.Asteroid => 0xAA7744,
                CelestialType.Comet => 0xAADDFF,
                _ => 0x4488FF
            };

            // Starts from the existing visual, so any field not assigned below keeps its previous
            // value across full rebuilds.
            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            visuals.Radius = radius;
            visuals.Color = color;
            visuals.Label = meta.Name.ToString();
            visuals.SystemEntityId = rootSystemId;
            // Star-only fields are cleared for every body and set again below only for stars.
            visuals.StellarClass = default;
            visuals.NebulaSeed = 0;
            // Clears fleet and survey or colony marker fields; the Apply calls below then set only
            // what applies this frame.
            ResetFleetPresentationFields(ref visuals);
            ResetSurveyPresentationFields(ref visuals);
            // Stars with GeneratedSystemComponent take its stellar class and use their entity id,
            // truncated to int, as nebula seed; other stars get the fixed class core.g2_v and seed
            // 0.
            if (body.Type == CelestialType.Star)
            {
                if (entity.Has<GeneratedSystemComponent>())
                {
                    GeneratedSystemComponent generatedSystem = entity.Get<GeneratedSystemComponent>();
                    visuals.StellarClass = generatedSystem.StellarClassId;
                    visuals.NebulaSeed = (int)id.Id;
                }
                else
                {
                    visuals.StellarClass = new FixedString32("core.g2_v");
                }

                // The root star entity supplies the system name, falling back to this star's own
                // name when it has no metadata. Example label: system name plus badge, with
                // core.g2_v becoming G2-V.
                IEntityRef? systemEntity = world.GetEntity(new EntityId(rootSystemId));
                string systemName = systemEntity?.Has<MetadataComponent>() == true
                    ? systemEntity.Get<MetadataComponent>().Name.ToString()
                    : meta.Name.ToString();
                string badgeName = ResolveSpectralBadgeName(visuals.StellarClass.ToString());
                visuals.Label = systemName + " " + badgeName;
            }

            // WorldXAu and WorldYAu are converted to AU while _bodyPositions keeps raw values,
            // because fleets are compared in raw units. Bodies without a position sit at the
            // origin and are not recorded for co-location.
            if (entity.Has<PositionComponent>())
            {
                PositionComponent position = entity.Get<PositionComponent>();
                visuals.WorldXAu = NormalizeDistanceToAu((float)position.X);
                visuals.WorldYAu = NormalizeDistanceToAu((float)position.Y);
                _bodyPositions.Add(new BodyPositionEntry(id, position.X, position.Y));
            }
            else
            {
                visuals.WorldXAu = 0f;
                visuals.WorldYAu = 0f;
            }

            // A positive orbital period tags the body orbital, anything else static. Without an
            // OrbitComponent every orbit field is zeroed so values from an earlier build cannot
            // linger.
            if (entity.Has<OrbitComponent>())
            {
                OrbitComponent orbit = entity.Get<OrbitComponent>();
                visuals.OrbitParent = orbit.Parent;
                visuals.OrbitRadius = NormalizeOrbitRadiusToAu(orbit);
                visuals.Eccentricity = orbit.Eccentricity;
                visuals.ArgumentOfPerihelion = orbit.ArgumentOfPerihelion;
                visuals.OrbitalPeriod = orbit.OrbitalPeriod;
                visuals.InitialAngle = orbit.InitialAngle;
                visuals.PredictabilityClass = orbit.OrbitalPeriod > 0d ? new FixedString32("orbital") : new FixedString32("static");
            }
            else
            {
                visuals.OrbitParent = default;
                visuals.OrbitRadius = 0f;
                visuals.Eccentricity = 0f;
                visuals.ArgumentOfPerihelion = 0d;
                visuals.OrbitalPeriod = 0d;
                visuals.InitialAngle = 0d;
                visuals.PredictabilityClass = new FixedString32("static");
            }

            // Survey status needs a viewer and the full-frame mineral counts; on partial frames
            // the fields stay as the reset above left them.
            if (ctx.ViewerFactionId != EntityId.Invalid && ctx.MineralCountsByBody != null)
            {
                SystemViewSurveyPresentation.ApplyBodySurveyStatus(
                    meta.Name.ToString(),
                    id,
                    ctx.ViewerFactionId,
                    ctx.SurveyVisibility,
                    ctx.MineralCountsByBody,
                    ref visuals);
            }

            // Colony status is applied on every build and uses the viewer race directly rather
            // than any full-frame lookup.
            SystemViewSurveyPresentation.ApplyBodyColonyStatus(
                meta.Name.ToString(),
                entity,
                ctx.ViewerRaceId,
                world,
                ref visuals);

            // Habitability is the viewer species' colony cost with a factor of 1, e.g. cost 0.8 is
            // habitable. Bodies without an environment leave HydroExtent and ColonyIsHabitable as
            // they were, since neither reset helper touches them.
            if (entity.Has<BodyEnvironmentComponent>())
            {
                BodyEnvironmentComponent env = entity.Get<BodyEnvironmentComponent>();
                visuals.HydroExtent = (float)env.HydroExtent;
                double cost = PopulationGrowthRules.ComputeColonyCost(world, entity, in env, in viewerSpecies, 1d);
                visuals.ColonyIsHabitable = cost >= 0d && cost < HabitableColonyCostThreshold;
            }

            // Geo progress needs the viewer and both full-frame lookups, so it is only refreshed
            // on full frames.
            if (ctx.ViewerFactionId != EntityId.Invalid
                && ctx.GeoProgressByBody != null
                && ctx.ActiveSurveyBodies != null)
            {
                SystemViewSurveyPresentation.ApplyBodyGeoSurveyProgress(
                    meta.Name.ToString(),
                    id,
                    ctx.GeoProgressByBody,
                    ctx.ActiveSurveyBodies,
                    ref visuals);
            }

            // Called for every body; SurveyedBodies is passed as is, which is null on partial
            // frames.
            BodyContextMenuController.ApplyColonyActionState(
                world,
                id,
                ctx.ViewerFactionId,
                ctx.SurveyedBodies,
                ref visuals);

            // Each colony JSON field is cleared for every body and filled only for colonies: the
            // prebuilt string for this id when one exists, otherwise an empty JSON array, which is
            // what a colony always gets on partial frames.
            visuals.ColonyActiveResearch = default;
            if (entity.Has<ColonyComponent>())
            {
                visuals.ColonyActiveResearch = ctx.ColonyResearchJson != null && ctx.ColonyResearchJson.TryGetValue(id.Id, out string? researchJson)
                    ? researchJson!
                    : "[]";
            }

            visuals.ColonyIndustryProjects = default;
            if (entity.Has<ColonyComponent>())
            {
                visuals.ColonyIndustryProjects = ctx.ColonyIndustryJson != null && ctx.ColonyIndustryJson.TryGetValue(id.Id, out string? industryJson)
                    ? industryJson!
                    : "[]";
            }

            visuals.ColonyShipyardTasks = default;
            if (entity.Has<ColonyComponent>())
            {
                visuals.ColonyShipyardTasks = ctx.ColonyShipyardJson != null && ctx.ColonyShipyardJson.TryGetValue(id.Id, out string? shipyardJson)
                    ? shipyardJson!
                    : "[]";
            }

            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Builds fleet markers: hides fleets owned by a non-human player, classifies movement, colors
    /// by diplomatic stance, and fills destination, ETA, waypoint path, survey state, aggregate
    /// condition and cargo.
    /// </summary>
    private void RenderFleets(IWorld world, SystemViewUpdateContext ctx)
    {
        world.ForEach<FleetComponent>((id, ref fleet) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            // Partial frames leave drawn fleets untouched, so fleet positions and ETAs refresh
            // only on full frames.
            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                return;
            }

            // A hidden fleet loses any visual it carries; this check runs before the system
            // filter, so it applies in every system.
            if (!ShouldRenderFleet(world, in fleet))
            {
                QueueVisualRemoval(entity);
                return;
            }

            long viewedSystemId = SystemViewContext.CurrentViewedSystemId;
            // Same viewed-system filter as bodies: full frames skip fleets in other systems
            // without removing their visuals.
            if (ctx.IsFullUpdate && viewedSystemId > 0L && fleet.SystemEntityId > 0L && fleet.SystemEntityId != viewedSystemId)
                return;

            var waypointData = SystemViewWaypointPresentation.CollectFleetWaypointsWithIds(world, id);
            List<FleetWaypoint> waypoints = waypointData.Item1;
            List<EntityId> waypointEntityIds = waypointData.Item2;
            // Moving means positive speed and at least one waypoint; isOrbiting means waypoints
            // but no speed. Co-location is tested only with no waypoints at all. FleetIsOrbiting,
            // unlike isOrbiting, reports a set OrbitBodyId while not moving.
            bool hasWaypoints = waypoints.Count > 0;
            bool isMoving = fleet.Speed > 0 && hasWaypoints;
            bool isOrbiting = hasWaypoints && !isMoving;
            EntityId coLocatedBodyId = EntityId.Invalid;
            bool isCoLocatedWithBody = !isMoving && !isOrbiting && TryFindCoLocatedBody(in fleet, out coLocatedBodyId);
            bool isStoppedInOrbit = fleet.OrbitBodyId > 0 && !isMoving;

            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            // Fleets get a fixed radius of 3 and the fleet sprite; orbit fields and all per-state
            // fleet fields are reset here and refilled below according to the movement state.
            visuals.Radius = 3f;
            var (fleetColor, diplomaticStatus) = ResolveFleetDiplomaticStatus(world, in fleet, ctx.ViewerRaceId);
            visuals.Color = fleetColor;
            visuals.DiplomaticStatus = diplomaticStatus;
            visuals.Label = fleet.Name.ToString();
            visuals.SystemEntityId = fleet.SystemEntityId;
            visuals.WorldXAu = NormalizeDistanceToAu((float)fleet.X);
            visuals.WorldYAu = NormalizeDistanceToAu((float)fleet.Y);
            visuals.SpriteId = new FixedString32("fleet");
            visuals.OrbitParent = default;
            visuals.OrbitRadius = 0f;
            visuals.Eccentricity = 0f;
            visuals.ArgumentOfPerihelion = 0d;
            visuals.OrbitalPeriod = 0d;
            visuals.InitialAngle = 0d;
            // Only moving fleets get the waypoint predictability class; all others get an empty
            // one.
            visuals.PredictabilityClass = new FixedString32(isMoving ? "waypoint" : "");
            visuals.IsCoLocatedWithBody = isCoLocatedWithBody;
            visuals.CoLocatedBodyEntityId = isCoLocatedWithBody ? coLocatedBodyId.Id : 0L;
            visuals.CoLocatedFleetCount = 0;
            visuals.CoLocatedFleetNames = default;
            visuals.CoLocatedFleetIds = default;
            visuals.FleetSpeed = default;
            visuals.FleetDestination = default;
            visuals.FleetDistanceKm = 0f;
            visuals.FleetEtaSeconds = 0f;
            visuals.FleetMinDistanceKm = 0f;
            visuals.FleetOrderDelayRemaining = 0;
            visuals.TailStartXAu = 0f;
            visuals.TailStartYAu = 0f;
            visuals.WaypointPathAu = default;
            visuals.FleetTransportedItems = default;
            // -1 is the no-shields marker, matching the aggregate fallback below.
            visuals.FleetShieldPct = -1f;
            visuals.FleetDamagePct = 0f;
            visuals.FleetOffensiveRangeKm = 0f;
            visuals.FleetPointDefenseRangeKm = 0f;
            visuals.FleetOrbitBodyName = default;
            visuals.FleetIsMoving = isMoving;
            visuals.FleetIsOrbiting = isStoppedInOrbit;

            // The orbited body's name is shown only when that body still exists and has metadata.
            if (fleet.OrbitBodyId > 0)
            {
                var orbitBody = world.GetEntity(new EntityId(fleet.OrbitBodyId));
                if (orbitBody != null && orbitBody.Has<MetadataComponent>())
                {
                    visuals.FleetOrbitBodyName = orbitBody.Get<MetadataComponent>().Name.ToString();
                }
            }

            ResetSurveyPresentationFields(ref visuals);

            // The first waypoint sets tail start, destination name and distance; distance is
            // zeroed when that waypoint's body is the one the fleet orbits. ETA is distance over
            // effective speed: 1,000,000 km at 5,000 km/s gives 200 s, and zero speed gives 0.
            if (isMoving)
            {
                FleetWaypoint firstWaypoint = waypoints[0];
                EntityId firstWaypointEntityId = waypointEntityIds[0];
                SystemViewWaypointPresentation.ResolveWaypointPresentation(
                    world,
                    in firstWaypoint,
                    firstWaypointEntityId,
                    out double destinationX,
                    out double destinationY,
                    out string destinationName);
                visuals.TailStartXAu = NormalizeDistanceToAu((float)destinationX);
                visuals.TailStartYAu = NormalizeDistanceToAu((float)destinationY);

                double distanceKm = SystemViewWaypointPresentation.CalculateDistance(fleet.X, fleet.Y, destinationX, destinationY);
                if (fleet.OrbitBodyId > 0 && NormalizeLongId(firstWaypoint.SystemBodyEntityId).Id == fleet.OrbitBodyId)
                    distanceKm = 0;
                double effectiveSpeed = entity is null
                    ? fleet.Speed
                    : FleetMovementSystem.ResolveEffectiveSpeed(world, entity, in fleet);
                // Invariant culture keeps the text independent of the machine locale; the speed is
                // shown rounded to whole km/s.
                visuals.FleetSpeed = new FixedString32(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{effectiveSpeed:0} km/s"));
                visuals.FleetDestination = new FixedString128(destinationName);
                visuals.FleetDistanceKm = (float)distanceKm;
                visuals.FleetEtaSeconds = effectiveSpeed > 0 ? (float)(distanceKm / effectiveSpeed) : 0f;
                visuals.FleetMinDistanceKm = (float)firstWaypoint.MinDistance;
                visuals.FleetOrderDelayRemaining = (int)firstWaypoint.OrderDelayRemaining;
            }
            else if (isOrbiting)
            {
                FleetWaypoint waypoint = waypoints[0];
                EntityId firstWaypointEntityId = waypointEntityIds[0];
                SystemViewWaypointPresentation.ResolveWaypointPresentation(
                    world,
                    in waypoint,
                    firstWaypointEntityId,
                    out double destinationX,
                    out double destinationY,
                    out string destinationName);

                visuals.FleetDestination = new FixedString128(destinationName);
                visuals.FleetSpeed = new FixedString32("0 km/s");
                visuals.FleetMinDistanceKm = (float)waypoint.MinDistance;
                visuals.FleetOrderDelayRemaining = (int)waypoint.OrderDelayRemaining;
                visuals.TailStartXAu = NormalizeDistanceToAu((float)destinationX);
                visuals.TailStartYAu = NormalizeDistanceToAu((float)destinationY);
            }
            else if (entity.Has<ActiveSurveyOrderComponent>())
            {
                var active = entity.Get<ActiveSurveyOrderComponent>();
                var targetName = SystemViewWaypointPresentation.ResolveSurveyTargetName(world, active.TargetEntityId);
                visuals.FleetDestination = active.SurveyType == (int)GeoSurveyType.Geological
                    ? new FixedString128($"Geo-surveying {targetName}")
                    : new FixedString128($"Grav-surveying {targetName}");
            }

            // The path JSON lists waypoints in the fleet's own system as [xAu, yAu,
            // standaloneFlag, waypointEntityId], e.g. [[0.5,1.2,1,42]]. Waypoints in other systems
            // are left out, so the array can be shorter than the waypoint list while ids still
            // match their waypoints.
            if (isMoving)
            {
                var pathBuilder = new StringBuilder("[");
                bool first = true;
                for (int i = 0; i < waypoints.Count; i++)
                {
                    FleetWaypoint pathWaypoint = waypoints[i];
                    if (!SystemViewWaypointPresentation.IsWaypointInFleetSystem(world, in pathWaypoint, fleet.SystemEntityId))
                        continue;
                    SystemViewWaypointPresentation.ResolveWaypointPresentation(
                        world,
                        in pathWaypoint,
                        waypointEntityIds[i],
                        out double wpX,
                        out double wpY,
                        out string wpName);
                    float auX = NormalizeDistanceToAu((float)wpX);
                    float auY = NormalizeDistanceToAu((float)wpY);
                    bool isStandalone = SystemViewWaypointPresentation.IsStandaloneWaypointTarget(world, in pathWaypoint);
                    if (!first) pathBuilder.Append(',');
                    pathBuilder.Append(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"[{auX},{auY},{(isStandalone ? 1 : 0)},{waypointEntityIds[i].Id}]"));
                    first = false;
                }
                pathBuilder.Append("]");
                visuals.WaypointPathAu = new FixedString512(pathBuilder.ToString());
            }

            visuals.FleetOrderRevision = fleet.OrderRevision;

            // A surveying fleet within 1 km of its first waypoint counts as arrived: tail and path
            // are cleared and the survey text replaces the destination set by the moving branch
            // above.
            if (isMoving && entity.Has<ActiveSurveyOrderComponent>())
            {
                FleetWaypoint surveyWaypoint = waypoints[0];
                SystemViewWaypointPresentation.ResolveWaypointPresentation(
                    world,
                    in surveyWaypoint,
                    waypointEntityIds[0],
                    out double firstWpX,
                    out double firstWpY,
                    out _);
                double distToWp = SystemViewWaypointPresentation.CalculateDistance(fleet.X, fleet.Y, firstWpX, firstWpY);
                if (distToWp < 1d)
                {
                    visuals.TailStartXAu = 0f;
                    visuals.TailStartYAu = 0f;
                    visuals.WaypointPathAu = default;
                    var active = entity.Get<ActiveSurveyOrderComponent>();
                    var targetName = SystemViewWaypointPresentation.ResolveSurveyTargetName(world, active.TargetEntityId);
                    visuals.FleetDestination = active.SurveyType == (int)GeoSurveyType.Geological
                        ? new FixedString128($"Geo-surveying {targetName}")
                        : new FixedString128($"Grav-surveying {targetName}");
                }
            }

            // Percentages from the full-frame aggregates. Example: fuel 300 of 1,200 gives 25;
            // internal HTK 80 of 100 gives 20% damage, clamped to 0 to 100. No shield capacity
            // keeps -1. A fleet is civilian only when it has ships and all of them are civilian.
            if (ctx.FleetAggregates != null && ctx.FleetAggregates.TryGetValue(id.Id, out FleetAggregateData aggregate))
            {
                visuals.FleetFuelPct = aggregate.TotalFuelCap > 0.0
                    ? (float)(aggregate.TotalFuel / aggregate.TotalFuelCap * 100.0) : 0f;
                visuals.FleetMspPct = aggregate.TotalMspCap > 0.0
                    ? (float)(aggregate.TotalMsp / aggregate.TotalMspCap * 100.0) : 0f;
                visuals.FleetShieldPct = aggregate.TotalShieldCap > 0.0
                    ? (float)(aggregate.TotalShield / aggregate.TotalShieldCap * 100.0) : -1f;
                visuals.FleetDamagePct = aggregate.TotalMaxInternalHtk > 0.0
                    ? (float)(Math.Clamp(1.0 - aggregate.TotalInternalHtk / aggregate.TotalMaxInternalHtk, 0.0, 1.0) * 100.0) : 0f;
                visuals.FleetOffensiveRangeKm = (float)aggregate.MaxOffensiveRangeKm;
                visuals.FleetPointDefenseRangeKm = (float)aggregate.MaxPdRangeKm;
                visuals.FleetComposition = aggregate.CompositionJson;
                visuals.FleetIsCivilian = aggregate.ShipCount > 0
                    && aggregate.CivilianShipCount == aggregate.ShipCount;
                visuals.FleetJumpShock = aggregate.HasJumpShock;
                visuals.FleetActiveSensorsOn = aggregate.AnyActiveSensors;
            }
            else
            {
                // Without an aggregate, on partial frames or for fleets missing from the lookup,
                // the condition fields fall back to neutral values.
                visuals.FleetFuelPct = 0f;
                visuals.FleetMspPct = 0f;
                visuals.FleetShieldPct = -1f;
                visuals.FleetDamagePct = 0f;
                visuals.FleetOffensiveRangeKm = 0f;
                visuals.FleetPointDefenseRangeKm = 0f;
                visuals.FleetIsCivilian = false;
                visuals.FleetJumpShock = false;
            }

            // Cargo JSON is rebuilt on every fleet build, full frame or not.
            visuals.FleetTransportedItems = BuildFleetTransportedJson(world, id, _gameRegistry);
            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Survey location markers for the viewer faction, with grav-survey progress for locations
    /// under active survey.
    /// </summary>
    private void RenderSurveyLocations(IWorld world, SystemViewUpdateContext ctx)
    {
        world.ForEach<SurveyLocationComponent>((id, ref location) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                return;
            }

            // Without a viewer faction every existing survey marker is removed.
            if (ctx.ViewerFactionId == EntityId.Invalid)
            {
                QueueVisualRemoval(entity);
                return;
            }

            if (ctx.IsFullUpdate && SystemViewContext.CurrentViewedSystemId > 0L && location.SystemEntityId > 0L && location.SystemEntityId != SystemViewContext.CurrentViewedSystemId)
                return;

            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            PrepareOverlayMarkerVisual(ref visuals);
            visuals.SystemEntityId = location.SystemEntityId;
            visuals.SpriteId = new FixedString32("survey_location");
            visuals.WorldXAu = NormalizeDistanceToAu((float)location.X);
            visuals.WorldYAu = NormalizeDistanceToAu((float)location.Y);
            // On partial frames SurveyVisibility is empty, so a location drawn for the first time
            // shows the unsurveyed variant until the next full frame.
            visuals.MarkerVariant = new FixedString32(ctx.SurveyVisibility.HasSurveyedLocation(ctx.ViewerFactionId, id)
                ? "survey-location-surveyed"
                : "survey-location");
            visuals.MarkerTooltip = new FixedString128(SystemViewSurveyPresentation.BuildSurveyLocationTooltip(
                location.LocationIndex,
                visuals.MarkerVariant.ToString()));

            // A location is actively grav-surveyed when its id is in the active-survey set. Ratio
            // example: 30 of 120 points gives 0.25, capped at 1.0.
            bool isActiveGravSurvey = ctx.ActiveSurveyBodies != null && ctx.ActiveSurveyBodies.Contains(id.Id);
            if (isActiveGravSurvey && ctx.GravProgressByLocation != null && ctx.GravProgressByLocation.TryGetValue(id.Id, out var gravEntry))
            {
                visuals.GravSurveyProgressRatio = (float)Math.Min(gravEntry.PointsAccumulated / gravEntry.PointsRequired, 1.0);
            }
            else
            {
                visuals.GravSurveyProgressRatio = 0f;
            }
            visuals.GravSurveyActive = isActiveGravSurvey;

            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Markers for waypoints not tied to a fleet order (OrderIndex -1) that belong to the viewer's
    /// race; each failed condition removes an existing marker.
    /// </summary>
    private void RenderStandaloneWaypoints(IWorld world, SystemViewUpdateContext ctx)
    {
        world.ForEach<FleetWaypoint>((id, ref wp) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                return;
            }

            if (wp.OrderIndex != -1)
            {
                QueueVisualRemoval(entity);
                return;
            }

            if (!ctx.DisplaySettings.ShowWaypoints)
            {
                QueueVisualRemoval(entity);
                return;
            }

            if (!entity.Has<FleetWaypointDetails>())
            {
                QueueVisualRemoval(entity);
                return;
            }

            FleetWaypointDetails fleetDetails = entity.Get<FleetWaypointDetails>();

            // With no viewer every standalone waypoint passes this owner check.
            if (ctx.ViewerFactionId != EntityId.Invalid && fleetDetails.RaceId != ctx.ViewerFactionId.Id)
            {
                QueueVisualRemoval(entity);
                return;
            }

            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            PrepareOverlayMarkerVisual(ref visuals);
            // The sprite id includes the entity id, so each waypoint marker is distinct.
            visuals.SpriteId = new FixedString32($"fleet_waypoint_{id.Id}");
            visuals.WorldXAu = NormalizeDistanceToAu((float)wp.X);
            visuals.WorldYAu = NormalizeDistanceToAu((float)wp.Y);
            visuals.MarkerVariant = new FixedString32("fleet-waypoint");
            visuals.MarkerText = new FixedString32("W");
            visuals.Label = fleetDetails.Name.ToString();
            visuals.MarkerTooltip = new FixedString128(fleetDetails.Name.ToString());
            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Jump point markers whose label, variant, text, tooltip and explored flag all come from the
    /// full-frame JumpPointDisplay lookup.
    /// </summary>
    private void RenderJumpPoints(IWorld world, SystemViewUpdateContext ctx)
    {
        world.ForEach<JumpPointComponent>((id, ref jumpPoint) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                return;
            }

            // On partial frames JumpPointDisplay is empty, so a jump point without a visual gets
            // none until the next full frame. This removal runs before the system filter, so
            // hiding jump points in settings strips them in every system.
            if (!ctx.DisplaySettings.ShowJumpPoints || !ctx.JumpPointDisplay.TryGetValue(id.Id, out JumpPointDisplayEntry display))
            {
                QueueVisualRemoval(entity);
                return;
            }

            if (ctx.IsFullUpdate && SystemViewContext.CurrentViewedSystemId > 0L && jumpPoint.SystemEntityId > 0L && jumpPoint.SystemEntityId != SystemViewContext.CurrentViewedSystemId)
                return;

            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            PrepareOverlayMarkerVisual(ref visuals);
            visuals.SpriteId = new FixedString32("jump_point");
            visuals.SystemEntityId = jumpPoint.SystemEntityId;
            visuals.WorldXAu = NormalizeDistanceToAu((float)jumpPoint.X);
            visuals.WorldYAu = NormalizeDistanceToAu((float)jumpPoint.Y);
            visuals.Label = new FixedString128(display.FullLabel);
            visuals.MarkerVariant = new FixedString32(display.MarkerVariant);
            visuals.MarkerText = new FixedString32(display.MarkerText);
            visuals.MarkerTooltip = new FixedString128(display.Tooltip);
            visuals.JumpPointIsExplored = display.IsExplored;

            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Packet markers colored by the source colony's owner, with a tail to the destination colony
    /// and a label of total tons and speed.
    /// </summary>
    private void RenderMassDriverPackets(IWorld world, SystemViewUpdateContext ctx)
    {
        world.ForEach<MassDriverPacket, PositionComponent>((id, ref packet, ref position) =>
        {
            IEntityRef? entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            if (!ctx.IsFullUpdate && entity.Has<SystemViewVisualsComponent>())
            {
                return;
            }

            if (!ctx.DisplaySettings.ShowMassDriverPackets)
            {
                QueueVisualRemoval(entity);
                return;
            }

            SystemViewVisualsComponent visuals = entity.Has<SystemViewVisualsComponent>()
                ? entity.Get<SystemViewVisualsComponent>()
                : default;
            PrepareOverlayMarkerVisual(ref visuals);
            ResetFleetPresentationFields(ref visuals);
            // Color and radius 5 are set after PrepareOverlayMarkerVisual has zeroed them.
            visuals.Color = ResolvePacketColor(world, packet.SourceColonyId);
            visuals.Radius = 5f;
            visuals.WorldXAu = NormalizeDistanceToAu(position.X);
            visuals.WorldYAu = NormalizeDistanceToAu(position.Y);

            // unknown stays when the destination has no metadata; the tail and FleetDestination
            // are set only when the destination has a position.
            string destinationName = "unknown";
            IEntityRef? destination = world.GetEntity(packet.DestinationColonyId);
            if (destination != null && destination.Has<MetadataComponent>())
            {
                destinationName = destination.Get<MetadataComponent>().Name.ToString();
            }

            if (destination != null && destination.Has<PositionComponent>())
            {
                PositionComponent destinationPosition = destination.Get<PositionComponent>();
                visuals.TailStartXAu = NormalizeDistanceToAu(destinationPosition.X);
                visuals.TailStartYAu = NormalizeDistanceToAu(destinationPosition.Y);
                visuals.FleetDestination = new FixedString128(destinationName);
            }
            // Scans every PacketMineral in the world for those of this packet. All amounts add to
            // the tonnage, but only positive amounts with a known name are listed, as
            // ["name",amount] pairs rounded to 2 decimals, stored in WaypointPathAu.
            double totalTons = 0;
            StringBuilder mineralBuilder = new StringBuilder("[");
            int mineralCount = 0;
            Dictionary<int, string> nameLookup = EnsureResourceNameLookup();
            world.ForEach<PacketMineral>((a, ref mineral) =>
            {
                if (mineral.PacketEntityId == id)
                {
                    totalTons += mineral.Amount;
                    if (mineral.Amount > 0 && nameLookup.TryGetValue(mineral.ResourceHandle, out string? mName))
                    {
                        if (mineralCount > 0)
                        {
                            mineralBuilder.Append(',');
                        }

                        mineralBuilder.Append(string.Create(
                            System.Globalization.CultureInfo.InvariantCulture,
                            $"[\"{mName}\",{Math.Round(mineral.Amount, 2)}]"));
                        mineralCount++;
                    }
                }
            });
            mineralBuilder.Append(']');

            // Example: 1,250.4 t at 800 km/s to Vega Prime gives "Packet to Vega Prime  1250t  800
            // km/s".
            visuals.Label = new FixedString128(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Packet to {destinationName}  {totalTons:0}t  {(double)packet.Speed:0} km/s"));
            visuals.WaypointPathAu = new FixedString512(mineralBuilder.ToString());
            _updates[id] = visuals;
        });
    }

    /// <summary>
    /// Flushes all pending visual updates in a single batch, writing an entity's visual
    /// only when it is missing or differs from the queued value.
    /// </summary>
    private void FlushVisualUpdates(IWorld world)
    {
        // Apply all queued updates in one pass, skipping writes where nothing changed.
        foreach (var (id, newVisual) in _updates)
        {
            // Entities deleted since their visual was queued are skipped.
            if (world.GetEntity(id) is not { } entity)
                continue;

            if (!entity.Has<SystemViewVisualsComponent>() ||
                !VisualsEqual(entity.Get<SystemViewVisualsComponent>(), newVisual))
            {
                entity.Set(newVisual);
            }
        }

        // Drop visuals for entities that are no longer shown.
        foreach (EntityId id in _visualsToRemove)
        {
            // Removals run after writes; the entity is checked again because it may have been
            // deleted or lost the component since it was queued.
            if (world.GetEntity(id) is { } entity && entity.Has<SystemViewVisualsComponent>())
                entity.Remove<SystemViewVisualsComponent>();
        }
    }

    /// <summary>Walks the orbit chain to find the root star system for any entity; 0 if unresolved.</summary>
    private static long ResolveSystemId(IWorld world, EntityId entityId)
    {
        EntityId current = entityId;
        // At most 16 hops; deeper or cyclic chains give 0. Example: moon → planet → star returns
        // the star's id on the third step.
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null)
                return 0;

            if (entity.Has<CelestialBodyComponent>() &&
                entity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return current.Id;
            }

            if (!entity.Has<OrbitComponent>())
                return 0; // No star in chain (interstellar object or fleet)

            current = entity.Get<OrbitComponent>().Parent;
            if (current == EntityId.Invalid)
                return 0;
        }

        return 0;
    }

    /// <summary>
    /// A cached root is reused only when nonzero and still a star, so zero results and ids that no
    /// longer point at a star are recomputed on every call.
    /// </summary>
    private long ResolveRootSystemId(IWorld world, EntityId entityId)
    {
        if (_rootSystemByBody.TryGetValue(entityId.Id, out long cachedRootSystemId)
            && cachedRootSystemId != 0L
            && IsStarEntity(world, cachedRootSystemId))
        {
            return cachedRootSystemId;
        }

        long resolvedRootSystemId = ResolveRootSystemIdUncached(world, entityId);
        _rootSystemByBody[entityId.Id] = resolvedRootSystemId;
        return resolvedRootSystemId;
    }

    private static bool IsStarEntity(IWorld world, long entityId)
    {
        var entity = world.GetEntity(new EntityId(entityId));
        return entity is not null
            && entity.Has<CelestialBodyComponent>()
            && entity.Get<CelestialBodyComponent>().Type == CelestialType.Star;
    }

    /// <summary>
    /// From the nearest star, climbs further only while the parent is also a star, giving the
    /// outermost star of a star hierarchy. Example: moon → planet → star B orbiting star A, where A
    /// has no orbit, returns A; if B orbits a non-star, B is the root.
    /// </summary>
    private static long ResolveRootSystemIdUncached(IWorld world, EntityId entityId)
    {
        long systemId = ResolveSystemId(world, entityId);
        if (systemId == 0)
            return 0;

        // Walk up through parent stars to find the root star.
        EntityId current = new EntityId(systemId);
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            // A star that vanishes mid-walk falls back to the first star found.
            if (entity == null)
                return systemId;

            if (!entity.Has<OrbitComponent>())
                return current.Id; // No parent = root

            EntityId parentId = entity.Get<OrbitComponent>().Parent;
            if (parentId == EntityId.Invalid)
                return current.Id;

            var parent = world.GetEntity(parentId);
            if (parent == null)
                return current.Id;

            if (parent.Has<CelestialBodyComponent>() && parent.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                current = parentId; // Parent is a star — keep walking
                continue;
            }

            return current.Id; // Parent is not a star = root
        }

        // After 16 hops the last star reached is returned.
        return current.Id;
    }

    /// <summary>
    /// Entities never drawn are not queued, so removal requests for them cost nothing at flush.
    /// </summary>
    private void QueueVisualRemoval(IEntityRef entity)
    {
        if (entity.Has<SystemViewVisualsComponent>())
        {
            _visualsToRemove.Add(entity.Id);
        }
    }

    /// <summary>
    /// Clears fleet-only fields so non-fleet visuals built from a reused component carry no fleet
    /// data; fleet condition fields such as fuel, shield and damage are not among them.
    /// </summary>
    private static void ResetFleetPresentationFields(ref SystemViewVisualsComponent visuals)
    {
        visuals.TailStartXAu = 0f;
        visuals.TailStartYAu = 0f;
        visuals.IsCoLocatedWithBody = false;
        visuals.CoLocatedBodyEntityId = 0L;
        visuals.CoLocatedFleetCount = 0;
        visuals.CoLocatedFleetNames = default;
        visuals.CoLocatedFleetIds = default;
        visuals.FleetSpeed = default;
        visuals.FleetDestination = default;
        visuals.FleetDistanceKm = 0f;
        visuals.FleetEtaSeconds = 0f;
        visuals.FleetIsCivilian = false;
        visuals.FleetJumpShock = false;
        visuals.FleetIsMoving = false;
        visuals.FleetIsOrbiting = false;
        visuals.SpriteId = default;
    }

    /// <summary>
    /// Clears every survey, colony-action and marker field so that only statuses applied this frame
    /// show.
    /// </summary>
    private static void ResetSurveyPresentationFields(ref SystemViewVisualsComponent visuals)
    {
        visuals.MarkerVariant = default;
        visuals.MarkerText = default;
        visuals.MarkerTooltip = default;
        visuals.ColonyMarkerVariant = default;
        visuals.ColonyMarkerText = default;
        visuals.ColonyMarkerTooltip = default;
        visuals.GeoSurveyProgressText = default;
        visuals.GeoSurveyProgressTooltip = default;
        visuals.GeoSurveyProgressRatio = 0f;
        visuals.GeoSurveyActive = false;
        visuals.GravSurveyProgressRatio = 0f;
        visuals.GravSurveyActive = false;
        visuals.ColonyActionVisible = false;
        visuals.ColonyActionEnabled = false;
        visuals.ColonyIsColonizable = false;
        visuals.ColonySurveyComplete = false;
        visuals.ColonyHasExistingColony = false;
        visuals.ColonyActionReason = default;
        visuals.SovereignDiplomaticStatus = default;
    }

    /// <summary>
    /// Zeroes geometry, label, orbit and all fleet and survey fields for markers; callers then set
    /// only what their marker needs.
    /// </summary>
    private static void PrepareOverlayMarkerVisual(ref SystemViewVisualsComponent visuals)
    {
        visuals.Radius = 0f;
        visuals.Color = 0u;
        visuals.Label = default;
        visuals.WorldXAu = 0f;
        visuals.WorldYAu = 0f;
        visuals.OrbitParent = default;
        visuals.OrbitRadius = 0f;
        visuals.Eccentricity = 0f;
        visuals.ArgumentOfPerihelion = 0d;
        visuals.OrbitalPeriod = 0d;
        visuals.InitialAngle = 0d;
        visuals.PredictabilityClass = default;
        ResetFleetPresentationFields(ref visuals);
        ResetSurveyPresentationFields(ref visuals);
    }

    /// <summary>
    /// Settings of the display player, or MapDisplaySettingsComponent.Default() when there is no
    /// player or it has no settings.
    /// </summary>
    private static MapDisplaySettingsComponent ResolveDisplaySettings(IWorld world)
    {
        IEntityRef? displayPlayer = FindDisplayPlayer(world);
        return displayPlayer != null && displayPlayer.Has<MapDisplaySettingsComponent>()
            ? displayPlayer.Get<MapDisplaySettingsComponent>()
            : MapDisplaySettingsComponent.Default();
    }

    /// <summary>
    /// Prefers the first human player in ForEach order, otherwise the first player of any kind;
    /// null when there are none.
    /// </summary>
    private static IEntityRef? FindDisplayPlayer(IWorld world)
    {
        IEntityRef? fallbackPlayer = null;
        IEntityRef? humanPlayer = null;
        world.ForEach<PlayerComponent>((playerId, ref player) =>
        {
            fallbackPlayer ??= world.GetEntity(playerId);
            if (humanPlayer == null && player.IsHuman)
            {
                humanPlayer = world.GetEntity(playerId);
            }
        });

        return humanPlayer ?? fallbackPlayer;
    }

    /// <summary>
    /// Linear scan over this frame's body positions with exact equality on raw coordinates, so a
    /// fleet counts as co-located only on precisely the same point; the first match wins.
    /// </summary>
    private bool TryFindCoLocatedBody(in FleetComponent fleet, out EntityId bodyId)
    {
        for (int i = 0; i < _bodyPositions.Count; i++)
        {
            BodyPositionEntry body = _bodyPositions[i];
            if (fleet.X == body.X && fleet.Y == body.Y)
            {
                bodyId = body.Id;
                return true;
            }
        }

        bodyId = EntityId.Invalid;
        return false;
    }

    /// <summary>
    /// Gives 0xAAAAAA when the source colony or its owner race id is missing, or when the owning
    /// player exists but is not a human player; gives DefaultFleetColor when the race entity, its
    /// owner link or a human owner is found.
    /// </summary>
    private static uint ResolvePacketColor(IWorld world, EntityId sourceColonyId)
    {
        IEntityRef? sourceColonyEntity = world.GetEntity(sourceColonyId);
        if (sourceColonyEntity == null || !sourceColonyEntity.Has<ColonyComponent>())
        {
            return 0xAAAAAA;
        }

        EntityId ownerSourceId = sourceColonyEntity.Get<ColonyComponent>().OwnerRaceId;
        if (ownerSourceId == EntityId.Invalid)
        {
            return 0xAAAAAA;
        }

        IEntityRef? ownerRaceEntity = world.GetEntity(NormalizeEntityId(ownerSourceId));
        if (ownerRaceEntity == null || !ownerRaceEntity.Has<RaceComponent>())
        {
            return DefaultFleetColor;
        }

        EntityId humanOwnerRaceId = NormalizeEntityId(ownerRaceEntity.Get<RaceComponent>().OwnerPlayerId);
        if (humanOwnerRaceId == EntityId.Invalid)
        {
            return DefaultFleetColor;
        }

        IEntityRef? humanOwnerEntity = world.GetEntity(humanOwnerRaceId);
        if (humanOwnerEntity != null && humanOwnerEntity.Has<PlayerComponent>() && humanOwnerEntity.Get<PlayerComponent>().IsHuman)
        {
            return DefaultFleetColor;
        }

        return 0xAAAAAA;
    }

    /// <summary>
    /// Hides a fleet only when its race's owner entity exists, has a PlayerComponent and is not
    /// human; any missing link from race to owner keeps the fleet visible.
    /// </summary>
    private static bool ShouldRenderFleet(IWorld world, in FleetComponent fleet)
    {
        EntityId raceId = NormalizeLongId(fleet.RaceEntityId);
        if (raceId == EntityId.Invalid)
        {
            return true;
        }

        IEntityRef? raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<RaceComponent>())
        {
            return true;
        }

        EntityId ownerCandidate = NormalizeEntityId(raceEntity.Get<RaceComponent>().OwnerPlayerId);
        if (ownerCandidate == EntityId.Invalid)
        {
            return true;
        }

        IEntityRef? ownerEntity = world.GetEntity(ownerCandidate);
        return ownerEntity == null
            || !ownerEntity.Has<PlayerComponent>()
            || ownerEntity.Get<PlayerComponent>().IsHuman;
    }

    /// <summary>
    /// Fleets without a race are neutral; own fleets, or every fleet when there is no viewer, use
    /// DefaultFleetColor. Otherwise the registered relation decides: hostile → enemy, friendly or
    /// allied → ally, neutral or no relation → neutral.
    /// </summary>
    private static (uint color, FixedString32 status) ResolveFleetDiplomaticStatus(IWorld world, in FleetComponent fleet, EntityId viewerRaceId)
    {
        EntityId fleetRaceId = NormalizeLongId(fleet.RaceEntityId);
        if (fleetRaceId == EntityId.Invalid)
        {
            return (NeutralFleetColor, new FixedString32("neutral"));
        }

        if (viewerRaceId == EntityId.Invalid || viewerRaceId == fleetRaceId)
        {
            return (DefaultFleetColor, new FixedString32("own"));
        }

        DiplomaticRelation? relation = DiplomaticRelationRegistry.GetRelation(world, viewerRaceId, fleetRaceId);
        if (relation.HasValue)
        {
            switch (relation.Value.DiplomaticStatus)
            {
                case DiplomaticStatus.Hostile:
                    return (EnemyFleetColor, new FixedString32("enemy"));
                case DiplomaticStatus.Friendly:
                case DiplomaticStatus.Allied:
                    return (AllyFleetColor, new FixedString32("ally"));
                case DiplomaticStatus.Neutral:
                    return (NeutralFleetColor, new FixedString32("neutral"));
            }
        }

        return (NeutralFleetColor, new FixedString32("neutral"));
    }

    /// <summary>
    /// A positive race id set on SystemViewContext wins; otherwise the faction is resolved with a
    /// null connection.
    /// </summary>
    private static EntityId ResolveViewerRaceId(IWorld world)
    {
        if (SystemViewContext.CurrentViewerRaceId > 0L)
            return new EntityId(SystemViewContext.CurrentViewerRaceId);

        return SurveyVisibilityIndex.ResolveFactionIdForConnection(world, null);
    }

    /// <summary>
    /// Falls back to SpeciesComponent.CreateDefault() when there is no viewer or its entity has no
    /// species, so habitability always has a species to test.
    /// </summary>
    private static SpeciesComponent ResolveViewerSpecies(IWorld world, EntityId viewerRaceId)
    {
        if (viewerRaceId != EntityId.Invalid)
        {
            IEntityRef? speciesEntity = world.GetEntity(viewerRaceId);
            if (speciesEntity != null && speciesEntity.Has<SpeciesComponent>())
                return speciesEntity.Get<SpeciesComponent>();
        }

        return SpeciesComponent.CreateDefault();
    }

    /// <summary>
    /// Returns the first race in ForEach order whose owner is a human player, or Invalid; once
    /// found, later races are still visited but ignored.
    /// </summary>
    private static EntityId FindHumanPlayerRaceId(IWorld world)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach<RaceComponent>((id, ref race) =>
        {
            if (found != EntityId.Invalid)
            {
                return;
            }

            EntityId ownerId = NormalizeEntityId(race.OwnerPlayerId);
            if (ownerId == EntityId.Invalid)
            {
                return;
            }

            IEntityRef? owner = world.GetEntity(ownerId);
            if (owner != null && owner.Has<PlayerComponent>() && owner.Get<PlayerComponent>().IsHuman)
            {
                found = NormalizeEntityId(id);
            }
        });

        return found;
    }

    /// <summary>
    /// Non-positive raw ids become Invalid: 0 or -3 give Invalid, 17 gives EntityId 17.
    /// </summary>
    internal static EntityId NormalizeLongId(long rawEntityId)
    {
        return rawEntityId > 0L ? new EntityId(rawEntityId) : EntityId.Invalid;
    }

    /// <summary>
    /// Rebuilds the id from its numeric Id alone, keeping Invalid as is.
    /// </summary>
    internal static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id);
    }

    /// <summary>
    /// Builds the fleet's cargo as a JSON array of [category, name, amount] string triples:
    /// minerals, then installations, components, ordnance and colonists, each group sorted by key.
    /// Minerals come from a world-wide scan of ShipCargoEntry filtered to this fleet's ships; the
    /// other groups from the ships themselves. Returns default when nothing is carried.
    /// </summary>
    private static FixedString512 BuildFleetTransportedJson(
        IWorld world,
        EntityId fleetId,
        IGameRegistry? registry)
    {
        // The name map is rebuilt from the registry on each call; without a registry minerals
        // appear as Mineral #handle.
        Dictionary<int, string>? nameLookup = registry != null ? EnsureResourceNameLookupStatic(registry) : null;

        var json = new StringBuilder("[");
        var mineralTotals = new Dictionary<int, double>();
        world.ForEach<ShipCargoEntry>((a, ref cargo) =>
        {
            if (cargo.Amount <= 0.0)
                return;
            var shipEntity = world.GetEntity(NormalizeEntityId(cargo.ShipEntityId));
            if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
                return;
            if (shipEntity.Get<ShipFleetRef>().FleetEntityId != fleetId.Id)
                return;
            // Amounts of one resource across ships are summed: 40 and 60 tons of handle 3 give one
            // entry of 100.
            mineralTotals[cargo.ResourceHandle] = (mineralTotals.TryGetValue(cargo.ResourceHandle, out double existing) ? existing : 0.0) + cargo.Amount;
        });

        bool first = true;
        foreach (var kvp in mineralTotals.OrderBy(kvp => kvp.Key))
        {
            int handle = kvp.Key;
            double tons = kvp.Value;
            string name = nameLookup != null && nameLookup.TryGetValue(handle, out string? mn) ? mn : $"Mineral #{handle}";
            if (!first) json.Append(',');
            first = false;
            // 0.## drops trailing zeros: 100 gives "100", 12.345 gives "12.35".
            json.Append(FormattableString.Invariant($"[\"Mineral\",\"{EscapeJsonString(name)}\",\"{tons:0.##}\"]"));
        }

        var installTotals = new Dictionary<int, int>();
        var componentTotals = new Dictionary<int, double>();
        var ordnanceTotals = new Dictionary<int, int>();
        double colonistTotal = 0.0;

        world.ForEach<ShipFleetRef>((shipId, ref fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
                return;

            var shipEntity = world.GetEntity(shipId);
            if (shipEntity == null)
                return;

            if (shipEntity.Has<ShipInstallationCargo>())
            {
                var cargo = shipEntity.Get<ShipInstallationCargo>();
                for (int i = 0; i < cargo.Count; i++)
                {
                    if (cargo.TryGetEntry(i, out InstallationType type, out int amount) && amount > 0)
                    {
                        int typeValue = (int)type;
                        installTotals[typeValue] = (installTotals.TryGetValue(typeValue, out int prev) ? prev : 0) + amount;
                    }
                }
            }

            if (shipEntity.Has<ShipComponentCargo>())
            {
                var cargo = shipEntity.Get<ShipComponentCargo>();
                for (int i = 0; i < cargo.Count; i++)
                {
                    if (cargo.TryGetEntry(i, out int designId, out double amount) && amount > 0)
                    {
                        componentTotals[designId] = (componentTotals.TryGetValue(designId, out double prev) ? prev : 0.0) + amount;
                    }
                }
            }

            if (shipEntity.Has<ShipOrdnanceCargo>())
            {
                var cargo = shipEntity.Get<ShipOrdnanceCargo>();
                for (int i = 0; i < cargo.Count; i++)
                {
                    if (cargo.TryGetEntry(i, out int designId, out int amount) && amount > 0)
                    {
                        ordnanceTotals[designId] = (ordnanceTotals.TryGetValue(designId, out int prev) ? prev : 0) + amount;
                    }
                }
            }

            if (shipEntity.Has<ColonistCargoComponent>())
            {
                colonistTotal += shipEntity.Get<ColonistCargoComponent>().CurrentLoad;
            }
        });

        foreach (var kvp in installTotals.OrderBy(kvp => kvp.Key))
        {
            int typeValue = kvp.Key;
            int amount = kvp.Value;
            // Installation names are the enum member names.
            string name = ((InstallationType)typeValue).ToString();
            if (!first) json.Append(',');
            first = false;
            json.Append(FormattableString.Invariant($"[\"Installation\",\"{EscapeJsonString(name)}\",\"{amount}\"]"));
        }

        foreach (var kvp in componentTotals.OrderBy(kvp => kvp.Key))
        {
            int designId = kvp.Key;
            double amount = kvp.Value;
            // Component names come from the design entity's trimmed metadata name, else Design
            // #id.
            string name = $"Design #{designId}";
            IEntityRef? designEntity = world.GetEntity(new EntityId((long)designId));
            if (designEntity != null && designEntity.Has<MetadataComponent>())
            {
                string n = designEntity.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(n)) name = n;
            }
            if (!first) json.Append(',');
            first = false;
            json.Append(FormattableString.Invariant($"[\"Component\",\"{EscapeJsonString(name)}\",\"{amount:0.##}\"]"));
        }

        foreach (var kvp in ordnanceTotals.OrderBy(kvp => kvp.Key))
        {
            int designId = kvp.Key;
            int amount = kvp.Value;
            if (!first) json.Append(',');
            first = false;
            json.Append(FormattableString.Invariant($"[\"Ordnance\",\"Ordnance #{designId}\",\"{amount}\"]"));
        }

        // Colonists are one total, truncated to a whole number: 1234.9 gives "1234".
        if (colonistTotal > 0.0)
        {
            if (!first) json.Append(',');
            json.Append(FormattableString.Invariant($"[\"Colonists\",\"Colonists\",\"{(long)colonistTotal}\"]"));
        }

        json.Append(']');
        // Length 2 means only the brackets were written, so an empty FixedString512 is returned
        // instead of "[]".
        return json.Length > 2 ? new FixedString512(json.ToString()) : default;
    }

    /// <summary>
    /// Unlike EnsureResourceNameLookup this keeps no cache; resources with a negative index are
    /// skipped.
    /// </summary>
    private static Dictionary<int, string> EnsureResourceNameLookupStatic(IGameRegistry registry)
    {
        var lookup = new Dictionary<int, string>();
        var resources = registry.Get<GameResource>();
        foreach (GameResource res in resources.GetAll())
        {
            int handle = resources.GetIndex(res.Id);
            if (handle >= 0) lookup[handle] = res.Name;
        }
        return lookup;
    }

    /// <summary>
    /// Escapes only double quotes and backslashes, e.g. a"b becomes a\"b; other characters are
    /// copied unchanged, and strings containing neither are returned as is.
    /// </summary>
    private static string EscapeJsonString(string s)
    {
        if (s.IndexOf('"') < 0 && s.IndexOf('\\') < 0)
            return s;
        var sb = new StringBuilder(s.Length + 4);
        foreach (char c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Compares the two structs byte for byte, so -0 and 0 count as different and cost one extra
    /// Set. MemoryMarshal.AsBytes only accepts structs that contain no references and throws
    /// otherwise.
    /// </summary>
    private static bool VisualsEqual(SystemViewVisualsComponent a, SystemViewVisualsComponent b)
    {
        ReadOnlySpan<byte> aBytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in a, 1));
        ReadOnlySpan<byte> bBytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in b, 1));
        return aBytes.SequenceEqual(bBytes);
    }

    /// <summary>
    /// NaN and infinity become 0; magnitudes of 1000 or more are divided by 149,600,000 to give AU,
    /// smaller ones are taken as AU already. Example: 149,600,000 gives 1.0, 0.5 stays 0.5.
    /// </summary>
    private static float NormalizeDistanceToAu(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            return 0f;
        return Math.Abs(value) >= 1000f ? value / 149_600_000f : value;
    }

    /// <summary>
    /// Prefers DisplayDistance when positive, else Distance, then converts like any other distance.
    /// </summary>
    private static float NormalizeOrbitRadiusToAu(in OrbitComponent orbit)
    {
        return NormalizeDistanceToAu(orbit.DisplayDistance > 0f ? orbit.DisplayDistance : orbit.Distance);
    }

    /// <summary>
    /// Turns a stellar class id into a badge: the text after the last dot, first letter
    /// upper-cased, and an underscore splitting digit from luminosity. Examples: core.g2_v → G2-V,
    /// k5iii → K5III; a part under 3 characters returns the whole id, and blank gives G2-V.
    /// </summary>
    private static string ResolveSpectralBadgeName(string stellarClassId)
    {
        if (string.IsNullOrWhiteSpace(stellarClassId))
            return "G2-V";

        ReadOnlySpan<char> bodySpan = stellarClassId.AsSpan();
        int lastDot = bodySpan.LastIndexOf('.');
        if (lastDot >= 0)
            bodySpan = bodySpan[(lastDot + 1)..];

        if (bodySpan.Length < 3)
            return stellarClassId;

        char spectralClass = char.ToUpperInvariant(bodySpan[0]);
        ReadOnlySpan<char> suffix = bodySpan[1..];
        int subclassIdx = suffix.IndexOf('_');
        if (subclassIdx < 0)
            return spectralClass + suffix.ToString().ToUpperInvariant();

        string digit = suffix[..subclassIdx].ToString();
        string luminosity = suffix[(subclassIdx + 1)..].ToString().ToUpperInvariant();
        return spectralClass + digit + "-" + luminosity;
    }

}
