/*
 * Reports one race's survey progress per star system. After resolving the race and an optional
 * system filter, it builds one tally per system keyed by the primary star's entity id, filled by
 * successive world walks. One walk names systems and counts bodies, one adds geological records,
 * and one counts survey locations before their records. Then come grav survey states, jump points,
 * and finally their explored and charted states. The location and jump point walks first map each
 * entity to its system, so the race's records can be attributed. The tallies are then filtered,
 * sorted by id and returned.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Reports what a race has surveyed, per star system: bodies geologically surveyed out of the
/// system's bodies, survey locations gravitationally surveyed out of the system's locations, whether
/// the system's grav survey is complete, and its jump points explored and charted. With "system"
/// only that system is reported. Read-only.
/// </summary>
public sealed class InspectSurveyVerb : IStageAction
{
    public string Verb => "inspect_survey";

    public JsonElement ParamSchema { get; } = StageJson.Schema("""
    {
      "type": "object",
      "additionalProperties": false,
      "required": ["race"],
      "properties": {
        "race": { "type": "string", "description": "Race name or integer entity id." },
        "system": { "type": "string", "description": "Optional star system: the name or integer entity id of its star." },
        "requestId": { "type": "string" }
      }
    }
    """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        string? raceInput = StageJson.GetString(args, "race");
        if (string.IsNullOrWhiteSpace(raceInput))
        {
            return StageResult.Failure("Missing required argument 'race' (race name or integer entity id).");
        }

        EntityId raceId = InspectNprVerb.ResolveRaceId(ctx, raceInput);
        var raceEntity = raceId == EntityId.Invalid ? null : ctx.World.GetEntity(raceId);
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
        {
            return StageResult.Failure("Could not resolve race '" + raceInput + "'.");
        }

        var world = ctx.World;
        // Survey records identify the race by its entity id as a long faction id.
        long faction = raceId.Id;

        // Null means every system is reported.
        long? onlySystem = null;
        string? systemInput = StageJson.GetString(args, "system");
        if (!string.IsNullOrWhiteSpace(systemInput))
        {
            EntityId systemId = ResolveSystemId(world, systemInput);
            // An unresolvable system fails the whole call rather than returning an empty list.
            if (systemId == EntityId.Invalid)
            {
                return StageResult.Failure("Could not resolve system '" + systemInput + "'.");
            }
            onlySystem = systemId.Id;
        }

        // Each star system is keyed by its primary star's entity id.
        var systems = new Dictionary<long, SystemTally>();
        // Tallies are created on first use, so any walk can add a system. A system reached only
        // through a location or jump point has a null Name and zero bodies.
        SystemTally Tally(long systemId)
        {
            if (!systems.TryGetValue(systemId, out var tally))
                systems[systemId] = tally = new SystemTally();
            return tally;
        }

        world.ForEach((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent metadata) =>
        {
            // Only primary stars name a tally; other stars are neither named nor counted as
            // bodies. A non-star body counts toward the star at the top of its orbit chain, and is
            // dropped when no such star is found.
            if (body.Type == CelestialType.Star && SystemGeneration.Systems.JumpPointGenerationSystem.IsPrimaryStar(world, id))
                Tally(id.Id).Name = metadata.Name.ToString();
            else if (body.Type != CelestialType.Star && ResolveSystemOf(world, id) is long systemId)
                Tally(systemId).Bodies++;
        });

        // The set counts each body once however many records it has. The top-level bodiesSurveyed
        // uses the whole set, including bodies with no resolvable system, so it can exceed the sum
        // of the per-system counts.
        var surveyedBodies = new HashSet<long>();
        world.ForEach((EntityId _, ref SurveyedBodyRecordComponent record) =>
        {
            if (record.FactionEntityId == faction)
                surveyedBodies.Add(record.BodyEntityId);
        });
        foreach (var bodyId in surveyedBodies)
        {
            if (ResolveSystemOf(world, new EntityId(bodyId)) is long systemId)
                Tally(systemId).BodiesSurveyed++;
        }

        var locationSystem = new Dictionary<long, long>();
        world.ForEach((EntityId id, ref SurveyLocationComponent location) =>
        {
            // Every location counts toward its system's total regardless of race. The map lets the
            // record walk below find each location's system.
            locationSystem[id.Id] = location.SystemEntityId;
            Tally(location.SystemEntityId).Locations++;
        });
        world.ForEach((EntityId _, ref SurveyedLocationRecordComponent record) =>
        {
            // Records naming a location that no SurveyLocationComponent holds are ignored; each
            // matching record adds one.
            if (record.FactionEntityId == faction && locationSystem.TryGetValue(record.LocationEntityId, out var systemId))
                Tally(systemId).LocationsSurveyed++;
        });
        world.ForEach((EntityId _, ref GravSurveySystemStateComponent state) =>
        {
            // If several states exist for one system, the last one enumerated sets the flag.
            // Systems without a state keep false.
            if (state.FactionEntityId == faction)
                Tally(state.SystemEntityId).GravSurveyComplete = state.SurveyComplete;
        });

        var jumpPointSystem = new Dictionary<long, long>();
        world.ForEach((EntityId id, ref JumpPointComponent jp) =>
        {
            jumpPointSystem[id.Id] = jp.SystemEntityId;
            Tally(jp.SystemEntityId).JumpPoints++;
        });
        world.ForEach((EntityId _, ref JumpPointSurveyState state) =>
        {
            if (state.FactionEntityId != faction || !jumpPointSystem.TryGetValue(state.JumpPointEntityId, out var systemId))
                return;
            var tally = Tally(systemId);
            // Explored and charted are counted independently, so a point can count as charted
            // without counting as explored.
            if (state.Explored) tally.JumpPointsExplored++;
            if (state.Charted) tally.JumpPointsCharted++;
        });

        // The filter runs after tallying, so every walk covers the whole world. Ordering by star
        // id gives stable output.
        var report = systems
            .Where(pair => onlySystem is null || pair.Key == onlySystem)
            .OrderBy(pair => pair.Key)
            .Select(pair => new
            {
                systemId = pair.Key,
                name = pair.Value.Name,
                bodies = pair.Value.Bodies,
                bodiesSurveyed = pair.Value.BodiesSurveyed,
                surveyLocations = pair.Value.Locations,
                surveyLocationsSurveyed = pair.Value.LocationsSurveyed,
                gravSurveyComplete = pair.Value.GravSurveyComplete,
                jumpPoints = pair.Value.JumpPoints,
                jumpPointsExplored = pair.Value.JumpPointsExplored,
                jumpPointsCharted = pair.Value.JumpPointsCharted,
            })
            .ToList();

        return StageResult.Success(
            touchedRefs: new[] { new StageEntityRef(raceId, "race") },
            data: new
            {
                raceId = raceId.Id,
                raceName = raceEntity.Get<RaceComponent>().Name.ToString(),
                bodiesSurveyed = surveyedBodies.Count,
                systems = report,
            });
    }

    /// <summary>
    /// A star's entity id, or the star whose name matches (ignoring case).
    /// </summary>
    private static EntityId ResolveSystemId(IWorld world, string input)
    {
        // A number is accepted only when it names a star entity. Any other number falls through to
        // the name search.
        if (long.TryParse(input, out long id) && world.GetEntity(new EntityId(id)) is IEntityRef entity &&
            entity.Has<CelestialBodyComponent>() && entity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
        {
            return entity.Id;
        }

        var found = EntityId.Invalid;
        var name = input.Trim();
        // The first star in enumeration order whose trimmed name matches wins. The match is not
        // limited to primary stars.
        world.ForEach((EntityId starId, ref CelestialBodyComponent body, ref MetadataComponent metadata) =>
        {
            if (found == EntityId.Invalid && body.Type == CelestialType.Star &&
                string.Equals(metadata.Name.ToString().Trim(), name, StringComparison.OrdinalIgnoreCase))
                found = starId;
        });
        return found;
    }

    /// <summary>
    /// The star at the top of the body's orbit chain; null when the chain ends elsewhere or runs
    /// deeper than eight links.
    /// </summary>
    private static long? ResolveSystemOf(IWorld world, EntityId bodyId)
    {
        var current = world.GetEntity(bodyId);
        // The loop climbs parents until a primary star is found, an entity has no OrbitComponent,
        // or eight steps pass. For example, moon → planet → star returns the star on the second
        // step.
        for (int depth = 0; depth < 8 && current is not null && current.Has<OrbitComponent>(); depth++)
        {
            var parent = world.GetEntity(current.Get<OrbitComponent>().Parent);
            if (parent is null)
                return null;
            // A parent that is a non-primary star is climbed past, so a body of a companion star
            // resolves to the primary star when the companion orbits it.
            if (parent.Has<CelestialBodyComponent>() && parent.Get<CelestialBodyComponent>().Type == CelestialType.Star &&
                SystemGeneration.Systems.JumpPointGenerationSystem.IsPrimaryStar(world, parent.Id))
                return parent.Id.Id;
            current = parent;
        }

        return null;
    }

    /// <summary>
    /// A class rather than a struct, so the reference Tally returns is shared with the dictionary
    /// and increments on it persist.
    /// </summary>
    private sealed class SystemTally
    {
        public string? Name;
        public int Bodies;
        public int BodiesSurveyed;
        public int Locations;
        public int LocationsSurveyed;
        public bool GravSurveyComplete;
        public int JumpPoints;
        public int JumpPointsExplored;
        public int JumpPointsCharted;
    }
}
