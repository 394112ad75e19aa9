/*
 * Reports one race's research state. The race argument is resolved by name or id through
 * InspectNprVerb.ResolveRaceId and must lead to an entity with a RaceComponent. Three world walks
 * then collect completed technologies, the race's research projects and the lab totals of its
 * colonies. Two optional components on the race entity add banked points and the bonus pool, and
 * everything goes into one success payload.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Reports a race's research so a scenario author can prove research moved: its completed
/// technologies, its projects with their progress, the labs of its colonies, the research points
/// it has banked and what remains of its bonus pool. Read-only.
/// </summary>
public sealed class InspectResearchVerb : IStageAction
{
    public string Verb => "inspect_research";

    public JsonElement ParamSchema { get; } = StageJson.Schema("""
    {
      "type": "object",
      "additionalProperties": false,
      "required": ["race"],
      "properties": {
        "race": { "type": "string", "description": "Race name or integer entity id." },
        "requestId": { "type": "string" }
      }
    }
    """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        string? raceInput = StageJson.GetString(args, "race");
        // Whitespace-only input counts as missing, so the call fails before any lookup.
        if (string.IsNullOrWhiteSpace(raceInput))
        {
            return StageResult.Failure("Missing required argument 'race' (race name or integer entity id).");
        }

        EntityId raceId = InspectNprVerb.ResolveRaceId(ctx, raceInput);
        // An Invalid id yields null without a world lookup. Rejecting entities without
        // RaceComponent is what makes the later Get<RaceComponent> for the name safe to call.
        var raceEntity = raceId == EntityId.Invalid ? null : ctx.World.GetEntity(raceId);
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
        {
            return StageResult.Failure("Could not resolve race '" + raceInput + "'.");
        }

        var world = ctx.World;
        // The research components store race ids as ints, so every filter below compares against
        // this form.
        int raceIdInt = (int)raceId.Id;

        var completed = new List<string>();
        world.ForEach((EntityId _, ref CompletedTechnologyComponent tech) =>
        {
            // Race 0 is the wildcard that every race counts as its own (TechnologyUnlockState).
            if (tech.RaceId == raceIdInt || tech.RaceId == 0)
                completed.Add(tech.TechnologyId.ToString());
        });
        // Ordinal sorting makes the list independent of entity enumeration order, so two reports
        // of the same state come out identical.
        completed.Sort(StringComparer.Ordinal);

        var projects = new List<object>();
        world.ForEach((EntityId id, ref ResearchProjectAssignment project) =>
        {
            // No race-0 wildcard applies here; only the race's own projects are listed, in
            // enumeration order, with queueIndex carrying queue position.
            if (project.RaceId != raceIdInt)
                return;

            projects.Add(new
            {
                entityId = id.Id,
                technologyId = project.TechnologyId.ToString(),
                field = project.Field.ToString(),
                progressRP = project.ProgressRP,
                totalCostRP = project.TotalCostRP,
                annualRP = project.AnnualRP,
                labs = project.LabCount,
                colonyId = project.ColonyId.Id,
                scientistId = project.AssignedScientist.Id,
                isActive = project.IsActive,
                isPaused = project.IsPaused,
                queueIndex = project.QueueIndex,
            });
        });

        int labs = 0;
        int availableLabs = 0;
        // Only entities holding both components are visited, so a colony without
        // ColonyResearchComponent adds nothing. For example, owned colonies with 3 and 5 labs give
        // labs = 8.
        world.ForEach((EntityId _, ref ColonyComponent colony, ref ColonyResearchComponent research) =>
        {
            if (colony.OwnerRaceId.Id != raceIdInt)
                return;
            labs += research.LabCount;
            availableLabs += research.AvailableLabs;
        });

        // A missing accumulator or bonus pool reads as 0.0, so a race that has never researched
        // still reports instead of failing.
        double accumulatedRP = raceEntity.Has<RaceResearchAccumulator>() ? raceEntity.Get<RaceResearchAccumulator>().AccumulatedRP : 0.0;
        double bonusPoolRemaining = raceEntity.Has<ResearchBonusPool>() ? raceEntity.Get<ResearchBonusPool>().Remaining : 0.0;

        return StageResult.Success(
            touchedRefs: new[] { new StageEntityRef(raceId, "race") },
            data: new
            {
                raceId = raceId.Id,
                raceName = raceEntity.Get<RaceComponent>().Name.ToString(),
                completedCount = completed.Count,
                completed,
                projects,
                labs,
                availableLabs,
                accumulatedRP,
                bonusPoolRemaining,
            });
    }
}
