/*
 * Holds small state objects whose methods are per-entity callbacks, shaped like the world.ForEach
 * lambda used in AddBodyRow, for the system viewer's queries. Each object takes its inputs (world,
 * ids, session state) as public fields and gathers its output into a list, dictionary, flag or
 * single result, which the caller reads after the pass. The lookup scopes keep the first hit and
 * ignore later matches. The removal scopes only collect ids for the caller to destroy later. Some
 * checks search lists that earlier callbacks fill, so the filling pass must run first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    private sealed partial class SystemSurveyResetScope {
        /// <summary>
        /// factionId limits the reset to one faction. state.SelectedSystemId names the system being
        /// reset. affected receives the ids of progress entries that were reset, and toDestroy
        /// receives the ids of survey records to delete.
        /// </summary>
        public IWorld world; public SystemViewerSessionState state; public long factionId; public List<EntityId> affected; public List<EntityId> toDestroy;
        /// <summary>
        /// An entry is reset only if it belongs to factionId, its body still resolves, and
        /// BelongsToSystem places that body in the selected system; otherwise prog is left as it
        /// is. The writes go through the ref parameter.
        /// </summary>
        internal void ResetGeoSurveyProgress(EntityId id, ref GeoSurveyProgressComponent prog) { if (prog.FactionEntityId != factionId) { return; } IEntityRef? bodyEntity = world.GetEntity(NormalizeEntityId(prog.BodyEntityId)); if (bodyEntity is
            null) { return; } if (!BelongsToSystem(world, bodyEntity.Id, state.SelectedSystemId)) { return; } prog.Completed = false;
            // The id is normalized before it is stored, so the caller receives the same id form
            // that the body lookups use.
            prog.PointsAccumulated = 0; affected.Add(NormalizeEntityId(id.Id)); }
        /// <summary>
        /// This uses the same faction, body and system filters as the reset, but the whole record
        /// is queued for destruction rather than edited during the pass.
        /// </summary>
        internal void CollectSurveyedBodyRecord(EntityId id, ref SurveyedBodyRecordComponent rec) { if (rec.FactionEntityId != factionId) { return; } IEntityRef? bodyEntity = world.GetEntity(NormalizeEntityId(rec.BodyEntityId)); if (bodyEntity is
            null) { return; } if (!BelongsToSystem(world, bodyEntity.Id, state.SelectedSystemId)) { return; } toDestroy.Add(NormalizeEntityId(id.Id)); } }

    /// <summary>
    /// Finds the gravitational survey progress entry for one faction at one survey location.
    /// </summary>
    private sealed class GravSurveyLookupScope {
        public IEntityRef? result; public long factionId; public long locationId; public IWorld world;
        /// <summary>
        /// The first match wins. If world.GetEntity returns null for a match, result stays null, so
        /// a later match can still fill it.
        /// </summary>
        internal void MatchGravSurveyProgress(EntityId id, ref GravSurveyProgressComponent prog) { if (result != null) { return; } if (prog.FactionEntityId == factionId && prog.LocationEntityId == locationId) { result = world.GetEntity(id); } } }

    /// <summary>
    /// Builds the set of systems the viewer race knows, keyed by system id, from where its fleets
    /// are and where its colonies lie.
    /// </summary>
    private sealed class KnownSystemsScope { public EntityId viewerRaceId; public System.Collections.Generic.Dictionary<long, string> entries; public IWorld world;
        /// <summary>
        /// A fleet with SystemEntityId of zero or less is skipped. Only the Id part of viewerRaceId
        /// is compared here, while AddColonySystem compares whole EntityId values.
        /// </summary>
        internal void AddFleetSystem(EntityId _, ref FleetComponent fleet) { if (fleet.RaceEntityId == viewerRaceId.Id && fleet.SystemEntityId > 0) { AddSystem(entries, world, fleet.SystemEntityId); } }
        internal void AddColonySystem(EntityId colonyId, ref ColonyComponent colony) { if (colony.OwnerRaceId == viewerRaceId) { AddSystem(entries, world, DetectionSupport.ResolveBodySystemId(world, colonyId)); } } }

    /// <summary>
    /// The caller sets jp and the starting index. For example, if a system's jump points link to
    /// systems 3, 7 and 9 and index starts at 0, the point linking to 7 ends with index 1. The
    /// scope's own jump point has an equal linked id, so it never counts itself.
    /// </summary>
    private sealed class JumpPointIndexScope { public JumpPointComponent jp; public int index;
        /// <summary>
        /// The index counts jump points in the same system whose linked system id is less than
        /// this one's; other systems' jump points are not counted. Ties
        /// count as not preceding.
        /// </summary>
        internal void CountJumpPoint(EntityId _, ref JumpPointComponent other) { if (other.SystemEntityId != jp.SystemEntityId || other.LinkedSystemEntityId >= jp.LinkedSystemEntityId) { return; } index++; } }

    private sealed class BannedBodyLookupScope { public IEntityRef? result; public long factionId; public long bodyId; public IWorld world;
        /// <summary>
        /// The first record matching both the faction and the body is kept, and later matches are
        /// ignored once result resolves.
        /// </summary>
        internal void MatchBannedBody(EntityId id, ref BannedBodyRecordComponent ban) { if (result != null) { return; } if (ban.FactionEntityId == factionId && ban.BodyEntityId == bodyId) { result = world.GetEntity(id); } } }

    private sealed class ChildOrbitScope { public long bodyId; public bool found;
        /// <summary>
        /// This sets found when any orbit's parent Id equals bodyId; only the Id part of the parent
        /// is compared.
        /// </summary>
        internal void CheckOrbitParent(EntityId _, ref OrbitComponent orbit) { if (found) { return; } if (orbit.Parent.Id == bodyId) { found = true; } } }

    private sealed class MoonCollectionScope { public long bodyId; public System.Collections.Generic.List<long> moons;
        /// <summary>
        /// Every non-Sun body whose orbit parent is bodyId is collected, whatever its type, so
        /// asteroids or other bodies orbiting the body are listed as well.
        /// </summary>
        internal void CollectMoon(EntityId id, ref OrbitComponent orbit, ref CelestialBodyComponent body) { if (orbit.Parent.Id == bodyId && body.Type != CelestialType.Sun) { moons.Add(id.Id); } } }

    private sealed class JumpPointSurveyLookupScope { public JpSurveyStateRef? result; public long factionId; public long jpEntityId; public IWorld world;
        internal void MatchJumpPointSurvey(EntityId id, ref JumpPointSurveyState state) { if (result.HasValue) { return; }
            // A match is stored only when its entity resolves. An unresolved match leaves result
            // empty so that later entries can still fill it.
            if (state.FactionEntityId == factionId && state.JumpPointEntityId == jpEntityId) { IEntityRef? entity = world.GetEntity(id); if (entity is not null) { result = new JpSurveyStateRef(entity, state); } } } }

    /// <summary>
    /// jpEntities must be filled by CollectSystemJumpPoint in an earlier pass, because
    /// CollectJumpPointSurvey searches it. The caller supplies linkedJpEntities.
    /// </summary>
    private sealed class JumpPointSurveyRemovalScope { public long systemId; public System.Collections.Generic.List<EntityId> jpEntities; public System.Collections.Generic.List<EntityId> linkedJpEntities; public System.Collections.Generic.List<EntityId> jpSurveyToRemove;
        internal void CollectSystemJumpPoint(EntityId id, ref JumpPointComponent jp) { if (jp.SystemEntityId == systemId) { jpEntities.Add(id); } }
        /// <summary>
        /// A survey state is queued if its jump point is in this system or is linked from it. Both
        /// membership checks scan the lists one by one.
        /// </summary>
        internal void CollectJumpPointSurvey(EntityId id, ref JumpPointSurveyState state) { if (jpEntities.Contains(NormalizeEntityId(state.JumpPointEntityId)) || linkedJpEntities.Contains(NormalizeEntityId(state.JumpPointEntityId))) { jpSurveyToRemove.Add(NormalizeEntityId(id.Id)); } } }

    private sealed class SystemBodiesScope { public IWorld world; public long systemId; public System.Collections.Generic.List<EntityId> bodies;
        /// <summary>
        /// Suns are left out, so the list holds only the bodies that BelongsToSystem ties to
        /// systemId.
        /// </summary>
        internal void CollectBody(EntityId id, ref CelestialBodyComponent body, ref OrbitComponent orbit) { if (body.Type == CelestialType.Sun) { return; } if (BelongsToSystem(world, id, systemId)) { bodies.Add(id); } } }

    /// <summary>
    /// The primary star is the Sun whose entity Id equals systemId, so the system id and the star's
    /// entity id are the same number. depositIds is filled through BodyDepositScope.
    /// </summary>
    private sealed class SystemBodyRemovalScope { public long systemId; public System.Collections.Generic.List<EntityId> toDestroy; public IWorld world; public System.Collections.Generic.List<EntityId> depositIds;
        internal void CollectPrimaryStar(EntityId id, ref CelestialBodyComponent body) { if (body.Type == CelestialType.Sun && id.Id == systemId) { toDestroy.Add(id); } }
        /// <summary>
        /// Companion suns are not collected here, because this callback skips every Sun and
        /// CollectPrimaryStar takes only the one whose Id equals systemId.
        /// </summary>
        internal void CollectOrbitingBody(EntityId id, ref CelestialBodyComponent body, ref OrbitComponent orbit) { if (body.Type != CelestialType.Sun && BelongsToSystem(world, id, systemId)) { toDestroy.Add(id); } } }

    /// <summary>
    /// One of these is used per body. It writes into the depositIds list of the shared removal
    /// scope, so deposits from all bodies gather in one list.
    /// </summary>
    private sealed class BodyDepositScope { public EntityId bodyId; public SystemBodyRemovalScope removal;
        internal void CollectDeposit(EntityId id, ref MineralDepositComponent deposit) { if (NormalizeEntityId(deposit.BodyId) == bodyId) { removal.depositIds.Add(id); } } }

    /// <summary>
    /// linkedJps gathers the jump points on the far side of links from this system. surveyProgress
    /// gathers geo and grav progress entries separately from toDestroy.
    /// </summary>
    private sealed class SystemRemovalScope { public long systemId; public System.Collections.Generic.List<EntityId> toDestroy; public IWorld world; public System.Collections.Generic.List<EntityId> linkedJps; public System.Collections.Generic.List<EntityId> surveyProgress;
        internal void CollectPrimaryStar(EntityId id, ref CelestialBodyComponent body) { if (body.Type == CelestialType.Sun && id.Id == systemId) { toDestroy.Add(id); } }
        internal void CollectOrbitingBody(EntityId id, ref CelestialBodyComponent body, ref OrbitComponent orbit) { if (body.Type != CelestialType.Sun && BelongsToSystem(world, id, systemId)) { toDestroy.Add(id); } }
        /// <summary>
        /// A LinkedJumpPointEntityId of zero or less means there is no far side to record.
        /// </summary>
        internal void CollectJumpPoint(EntityId id, ref JumpPointComponent jp) { if (jp.SystemEntityId == systemId) { toDestroy.Add(id); if (jp.LinkedJumpPointEntityId > 0) { linkedJps.Add(NormalizeEntityId(jp.LinkedJumpPointEntityId)); } } }
        internal void CollectSurveyLocation(EntityId id, ref SurveyLocationComponent loc) { if (loc.SystemEntityId == systemId) { toDestroy.Add(id); } }
        internal void CollectGeoSurveyProgress(EntityId id, ref GeoSurveyProgressComponent prog) { IEntityRef? bodyEntity = world.GetEntity(NormalizeEntityId(prog.BodyEntityId)); if (bodyEntity is not null && BelongsToSystem(world, bodyEntity.Id, systemId)) { surveyProgress.Add(id); } }
        /// <summary>
        /// The location must still resolve and carry a SurveyLocationComponent whose SystemEntityId
        /// matches. Progress on a missing or untyped location is not collected.
        /// </summary>
        internal void CollectGravSurveyProgress(EntityId id, ref GravSurveyProgressComponent prog) { IEntityRef? locEntity = world.GetEntity(NormalizeEntityId(prog.LocationEntityId)); if (locEntity is not null && locEntity.Has<SurveyLocationComponent>() && locEntity.Get<SurveyLocationComponent>().SystemEntityId == systemId) { surveyProgress.Add(id); } }
        internal void CollectSurveyedBodyRecord(EntityId id, ref SurveyedBodyRecordComponent rec) { IEntityRef? bodyEntity = world.GetEntity(NormalizeEntityId(rec.BodyEntityId)); if (bodyEntity is not null && BelongsToSystem(world, bodyEntity.Id, systemId)) { toDestroy.Add(id); } }
        internal void CollectSurveyedLocationRecord(EntityId id, ref SurveyedLocationRecordComponent rec) { IEntityRef? locEntity = world.GetEntity(NormalizeEntityId(rec.LocationEntityId)); if (locEntity is not null && locEntity.Has<SurveyLocationComponent>() && locEntity.Get<SurveyLocationComponent>().SystemEntityId == systemId) { toDestroy.Add(id); } }
        /// <summary>
        /// This depends on the jump-point pass having already filled toDestroy, and it compares
        /// only the Id part. If it runs first, nothing matches.
        /// </summary>
        internal void CollectJumpPointSurvey(EntityId id, ref JumpPointSurveyState state) { if (toDestroy.Select(t => t.Id).Contains(NormalizeEntityId(state.JumpPointEntityId).Id)) { toDestroy.Add(id); } }
        internal void CollectColony(EntityId id, ref ColonyComponent colony) { if (BelongsToSystem(world, id, systemId)) { toDestroy.Add(id); } }
        /// <summary>
        /// Like CollectJumpPointSurvey, this needs the body passes to have run before it, because a
        /// ban matches only if its body Id is already queued in toDestroy.
        /// </summary>
        internal void CollectBannedBody(EntityId id, ref BannedBodyRecordComponent ban) { if (toDestroy.Select(t => t.Id).Contains(NormalizeEntityId(ban.BodyEntityId).Id)) { toDestroy.Add(id); } } }

    private sealed class StarSystemListScope { public IWorld world; public System.Collections.Generic.Dictionary<long, string> entries;
        /// <summary>
        /// Only Suns that IsCompanionStar rejects become entries. The indexer overwrites, so a
        /// repeated id keeps the last name.
        /// </summary>
        internal void AddStarSystem(EntityId id, ref MetadataComponent metadata, ref CelestialBodyComponent body) { if (body.Type != CelestialType.Sun) { return; } if (IsCompanionStar(world, id)) { return; } entries[id.Id] = metadata.Name.ToString(); } }

    /// <summary>
    /// planets holds planet-class bodies that orbit the star directly. moonsByParent groups moons
    /// under their parent planet's id. Each tuple carries the orbit distance.
    /// </summary>
    private sealed class PlanetHierarchyScope { public long systemId; public System.Collections.Generic.List<(EntityId id, IEntityRef entity, double orbitDistance)> planets; public IWorld world; public System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(EntityId, IEntityRef, double)>> moonsByParent;
        internal void CollectPlanetOrMoon(EntityId id, ref OrbitComponent orbit, ref CelestialBodyComponent body, ref MetadataComponent metadata) { if (body.Type == CelestialType.Sun) { return; }
            // Planet, DwarfPlanet, GasGiant and Superjovian all count as planets, but only when
            // their orbit parent is systemId itself.
            if ((body.Type is CelestialType.Planet or CelestialType.DwarfPlanet or CelestialType.GasGiant or CelestialType.Superjovian) && orbit.Parent.Id == systemId) { planets.Add((id, world.GetEntity(id), orbit.Distance)); return; }
            // A moon is kept only if its parent resolves, has both orbit and body components, is
            // planet-class and orbits systemId directly. Moons of moons, and moons of bodies
            // orbiting a companion star, are dropped. Asteroids and comets match neither branch.
            if (body.Type == CelestialType.Moon) { IEntityRef? parentEntity = world.GetEntity(orbit.Parent); if (parentEntity is not null && parentEntity.Has<OrbitComponent>() && parentEntity.Has<CelestialBodyComponent>() && (parentEntity.Get<CelestialBodyComponent>().Type is CelestialType.Planet or CelestialType.DwarfPlanet or CelestialType.GasGiant or CelestialType.Superjovian) && parentEntity.Get<OrbitComponent>().Parent.Id == systemId) { if (!moonsByParent.ContainsKey(orbit.Parent.Id)) { moonsByParent[orbit.Parent.Id] = new System.Collections.Generic.List<(EntityId, IEntityRef, double)>(); } moonsByParent[orbit.Parent.Id].Add((id, world.GetEntity(id), orbit.Distance)); } }
        } }

    private sealed class RaceListScope { public System.Collections.Generic.List<(long, string, bool)> entries; public EntityId viewerRaceId;
        /// <summary>
        /// The boolean marks the viewer's own race and is true only when the whole EntityId
        /// matches.
        /// </summary>
        internal void AddRace(EntityId id, ref RaceComponent race, ref SpeciesComponent species) { entries.Add((id.Id, race.Name.ToString(), id == viewerRaceId)); } }

    private sealed class BodyRowsScope { public IWorld world; public long starId; public System.Collections.Generic.IReadOnlyDictionary<long, int> visibleDepositsByBody; public EntityId viewerRaceId; public IGameRegistry registry; public SystemViewerSessionState state; public SpeciesComponent selectedSpecies; public SurveyVisibilityIndex surveyVisibility; public System.Collections.Generic.List<BodyRowModel> rows;
        /// <summary>
        /// bodyId is rebuilt from id.Id with 0 as the second argument, and that form is used for
        /// every lookup. A missing deposit count becomes 0. The ban check runs a full pass over
        /// BannedBodyRecordComponent for each body and is skipped when viewerRaceId is Invalid. A
        /// match appends " (B)" to the displayed name.
        /// </summary>
        internal void AddBodyRow(EntityId id, ref MetadataComponent metadata, ref CelestialBodyComponent body) { EntityId bodyId = new(id.Id, 0); long ownerStarId = DetectionSupport.ResolveBodySystemId(world, bodyId); if (ownerStarId != starId) { return; } if (body.Type == CelestialType.Sun) { return; } IEntityRef? entity = world.GetEntity(bodyId); if (entity is null) { return; } visibleDepositsByBody.TryGetValue(bodyId.Id, out int visibleDeposits); string nameWithBans = metadata.Name.ToString(); bool isBanned = false; if (viewerRaceId != EntityId.Invalid) { world.ForEach<BannedBodyRecordComponent>((_, ref ban) => { if (ban.FactionEntityId == viewerRaceId.Id && ban.BodyEntityId == bodyId.Id) { isBanned = true; } }); } if (isBanned) { nameWithBans += " (B)"; } BodyRowModel row = BuildBodyRow(world, registry, entity, bodyId, nameWithBans, body, state, viewerRaceId, selectedSpecies, visibleDeposits, surveyVisibility); rows.Add(row); } }

    private sealed class VisibleDepositCountScope { public IWorld world; public SurveyVisibilityIndex visibilityIndex; public EntityId viewerRaceId; public System.Collections.Generic.Dictionary<long, int> counts;
        /// <summary>
        /// Deposits with an Invalid normalized body are skipped. A hidden deposit counts only once
        /// the viewer race has surveyed its body, and an entity that does not resolve still counts.
        /// For example, two visible deposits and one hidden deposit on an unsurveyed body give a
        /// count of 2.
        /// </summary>
        internal void CountDeposit(EntityId id, ref MineralDepositComponent deposit) { EntityId normalizedBodyId = NormalizeEntityId(deposit.BodyId); if (normalizedBodyId == EntityId.Invalid) { return; } IEntityRef? entity = world.GetEntity(id); if (entity is not null && entity.Has<MineralHiddenComponent>() && !visibilityIndex.HasSurveyedBody(viewerRaceId, normalizedBodyId)) { return; } counts[normalizedBodyId.Id] = counts.TryGetValue(normalizedBodyId.Id, out int existing) ? existing + 1 : 1; } }

    private sealed class GroundCombatScope { public bool active; public EntityId normalizedBodyId;
        /// <summary>
        /// Once active is true it stays true. A match is found by comparing normalized body ids.
        /// </summary>
        internal void CheckGroundCombat(EntityId _, ref GroundCombatState state) { if (!active && NormalizeEntityId(state.SystemBodyEntityId) == normalizedBodyId) { active = true; } } }

    private sealed class AtmosphereGasScope { public IEntityRef entity; public System.Collections.Generic.List<(string Name, double Percentage)> gases;
        /// <summary>
        /// A gas is listed only if it is linked to this entity, is not frozen out and has a
        /// percentage above zero. Its display name comes from GasCatalog by GasId.
        /// </summary>
        internal void CollectGas(EntityId _, ref GasEntry gas, ref AtmosphereBodyLink link) { if (link.BodyEntityId == entity.Id.Id && !gas.FrozenOut && gas.Percentage > 0) { gases.Add((GasCatalog.GetById(gas.GasId).Name, gas.Percentage)); } } }

    /// <summary>
    /// fallbackSystemId stays 0 until a match is found, and after that later fleets and colonies
    /// are ignored.
    /// </summary>
    private sealed class FallbackSystemScope { public long fallbackSystemId; public EntityId viewerRaceId; public IWorld world;
        internal void CheckFleet(EntityId _, ref FleetComponent fleet) { if (fallbackSystemId == 0 && fleet.RaceEntityId == viewerRaceId.Id && fleet.SystemEntityId > 0) { fallbackSystemId = fleet.SystemEntityId; } }
        /// <summary>
        /// If ResolveBodySystemId returns 0, the field stays unset and later entries can still
        /// supply a system.
        /// </summary>
        internal void CheckColony(EntityId colonyId, ref ColonyComponent colony) { if (fallbackSystemId == 0 && colony.OwnerRaceId == viewerRaceId) { fallbackSystemId = DetectionSupport.ResolveBodySystemId(world, colonyId); } } }

    private sealed class CompanionStarScope { public long primarySystemId; public IWorld world; public System.Collections.Generic.HashSet<long> starIds;
        /// <summary>
        /// The primary star itself and non-Sun bodies are skipped. A star with no resolvable orbit
        /// cannot be a companion.
        /// </summary>
        internal void CollectCompanionStar(EntityId id, ref CelestialBodyComponent body) { if (body.Type != CelestialType.Sun || id.Id == primarySystemId) { return; } IEntityRef? idEntity = world.GetEntity(id); if (idEntity is null || !idEntity.Has<OrbitComponent>()) { return; } EntityId parentId = idEntity.Get<OrbitComponent>().Parent;
            // This walks up the orbit parents for at most ten levels. For example, if star C
            // orbits star B and B orbits the primary A, the first step finds B, moves to B's
            // parent A, and the second step adds C. Longer or broken chains are not added.
            for (int depth = 0; depth < 10; depth++) { if (parentId.Id == primarySystemId) { starIds.Add(id.Id); return; } IEntityRef? pEntity = world.GetEntity(parentId); if (pEntity is null || !pEntity.Has<OrbitComponent>()) { return; } parentId = pEntity.Get<OrbitComponent>().Parent; } } }

    private sealed class ChildCountsScope { public IWorld world; public System.Collections.Generic.HashSet<long> systemStarIds; public System.Collections.Generic.Dictionary<long, ChildCounts> result; public SpeciesComponent selectedSpecies;
        /// <summary>
        /// Bodies are grouped by their owning star, and only stars in systemStarIds are counted.
        /// Any Sun is skipped before the lookup. The four planet-class types share one counter, and
        /// types not listed add nothing to the type counts.
        /// </summary>
        internal void CountBody(EntityId id, ref MetadataComponent metadata, ref CelestialBodyComponent body) { if (body.Type == CelestialType.Sun) { return; } EntityId bodyId = new(id.Id, 0); long ownerStarId = DetectionSupport.ResolveBodySystemId(world, bodyId); if (!systemStarIds.Contains(ownerStarId)) { return; } if (!result.ContainsKey(ownerStarId)) { result[ownerStarId] = default; } ChildCounts counts = result[ownerStarId]; switch (body.Type) { case CelestialType.Planet: case CelestialType.DwarfPlanet: case CelestialType.GasGiant: case CelestialType.Superjovian: counts.Planets++; break; case CelestialType.Moon: counts.Moons++; break; case CelestialType.Asteroid: counts.Asteroids++; break; case CelestialType.Comet: counts.Comets++; break; }
            // The habitability check runs for every body that resolves, whatever its type. A cost
            // of 2.0 or less counts as Habitable, and more than 2.0 up to 4.0 counts as
            // NearHabitable, so a cost of 3.1 adds one to NearHabitable. counts is stored back
            // into result only at the end.
            IEntityRef? entity = world.GetEntity(bodyId); if (entity is not null) { double cost = ResolveColonyCost(entity, selectedSpecies, out _); if (cost <= 2.0) { counts.Habitable++; } else if (cost <= 4.0) { counts.NearHabitable++; } } result[ownerStarId] = counts; } }

    private sealed partial class BodyMineralLineCollector { public SystemViewerSessionState state; public System.Collections.Generic.Dictionary<int, string> mineralNames; public System.Collections.Generic.List<(string Label, double CurrentValue, double MaxValue)> lines; }
}
