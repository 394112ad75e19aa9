// =========================================================================================
// Features/Galaxy/GalaxyFeature.cs
// Owns the galaxy overlay feature and registers its systems and commands.
//
// Operating areas:
// - Register OrbitSystem and GalaxyLayerAttributeRefreshSystem on enable; the refresh
//   system gives each system a refreshed GalaxyLayerAttributesComponent every 30 frames.
// - Create the galaxy control panel and register its commands on enable; drop it on disable.
// - GalaxyLayerRegistry maps layer ids to their bitmask indices.
// =========================================================================================

using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.Galaxy;

/// <summary>
/// Every 30th display update, a refresh system picks the race owned by a human player as the point
/// of view and has GalaxyLayerAttributeComputer build one attribute value per star system. The
/// computer scans colonies, sensor contacts, shipyards, admin commands, survey records, jump
/// points, ships, fleets, sector assignments and survey locations, and maps each hit to a system by
/// walking orbit parents. The refresh system then writes the results onto every entity with a
/// GalacticPositionComponent. Each layer's flag index comes from GalaxyLayerRegistry, whose static
/// list holds the 13 built-in layers and can grow through Register. Enabling the feature registers
/// both systems and stores a new control panel in a static property that disabling clears.
/// </summary>
[Feature("torlavan4x.core.galaxy")]
[FeatureDependency(typeof(CoreFeature))]
public class GalaxyFeature : IFeature
{
    /// <summary>
    /// Assigned a fresh controller on each OnEnable and set to null by OnDisable, so internal
    /// readers see null before enable and after disable.
    /// </summary>
    internal static GalaxyControlPanelController ControlPanel { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        context.Logger.Debug("Init", "GalaxyFeature enabled.");
        context.RegisterSystem(new OrbitSystem());
        context.RegisterSystem(new GalaxyLayerAttributeRefreshSystem());

        ControlPanel = new GalaxyControlPanelController();
        ControlPanel.RegisterCommands(context);
    }

    public void OnDisable() => ControlPanel = null;
}

