/*
 * Drives the per-connection lifecycle of the colony management screen. It delegates selection to
 * ColonyManagementSelectionService, layout building to ColonyManagementLayoutBuilder and session
 * bookkeeping to ColonyManagementSessionRegistry. Open and ResendOverlay push a full layout with
 * NavMode.Replace and reset the connection's patch value cache, because the client then holds the
 * whole layout. Refresh instead compares a freshly built layout against that cache and sends only
 * changed values. Every path normalizes the shared UI state through PrepareUiState before
 * building, and Open, ResendOverlay and Refresh return early without touching the registry when
 * the layout comes back null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shared.UI;

internal static class ColonyManagementSessionCoordinator
{
    internal static bool IsOpen(string connectionId)
    {
        return ColonyManagementSessionRegistry.IsOpen(connectionId);
    }

    internal static IReadOnlyList<string> GetOpenConnections()
    {
        return ColonyManagementSessionRegistry.GetOpenConnections();
    }

    internal static void MarkClosed(string connectionId)
    {
        ColonyManagementSessionRegistry.MarkClosed(connectionId);
    }

    /// <summary>
    /// Order matters here. Navigator state is cleared and leaders are seeded before the layout is
    /// built, and the selection is made before PrepareUiState reads it. The session is marked open
    /// only after navigation, so a null layout leaves the connection's registry entry as it was.
    /// </summary>
    internal static void Open(IFeatureContext featureContext, CommandContext ctx)
    {
        StaticScreenNavigator.ClearState(ctx.ConnectionId);

        // Seed initial leaders once so Colony Management leader editors can bind during initial view creation.
        CoreFeature.EnsureInitialLeaderSeedingComplete(featureContext.World, ctx.Logger);

        var uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        ColonyManagementSelectionService.AutoSelectTopmostColonyIfNoneSelected(featureContext.World, ctx.ConnectionId);
        var uiState = PrepareUiState(featureContext.World, uiStateEntityId);
        var layout = ColonyManagementLayoutBuilder.CreateLayoutSnapshot(
            featureContext,
            uiStateEntityId,
            uiState,
            ctx.Logger,
            ctx.ConnectionId);
        if (layout == null)
            return;

        featureContext.Navigation.NavigateTo(
            ctx.ConnectionId,
            "colony_management",
            ViewType.Screen,
            layout,
            NavMode.Replace);
        ColonyManagementSessionRegistry.ClearPatchValueCache(ctx.ConnectionId);
        ColonyManagementSessionRegistry.MarkOpened(ctx.ConnectionId, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Re-sends the whole layout to an already open connection without re-running selection and
    /// without updating the synchronization time. The auto-refresh timer therefore keeps counting
    /// from the last sync.
    /// </summary>
    internal static void ResendOverlay(IFeatureContext featureContext, string connectionId)
    {
        if (!IsOpen(connectionId))
            return;

        var uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = PrepareUiState(featureContext.World, uiStateEntityId);
        var layout = ColonyManagementLayoutBuilder.CreateLayoutSnapshot(
            featureContext,
            uiStateEntityId,
            uiState,
            featureContext.Logger,
            connectionId);
        if (layout == null)
            return;

        featureContext.Navigation.NavigateTo(
            connectionId,
            "colony_management",
            ViewType.Screen,
            layout,
            NavMode.Replace);
        ColonyManagementSessionRegistry.ClearPatchValueCache(connectionId);
    }

    internal static void Refresh(IFeatureContext featureContext, string connectionId)
    {
        if (!IsOpen(connectionId))
            return;

        // Visibility is checked before auto-selection, so a selection the viewer can no longer see
        // is replaced in the same pass.
        ColonyManagementSelectionService.ClearSelectionIfInvisible(featureContext.World, connectionId);
        ColonyManagementSelectionService.AutoSelectTopmostColonyIfNoneSelected(featureContext.World, connectionId);
        var uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = PrepareUiState(featureContext.World, uiStateEntityId);
        var layout = ColonyManagementLayoutBuilder.CreateLayoutSnapshot(
            featureContext,
            uiStateEntityId,
            uiState,
            featureContext.Logger,
            connectionId);
        if (layout == null)
            return;

        var cache = ColonyManagementSessionRegistry.GetPatchValueCache(connectionId);
        var patches = ColonyManagementPatchBuilder.BuildRefreshPatches(layout, uiState, cache);
        if (patches.Count > 0)
        {
            featureContext.Network.SendToConnection(
                connectionId,
                "UI.Patch",
                new { patches });
        }

        // The sync time is stamped even when no patch was sent, which restarts the connection's
        // auto-refresh interval.
        ColonyManagementSessionRegistry.MarkSynchronized(connectionId, Stopwatch.GetTimestamp());
    }

    internal static void ApplyStateToLayout(WidgetDefinition root, ColonyManagementUiStateComponent state)
    {
        ColonyManagementLayoutStateApplier.ApplyStateToLayout(root, state);
    }

    /// <summary>
    /// Calls without a connection id, so the candidate colonies are not filtered by any viewer's
    /// visibility.
    /// </summary>
    internal static EntityId AutoSelectTopmostColonyIfNoneSelected(IWorld world)
    {
        return ColonyManagementSelectionService.AutoSelectTopmostColonyIfNoneSelected(world);
    }

    /// <summary>
    /// Writes through the ref into the entity's component. A selected id with a non-zero generation
    /// is rewritten to generation 0, and both selection flags are recomputed from the id before the
    /// state rules run. Returns null when the UI state entity is missing.
    /// </summary>
    private static ColonyManagementUiStateComponent? PrepareUiState(IWorld world, EntityId uiStateEntityId)
    {
        var uiStateEntity = world.GetEntity(uiStateEntityId);
        if (uiStateEntity == null)
            return null;

        ref var uiState = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
        if (uiState.SelectedColonyId != EntityId.Invalid && uiState.SelectedColonyId.Generation != 0)
            uiState.SelectedColonyId = new EntityId(uiState.SelectedColonyId.Id, 0);

        uiState.HasSelectedColony = uiState.SelectedColonyId != EntityId.Invalid;
        uiState.NoColonySelected = !uiState.HasSelectedColony;
        ColonyManagementUiStateRules.ApplyDerivedState(ref uiState);

        return uiState;
    }

    /// <summary>
    /// Runs the same selection and layout steps as Refresh but does not check IsOpen, send anything
    /// or update the registry. The caller receives the layout.
    /// </summary>
    internal static WidgetDefinition? BuildRefreshLayout(IFeatureContext featureContext, string connectionId)
    {
        ColonyManagementSelectionService.ClearSelectionIfInvisible(featureContext.World, connectionId);
        ColonyManagementSelectionService.AutoSelectTopmostColonyIfNoneSelected(featureContext.World, connectionId);
        var uiStateEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = PrepareUiState(featureContext.World, uiStateEntityId);
        return ColonyManagementLayoutBuilder.CreateLayoutSnapshot(
            featureContext,
            uiStateEntityId,
            uiState,
            featureContext.Logger,
            connectionId);
    }

    internal static void PopulateColonyTree(
        WidgetDefinition root,
        IWorld world,
        IGameRegistry registry)
    {
        ColonyManagementLayoutBuilder.PopulateColonyTree(root, world, registry, string.Empty);
    }
}
