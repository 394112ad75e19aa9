/*
 * Validates a research.set request step by step and stops at the first failure: tech argument,
 * race, race ownership, technology lookup, colony, colony ownership, and whether the tech is
 * already unlocked. Only after every check passes does it create a project entity, so a rejected
 * call leaves the world unchanged. The owned-race set from ExternalCommandOwnership serves two
 * purposes: it picks the default race and it gates access. The lab count is taken from the
 * colony's industry and research components, capped by available labs, and then stored with the
 * cost on a new ResearchProjectAssignment.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>research.set</c>: enqueue a technology research project for a race by
/// creating a <see cref="ResearchProjectAssignment"/>.
/// Resolves the technology via the tech registry and seeds LabCount/RP from
/// the colony's recorded labs and tech cost (with a fallback cost).
/// Owner-scoped; defaults to the player's first owned race and homeworld
/// colony. Returns the project id.
/// </summary>
public sealed class ExternalResearchSetVerb : IStageAction
{
    public string Verb => "research.set";
    /// <summary>
    /// Only tech is required, and additionalProperties is true, so injected fields such as playerId
    /// and requestId pass validation.
    /// </summary>
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": true,
          "required": ["tech"],
          "properties": {
            "tech": { "type": "string", "description": "Technology id or name." },
            "race": { "type": "string", "description": "Race name or integer id (defaults to the player's first owned race)." },
            "colony": { "type": "string", "description": "Colony name/id where research is conducted (defaults to the race homeworld)." },
            "pause": { "type": "boolean", "description": "Create paused instead of active (default false)." },
            "playerId": { "type": "string" },
            "requestId": { "type": "string" }
          }
        }
        """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var techInput = StageJson.GetString(args, "tech");
        if (string.IsNullOrWhiteSpace(techInput))
            return StageResult.Failure("Missing required argument 'tech' (technology id or name).");

        // Holds raw race ids (longs) and is compared against raceId.Id below.
        var owned = ExternalCommandOwnership.ResolveCommandRaceIds(ctx.World);

        var raceInput = StageJson.GetString(args, "race");
        EntityId raceId;
        if (!string.IsNullOrWhiteSpace(raceInput))
        {
            // An explicitly named race still has to pass the ownership check further down.
            raceId = ResolveRaceId(ctx, raceInput);
            if (raceId == EntityId.Invalid)
                return StageResult.Failure($"Could not resolve race '{raceInput}'.");
        }
        else
        {
            raceId = FirstOwnedRace(ctx.World, owned);
            if (raceId == EntityId.Invalid)
                return StageResult.Failure("No owned race: provide 'race' or ensure the player owns one.");
        }

        // This applies to both explicit and defaulted races; a defaulted race always passes
        // because it was picked from the same set.
        if (!owned.Contains(raceId.Id))
            return StageResult.Failure("forbidden: race is not owned by the bound player.");

        // techId is null when nothing matches or when the registry lookup throws.
        var (techId, techName, totalCost) = ResolveTech(ctx.Registry, techInput);
        if (techId is null)
            return StageResult.Failure($"Unknown technology '{techInput}'.");
        // The fallback applies to any non-positive registry cost; a tech whose develop cost is 0
        // gets TotalCostRP and RPRemaining of 3600.
        var cost = totalCost > 0 ? totalCost : 3600; // fallback cost

        var colonyInput = StageJson.GetString(args, "colony");
        // A given colony is resolved by id or name; otherwise the race's homeworld is used.
        var colonyId = !string.IsNullOrWhiteSpace(colonyInput)
            ? ResolveColony(ctx, colonyInput)
            : FindHomeworld(ctx.World, raceId);
        if (colonyId == EntityId.Invalid)
            return StageResult.Failure("No colony/homeworld for research (provide 'colony').");
        var ownedColony = ctx.World.GetEntity(colonyId);
        if (ownedColony is null || !ownedColony.Has<ColonyComponent>() || ownedColony.Get<ColonyComponent>().OwnerRaceId != raceId)
            return StageResult.Failure("forbidden: colony is not owned by the race.");

        // A negative handle skips the already-researched check, so the project is created anyway.
        var techHandle = TechnologyRegistry.GetTechHandle(ctx.Registry, techId);
        var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(
            ctx.World, ctx.Registry, (int)raceId.Id, gameId: 0);
        if (techHandle >= 0 && unlocked.Contains(techHandle))
            return StageResult.Failure($"'{techName}' is already researched by this race.");

        // Lab count worked example: capacity ResearchLabCount 8 with AvailableLabs 5 gives 5.
        // Capacity 0, LabCount 4 and AvailableLabs 0 gives 4, because a non-positive AvailableLabs
        // imposes no cap.
        var labCount = 0;
        var colonyEntity = ctx.World.GetEntity(colonyId);
        if (colonyEntity is not null && colonyEntity.Has<ColonyIndustryCapacityComponent>())
            labCount = Math.Max(0, colonyEntity.Get<ColonyIndustryCapacityComponent>().ResearchLabCount);
        // The research component's LabCount is used only when the capacity component is absent or
        // reports zero; it is not clamped at zero.
        if (labCount == 0 && colonyEntity is not null && colonyEntity.Has<ColonyResearchComponent>())
            labCount = colonyEntity.Get<ColonyResearchComponent>().LabCount;
        if (colonyEntity is not null && colonyEntity.Has<ColonyResearchComponent>())
        {
            var avail = colonyEntity.Get<ColonyResearchComponent>().AvailableLabs;
            if (avail > 0 && labCount > avail) labCount = avail;
        }

        // Only a JSON literal true pauses the project; a missing value, false, or the string
        // "true" all create an active project.
        bool paused = args.TryGetProperty("pause", out var p) && p.ValueKind == JsonValueKind.True;

        var projectEntity = ctx.World.CreateEntity();
        // IsActive and IsPaused are always opposites, QueueIndex is 1 when paused and 0 when
        // active, and RPRemaining starts equal to TotalCostRP with no progress.
        projectEntity.Set(new ResearchProjectAssignment
        {
            TechnologyId = (FixedString128)techId,
            ColonyId = colonyId,
            RaceId = (int)raceId.Id,
            LabCount = labCount,
            TotalCostRP = cost,
            ProgressRP = 0,
            ProgressRPFraction = 0.0,
            IsActive = !paused,
            IsPaused = paused,
            AssignNew = false,
            QueueIndex = paused ? 1 : 0,
            AnnualRP = 0,
            RPRemaining = cost
        });

        ctx.Logger?.Info("Stagecraft",
            $"research.set: race {raceId.Id} → '{techName}' (cost {cost}) at colony {colonyId.Id}{(paused ? " [paused]" : "")}.");

        // The new project is reported as created and the race as touched; data echoes the resolved
        // values, including the clamped labCount and the effective cost.
        return StageResult.Success(createdRefs: new[]
        {
            new StageEntityRef(projectEntity.Id, "research_project")
        }, touchedRefs: new[]
        {
            new StageEntityRef(raceId, "race")
        }, data: new
        {
            raceId = raceId.Id,
            tech = techId,
            techName,
            totalCost = cost,
            colonyId = colonyId.Id,
            labCount,
            paused,
            projectId = projectEntity.Id.Id
        });
    }

    /// <summary>
    /// Numeric input counts as an id only when some entity with that id exists; otherwise it is
    /// passed as a name to the lookup, and any exception from the lookup yields Invalid.
    /// </summary>
    private static EntityId ResolveRaceId(StageContext ctx, string input)
    {
        if (int.TryParse(input, out var rawId) && ctx.World.GetEntity(new EntityId(rawId)) is not null)
            return new EntityId(rawId);
        try { return ctx.Lookup.GetRaceByName(input); }
        catch { return EntityId.Invalid; }
    }

    /// <summary>
    /// First means first in ForEach iteration order. The callback cannot stop the iteration, so
    /// once a match is found the remaining calls return early. Returns Invalid when no
    /// RaceComponent entity is owned.
    /// </summary>
    private static EntityId FirstOwnedRace(IWorld world, System.Collections.Generic.ISet<long> owned)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach<RaceComponent>((id, ref _race) =>
        {
            if (found != EntityId.Invalid) return;
            if (owned.Contains(id.Id)) found = id;
        });
        return found;
    }

    /// <summary>
    /// Uses the same id-then-name pattern as ResolveRaceId, with colony lookup by name.
    /// </summary>
    private static EntityId ResolveColony(StageContext ctx, string input)
    {
        if (int.TryParse(input, out var rawId) && ctx.World.GetEntity(new EntityId(rawId)) is not null)
            return new EntityId(rawId);
        try { return ctx.Lookup.GetColonyByName(input); }
        catch { return EntityId.Invalid; }
    }

    /// <summary>
    /// Returns the first entity carrying both HomeworldTag and ColonyComponent whose owner is the
    /// race, or Invalid when there is none.
    /// </summary>
    private static EntityId FindHomeworld(IWorld world, EntityId raceId)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach<HomeworldTag, ColonyComponent>((id, ref _t, ref col) =>
        {
            if (found != EntityId.Invalid) return;
            if (col.OwnerRaceId == raceId) found = id;
        });
        return found;
    }

    /// <summary>
    /// Tries a direct id lookup first. Failing that, it scans every handle and takes the first name
    /// that either equals the input case-insensitively or, for input of 3 or more characters,
    /// contains it. The first match in handle order wins even if an exact name appears later: for
    /// example, "las" could select the first name containing "las". Any exception yields a null id.
    /// </summary>
    private static (string? Id, string Name, int Cost) ResolveTech(IGameRegistry registry, string input)
    {
        try
        {
            var handle = TechnologyRegistry.GetTechHandle(registry, input);
            if (handle < 0)
            {
                var all = TechnologyRegistry.GetAllTechHandles(registry);
                foreach (var h in all)
                {
                    var name = TechnologyRegistry.GetTechName(registry, h);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (string.Equals(name, input, StringComparison.OrdinalIgnoreCase)
                        || (input.Length >= 3 && name.Contains(input, StringComparison.OrdinalIgnoreCase)))
                    {
                        handle = h;
                        break;
                    }
                }
            }
            if (handle < 0)
                return (null, string.Empty, 0);
            // The display name falls back to the raw input when the registry has no name for the
            // handle.
            return (TechnologyRegistry.GetTechId(registry, handle),
                    TechnologyRegistry.GetTechName(registry, handle) ?? input,
                    TechnologyRegistry.GetTechDevelopCost(registry, handle));
        }
        catch
        {
            return (null, string.Empty, 0);
        }
    }
}
