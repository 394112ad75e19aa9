/*
 * Wires the research feature into the mod framework and turns client UI commands into research
 * actions. On enable it creates the static research UI controller, then registers six research
 * component types under string keys and six research systems, two of which receive the registry
 * and one the event stream. Many commands have two names, a dotted "core.research." form and an
 * underscore form whose handler only forwards to the dotted one. Selection, filter and modal
 * commands go through MutateState, which edits the player's ColonyManagementUiStateComponent in
 * place and then refreshes the sender's session. Queue and project actions go to the workflow and
 * factory classes, and one GameMaster-only command triggers instant research.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Systems;

namespace Torlavan4X.Core.Features.Research;

/// <summary>
/// Core research feature — registers research components and systems and
/// handles the research UI commands.
/// </summary>
[Feature("torlavan4x.core.research")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ResearchFeature : IFeature
{
    /// <summary>
    /// Set in OnEnable and cleared in OnDisable, so it is null before the feature is enabled and
    /// after it is disabled. Code in this assembly that reads it must handle null.
    /// </summary>
    internal static ResearchUiController? Ui { get; private set; }

    /// <summary>
    /// Creates the UI controller, then registers components and systems. Each call creates new
    /// system instances, so registering twice would give duplicates.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        Ui = new ResearchUiController();
        // Each component type is paired with its own string key. The six keys all differ and all
        // use the torlavan4x.core prefix.
        context.RegisterComponent<Components.ColonyResearchComponent>("torlavan4x.core.colony_research");
        context.RegisterComponent<Components.CompletedTechnologyComponent>("torlavan4x.core.completed_technology");
        context.RegisterComponent<Components.ResearchProjectAssignment>("torlavan4x.core.research_project_assignment");
        context.RegisterComponent<Components.ResearchSpecializationComponent>("torlavan4x.core.research_specialization");
        context.RegisterComponent<Components.ResearchQueueComponent>("torlavan4x.core.research_queue");
        context.RegisterComponent<Components.PausedResearchComponent>("torlavan4x.core.paused_research");
        // Only the calculation system (registry) and the queue system (registry and events) take
        // anything from the context. The other four are built with no arguments.
        context.RegisterSystem(new ResearchSystem());
        context.RegisterSystem(new ResearchCalculationSystem(context.Registry));
        context.RegisterSystem(new ResearchProgressSystem());
        context.RegisterSystem(new LabAllocationSystem());
        context.RegisterSystem(new ColonyStartupResearchSeedingSystem());
        context.RegisterSystem(new ResearchQueueSystem(context.Registry, context.Events));
    }

    /// <summary>
    /// Only the static controller is dropped here. Nothing registered in OnEnable is undone by this
    /// method.
    /// </summary>
    public void OnDisable() => Ui = null;

    /// <summary>
    /// Shared path for UI-only commands: find the player entity, apply the mutation to its UI state
    /// component by reference, then refresh the colony management session for the connection that
    /// sent the command.
    /// </summary>
    private static void MutateState(IFeatureContext featureContext, CommandContext ctx, StateMutation mutation)
    {
        var world = featureContext.World;
        // If no entity exists for the id from EnsureEntityId, the handler returns at once. No
        // mutation runs and no refresh is sent.
        var player = world.GetEntity(Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world));
        if (player is null) return;
        // A ref local, so the mutation writes straight into the component the entity holds rather
        // than into a copy. Without ref, changes to a struct component would be lost.
        ref var state = ref player.Get<ColonyManagementUiStateComponent>();
        mutation(world, ref state);
        // Refresh runs only after the mutation, so the client that sent the command sees the
        // updated state. It is targeted by ctx.ConnectionId.
        Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Underscore alias. It passes its arguments unchanged to the dotted handler, so both command
    /// names behave the same.
    /// </summary>
    [ModCommand("core.research_queue_selection_changed", PlayerRole.Client)]
    // ReSharper disable once InconsistentNaming
    private void OnResearchQueueSelectionChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchQueueSelectionChanged(fc, ctx, payload);

    /// <summary>
    /// Queue selection needs the world as well as the payload. The lambda passes both through to
    /// SelectQueueProject.
    /// </summary>
    [ModCommand("core.research.queue_selection_changed", PlayerRole.Client)]
    private void OnResearchQueueSelectionChanged(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (world, ref state) => ResearchUiStateMutations.SelectQueueProject(world, ref state, payload));

    [ModCommand("core.research_merged_selection_changed", PlayerRole.Client)]
    private void OnMergedSelectionChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchMergedSelectionChanged(fc, ctx, payload);

    [ModCommand("core.research.merged_selection_changed", PlayerRole.Client)]
    private void OnResearchMergedSelectionChanged(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (world, ref state) => ResearchUiStateMutations.SelectMergedProject(world, ref state, payload));

    [ModCommand("core.research_available_selection_changed", PlayerRole.Client)]
    private void OnResearchAvailableSelectionChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchAvailableSelectionChanged(fc, ctx, payload);

    /// <summary>
    /// Unlike queue and merged selection, available-project selection ignores the world and uses
    /// only the state and payload.
    /// </summary>
    [ModCommand("core.research.available_selection_changed", PlayerRole.Client)]
    private void OnResearchAvailableSelectionChanged(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SelectAvailableProject(ref state, payload));

    [ModCommand("core.research_category_changed", PlayerRole.Client)]
    private void OnResearchCategoryChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchCategoryChanged(fc, ctx, payload);

    /// <summary>
    /// This lambda captures fc to hand its Registry to SetCategoryFilter. That is why it is not
    /// marked static like some others here.
    /// </summary>
    [ModCommand("core.research.category_changed", PlayerRole.Client)]
    private void OnResearchCategoryChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SetCategoryFilter(fc.Registry, ref state, payload));

    [ModCommand("core.research_matching_scientists_toggled", PlayerRole.Client)]
    private void OnMatchingScientistsToggled_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnMatchingScientistsToggled(fc, ctx, payload);

    [ModCommand("core.research.matching_scientists_toggled", PlayerRole.Client)]
    private void OnMatchingScientistsToggled(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SetMatchingScientistsOnly(ref state, payload));

    [ModCommand("core.research_filter_mode_changed", PlayerRole.Client)]
    private void OnResearchFilterModeChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchFilterModeChanged(fc, ctx, payload);

    [ModCommand("core.research.filter_mode_changed", PlayerRole.Client)]
    private void OnResearchFilterModeChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SetFilterMode(ref state, payload));

    [ModCommand("core.research_assign_facilities_changed", PlayerRole.Client)]
    private void OnAssignFacilitiesChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnAssignFacilitiesChanged(fc, ctx, payload);

    /// <summary>
    /// ClampRequestedLabCount is passed as a method group, so SetAssignedFacilities can bound
    /// whatever count the payload asks for.
    /// </summary>
    [ModCommand("core.research.assign_facilities_changed", PlayerRole.Client)]
    private void OnAssignFacilitiesChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (world, ref state) => ResearchUiStateMutations.SetAssignedFacilities(world, ref state, payload, ResearchLabAssignmentService.ClampRequestedLabCount));

    [ModCommand("core.research_available_scientists_selection_changed", PlayerRole.Client)]
    private void OnAvailableScientistsSelectionChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnAvailableScientistsSelectionChanged(fc, ctx, payload);

    /// <summary>
    /// Picking a scientist receives the same clamp function, so changing the scientist can also
    /// adjust the lab count through it.
    /// </summary>
    [ModCommand("core.research.available_scientists_selection_changed", PlayerRole.Client)]
    private void OnAvailableScientistsSelectionChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (world, ref state) => ResearchUiStateMutations.SelectAvailableScientist(world, ref state, payload, ResearchLabAssignmentService.ClampRequestedLabCount));

    [ModCommand("core.research_view_mode_changed", PlayerRole.Client)]
    private void OnResearchViewModeChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchViewModeChanged(fc, ctx, payload);

    [ModCommand("core.research.view_mode_changed", PlayerRole.Client)]
    private void OnResearchViewModeChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SetViewMode(ref state, payload));

    /// <summary>
    /// Display mode has only the dotted command name; there is no underscore alias for it.
    /// </summary>
    [ModCommand("core.research.display_mode_changed", PlayerRole.Client)]
    private void OnResearchDisplayModeChanged(IFeatureContext fc, CommandContext ctx, object payload)
        => MutateState(fc, ctx, (_, ref state) => ResearchUiStateMutations.SetDisplayMode(ref state, payload));

    [ModCommand("core.research_lab_increment", PlayerRole.Client)]
    // ReSharper disable once InconsistentNaming
    private void OnLabIncrement_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnLabIncrement(fc, ctx, payload);

    /// <summary>
    /// Raises the requested lab count by one, subject to the clamp. The static lambda captures
    /// nothing and reads everything from the world and state.
    /// </summary>
    [ModCommand("core.research.lab_increment", PlayerRole.Client)]
    private void OnLabIncrement(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, static (world, ref state) =>
        {
            // The request is current plus one, for example 3 becomes 4. ClampRequestedLabCount
            // gets the selected scientist id and ResearchFacilitiesAvailable, and its return value
            // is stored as is, so the count may stay unchanged if the clamp rejects 4.
            state.AssignResearchFacilities = ResearchLabAssignmentService.ClampRequestedLabCount(
                world,
                state.SelectedAvailableScientistId,
                state.AssignResearchFacilities + 1,
                state.ResearchFacilitiesAvailable);
        });

    [ModCommand("core.research_lab_decrement", PlayerRole.Client)]
    private void OnLabDecrement_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnLabDecrement(fc, ctx, payload);

    /// <summary>
    /// Decrement uses no clamp call, only a floor of zero: 2 becomes 1, and 0 gives -1, which
    /// Math.Max turns back into 0. There is no upper bound check because the value only goes down.
    /// </summary>
    [ModCommand("core.research.lab_decrement", PlayerRole.Client)]
    private void OnLabDecrement(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, static (_, ref state) => state.AssignResearchFacilities = Math.Max(0, state.AssignResearchFacilities - 1));

    /// <summary>
    /// Four command names end in ResearchQueueWorkflow.ReorderQueue: the two plain reorder names
    /// and both merged-queue names. The merged queue has no separate reorder logic here.
    /// </summary>
    [ModCommand("core.research_reorder_queue", PlayerRole.Client)]
    private void OnReorderQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnResearchQueueReorder(fc, ctx, payload);

    [ModCommand("core.research_reorder_merged_queue", PlayerRole.Client)]
    private void OnReorderMergedQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnResearchQueueReorder(fc, ctx, payload);

    [ModCommand("core.research.reorder_merged_queue", PlayerRole.Client)]
    private void OnResearchQueueReorder_Merged(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnResearchQueueReorder(fc, ctx, payload);

    [ModCommand("core.research.reorder_queue", PlayerRole.Client)]
    private void OnResearchQueueReorder(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchQueueWorkflow.ReorderQueue(fc, ctx, payload);

    /// <summary>
    /// Deferred-queue reordering has its own workflow method, ReorderDeferredQueue, separate from
    /// the queue reorder above.
    /// </summary>
    [ModCommand("core.research_reorder_deferred_queue", PlayerRole.Client)]
    private void OnReorderDeferredQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnResearchReorderDeferredQueue(fc, ctx, payload);

    [ModCommand("core.research.reorder_deferred_queue", PlayerRole.Client)]
    private void OnResearchReorderDeferredQueue(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchQueueWorkflow.ReorderDeferredQueue(fc, ctx, payload);

    [ModCommand("core.research_deferred_selection_changed", PlayerRole.Client)]
    private void OnDeferredSelectionChanged_Underscore(IFeatureContext fc, CommandContext ctx, object payload)
        => OnResearchDeferredSelectionChanged(fc, ctx, payload);

    [ModCommand("core.research.deferred_selection_changed", PlayerRole.Client)]
    private void OnResearchDeferredSelectionChanged(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (world, ref state) => ResearchUiStateMutations.SelectDeferredProject(world, ref state, payload));

    /// <summary>
    /// The payload is accepted but not passed on. RemoveFromQueue gets only the feature and command
    /// contexts.
    /// </summary>
    [ModCommand("core.research.remove_from_queue", PlayerRole.Client)]
    private void OnRemoveFromQueue(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchQueueWorkflow.RemoveFromQueue(fc, ctx);

    [ModCommand("core.research_remove_from_queue", PlayerRole.Client)]
    private void OnRemoveFromQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnRemoveFromQueue(fc, ctx, payload);

    /// <summary>
    /// CancelProject receives the payload here, while PauseProject and AssignNewScientist below get
    /// none.
    /// </summary>
    [ModCommand("core.research.cancel_project", PlayerRole.Client)]
    private void OnCancelProject(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.CancelProject(fc, ctx, payload);

    [ModCommand("core.research.pause_project", PlayerRole.Client)]
    private void OnPauseProject(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.PauseProject(fc, ctx);

    [ModCommand("core.research.assign_new", PlayerRole.Client)]
    private void OnAssignNew(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.AssignNewScientist(fc, ctx);

    [ModCommand("core.research.add_lab", PlayerRole.Client)]
    private void OnAddLab(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.AddLab(fc, ctx, payload);

    [ModCommand("core.research.remove_lab", PlayerRole.Client)]
    private void OnRemoveLab(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.RemoveLab(fc, ctx, payload);

    /// <summary>
    /// Project creation passes no payload to the factory. Only the feature and command contexts go
    /// to CreateProject.
    /// </summary>
    [ModCommand("core.research.create_project", PlayerRole.Client)]
    private void OnCreateProject(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectFactory.CreateProject(fc, ctx);

    [ModCommand("core.research.add_to_queue", PlayerRole.Client)]
    private void OnAddToQueue(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchQueueWorkflow.AddToQueue(fc, ctx);

    [ModCommand("core.research_context_pause", PlayerRole.Client)]
    private void OnContextPause_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextPause(fc, ctx, payload);

    /// <summary>
    /// Context-menu pause in two steps: apply the project named in the payload, then pause.
    /// </summary>
    [ModCommand("core.research.context_pause", PlayerRole.Client)]
    private void OnContextPause(IFeatureContext fc, CommandContext ctx, object payload)
    {
        ResearchProjectWorkflow.ApplyContextMenuProjectSelection(fc, payload);
        // PauseProject takes no payload, so the selection step just above runs first to put the
        // payload's project in place.
        ResearchProjectWorkflow.PauseProject(fc, ctx);
    }

    [ModCommand("core.research_context_assign_new", PlayerRole.Client)]
    private void OnContextAssignNew_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextAssignNew(fc, ctx, payload);

    /// <summary>
    /// Same two-step pattern as context pause: apply the payload's selection, then assign a new
    /// scientist, which receives no payload itself.
    /// </summary>
    [ModCommand("core.research.context_assign_new", PlayerRole.Client)]
    private void OnContextAssignNew(IFeatureContext fc, CommandContext ctx, object payload)
    {
        ResearchProjectWorkflow.ApplyContextMenuProjectSelection(fc, payload);
        ResearchProjectWorkflow.AssignNewScientist(fc, ctx);
    }

    [ModCommand("core.research_context_add_lab", PlayerRole.Client)]
    private void OnContextAddLab_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextAddLab(fc, ctx, payload);

    /// <summary>
    /// Unlike context pause and assign, add and remove lab need no separate selection step. The
    /// payload goes directly to AddLab or RemoveLab.
    /// </summary>
    [ModCommand("core.research.context_add_lab", PlayerRole.Client)]
    private void OnContextAddLab(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.AddLab(fc, ctx, payload);

    [ModCommand("core.research_context_remove_lab", PlayerRole.Client)]
    private void OnContextRemoveLab_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextRemoveLab(fc, ctx, payload);

    [ModCommand("core.research.context_remove_lab", PlayerRole.Client)]
    private void OnContextRemoveLab(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.RemoveLab(fc, ctx, payload);

    [ModCommand("core.research_context_cancel", PlayerRole.Client)]
    private void OnContextCancel_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextCancel(fc, ctx, payload);

    /// <summary>
    /// Context cancel does not cancel anything yet. It records the clicked project and opens the
    /// cancel confirmation modal, and the real cancel happens in OnConfirmCancel.
    /// </summary>
    [ModCommand("core.research.context_cancel", PlayerRole.Client)]
    private void OnContextCancel(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (world, ref state) =>
        {
            // ResolveResearchProjectEntityId is passed in so the mutation can turn the payload
            // into a project entity id before setting the selection.
            ResearchUiStateMutations.ApplyContextMenuProjectSelection(world, ref state, payload, ResearchPayloadReader.ResolveResearchProjectEntityId);
            ResearchUiStateMutations.OpenCancelModal(ref state);
        });

    [ModCommand("core.research_context_remove_from_queue", PlayerRole.Client)]
    private void OnContextRemoveFromQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnContextRemoveFromQueue(fc, ctx, payload);

    [ModCommand("core.research.context_remove_from_queue", PlayerRole.Client)]
    private void OnContextRemoveFromQueue(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, (world, ref state) =>
        {
            // Same pattern as context cancel, but it opens the remove-from-queue confirmation
            // instead. Removal waits for OnConfirmRemoveQueue.
            ResearchUiStateMutations.ApplyContextMenuProjectSelection(world, ref state, payload, ResearchPayloadReader.ResolveResearchProjectEntityId);
            ResearchUiStateMutations.OpenRemoveQueueModal(ref state);
        });

    [ModCommand("core.research_confirm_cancel", PlayerRole.Client)]
    private void OnConfirmCancel_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnConfirmCancel(fc, ctx, payload);

    /// <summary>
    /// Confirms a cancel opened by OnContextCancel. It bypasses MutateState because it must also
    /// run the project workflow.
    /// </summary>
    [ModCommand("core.research.confirm_cancel", PlayerRole.Client)]
    private void OnConfirmCancel(IFeatureContext fc, CommandContext ctx, object payload)
    {
        var world = fc.World;
        // If no player entity is found, nothing happens: the modal stays open and no project is
        // cancelled.
        var player = world.GetEntity(Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world));
        if (player is null) return;

        // Closes the modal by writing through the ref that Get returns, the same in-place update
        // MutateState performs.
        ResearchUiStateMutations.CloseCancelModal(ref player.Get<ColonyManagementUiStateComponent>());
        // Called with a null payload, so CancelProject gets no project from this command. Unlike
        // MutateState, this handler sends no Refresh of its own.
        ResearchProjectWorkflow.CancelProject(fc, ctx, null);
    }

    [ModCommand("core.research_cancel_cancel", PlayerRole.Client)]
    private void OnCancelCancel_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnCancelCancel(fc, ctx, payload);

    /// <summary>
    /// Dismisses the cancel modal only; no project is changed.
    /// </summary>
    [ModCommand("core.research.cancel_cancel", PlayerRole.Client)]
    private void OnCancelCancel(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, static (_, ref state) => ResearchUiStateMutations.CloseCancelModal(ref state));

    [ModCommand("core.research_confirm_remove_queue", PlayerRole.Client)]
    private void OnConfirmRemoveQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnConfirmRemoveQueue(fc, ctx, payload);

    /// <summary>
    /// Confirms a removal opened by OnContextRemoveFromQueue. It closes the modal, removes the
    /// queued project through the same state reference, and then refreshes.
    /// </summary>
    [ModCommand("core.research.confirm_remove_queue", PlayerRole.Client)]
    private void OnConfirmRemoveQueue(IFeatureContext fc, CommandContext ctx, object payload)
    {
        var world = fc.World;
        var player = world.GetEntity(Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world));
        if (player is null) return;

        ref var state = ref player.Get<ColonyManagementUiStateComponent>();
        ResearchUiStateMutations.CloseRemoveQueueModal(ref state);
        // Gets the same ref state whose modal was just closed, so both changes land on one
        // component before the refresh below.
        ResearchQueueWorkflow.RemoveQueuedProject(world, ref state);
        // An explicit refresh is needed here because this handler does not go through MutateState.
        Shared.UI.ColonyManagementSessionCoordinator.Refresh(fc, ctx.ConnectionId);
    }

    [ModCommand("core.research_cancel_remove_queue", PlayerRole.Client)]
    private void OnCancelRemoveQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnCancelRemoveQueue(fc, ctx, payload);

    /// <summary>
    /// Only the modal closes. The queued project stays in the queue.
    /// </summary>
    [ModCommand("core.research.cancel_remove_queue", PlayerRole.Client)]
    private void OnCancelRemoveQueue(IFeatureContext fc, CommandContext ctx, object payload) =>
        MutateState(fc, ctx, static (_, ref state) => ResearchUiStateMutations.CloseRemoveQueueModal(ref state));

    [ModCommand("core.research_tech_create_project", PlayerRole.Client)]
    private void OnTechCreateProject_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnTechCreateProject(fc, ctx, payload);

    /// <summary>
    /// Applies the tech-tree context selection from the payload, then creates a project.
    /// CreateProject takes no payload, so the selection must come first.
    /// </summary>
    [ModCommand("core.research.tech_create_project", PlayerRole.Client)]
    private void OnTechCreateProject(IFeatureContext fc, CommandContext ctx, object payload)
    {
        // ApplyTechContextMenuSelection takes only the world and payload, not the feature or
        // command context.
        ResearchProjectWorkflow.ApplyTechContextMenuSelection(fc.World, payload);
        ResearchProjectFactory.CreateProject(fc, ctx);
    }

    [ModCommand("core.research_tech_add_to_queue", PlayerRole.Client)]
    private void OnTechAddToQueue_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnTechAddToQueue(fc, ctx, payload);

    /// <summary>
    /// Same selection-first order as tech project creation, but the result is an addition to the
    /// queue.
    /// </summary>
    [ModCommand("core.research.tech_add_to_queue", PlayerRole.Client)]
    private void OnTechAddToQueue(IFeatureContext fc, CommandContext ctx, object payload)
    {
        ResearchProjectWorkflow.ApplyTechContextMenuSelection(fc.World, payload);
        ResearchQueueWorkflow.AddToQueue(fc, ctx);
    }

    [ModCommand("core.research_tech_double_click", PlayerRole.Client)]
    private void OnTechDoubleClick_Underscore(IFeatureContext fc, CommandContext ctx, object payload) =>
        OnTechDoubleClick(fc, ctx, payload);

    /// <summary>
    /// Double-click passes the full payload on, so TechDoubleClick decides the outcome from it
    /// alone.
    /// </summary>
    [ModCommand("core.research.tech_double_click", PlayerRole.Client)]
    private void OnTechDoubleClick(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchProjectWorkflow.TechDoubleClick(fc, ctx, payload);

    /// <summary>
    /// This is the only command here registered for PlayerRole.GameMaster instead of
    /// PlayerRole.Client, and it has no underscore alias.
    /// </summary>
    [ModCommand("core.research.sm_instant", PlayerRole.GameMaster)]
    private void OnSmInstantResearch(IFeatureContext fc, CommandContext ctx, object payload) =>
        ResearchInstantResearchService.InstantResearch(fc, ctx, payload);

    /// <summary>
    /// A custom delegate is needed because the state is passed by ref. Generic Action delegates
    /// cannot declare ref parameters, so the lambdas above could not write back through Action.
    /// </summary>
    private delegate void StateMutation(IWorld world, ref ColonyManagementUiStateComponent state);
}