/// <summary>
/// Holds no state between calls; all lookups and caches live inside one Compute call.
/// </summary>
internal static class GalaxyLayerAttributeComputer
{
    /// <summary>
    /// Returns a map keyed by system entity id that holds only systems with at least one hit. Each
    /// pass filters by faction, then merges into bySystem. The one systemByEntity cache is shared
    /// by all passes, so an entity resolved in one pass is not walked again.
    /// </summary>
    public static Dictionary<long, GalaxyLayerAttributesComponent> Compute(IWorld world, EntityId povFactionId)
    {
        var bySystem = new Dictionary<long, GalaxyLayerAttributesComponent>();
        long factionId = povFactionId.Id;
        // Maps a start entity id to its resolved system id. Failed walks are cached as 0 too.
        var systemByEntity = new Dictionary<long, long>();

        // IndexOf returns -1 for an unknown id. These ids are all in the built-in list, so each
        // index is fixed, 0 through 12.
        int populatedIdx = GalaxyLayerRegistry.IndexOf("populated");
        int alienIdx = GalaxyLayerRegistry.IndexOf("alien_controlled");
        int fleetIdx = GalaxyLayerRegistry.IndexOf("fleet_locations");
        int unexploredJpIdx = GalaxyLayerRegistry.IndexOf("unexplored_jps");
        int shipyardIdx = GalaxyLayerRegistry.IndexOf("shipyard_complexes");
        int navalHqIdx = GalaxyLayerRegistry.IndexOf("naval_headquarters");
        int surveyedIdx = GalaxyLayerRegistry.IndexOf("surveyed_system_bodies");
        int milRestrIdx = GalaxyLayerRegistry.IndexOf("military_restricted");
        int warshipIdx = GalaxyLayerRegistry.IndexOf("warship_locations");
        int allFleetIdx = GalaxyLayerRegistry.IndexOf("all_fleet_locations");
        int sectorsIdx = GalaxyLayerRegistry.IndexOf("sectors");
        int maintIdx = GalaxyLayerRegistry.IndexOf("maintenance_locations");
        int surveyLocIdx = GalaxyLayerRegistry.IndexOf("survey_location_points");

        // Populated: the faction's colonies with people on them.
        world.ForEach<ColonyComponent, PopulationComponent>(
            (EntityId id, ref ColonyComponent colony, ref PopulationComponent population) =>
            {
                // A colony with a count of zero or less does not mark its system.
                if (colony.OwnerRaceId.Id != factionId || population.Count <= 0) return;
                Accumulate(bySystem, ResolveSystemId(world, id.Id, systemByEntity),
                    a => { a.SetFlag(populatedIdx, true); return a; });
            });

        // Alien controlled: populations of other races the faction has detected.
        world.ForEach<SensorContact>((EntityId _, ref SensorContact contact) =>
        {
            // The contact's SystemId is used as it is, without resolving; Accumulate drops ids of
            // zero or less.
            if (contact.DetectingFactionId != factionId || contact.ContactFactionId == factionId) return;
            if (contact.ContactType != ContactType.Population) return;
            Accumulate(bySystem, contact.SystemId, a => { a.SetFlag(alienIdx, true); return a; });
        });

        // Shipyards: owned by faction.
        world.ForEach<Shipyard.Components.Shipyard>(
            (EntityId id, ref Shipyard.Components.Shipyard yard) =>
            {
                if (yard.RaceId.Id != factionId) return;
                // Located through the yard's colony, not through the yard entity itself.
                Accumulate(bySystem, ResolveSystemId(world, yard.ColonyId.Id, systemByEntity),
                    a => { a.SetFlag(shipyardIdx, true); return a; });
            });

        // Naval HQ: NavalAdminCommand HQ-admin-type (1) owned by faction.
        world.ForEach<NavalAdminCommand>((EntityId _, ref NavalAdminCommand cmd) =>
        {
            if (cmd.RaceEntityId != factionId) return;
            if (cmd.AdminTypeId != 1) return; // HQ
            Accumulate(bySystem, ResolveSystemId(world, cmd.HomeColonyEntityId, systemByEntity),
                a => { a.SetFlag(navalHqIdx, true); return a; });
        });

        // Surveyed bodies: SurveyedBodyRecordComponent with matching faction.
        world.ForEach<SurveyedBodyRecordComponent>(
            (EntityId _, ref SurveyedBodyRecordComponent rec) =>
            {
                // The surveyed body is resolved up its orbit chain to the system that holds it.
                if (rec.FactionEntityId != factionId) return;
                Accumulate(bySystem, ResolveSystemId(world, rec.BodyEntityId, systemByEntity),
                    a => { a.SetFlag(surveyedIdx, true); return a; });
            });

        // Jump points & military restriction.
        world.ForEach<JumpPointSurveyState>((EntityId _, ref JumpPointSurveyState jp) =>
        {
            if (jp.FactionEntityId != factionId) return;
            // Only charted or explored jump points count. For example, two explored and one
            // charted-only jump point give ExploredJpCount 2 and UnexploredJpCount 1, and they set
            // the unexplored flag.
            if (!jp.Charted && !jp.Explored) return;
            // Copied to locals because a lambda cannot capture the ref parameter jp.
            bool explored = jp.Explored;
            bool militaryRestricted = jp.MilitaryRestricted;
            Accumulate(bySystem, ResolveSystemId(world, jp.JumpPointEntityId, systemByEntity),
                a =>
                {
                    if (explored) a.ExploredJpCount++; else a.UnexploredJpCount++;
                    if (!explored) a.SetFlag(unexploredJpIdx, true);
                    if (militaryRestricted) a.SetFlag(milRestrIdx, true);
                    return a;
                });
        });

        // Warships: non-commercial ship classes owned by faction.
        world.ForEach<ShipInstance, ShipClassRef, ShipFleetRef>(
            (EntityId _, ref ShipInstance ship, ref ShipClassRef classRef, ref ShipFleetRef fleetRef) =>
            {
                if (ship.RaceEntityId != factionId || ship.Destroyed) return;
                // Ships whose class entity is missing or has no ShipClass are skipped, so they
                // never count as warships.
                var classEnt = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
                if (classEnt == null || !classEnt.Has<ShipClass>()) return;
                if (classEnt.Get<ShipClass>().Commercial) return;

                // The ship is placed through its fleet, which resolves to the fleet's
                // FleetComponent.SystemEntityId.
                Accumulate(bySystem, ResolveSystemId(world, fleetRef.FleetEntityId, systemByEntity),
                    a => { a.SetFlag(warshipIdx, true); return a; });
            });

        // Fleets: the faction's own fleets, those of its civilian shipping lines aside.
        var civilianFleetIds = new HashSet<long>();
        // Filled completely before the fleet pass, which needs the whole set. It is not filtered
        // by faction; it only serves as a lookup of fleet ids.
        world.ForEach<CivilianShip, ShipFleetRef>((EntityId _, ref CivilianShip _, ref ShipFleetRef fleetRef) =>
            civilianFleetIds.Add(fleetRef.FleetEntityId));

        // All fleets owned by faction.
        world.ForEach<FleetComponent>((EntityId id, ref FleetComponent fleet) =>
        {
            if (fleet.RaceEntityId != factionId) return;
            // A fleet holding any civilian ship sets all_fleet_locations but not fleet_locations.
            bool civilian = civilianFleetIds.Contains(id.Id);
            Accumulate(bySystem, ResolveSystemId(world, id.Id, systemByEntity),
                a =>
                {
                    if (!civilian) a.SetFlag(fleetIdx, true);
                    a.SetFlag(allFleetIdx, true);
                    return a;
                });
        });

        // Sectors: SectorAssignment owned by faction.
        world.ForEach<SectorAssignment>((EntityId id, ref SectorAssignment assignment) =>
        {
            if (assignment.RaceEntityId != factionId) return;
            // The assignment entity itself is resolved, so it counts only if it carries one of the
            // components that ResolveSystemIdUncached recognises.
            Accumulate(bySystem, ResolveSystemId(world, id.Id, systemByEntity),
                a => { a.SetFlag(sectorsIdx, true); return a; });
        });

        // Maintenance: ships owned by faction with MaintenanceState != Normal.
        world.ForEach<ShipInstance, ShipFleetRef, ShipMaintenanceState>(
            (EntityId _, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipMaintenanceState maint) =>
            {
                if (ship.RaceEntityId != factionId || ship.Destroyed) return;
                // Any state other than Normal marks the system.
                if (maint.State == ShipMaintenanceState.Normal) return;
                Accumulate(bySystem, ResolveSystemId(world, fleetRef.FleetEntityId, systemByEntity),
                    a => { a.SetFlag(maintIdx, true); return a; });
            });

        // Survey locations: SurveyLocationComponent system-wide.
        world.ForEach<SurveyLocationComponent>((EntityId _, ref SurveyLocationComponent loc) =>
        {
            // There is no faction filter here. If the SystemEntityId has a
            // GalacticPositionComponent, that id is returned directly.
            Accumulate(bySystem, ResolveSystemId(world, loc.SystemEntityId, systemByEntity),
                a => { a.SetFlag(surveyLocIdx, true); return a; });
        });

        return bySystem;
    }

