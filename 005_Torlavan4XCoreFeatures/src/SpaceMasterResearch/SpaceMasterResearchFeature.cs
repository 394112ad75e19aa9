/*
 * Gives hosts commands that change research state directly: finish one research project at once,
 * unlock every technology, or remove all completed-technology and research-project entities. A UI
 * command stores the project id typed on each connection in a shared static map. The UI complete
 * command takes an id from its payload, or falls back to that stored id, and then runs the console
 * command. Finishing a project fills its progress, promotes the scientist's next queued project if
 * this one was active, and records the technology. It then frees component designs waiting on the
 * project, destroys the entity, broadcasts the change and refreshes views. Commands return an
 * error until OnEnable has stored the world.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.SpaceMaster;

namespace Torlavan4X.Core.Features.SpaceMasterResearch;

[Feature("torlavan4x.core.spacemaster.research")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterResearchFeature : IFeature
{
    /// <summary>
    /// Static, so every instance of the feature shares it. It is keyed by connection id with
    /// ordinal comparison and emptied in OnDisable.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ResearchUiState> UiStateByConnection = new(StringComparer.Ordinal);

    private IWorld? _world;
    private INetworkService? _network;

    public void OnEnable(IFeatureContext context)
    {
        _world = context.World;
        _network = context.Network;
    }

    public void OnDisable()
    {
        _world = null;
        _network = null;
        UiStateByConnection.Clear();
    }

    // ---- UI: track selected project per connection ----

    [ModCommand("core.sm_research_project_changed", requiredRole: PlayerRole.Host)]
    private void OnResearchProjectChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        string val = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;

        // The first change from a connection creates its state. A payload with no readable value
        // stores an empty string, and a later complete request from that connection without its
        // own id is then ignored.
        UiStateByConnection.GetOrAdd(ctx.ConnectionId, _ => new ResearchUiState()).ProjectEntityId = val.Trim();
    }

    // ---- UI: complete research by entity ID from payload ----

    [ModCommand("core.complete_research", requiredRole: PlayerRole.Host)]
    private void CompleteResearchFromUi(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // The payload's own entity id or text comes first. The value stored for this connection is
        // used only when the payload yields neither.
        string entityIdStr = ResolveProjectEntityId(ctx.ConnectionId, payload);
        if (string.IsNullOrWhiteSpace(entityIdStr))
        {
            ctx.Logger.Log("SpaceMasterResearch", LogLevel.Warn, "Ignored UI complete-research request without a project entity id.");
            return;
        }

        // The resolved id becomes the single argument, so UI requests go through the same checks
        // and effects as the console command.
        CompleteResearch(ConsoleCommandContext.FromUiCommand(ctx), new[] { entityIdStr });
    }

    // ---- Console command: split into per-project execution ----

    [ConsoleCommand(
        name: "core.complete_research",
        description: "Instantly completes a research project",
        usage: "core.complete_research <projectEntityId>",
        requiredRole: PlayerRole.Host)]
    public string CompleteResearch(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // The checks run in order: space-master mode, world present, an argument given, the id
        // parses, then the entity exists with a project component. The first failure decides the
        // error text.
        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out string errorResponse))
        {
            return errorResponse;
        }

        if (_world is null)
        {
            return "Error: World not available.";
        }

        if (args.Count < 1)
        {
            return "Error: Usage: core.complete_research <projectEntityId>";
        }

        if (!SpaceMasterCommandSupport.TryParseEntityId(args[0], out EntityId rawTargetEntity))
        {
            return "Error: projectEntityId must be a valid entity ID in format 'id,generation' or a bare entity ID.";
        }

        // This normalized id is the one used for the lookup, for excluding the project from the
        // queue search, for matching linked designs and for the destroy call.
        EntityId targetEntity = SpaceMasterCommandSupport.NormalizeEntityId(rawTargetEntity);
        IEntityRef? project = _world.GetEntity(targetEntity);
        if (project is null || !project.Has<ResearchProjectAssignment>())
        {
            return $"Error: Research project {targetEntity} was not found.";
        }

        ref ResearchProjectAssignment projectAssignment = ref project.Get<ResearchProjectAssignment>();
        // A project with a cost of 0 or less counts as already complete. So does one whose
        // progress has reached its cost, for example 100 of 100.
        if (projectAssignment.TotalCostRP <= 0
            || projectAssignment.ProgressRP >= projectAssignment.TotalCostRP)
        {
            return $"Error: Research project {targetEntity} is already complete.";
        }

        // At this point progress is below the cost, so this sets progress to the full cost. For
        // example, 40 of 100 becomes 100 of 100.
        projectAssignment.ProgressRP = Math.Max(projectAssignment.ProgressRP, projectAssignment.TotalCostRP);
        projectAssignment.ProgressRPFraction = 0.0;
        projectAssignment.RPRemaining = 0;
        projectAssignment.CompletionDate = default;

        // Later steps read from this local copy rather than through the ref, because the ref
        // points into the entity destroyed below.
        ResearchProjectAssignment completedProject = projectAssignment;
        EntityId promotedProjectId = EntityId.Invalid;

        // Only an active project hands its scientist to a successor. Finishing a project that is
        // still queued leaves the other queue entries unchanged.
        if (completedProject.IsActive)
        {
            promotedProjectId = FindNextDeferredProject(_world, completedProject.AssignedScientist, targetEntity);
            ActivateDeferredProject(_world, promotedProjectId);
        }

        // The technology is recorded under the project's race and game ids.
        TechnologyUnlockState.RecordCompletedTechnology(
            _world,
            completedProject.TechnologyId.ToString(),
            completedProject.RaceId,
            completedProject.GameId);

        // This runs before the destroy, while the completed project's id is still at hand for
        // matching against linked designs.
        TransitionLinkedComponentDesigns(_world, targetEntity);

        _world.DestroyEntity(targetEntity);

        // The destroyed project is always listed. The promoted project is added only when one was
        // found.
        List<EntityId> affectedEntities = new() { targetEntity };
        if (promotedProjectId != EntityId.Invalid)
        {
            affectedEntities.Add(promotedProjectId);
        }

        SpaceMasterCommandSupport.BroadcastMutation(_network, ctx, "spacemaster.complete_research", affectedEntities);
        // The number of refreshed views is added to the reply only when it is above zero.
        int refreshedViewCount = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);

        ctx.Logger.Info("SpaceMasterResearch", $"Completed research project {targetEntity} for player {ctx.PlayerId}.");

        string response = $"Research project {targetEntity} completed instantly.";
        if (promotedProjectId != EntityId.Invalid)
        {
            response += $" Activated queued project {promotedProjectId}.";
        }

        if (refreshedViewCount > 0)
        {
            response += $" Refreshed {refreshedViewCount} active view(s).";
        }

        return response;
    }

    // ---- Dev commands ----

    [ConsoleCommand(
        name: "dev.unlock_all_tech",
        description: "Instantly unlocks all technologies",
        usage: "dev.unlock_all_tech",
        requiredRole: PlayerRole.Host)]
    public string UnlockAllTech(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world is null)
        {
            return "Error: World not available.";
        }

        var registry = ctx.Services.GetService(typeof(IGameRegistry)) as IGameRegistry;
        if (registry is null)
        {
            return "Error: Game registry not available.";
        }

        // Every technology handle known to the registry is considered. Handles that are already
        // unlocked, or whose tech id is empty, are skipped.
        int[] allTechHandles = TechnologyRegistry.GetAllTechHandles(registry);
        
        // Get currently unlocked techs to avoid duplicates
        var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(_world, registry);
        
        int newlyUnlocked = 0;
        foreach (int handle in allTechHandles)
        {
            if (!unlocked.Contains(handle))
            {
                string techId = TechnologyRegistry.GetTechId(registry, handle);
                if (!string.IsNullOrEmpty(techId))
                {
                    // This overload is called without race or game ids. The count includes only
                    // technologies actually recorded.
                    TechnologyUnlockState.RecordCompletedTechnology(_world, techId);
                    newlyUnlocked++;
                }
            }
        }

        int refreshedViewCount = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterResearch", $"Unlocked all technologies: {newlyUnlocked} new techs unlocked by player {ctx.PlayerId}.");
        return $"Unlocked {newlyUnlocked} technologies. Refreshed {refreshedViewCount} view(s).";
    }

    [ConsoleCommand(
        name: "dev.lock_all_tech",
        description: "Resets all technologies to unresearched",
        usage: "dev.lock_all_tech",
        requiredRole: PlayerRole.Host)]
    public string LockAllTech(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world is null)
        {
            return "Error: World not available.";
        }

        // Collect all CompletedTechnologyComponent entities
        var completedEntities = new List<EntityId>();
        // Ids are gathered into lists first and destroyed afterwards, so no entity is removed
        // while ForEach is still walking the component set.
        _world.ForEach<CompletedTechnologyComponent>((EntityId eid, ref CompletedTechnologyComponent _) =>
        {
            completedEntities.Add(eid);
        });

        // Collect all ResearchProjectAssignment entities
        var projectEntities = new List<EntityId>();
        _world.ForEach<ResearchProjectAssignment>((EntityId eid, ref ResearchProjectAssignment _) =>
        {
            projectEntities.Add(eid);
        });

        foreach (var eid in completedEntities)
        {
            _world.DestroyEntity(eid);
        }

        // Research projects are removed as well as completed technologies, so no unfinished
        // project stays behind for a technology that is no longer unlocked.
        foreach (var eid in projectEntities)
        {
            _world.DestroyEntity(eid);
        }

        int refreshedViewCount = SpaceMasterCommandSupport.RefreshAllViews(ctx.Services);
        ctx.Logger.Info("SpaceMasterResearch", $"Locked all technologies: removed {completedEntities.Count} completed techs, {projectEntities.Count} research projects, by player {ctx.PlayerId}.");
        return $"Locked all technologies. Removed {completedEntities.Count} completed techs and {projectEntities.Count} research projects. Refreshed {refreshedViewCount} view(s).";
    }

    // ---- Helpers ----

    private static EntityId FindNextDeferredProject(IWorld world, EntityId scientistId, EntityId completedProjectId)
    {
        // A project with no assigned scientist has no queue to promote from.
        if (scientistId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        EntityId nextProjectId = EntityId.Invalid;
        // The lowest positive queue index wins. With queued indices 3, 1 and 2, the project at 1
        // is chosen. On a tie, the first one visited is kept.
        int bestQueueIndex = int.MaxValue;

        world.ForEach<ResearchProjectAssignment>((EntityId projectId, ref ResearchProjectAssignment project) =>
        {
            // Ids are normalized so they compare equal to the already normalized id of the
            // completed project.
            EntityId normalizedId = SpaceMasterCommandSupport.NormalizeEntityId(projectId);
            if (normalizedId == completedProjectId)
            {
                return;
            }

            // Only inactive projects belonging to the same scientist are candidates.
            if (project.IsActive || project.AssignedScientist != scientistId)
            {
                return;
            }

            // Queue index 0 or below is not treated as a queue slot. ActivateDeferredProject sets
            // 0 on the project it activates.
            if (project.QueueIndex <= 0)
            {
                return;
            }

            if (project.QueueIndex < bestQueueIndex)
            {
                bestQueueIndex = project.QueueIndex;
                nextProjectId = normalizedId;
            }
        });

        return nextProjectId;
    }

    private static void ActivateDeferredProject(IWorld world, EntityId projectId)
    {
        if (projectId == EntityId.Invalid)
        {
            return;
        }

        // The id is looked up again, and the method does nothing if the entity or its component is
        // gone.
        IEntityRef? project = world.GetEntity(projectId);
        if (project is null || !project.Has<ResearchProjectAssignment>())
        {
            return;
        }

        ref ResearchProjectAssignment assignment = ref project.Get<ResearchProjectAssignment>();
        assignment.IsActive = true;
        assignment.QueueIndex = 0;
    }

    private static void TransitionLinkedComponentDesigns(IWorld world, EntityId completedProjectId)
    {
        // Designs are matched on the numeric Id only, not on its generation.
        long completedProjectEntityId = completedProjectId.Id;
        world.ForEach<ComponentDesignStatus>((EntityId _, ref ComponentDesignStatus status) =>
        {
            if (status.State != DesignState.WaitingForResearch)
            {
                return;
            }

            if (status.LinkedResearchProjectEntityId != completedProjectEntityId)
            {
                return;
            }

            status.State = DesignState.Available;
            // Clearing the link to 0 makes the design available and stops it from matching any
            // later project.
            status.LinkedResearchProjectEntityId = 0;
        });
    }

    private static string ResolveProjectEntityId(string connectionId, object? payload)
    {
        if (payload is not null)
        {
            EntityId? payloadEntityId = UiPayloadParser.TryParseEntityId(payload);
            if (payloadEntityId.HasValue && payloadEntityId.Value != EntityId.Invalid)
            {
                // The id is formatted as "id,generation", which the console command's parser
                // accepts.
                return $"{payloadEntityId.Value.Id},{payloadEntityId.Value.Generation}";
            }

            string payloadText = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(payloadText))
            {
                return payloadText.Trim();
            }
        }

        if (!UiStateByConnection.TryGetValue(connectionId, out ResearchUiState? state))
        {
            return string.Empty;
        }

        return state.ProjectEntityId;
    }

    /// <summary>
    /// Holds the last project id text entered on one connection, trimmed, and empty until one is
    /// set.
    /// </summary>
    private sealed class ResearchUiState
    {
        public string ProjectEntityId { get; set; } = string.Empty;
    }
}