    /// <summary>
    /// A system with no entry starts from default, and the value the lambda returns is stored back,
    /// so each change builds on earlier changes for the same system. Ids of zero or less, including
    /// failed resolutions, are ignored.
    /// </summary>
    private static void Accumulate(Dictionary<long, GalaxyLayerAttributesComponent> map,
        long sysId, Func<GalaxyLayerAttributesComponent, GalaxyLayerAttributesComponent> mutate)
    {
        if (sysId <= 0) return;
        if (!map.TryGetValue(sysId, out var attrs)) attrs = default;
        attrs = mutate(attrs);
        map[sysId] = attrs;
    }

    private static long ResolveSystemId(IWorld world, long startEntityId, Dictionary<long, long> cache)
    {
        // Ids of zero or less return 0 without touching the cache.
        if (startEntityId <= 0) return 0;
        if (cache.TryGetValue(startEntityId, out long cached)) return cached;
        long resolved = ResolveSystemIdUncached(world, world.GetEntity(new EntityId(startEntityId, 0)));
        cache[startEntityId] = resolved;
        return resolved;
    }

    /// <summary>
    /// The walk stops after 8 entities, so a cyclic or very deep parent chain yields 0 instead of
    /// looping. An entity with a GalacticPositionComponent is itself the system. Fleets and jump
    /// points report their stored system, and orbiting entities move to their parent. Anything else
    /// yields 0. For example, a moon whose parent planet orbits the system entity returns that
    /// system's id at depth 2.
    /// </summary>
    private static long ResolveSystemIdUncached(IWorld world, IEntityRef entity)
    {
        for (int depth = 0; depth < 8 && entity != null; depth++)
        {
            if (entity.Has<GalacticPositionComponent>()) return entity.Id.Id;
            if (entity.Has<FleetComponent>()) return entity.Get<FleetComponent>().SystemEntityId;
            if (entity.Has<JumpPointComponent>()) return entity.Get<JumpPointComponent>().SystemEntityId;
            if (entity.Has<OrbitComponent>())
            {
                var parentId = entity.Get<OrbitComponent>().Parent;
                if (parentId == EntityId.Invalid) return 0;
                entity = world.GetEntity(parentId);
            }
            else return 0;
        }
        return 0;
    }
}

/// <summary>
/// Per-frame(ish) driver that recomputes every system's GalaxyLayerAttributesComponent
/// from its aggregate sources (shipyards, admin commands, surveys, fleets, ships, sectors).
/// </summary>
[ModSystem(SystemGroup.Display)]
[RunPhase(SystemRunPhase.Display)]
internal sealed class GalaxyLayerAttributeRefreshSystem : ISystem
{
    private const int FullUpdateInterval = 30; // ≈ 0.5s at 60 Hz
    private int _frameCounter;

    public void Update(IWorld world, GameTime time)
    {
        // The counter is incremented before the check, so the first full update runs on the 30th
        // call.
        _frameCounter++;
        if (_frameCounter % FullUpdateInterval != 0) return;

        // If no race has a human owner, this is EntityId.Invalid and Compute still runs.
        var povFaction = ResolvePovFaction(world);
        var computed = GalaxyLayerAttributeComputer.Compute(world, povFaction);

        // All system ids are collected before any Set call, so the writes happen after this
        // iteration has finished.
        var systemIds = new List<EntityId>();
        world.ForEach<GalacticPositionComponent>((EntityId id, ref GalacticPositionComponent _) => systemIds.Add(id));

        foreach (var systemId in systemIds)
        {
            var systemEntity = world.GetEntity(systemId);
            if (systemEntity == null) continue;

            // Systems with hits get the new value. Systems without hits are reset to default only
            // if they already carry the component. Others are left without it.
            if (computed.TryGetValue(systemId.Id, out var attrs))
                systemEntity.Set(attrs);
            else if (systemEntity.Has<GalaxyLayerAttributesComponent>())
                systemEntity.Set(default(GalaxyLayerAttributesComponent));
        }
    }

    /// <summary>
    /// Returns the first race, in iteration order, whose owner entity has a PlayerComponent with
    /// IsHuman set. Returns EntityId.Invalid if there is none.
    /// </summary>
    private static EntityId ResolvePovFaction(IWorld world)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
        {
            // After a match, the remaining races are skipped.
            if (found != EntityId.Invalid) return;
            var ownerId = new EntityId(race.OwnerPlayerId.Id, 0);
            // Races with no owner id above zero are skipped.
            if (ownerId.Id <= 0) return;
            var owner = world.GetEntity(ownerId);
            if (owner != null && owner.Has<PlayerComponent>() && owner.Get<PlayerComponent>().IsHuman)
                found = new EntityId(id.Id, 0);
        });
        return found;
    }
}

/// <summary>
/// Registry of galaxy overlay layers and their bitmask indices.
/// </summary>
public static class GalaxyLayerRegistry
{
    /// <summary>
    /// Register throws when adding a layer after this many.
    /// </summary>
    private const int MaxLayers = 128;

    public static int Count => _layers.Count;

    /// <summary>
    /// Lookup is ordinal and case-sensitive, and unknown ids give -1. A null id makes the
    /// dictionary lookup throw.
    /// </summary>
    public static int IndexOf(string id)
    {
        return _indexById.TryGetValue(id, out int i) ? i : -1;
    }

    /// <summary>
    /// Returns the live list, so layers added later by Register show up in it.
    /// </summary>
    public static IReadOnlyList<GalaxyLayerEntry> All() => _layers;

    public static bool TryGet(string id, out GalaxyLayerEntry entry)
    {
        entry = default;
        if (!_indexById.TryGetValue(id, out int i)) return false;
        entry = _layers[i];
        return true;
    }

    /// <summary>
    /// Registering a known id again returns its existing index and ignores defaultEnabled. A new id
    /// gets the current count, so the first added layer gets index 13.
    /// </summary>
    public static int Register(string id, bool defaultEnabled)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Layer id must be non-empty.", nameof(id));
        if (_indexById.TryGetValue(id, out int existing))
            return existing;

        int next = _layers.Count;
        if (next >= MaxLayers)
            throw new InvalidOperationException($"Galaxy layer registry full ({MaxLayers} max).");

        // The index always equals the entry's position, which keeps the _layers[i] lookup in
        // TryGet correct.
        _layers.Add(new GalaxyLayerEntry(id, next, defaultEnabled));
        _indexById[id] = next;
        return next;
    }

    /// <summary>
    /// Each built-in Index must match the entry's position, because TryGet reads _layers by stored
    /// index and Register uses Count for the next index.
    /// </summary>
    private static readonly List<GalaxyLayerEntry> _layers = new()
    {
        new GalaxyLayerEntry("populated", 0, DefaultEnabled: true),
        new GalaxyLayerEntry("alien_controlled", 1, DefaultEnabled: false),
        new GalaxyLayerEntry("fleet_locations", 2, DefaultEnabled: false),
        new GalaxyLayerEntry("unexplored_jps", 3, DefaultEnabled: false),
        new GalaxyLayerEntry("shipyard_complexes", 4, DefaultEnabled: true),
        new GalaxyLayerEntry("naval_headquarters", 5, DefaultEnabled: true),
        new GalaxyLayerEntry("surveyed_system_bodies", 6, DefaultEnabled: false),
        new GalaxyLayerEntry("military_restricted", 7, DefaultEnabled: false),
        new GalaxyLayerEntry("warship_locations", 8, DefaultEnabled: true),
        new GalaxyLayerEntry("all_fleet_locations", 9, DefaultEnabled: false),
        new GalaxyLayerEntry("sectors", 10, DefaultEnabled: false),
        new GalaxyLayerEntry("maintenance_locations", 11, DefaultEnabled: false),
        new GalaxyLayerEntry("survey_location_points", 12, DefaultEnabled: false),
    };

    /// <summary>
    /// Declared after _layers because static initializers run in textual order; BuildIndex needs
    /// the list to exist already.
    /// </summary>
    private static readonly Dictionary<string, int> _indexById = BuildIndex(_layers);

    private static Dictionary<string, int> BuildIndex(IReadOnlyList<GalaxyLayerEntry> layers)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < layers.Count; i++)
            dict[layers[i].Id] = layers[i].Index;
        return dict;
    }
}
