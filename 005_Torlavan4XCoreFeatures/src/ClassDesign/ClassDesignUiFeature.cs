/*
 * Registers the class design screen and answers the commands its client sends while it is open.
 * Per-connection screen state lives in a static dictionary keyed by connection id. Most handlers
 * first build a ClassDesignCommandRuntime through CreateRuntime, which re-reads that connection's
 * spec display setting. They then either hand the runtime and payload to one of five workflow
 * objects, or edit session state and the world directly before calling Reload. OnEnable creates
 * the Ui controller and naming service the handlers rely on, OnDisable drops the controller and
 * all session state, and the IsOpen flag limits hot-reload and settings redraws to screens that
 * are showing.
 */
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.Configuration;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ClassDesign.Workflows;
using System.Text.Json;

namespace Torlavan4X.Core.Features.ClassDesign;

/// <summary>
/// Feature that registers the Class Design UI screen, route handlers, and command endpoints.
/// </summary>
[Feature("torlavan4x.core.class_design_ui")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ClassDesignUiFeature : IFeature
{
    /// <summary>
    /// Shared by the handlers and the static helpers. It is null before OnEnable and after
    /// OnDisable, so each Ui?. call in this class does nothing while the feature is disabled.
    /// </summary>
    internal static ClassDesignUiController? Ui { get; private set; }
    /// <summary>
    /// Holds one session state per connection id, created lazily by GetOrCreateSessionState. Within
    /// this class entries are only ever removed by the Clear in OnDisable. Because the field is
    /// static, every instance of the feature shares it.
    /// </summary>
    private static readonly Dictionary<string, ClassDesignSessionState> _sessionStateByConnection = [];
    /// <summary>
    /// Replaced with a fresh instance on each OnEnable. ResolveNamingService falls back to it when
    /// the command context offers no ClassNamingService.
    /// </summary>
    internal static ClassNamingService Naming { get; private set; } = new();
    private const string DefaultNewHullName = "Hull Name";

    /// <summary>
    /// Each handler passes its work to one of these workflows together with a runtime that carries
    /// the connection's state. One instance of each is created per feature instance and serves all
    /// connections.
    /// </summary>
    private readonly ClassDesignNavigationWorkflow _navigationWorkflow = new();
    private readonly ClassDesignSelectionWorkflow _selectionWorkflow = new();
    private readonly ClassDesignClassWorkflow _classWorkflow = new();
    private readonly ClassDesignNamingWorkflow _namingWorkflow = new();
    private readonly ClassDesignTemplateWorkflow _templateWorkflow = new();

    /// <summary>
    /// Returns the same dictionary object rather than a copy, so callers holding this view also see
    /// entries added or cleared later.
    /// </summary>
    internal static IReadOnlyDictionary<string, ClassDesignSessionState> SessionStates => _sessionStateByConnection;

    /// <summary>
    /// Returns the connection's state, creating and storing an empty one on first use; repeated
    /// calls with the same id return the same object. Paths that only reset or read state, such as
    /// MarkClosed and RefreshSpecDisplay, therefore also leave an entry behind.
    /// </summary>
    internal static ClassDesignSessionState GetOrCreateSessionState(string connectionId)
    {
        if (!_sessionStateByConnection.TryGetValue(connectionId, out var state))
        {
            state = new ClassDesignSessionState();
            _sessionStateByConnection[connectionId] = state;
        }
        return state;
    }

    /// <inheritdoc/>
    public void OnEnable(IFeatureContext context)
    {
        // A fresh naming service and controller on each enable, so re-enabling does not reuse
        // objects from the previous enable.
        Naming = new ClassNamingService();
        Ui = new ClassDesignUiController();
        context.RegisterSystem(new ClassDesignShipsInClassAutoRefreshSystem(context));
        // Seeding comes before the cache invalidation, so the cleared caches cannot keep
        // reflecting the registry as it stood before the seeded hulls were added.
        HullCatalog.EnsureSeeded(context.Data.Registry.Get<HullDescription>());
        HullDescriptionRegistry.InvalidateCaches();
        // The shell entry's OpenCommandId is the command handled by ToggleClassDesign below, so
        // opening from the shell and the toggle command share one path.
        context.Shell.Register(new ShellEntry(
            Id: "class_design",
            Surface: ShellSurface.Center,
            Title: "Class Design",
            Icon: Icon.Font("⚓"),
            OpenCommandId: "core.toggle_class_design",
            SortOrder: 200));
        // The lambda captures this enable's context, so hot-reload redraws go through the context
        // that was current when the feature was enabled.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    /// <inheritdoc/>
    public void OnDisable()
    {
        // After disable no connection is tracked as open, and later redraw requests find no
        // controller. Naming is left in place until the next OnEnable replaces it.
        Ui = null;
        _sessionStateByConnection.Clear();
    }

    /// <summary>
    /// Every runtime-based handler goes through here, so the spec display preference is re-read
    /// from user settings on each command before the runtime is built.
    /// </summary>
    private ClassDesignCommandRuntime CreateRuntime(IFeatureContext context, CommandContext ctx)
    {
        RefreshSpecDisplay(context, ctx);
        return new ClassDesignCommandRuntime(context, ctx);
    }

    /// <summary>
    /// Copies the player's SpecDisplay interface setting into session state, using card when the
    /// setting is blank. A missing settings service returns early and any exception is swallowed;
    /// in both cases the previous SpecDisplay value stays, although the state entry itself is still
    /// created.
    /// </summary>
    internal static void RefreshSpecDisplay(IFeatureContext context, CommandContext ctx)
    {
        var state = GetOrCreateSessionState(ctx.ConnectionId);
        try
        {
            if (ctx.Services.GetService(typeof(IUserSettingsService)) is not IUserSettingsService svc) return;
            var playerId = string.Empty;
            // The player id falls back to empty when there is no network or the lookup throws, and
            // the settings are then read for the empty id.
            try { playerId = context.Network?.GetPlayerId(ctx.ConnectionId) ?? string.Empty; } catch { playerId = string.Empty; }
            var settings = svc.GetInterfaceSettings(playerId);
            // Example: a stored value of "  " becomes card, while any non-blank value is copied
            // exactly as stored, including its casing.
            state.SpecDisplay = string.IsNullOrWhiteSpace(settings.SpecDisplay) ? "card" : settings.SpecDisplay;
        }
        catch { }
    }

    /// <summary>
    /// The state is created if absent before being reset, so closing an unknown connection leaves a
    /// freshly reset entry behind.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        var state = GetOrCreateSessionState(connectionId);
        state.ResetForClose();
    }

    /// <summary>
    /// Only connections that already have state and are marked open are redrawn. Unlike most
    /// helpers here, an unknown connection gets no new state entry.
    /// </summary>
    internal static void RefreshOpenSpecDisplays(IFeatureContext context, CommandContext ctx)
    {
        if (!_sessionStateByConnection.TryGetValue(ctx.ConnectionId, out var state) ||
            !state.IsOpen) return;
        RefreshSpecDisplay(context, ctx);
        Ui?.ReloadClassDesign(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Clears the static screen navigator's state for the connection, reloads with DialogOpen, and
    /// only then marks the session open. IsOpen is set even when Ui is null.
    /// </summary>
    internal static void OpenClassDesign(IFeatureContext context, string connectionId)
    {
        var state = GetOrCreateSessionState(connectionId);
        StaticScreenNavigator.ClearState(connectionId);
        Ui?.ReloadClassDesign(context, connectionId, NavMode.DialogOpen);
        state.IsOpen = true;
    }

    /// <summary>
    /// When the reload event reports an error, it is logged as a warning and no screen redraws.
    /// Otherwise each open session is reloaded in place with NavMode.Update.
    /// </summary>
    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("HotReload", evt.Error);
            return;
        }

        // Iterates the live dictionary, so a session that is closed or absent is skipped and keeps
        // whatever it last showed.
        foreach (var pair in _sessionStateByConnection)
        {
            if (pair.Value.IsOpen)
                Ui?.ReloadClassDesign(context,pair.Key, NavMode.Update);
        }
    }
    // ------------------------------------------------------------------
    // Route handlers for command opening
    // ------------------------------------------------------------------

    /// <summary>Handles core.toggle_class_design command.</summary>
    [ModCommand("core.toggle_class_design", PlayerRole.Player)]
    private void ToggleClassDesign(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _navigationWorkflow.ToggleShell(CreateRuntime(context, ctx));
    }


    // ------------------------------------------------------------------
    // Command endpoints
    // ------------------------------------------------------------------

    /// <summary>Handles Select Class buttons command.</summary>
    [ModCommand("core.class_design.select_class", PlayerRole.Player)]
    private void SelectClass(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SelectClass(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles selection of a component in the left pane.</summary>
    [ModCommand("core.class_design.select_component", PlayerRole.Player)]
    private void SelectComponent(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SelectComponent(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles tab selection between Components and Instructions.</summary>
    [ModCommand("core.class_design.select_tab", PlayerRole.Player)]
    private void SelectTab(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SelectTab(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Race/Class toggle in left pane.</summary>
    [ModCommand("core.class_design.toggle_race_class", PlayerRole.Player)]
    private void ToggleRaceClass(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SetComponentViewMode(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles quantity filter selection.</summary>
    [ModCommand("core.class_design.set_quantity", PlayerRole.Player)]
    private void SetQuantity(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SetQuantity(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles ordnance design selection.</summary>
    [ModCommand("core.class_design.set_ordnance_design", PlayerRole.Player)]
    private void SetOrdnanceDesign(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.SetOrdnanceDesign(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles ordnance quantity selection.</summary>
    [ModCommand("core.class_design.set_ordnance_quantity", PlayerRole.Player)]
    private void SetOrdnanceQuantity(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.SetOrdnanceQuantity(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles ordnance template selection.</summary>
    [ModCommand("core.class_set_ordnance_template", PlayerRole.Player)]
    private void SetOrdnanceTemplate(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.SetOrdnanceTemplate(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles ordnance pane quantity field.</summary>
    [ModCommand("core.class_design.ordnance_set_qty", PlayerRole.Player)]
    private void SetOrdnanceAddQuantity(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.SetOrdnanceAddQuantity(CreateRuntime(context, ctx), payload);
    }

    // Toggles display of obsolete missiles in Quantity dropdown
    [ModCommand("core.class_design.toggle_ord_show_obsolete_missiles", PlayerRole.Player)]
    private void ToggleObsoleteMissiles(IFeatureContext context, CommandContext ctx, object? _)
    {
        // The obsolete-missile, obsolete-fighter and size-restriction toggles each flip one
        // session flag and redraw. They change only session state, never class data.
        var runtime = CreateRuntime(context, ctx);
        runtime.State.ShowObsoleteMissiles = !runtime.State.ShowObsoleteMissiles;
        runtime.Reload();
    }

    // Toggles display of obsolete fighters in Quantity dropdown
    [ModCommand("core.class_design.toggle_ord_show_obsolete_fighters", PlayerRole.Player)]
    private void ToggleObsoleteFighters(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        runtime.State.ShowObsoleteFighters = !runtime.State.ShowObsoleteFighters;
        runtime.Reload();
    }

    // Toggles the missile size restriction
    [ModCommand("core.class_design.toggle_ord_no_size_restriction", PlayerRole.Player)]
    private void ToggleNoMissileSizeRestriction(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        runtime.State.NoMissileSizeRestriction = !runtime.State.NoMissileSizeRestriction;
        runtime.Reload();
    }

    /// <summary>Handles Add button in ordnance pane.</summary>
    [ModCommand("core.class_design.ordnance_add", PlayerRole.Player)]
    private void AddOrdnance(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.AddOrdnance(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Remove button in ordnance pane.</summary>
    [ModCommand("core.class_design.ordnance_remove", PlayerRole.Player)]
    private void RemoveOrdnance(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.RemoveOrdnance(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Add fighter button.</summary>
    [ModCommand("core.class_design.fighter_add", PlayerRole.Player)]
    private void AddFighter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.AddFighter(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Add regular ground unit button.</summary>
    [ModCommand("core.class_design.ground_add", PlayerRole.Player)]
    private void AddGround(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _templateWorkflow.AddGround(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Add Component button (internal components).</summary>
    [ModCommand("core.class_design.add_component", PlayerRole.Player)]
    private void AddComponent(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.AddComponent(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Remove Component button (internal components).</summary>
    [ModCommand("core.class_design.remove_component", PlayerRole.Player)]
    private void RemoveComponent(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.RemoveComponent(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles component drag-and-drop reordering.</summary>
    [ModCommand("core.class_design.drag_component", PlayerRole.Player)]
    private void DragComponent(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.DragComponent(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles New Class button.</summary>
    [ModCommand("core.class_design.new_class", PlayerRole.Player)]
    private void NewClass(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.NewClass(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Copy Class button.</summary>
    [ModCommand("core.class_design.copy_class", PlayerRole.Player)]
    private void CopyClass(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.CopyClass(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Delete Class button. Opens a confirmation modal before deleting.</summary>
    [ModCommand("core.class_design.delete_class", PlayerRole.Player)]
    private void DeleteClass(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Only opens the confirmation modal; nothing is deleted until
        // core.class_design.delete_confirm arrives.
        var runtime = CreateRuntime(context, ctx);
        // With no class selected there is nothing to confirm, so the screen is simply redrawn.
        if (runtime.State.SelectedClassId == EntityId.Invalid)
        {
            runtime.Reload();
            return;
        }

        // This fallback label is built from the entity id, so id 42 gives Class #42. It is kept
        // when the entity is gone, lacks ShipClass, or has a blank class name.
        var className = $"Class #{runtime.State.SelectedClassId.Id}";
        var entity = context.World.GetEntity(runtime.State.SelectedClassId);
        if (entity is not null && entity.Has<ShipClass>())
        {
            var sc = entity.Get<ShipClass>();
            if (!string.IsNullOrWhiteSpace(sc.ClassName.ToString()))
                className = sc.ClassName.ToString();
        }

        // The name is stored for the modal to display, and the open flag makes the next Reload
        // show it.
        runtime.State.DeleteConfirmClassName = className;
        runtime.State.DeleteConfirmModalOpen = true;
        runtime.Reload();
    }

    // Confirm class deletion from the confirmation modal.
    [ModCommand("core.class_design.delete_confirm", PlayerRole.Player)]
    private void DeleteConfirm(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        // The modal is closed before delegating, so it stays shut whatever DeleteClass then does
        // with the selection.
        runtime.State.DeleteConfirmModalOpen = false;
        _classWorkflow.DeleteClass(runtime);
    }

    // Cancel class deletion.
    [ModCommand("core.class_design.delete_cancel", PlayerRole.Player)]
    private void DeleteCancel(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        // Only the open flag changes. DeleteConfirmClassName keeps its old text until the next
        // delete request overwrites it.
        runtime.State.DeleteConfirmModalOpen = false;
        runtime.Reload();
    }

    /// <summary>Handles Lock button.</summary>
    [ModCommand("core.class_design.lock_class", PlayerRole.Player)]
    private void LockClass(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.LockClass(CreateRuntime(context, ctx));
    }

    /// <summary>Handles left-pane context menu action.</summary>
    [ModCommand("core.class_design.ctx_action", PlayerRole.Player)]
    private void ContextMenuAction(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Actions on a class row first make the clicked class the selection, so rename, select
        // name, copy, delete and lock act on that row rather than on the previous selection.
        var runtime = CreateRuntime(context, ctx);
        // The payload must be an object with a numeric classId and an action property. Any other
        // shape, or an action not listed below, ends in the plain Reload at the bottom.
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object
            && je.TryGetProperty("classId", out var cidProp) && cidProp.ValueKind == JsonValueKind.Number
            && je.TryGetProperty("action", out var actionProp))
        {
            // The id is built with generation 0, like the other payload-derived ids in this class.
            // The new selection stays in place even when the action turns out to be unknown.
            runtime.State.SelectedClassId = new EntityId(cidProp.GetInt64(), 0);
            var action = actionProp.GetString();
            switch (action)
            {
                case "rename": _namingWorkflow.ShowRenameDialog(runtime); return;
                case "select_name": _namingWorkflow.ShowSelectNameDialog(runtime); return;
                case "copy": _classWorkflow.CopyClass(runtime); return;
                // Mirrors the DeleteClass handler: only the confirmation modal opens, using the
                // same Class # fallback when the entity has no usable name.
                case "delete":
                    var className = $"Class #{runtime.State.SelectedClassId.Id}";
                    var entity = context.World.GetEntity(runtime.State.SelectedClassId);
                    if (entity is not null && entity.Has<ShipClass>())
                    {
                        var sc = entity.Get<ShipClass>();
                        if (!string.IsNullOrWhiteSpace(sc.ClassName.ToString()))
                            className = sc.ClassName.ToString();
                    }
                    runtime.State.DeleteConfirmClassName = className;
                    runtime.State.DeleteConfirmModalOpen = true;
                    runtime.Reload();
                    return;
                case "toggle_lock": _classWorkflow.LockClass(runtime); return;
            }
        }
        // Reached for malformed payloads and unrecognised actions, so the client always gets a
        // redraw.
        runtime.Reload();
    }

    /// <summary>Handles component context-menu action.</summary>
    [ModCommand("core.class_design.comp_ctx_action", PlayerRole.Player)]
    private void ComponentContextMenuAction(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The payload must be an object with an action. Every rejected shape below ends in a
        // Reload with no other change.
        var runtime = CreateRuntime(context, ctx);
        if (payload is not JsonElement je || je.ValueKind != JsonValueKind.Object)
        {
            runtime.Reload();
            return;
        }

        if (!je.TryGetProperty("action", out var actionProp))
        {
            runtime.Reload();
            return;
        }

        var action = actionProp.GetString();

        // Bulk removal over a list of design ids. It needs no designId and returns before the
        // single-design handling below.
        if (action == "remove_all_children")
        {
            // The designIds property must be a JSON array; any other value only redraws.
            if (!je.TryGetProperty("designIds", out var arrProp) || arrProp.ValueKind != JsonValueKind.Array)
            {
                runtime.Reload();
                return;
            }
            // When there is no selected class that ClassDesignFeatureSupport treats as editable,
            // nothing is removed.
            if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(context, runtime.ConnectionId, out var classIdAll, out var _))
            {
                runtime.Reload();
                return;
            }
            // Non-numeric entries are skipped. Each numeric id is passed int.MaxValue as its
            // quantity, the same value the remove_all action uses.
            foreach (var item in arrProp.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number)
                    ClassComponentRegistry.RemoveComponent(context.World, classIdAll, item.GetInt64(), int.MaxValue);
            }
            // The class is recalculated once after the whole batch rather than once per design.
            // The component selection is then cleared because the listed designs may be gone.
            ClassDesignUiController.RecalculateClass(context, classIdAll);
            runtime.State.SelectedComponentId = EntityId.Invalid;
            runtime.Reload();
            return;
        }

        // All remaining actions need a numeric designId; without one the handler only redraws.
        if (!je.TryGetProperty("designId", out var designIdProp) || designIdProp.ValueKind != JsonValueKind.Number)
        {
            runtime.Reload();
            return;
        }

        var designId = new EntityId(designIdProp.GetInt64(), 0);
        // The selection moves to the clicked design before the switch, so even an unknown action
        // leaves that design selected.
        runtime.State.SelectedComponentId = designId;

        switch (action)
        {
            case "add":
                // A missing qty means 1, and values below 1 are raised to 1; for example, qty 0 or
                // qty -4 both add a single copy.
                int addQty = je.TryGetProperty("qty", out var addQtyProp) ? Math.Max(1, addQtyProp.GetInt32()) : 1;
                if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(context, runtime.ConnectionId, out var classIdAdd, out var _))
                {
                    runtime.Reload();
                    return;
                }
                ClassComponentRegistry.AddComponent(context.World, classIdAdd, designId.Id, addQty);
                // The class is recalculated right after the registry change, so the redraw shows
                // figures that include the new quantity.
                ClassDesignUiController.RecalculateClass(context, classIdAdd);
                runtime.Reload();
                break;
            case "remove":
                // Uses the same clamping as add, so a remove request always takes away at least
                // one copy.
                int remQty = je.TryGetProperty("qty", out var remQtyProp) ? Math.Max(1, remQtyProp.GetInt32()) : 1;
                if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(context, runtime.ConnectionId, out var classIdRem, out var _))
                {
                    runtime.Reload();
                    return;
                }
                ClassComponentRegistry.RemoveComponent(context.World, classIdRem, designId.Id, remQty);
                ClassDesignUiController.RecalculateClass(context, classIdRem);
                runtime.Reload();
                break;
            // Unlike add and remove, this case has no early return: a class that cannot be edited
            // simply skips the removal and still reaches Reload.
            case "remove_all":
                if (ClassDesignFeatureSupport.TryGetEditableSelectedClass(context, runtime.ConnectionId, out var classIdAll2, out var _))
                {
                    ClassComponentRegistry.RemoveComponent(context.World, classIdAll2, designId.Id, int.MaxValue);
                    ClassDesignUiController.RecalculateClass(context, classIdAll2);
                }
                runtime.Reload();
                break;
            // The obsolete and rename cases set the selection again before delegating, because the
            // workflows act on SelectedComponentId rather than on the payload.
            case "obsolete":
                runtime.State.SelectedComponentId = designId;
                _classWorkflow.ToggleObsoleteComponent(runtime);
                break;
            case "rename":
                runtime.State.SelectedComponentId = designId;
                _classWorkflow.RenameComponent(runtime);
                break;
            // Both actions open the same amount modal with an empty input. The stored action
            // string is what AddAmountConfirm later checks to choose removal over addition.
            case "add_amount":
            case "remove_amount":
                runtime.State.SelectedComponentId = designId;
                runtime.State.AddAmountModalOpen = true;
                runtime.State.AddAmountInput = string.Empty;
                runtime.State.AddAmountDesignId = designId.Id;
                runtime.State.AddAmountAction = action;
                runtime.Reload();
                break;
            default:
                runtime.Reload();
                break;
        }
    }

    /// <summary>Handles Obsolete button.</summary>
    [ModCommand("core.class_design.obsolete_class", PlayerRole.Player)]
    private void ObsoleteClass(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.ToggleObsoleteClass(CreateRuntime(context, ctx));
    }

    /// <summary>Handles hull selection.</summary>
    [ModCommand("core.class_design.select_hull", PlayerRole.Player)]
    private void SelectHull(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SelectHull(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles classification selection.</summary>
    [ModCommand("core.class_design.set_classification", PlayerRole.Player)]
    private void SetClassification(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetClassification(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles armour thickness input.</summary>
    [ModCommand("core.class_design.set_armour", PlayerRole.Player)]
    private void SetArmour(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetArmour(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles ordnance deployment input.</summary>
    [ModCommand("core.class_design.set_deployment", PlayerRole.Player)]
    private void SetDeployment(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetDeployment(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Deployment button.</summary>
    [ModCommand("core.class_design.show_deployment_modal", PlayerRole.Player)]
    private void ShowDeploymentModal(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.ShowDeploymentModal(CreateRuntime(context, ctx));
    }

    /// <summary>Handles deployment steps unit selection.</summary>
    [ModCommand("core.class_design.set_deployment_unit", PlayerRole.Player)]
    private void SetDeploymentUnit(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetDeploymentUnit(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles deployment steps value input.</summary>
    [ModCommand("core.class_design.set_deployment_value", PlayerRole.Player)]
    private void SetDeploymentValue(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetDeploymentValue(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles deployment modal apply.</summary>
    [ModCommand("core.class_design.deployment_apply", PlayerRole.Player)]
    private void DeploymentApply(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.ApplyDeployment(CreateRuntime(context, ctx));
    }

    /// <summary>Handles deployment modal cancel.</summary>
    [ModCommand("core.class_design.deployment_cancel", PlayerRole.Player)]
    private void DeploymentCancel(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.CancelDeployment(CreateRuntime(context, ctx));
    }

    /// <summary>Handles flag toggle.</summary>
    [ModCommand("core.class_design.toggle_flag", PlayerRole.Player)]
    private void ToggleFlag(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.ToggleFlag(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles priority selection.</summary>
    [ModCommand("core.class_design.set_priority", PlayerRole.Player)]
    private void SetPriority(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetPriority(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles prefix selection.</summary>
    [ModCommand("core.class_design.set_prefix", PlayerRole.Player)]
    private void SetPrefix(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetPrefix(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles suffix selection.</summary>
    [ModCommand("core.class_design.set_suffix", PlayerRole.Player)]
    private void SetSuffix(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetSuffix(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles random name checkbox.</summary>
    [ModCommand("core.class_design.toggle_random_name", PlayerRole.Player)]
    private void ToggleRandomName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.ToggleRandomName(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles alien tech checkbox.</summary>
    [ModCommand("core.class_design.toggle_alien_tech", PlayerRole.Player)]
    private void ToggleAlienTech(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.ToggleAlienTech(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles pane filter toggle.</summary>
    [ModCommand("core.class_design.toggle_filter", PlayerRole.Player)]
    private void ToggleFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.ToggleFilter(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles the target speed input in the warnings pane footer.</summary>
    [ModCommand("core.class_design.set_target_speed", PlayerRole.Player)]
    private void SetTargetSpeed(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SetTargetSpeed(CreateRuntime(context, ctx), payload);
    }

    /// <summary>
    /// Handles the range input in the warnings pane footer.
    /// </summary>
    [ModCommand("core.class_design.set_range_value", PlayerRole.Player)]
    private void SetRangeValue(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _selectionWorkflow.SetRangeValue(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Show Bands toggle.</summary>
    [ModCommand("core.class_design.toggle_show_bands", PlayerRole.Player)]
    private void ToggleShowBands(IFeatureContext context, CommandContext ctx, object? _)
    {
        _selectionWorkflow.ToggleShowBands(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Show Summary toggle.</summary>
    [ModCommand("core.class_design.toggle_component_summary", PlayerRole.Player)]
    private void ToggleComponentSummary(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        // Flips a display-only flag; the class and its components are untouched.
        runtime.State.ShowComponentSummary = !runtime.State.ShowComponentSummary;
        runtime.Reload();
    }

    /// <summary>Handles Update Armour calculation.</summary>
    [ModCommand("core.class_design.update_armour", PlayerRole.Player)]
    private void UpdateArmour(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.UpdateArmour(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Update CDE calculation.</summary>
    [ModCommand("core.class_design.update_cde", PlayerRole.Player)]
    private void UpdateCde(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.UpdateCrewDesignEfficiency(CreateRuntime(context, ctx));
    }

    /// <summary>Handles class rename modal open.</summary>
    [ModCommand("core.class_design.show_rename_dialog", PlayerRole.Player)]
    private void ShowRenameDialog(IFeatureContext context, CommandContext ctx, object? _)
    {
        _namingWorkflow.ShowRenameDialog(CreateRuntime(context, ctx));
    }

    /// <summary>Handles rename cancel.</summary>
    [ModCommand("core.class_design.rename_cancel", PlayerRole.Player)]
    private void CancelRename(IFeatureContext context, CommandContext ctx, object? _)
    {
        _namingWorkflow.CancelRename(CreateRuntime(context, ctx));
    }

    /// <summary>Handles rename text changes.</summary>
    [ModCommand("core.class_design.set_rename_text", PlayerRole.Player)]
    private void SetRenameText(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.SetRenameText(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles rename confirmation.</summary>
    [ModCommand("core.class_design.rename_class", PlayerRole.Player)]
    private void RenameClass(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.RenameClass(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles theme dropdown.</summary>
    [ModCommand("core.class_design.set_name_theme", PlayerRole.Player)]
    private void SetNameTheme(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.SetNameTheme(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles name pool selection.</summary>
    [ModCommand("core.class_design.select_name_theme", PlayerRole.Player)]
    private void SelectNameTheme(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.SelectNameTheme(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles random name picking.</summary>
    [ModCommand("core.class_design.pick_name", PlayerRole.Player)]
    private void PickName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.PickName(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles clicking a name in the list.</summary>
    [ModCommand("core.class_design.select_name", PlayerRole.Player)]
    private void SelectName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _namingWorkflow.SelectName(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Select Name modal open.</summary>
    [ModCommand("core.class_design.show_select_name_dialog", PlayerRole.Player)]
    private void ShowSelectNameDialog(IFeatureContext context, CommandContext ctx, object? _)
    {
        _namingWorkflow.ShowSelectNameDialog(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Select Name modal cancel.</summary>
    [ModCommand("core.class_design.select_name_cancel", PlayerRole.Player)]
    private void CancelSelectName(IFeatureContext context, CommandContext ctx, object? _)
    {
        _namingWorkflow.CancelSelectName(CreateRuntime(context, ctx));
    }

    /// <summary>Handles obsolete/current toggle for a component design.</summary>
    [ModCommand("core.class_design.obsolete_component", PlayerRole.Player)]
    private void ObsoleteComponent(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.ToggleObsoleteComponent(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Refresh Tech button click.</summary>
    [ModCommand("core.class_design.refresh_tech", PlayerRole.Player)]
    private void RefreshTech(IFeatureContext context, CommandContext ctx, object? _)
    {
        _navigationWorkflow.RefreshTech(CreateRuntime(context, ctx));
    }

    /// <summary>Opens the rename modal for the selected component design name.</summary>
    [ModCommand("core.class_design.rename_component", PlayerRole.Player)]
    private void RenameComponent(IFeatureContext context, CommandContext ctx, object? _)
        => _classWorkflow.RenameComponent(CreateRuntime(context, ctx));

    /// <summary>Sets the name being typed into the rename component modal.</summary>
    [ModCommand("core.class_design.set_rename_comp_text", PlayerRole.Player)]
    private void SetRenameCompText(IFeatureContext context, CommandContext ctx, object? payload)
        => _classWorkflow.SetRenameCompText(CreateRuntime(context, ctx), payload);

    /// <summary>Confirms the component design rename.</summary>
    [ModCommand("core.class_design.rename_comp_confirm", PlayerRole.Player)]
    private void RenameCompConfirm(IFeatureContext context, CommandContext ctx, object? _)
        => _classWorkflow.ConfirmRenameComponent(CreateRuntime(context, ctx));

    /// <summary>Cancels the component design rename modal.</summary>
    [ModCommand("core.class_design.rename_comp_cancel", PlayerRole.Player)]
    private void RenameCompCancel(IFeatureContext context, CommandContext ctx, object? _)
        => _classWorkflow.CancelRenameComponent(CreateRuntime(context, ctx));

    /// <summary>Handles New Hull button click.</summary>
    [ModCommand("core.class_design.new_hull", PlayerRole.Player)]
    private void NewHull(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.ShowNewHullDialog(CreateRuntime(context, ctx));
    }

    /// <summary>Handles new hull modal cancel.</summary>
    [ModCommand("core.class_design.new_hull_cancel", PlayerRole.Player)]
    private void CancelNewHull(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.CancelNewHull(CreateRuntime(context, ctx));
    }

    /// <summary>Handles text input in the new hull modal (hull name or abbreviation).</summary>
    [ModCommand("core.class_design.set_new_hull_text", PlayerRole.Player)]
    private void SetNewHullText(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SetNewHullText(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Confirms the new hull creation and applies it to the selected class.</summary>
    [ModCommand("core.class_design.confirm_new_hull", PlayerRole.Player)]
    private void ConfirmNewHull(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.ConfirmNewHull(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles typing in the Add Amount modal input field.</summary>
    [ModCommand("core.class_design.set_add_amount", PlayerRole.Player)]
    private void SetAddAmount(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Stores the text as typed, with no validation, because parsing waits for confirm. A null
        // read becomes an empty string.
        var runtime = CreateRuntime(context, ctx);
        var state = runtime.State;
        string? input = ClassDesignPayloadReader.ReadInputValue(payload, "");
        state.AddAmountInput = input ?? string.Empty;
        runtime.Reload();
    }

    /// <summary>Handles Confirm click in the Add Amount modal.</summary>
    [ModCommand("core.class_design.add_amount_confirm", PlayerRole.Player)]
    private void AddAmountConfirm(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var runtime = CreateRuntime(context, ctx);
        var state = runtime.State;
        // A value in the payload wins; without one, the text stored by set_add_amount is used.
        string? input = ClassDesignPayloadReader.ReadInputValue(payload, state.AddAmountInput);
        // The modal closes first, so every outcome below, including invalid input, leaves it shut.
        state.AddAmountModalOpen = false;
        // Only positive integers proceed. Input 12 adds or removes 12 copies, while 0, -3 or abc
        // just clear the input and redraw.
        if (!int.TryParse(input, out var amount) || amount <= 0)
        {
            state.AddAmountInput = string.Empty;
            runtime.Reload();
            return;
        }

        // A missing or non-editable class also discards the typed amount, so reopening the modal
        // starts empty.
        if (!ClassDesignFeatureSupport.TryGetEditableSelectedClass(context, runtime.ConnectionId, out var classId, out var _))
        {
            state.AddAmountInput = string.Empty;
            runtime.Reload();
            return;
        }
        var designId = state.AddAmountDesignId;
        // Any action other than remove_amount adds copies, including an empty action string.
        if (state.AddAmountAction == "remove_amount")
            ClassComponentRegistry.RemoveComponent(context.World, classId, designId, amount);
        else
            ClassComponentRegistry.AddComponent(context.World, classId, designId, amount);
        // The class is recalculated before the input is cleared and the screen redraws, so the
        // redraw reflects the changed quantity.
        ClassDesignUiController.RecalculateClass(context, classId);
        state.AddAmountInput = string.Empty;
        runtime.Reload();
    }

    /// <summary>Handles Cancel click in the Add Amount modal.</summary>
    [ModCommand("core.class_design.add_amount_cancel", PlayerRole.Player)]
    private void AddAmountCancel(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        runtime.State.AddAmountModalOpen = false;
        runtime.State.AddAmountInput = string.Empty;
        runtime.Reload();
    }

    /// <summary>Handles Create New Template from Instructions tab.</summary>
    [ModCommand("core.class_design.create_template", PlayerRole.Player)]
    private void CreateTemplate(IFeatureContext context, CommandContext ctx, object? _)
    {
        _templateWorkflow.CreateTemplate(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Design Tech / No Dynamic link.</summary>
    [ModCommand("core.class_design.design_tech", PlayerRole.Player)]
    private void DesignTech(IFeatureContext context, CommandContext ctx, object? _)
    {
        _navigationWorkflow.DesignTech(CreateRuntime(context, ctx));
    }

    /// <summary>Handles View Tech link.</summary>
    [ModCommand("core.class_design.view_tech", PlayerRole.Player)]
    private void ViewTech(IFeatureContext context, CommandContext ctx, object? _)
    {
        _navigationWorkflow.ViewTech(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Wide View toggle.</summary>
    [ModCommand("core.class_design.wide_view", PlayerRole.Player)]
    private void WideView(IFeatureContext context, CommandContext ctx, object? _)
    {
        _selectionWorkflow.ToggleWideView(CreateRuntime(context, ctx));
    }

    /// <summary>Handles ship row selection in the Ships In Class tab.</summary>
    [ModCommand("core.class_design.ships_in_class_select", PlayerRole.Player)]
    private void ShipsInClassSelect(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Only the stored ship id changes; this handler issues no Reload.
        var runtime = CreateRuntime(context, ctx);
        var state = runtime.State;
        // A payload that does not parse as a long leaves the previous selection in place.
        if (TryParseLong(payload, out var shipId))
            state.SelectedShipsInClassShipId = shipId;
    }

    /// <summary>Handles ship row double-click under the configured action.</summary>
    [ModCommand("core.class_design.ships_in_class_double_click", PlayerRole.Player)]
    private void ShipsInClassDoubleClick(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var runtime = CreateRuntime(context, ctx);
        var state = runtime.State;
        // Zero doubles as the not-found value, so a payload without a numeric shipId does nothing
        // after the runtime is built.
        long shipId = 0L;
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object &&
            je.TryGetProperty("shipId", out var sProp) && sProp.ValueKind == JsonValueKind.Number)
            shipId = sProp.GetInt64();
        if (shipId == 0L) return;

        NavigateToShipOrFleet(context, runtime.ConnectionId, state, shipId);
    }

    /// <summary>Navigates to the ship's fleet view; selects the ship in fleet ships pane.</summary>
    [ModCommand("core.class_design.ships_in_class_select_ship", PlayerRole.Player)]
    private void ShipsInClassSelectShip(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The payload is parsed before a runtime is built, so an invalid payload returns without
        // touching session state or the spec display.
        long shipId = 0L;
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object &&
            je.TryGetProperty("shipId", out var sProp) && sProp.ValueKind == JsonValueKind.Number)
            shipId = sProp.GetInt64();
        if (shipId == 0L) return;
        var runtime = CreateRuntime(context, ctx);
        NavigateToShipOrFleet(context, runtime.ConnectionId, runtime.State, shipId, forceShip: true);
    }

    /// <summary>Navigates to the ship's fleet view; selects the fleet in fleet pane.</summary>
    [ModCommand("core.class_design.ships_in_class_select_fleet", PlayerRole.Player)]
    private void ShipsInClassSelectFleet(IFeatureContext context, CommandContext ctx, object? payload)
    {
        long shipId = 0L;
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object &&
            je.TryGetProperty("shipId", out var sProp) && sProp.ValueKind == JsonValueKind.Number)
            shipId = sProp.GetInt64();
        if (shipId == 0L) return;
        var runtime = CreateRuntime(context, ctx);
        NavigateToShipOrFleet(context, runtime.ConnectionId, runtime.State, shipId, forceFleet: true);
    }

    /// <summary>
    /// Finds the ship's fleet through its ShipFleetRef and opens the fleet view there, passing the
    /// ship id as well when the ship itself should be selected.
    /// </summary>
    private static void NavigateToShipOrFleet(IFeatureContext context, string connectionId, ClassDesignSessionState state, long shipId, bool forceShip = false, bool forceFleet = false)
    {
        var shipEntity = context.World.GetEntity(new EntityId(shipId, 0));
        // A ship without a fleet reference has nowhere to navigate to, so the command silently
        // does nothing.
        if (shipEntity == null || !shipEntity.Has<ShipFleetRef>())
            return;
        var fleetRef = shipEntity.Get<ShipFleetRef>();
        var fleetEntityId = new EntityId(fleetRef.FleetEntityId, 0);
        // forceFleet always opens only the fleet. Otherwise forceShip selects the ship, and with
        // neither flag the double-click mode decides: Fleet or fleet opens the fleet alone, while
        // any other mode, including empty, selects the ship.
        if (forceFleet || (!forceShip && string.Equals(state.ShipsInClassDoubleClickMode, "fleet", StringComparison.OrdinalIgnoreCase)))
            NavalOrganizationUiFeature.OpenFleetAtEntity(context, connectionId, fleetEntityId);
        else
            NavalOrganizationUiFeature.OpenFleetAtEntity(context, connectionId, fleetEntityId, new EntityId(shipId, 0));
    }

    /// <summary>Handles double-click action mode change from checkbox.</summary>
    [ModCommand("core.class_design.set_double_click_mode", PlayerRole.Player)]
    private void SetDoubleClickMode(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var runtime = CreateRuntime(context, ctx);
        var state = runtime.State;
        // The input-value form is tried before a plain string. A blank result keeps the current
        // mode, and this handler issues no Reload.
        string? mode = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        if (!string.IsNullOrWhiteSpace(mode))
            state.ShipsInClassDoubleClickMode = mode;
    }

    /// <summary>
    /// Resolves the <see cref="ClassNamingService"/> for the current request.
    /// Prefers the service registered in the <see cref="CommandContext"/>
    /// and falls back to the <see cref="Naming"/> property set during <see cref="OnEnable"/>.
    /// </summary>
    private static ClassNamingService ResolveNamingService(CommandContext ctx)
        => ctx.Services.GetService(typeof(ClassNamingService)) as ClassNamingService ?? Naming;

    /// <summary>Handles Rename All Ships from Class edit mode.</summary>
    [ModCommand("core.class_design.rename_all_ships", PlayerRole.Player)]
    private void RenameAllShips(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);

        // Without a selected ShipClass entity the handler returns without even a Reload.
        if (!TryGetSelectedClass(context, runtime.ConnectionId, out var classId, out var sc))
            return;

        var className = sc.ClassName.ToString();
        int number = 1;

        // Numbers follow the world's enumeration order and count only live ships of this class.
        // For a class named Vigil the first becomes Vigil 001 and the tenth Vigil 010, and numbers
        // past 999 simply widen, as in Vigil 1000.
        context.World.ForEach<ShipInstance, ShipClassRef>((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            if (classRef.ClassEntityId != classId.Id) return;
            // Destroyed ships are skipped and consume no number, so live ships get consecutive
            // numbers with no gaps.
            if (ship.Destroyed) return;
            ship.ShipName = $"{className} {number:D3}";
            number++;
            var entity = context.World.GetEntity(shipId);
            if (entity is not null)
            {
                // Writes the edited instance back and mirrors the new name into the metadata
                // component, truncated to 32 characters.
                entity.Set(ship);
                SyncMetadataName(entity, ship.ShipName.ToString());
            }
        });
        runtime.Reload();
    }

    /// <summary>Handles Renumber All Ships from Class edit mode.</summary>
    [ModCommand("core.class_design.renumber_all_ships", PlayerRole.Player)]
    private void RenumberAllShips(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);

        if (!TryGetSelectedClass(context, runtime.ConnectionId, out var classId, out var sc))
            return;

        var className = sc.ClassName.ToString();
        int number = 1;

        context.World.ForEach<ShipInstance, ShipClassRef>((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            if (classRef.ClassEntityId != classId.Id) return;
            if (ship.Destroyed) return;
            ship.ShipName = $"{className} {number:D3}";
            // Also sets HullNumber from the same counter, so the name suffix and the hull number
            // match for each ship.
            ship.HullNumber = number;
            number++;
            var entity = context.World.GetEntity(shipId);
            if (entity is not null)
            {
                entity.Set(ship);
                SyncMetadataName(entity, ship.ShipName.ToString());
            }
        });
        runtime.Reload();
    }

    /// <summary>Handles Renumber Hull from Class edit mode.</summary>
    [ModCommand("core.class_design.renumber_hull", PlayerRole.Player)]
    private void RenumberHull(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);

        if (!TryGetSelectedClass(context, runtime.ConnectionId, out var classId, out var sc))
            return;

        // Works across every class that shares the selected class's hull id, not only the selected
        // class.
        var hullId = (int)sc.HullDescriptionId;
        int number = 1;
        var ships = new List<(EntityId ShipId, ShipInstance Ship)>();

        // Ships are collected first and written afterwards, because numbering by construction time
        // needs the whole set before it can be ordered.
        context.World.ForEach<ShipInstance, ShipClassRef>((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            if (ship.Destroyed) return;
            // Ships whose class entity is gone or lacks ShipClass are left out and keep their
            // current hull numbers.
            var classEntity = context.World.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClass>()) return;
            var shipClass = classEntity.Get<ShipClass>();
            if ((int)shipClass.HullDescriptionId != hullId) return;
            ships.Add((shipId, ship));
        });

        // The oldest construction time gets 1. OrderBy is stable, so ships with equal times keep
        // the order in which they were collected. Ship names are not changed here.
        foreach (var (shipId, original) in ships.OrderBy(s => s.Ship.ConstructedGameTime))
        {
            // Copies the tuple's value before editing it, and the changed copy is then stored with
            // Set.
            var ship = original;
            ship.HullNumber = number;
            number++;
            var entity = context.World.GetEntity(shipId);
            if (entity is not null)
                entity.Set(ship);
        }
        runtime.Reload();
    }

    /// <summary>Handles Names text modal open.</summary>
    [ModCommand("core.class_design.names_text", PlayerRole.Player)]
    private void NamesText(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);

        if (!TryGetSelectedClass(context, runtime.ConnectionId, out var classId, out var sc))
            return;

        // Gathers the names of live ships in this class into one comma-separated string, such as
        // A, B, C. A class with no ships opens the modal with an empty string.
        var names = new List<string>();
        context.World.ForEach<ShipInstance, ShipClassRef>((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            if (classRef.ClassEntityId == classId.Id && !ship.Destroyed)
                names.Add(ship.ShipName.ToString());
        });

        // The modal flag and its text are set together so the single Reload below shows both.
        runtime.State.NamesTextModalOpen = true;
        runtime.State.NamesTextContent = string.Join(", ", names);
        runtime.Reload();
    }

    /// <summary>Handles Names text modal close.</summary>
    [ModCommand("core.class_design.names_text_close", PlayerRole.Player)]
    private void NamesTextClose(IFeatureContext context, CommandContext ctx, object? _)
    {
        var runtime = CreateRuntime(context, ctx);
        runtime.State.NamesTextModalOpen = false;
        // The text is cleared on close so a stale list is not shown before the next names_text
        // request rebuilds it.
        runtime.State.NamesTextContent = string.Empty;
        runtime.Reload();
    }

    /// <summary>
    /// Updates the existing metadata component when the entity has one and otherwise sets a new
    /// component. Both branches go through ToMetadataName, so both apply the same 32-character
    /// limit.
    /// </summary>
    private static void SyncMetadataName(IEntityRef entity, string name)
    {
        if (entity.Has<MetadataComponent>())
            entity.Get<MetadataComponent>().Name = ToMetadataName(name);
        else
            entity.Set(new MetadataComponent { Name = ToMetadataName(name) });
    }

    /// <summary>
    /// Blank or null input gives the default value. Longer strings are cut to their first 32
    /// characters, so a 40-character name keeps characters 0 to 31.
    /// </summary>
    private static FixedString32 ToMetadataName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return default;
        return value.Length <= 32 ? value : value[..32];
    }

    /// <summary>
    /// Adds one copy each of the bridge, engineering section, crew quarters and a fuel storage
    /// design to the class, skipping any design that cannot be found by name.
    /// </summary>
    private static void AddDefaultComponents(IFeatureContext context, EntityId classId)
    {
        var bridgeId = FindBasicSystemDesign(context, "Bridge");
        var engineeringId = FindBasicSystemDesign(context, "Engineering Section");
        var crewQuartersId = FindBasicSystemDesign(context, "Crew Quarters");
        var fuelStorageId = ResolveDefaultFuelStorageDesign(context);
        AddDesignIfPresent(context, classId, bridgeId);
        AddDesignIfPresent(context, classId, engineeringId);
        AddDesignIfPresent(context, classId, crewQuartersId);
        AddDesignIfPresent(context, classId, fuelStorageId);
    }

    private static void AddDesignIfPresent(IFeatureContext context, EntityId classId, EntityId designId)
    {
        // EntityId.Invalid is the not-found result of the lookups, so a missing design adds
        // nothing instead of adding an invalid id.
        if (designId != EntityId.Invalid)
            ClassComponentRegistry.AddComponent(context.World, classId, designId.Id, 1);
    }

    /// <summary>
    /// Prefers the large fuel storage when its technology is unlocked and a design with that name
    /// exists. Either failure falls back to the standard design, which can itself be Invalid.
    /// </summary>
    private static EntityId ResolveDefaultFuelStorageDesign(IFeatureContext context)
    {
        if (IsTechnologyUnlocked(context, "tech.aurora_43529_fuel_storage_large"))
        {
            var largeFuelStorageId = FindBasicSystemDesign(context, "Fuel Storage - Large");
            if (largeFuelStorageId != EntityId.Invalid)
                return largeFuelStorageId;
        }

        return FindBasicSystemDesign(context, "Fuel Storage");
    }

    /// <summary>
    /// Scans every ComponentDesign linearly, comparing both category and name case-insensitively,
    /// and keeps the first match in enumeration order. Once a match is found the callback returns
    /// at once for the remaining entities. Returns Invalid when nothing matches.
    /// </summary>
    private static EntityId FindBasicSystemDesign(IFeatureContext context, string name)
    {
        var found = EntityId.Invalid;
        context.World.ForEach<ComponentDesign>((EntityId entityId, ref ComponentDesign design) =>
        {
            if (found != EntityId.Invalid)
                return;
            if (string.Equals(design.CategoryId.ToString(), "Core:BasicSystems", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(design.ComponentName.ToString(), name, StringComparison.OrdinalIgnoreCase))
                found = entityId;
        });
        return found;
    }

    private static bool IsTechnologyUnlocked(IFeatureContext context, string techId)
    {
        var techHandle = TechnologyRegistry.GetTechHandle(context.Data.Registry, techId);
        // A negative handle means the id is not in the technology registry, so the technology
        // counts as locked.
        if (techHandle < 0)
            return false;

        var unlocked = TechnologyUnlockState.GetPlayerViewUnlockedTechnologies(context.World, context.Data.Registry, 0);
        return unlocked.Contains(techHandle);
    }

    /// <summary>
    /// Adds a user hull description and applies it to the selected class. Both fields are trimmed
    /// first, and if either is blank after trimming the call does nothing.
    /// </summary>
    private static void CreateNewHull(IFeatureContext context, string connectionId, string description, string abbreviation)
    {
        description = description.Trim();
        abbreviation = abbreviation.Trim();

        if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(abbreviation))
            return;

        var allHulls = context.Data.Registry.Get<HullDescription>().GetAll();
        // The new id is one above the highest existing HullDescriptionId. For example, hulls 3 and
        // 7 give 8 with key User:Hull_8, and an empty registry gives 1.
        int newIntId = 1;
        foreach (var h in allHulls)
        {
            if (h.HullDescriptionId >= newIntId)
                newIntId = h.HullDescriptionId + 1;
        }

        context.Data.Registry.Get<HullDescription>().Add(new HullDescription
        {
            Id = $"User:Hull_{newIntId}",
            HullDescriptionId = newIntId,
            Description = description,
            HullAbbr = abbreviation,
        });
        // Caches are invalidated right after Add so that registry-wide hull lookups include the
        // new hull.
        HullDescriptionRegistry.InvalidateCaches();

        var state = GetOrCreateSessionState(connectionId);
        // The session's hull choice switches to the new hull even when no class is selected.
        state.SelectedHullId = newIntId;

        // When a class is selected, its hull id is overwritten and stored, and the class is
        // recalculated so its derived figures reflect the new hull.
        if (TryGetSelectedClass(context, connectionId, out var classId, out var shipClass))
        {
            var entity = context.World.GetEntity(classId);
            if (entity is not null)
            {
                shipClass.HullDescriptionId = newIntId;
                entity.Set(shipClass);
                ClassDesignUiController.RecalculateClass(context, classId);
            }
        }
    }

    /// <summary>
    /// Returns the new-hull modal to its closed, first-step state with an empty name and input.
    /// </summary>
    private static void ClearNewHullState(string connectionId)
    {
        var state = GetOrCreateSessionState(connectionId);
        state.NewHullModalOpen = false;
        state.NewHullModalStep = 1;
        state.NewHullName = string.Empty;
        state.NewHullInput = string.Empty;
    }

    /// <summary>
    /// A positive session choice wins. Otherwise the result is the first hull in the order
    /// HullDescriptionRegistry.GetAll returns, or 0 when there are no hulls.
    /// </summary>
    private static long ResolveSelectedHullId(IFeatureContext context, string connectionId)
    {
        var selectedHullId = GetOrCreateSessionState(connectionId).SelectedHullId;
        if (selectedHullId > 0)
            return selectedHullId;

        var allHulls = HullDescriptionRegistry.GetAll(context.Data.Registry);
        return allHulls.Count > 0 ? allHulls[0].HullDescriptionId : 0;
    }

    /// <summary>
    /// Reads the session's selected class. On failure classId becomes Invalid and shipClass is
    /// default, so callers get no partial result.
    /// </summary>
    private static bool TryGetSelectedClass(IFeatureContext context, string connectionId, out EntityId classId, out ShipClass shipClass)
    {
        classId = GetOrCreateSessionState(connectionId).SelectedClassId;
        shipClass = default;
        var entity = context.World.GetEntity(classId);
        if (entity is null || !entity.Has<ShipClass>())
        {
            classId = EntityId.Invalid;
            return false;
        }

        shipClass = entity.Get<ShipClass>();
        return true;
    }

    /// <summary>
    /// Adds a lock check on top of TryGetSelectedClass. A locked class logs a warning and fails,
    /// yet classId and shipClass still hold the class that was found.
    /// </summary>
    private static bool TryGetEditableSelectedClass(IFeatureContext context, string connectionId, out EntityId classId, out ShipClass shipClass)
    {
        if (!TryGetSelectedClass(context, connectionId, out classId, out shipClass))
            return false;

        if (shipClass.Locked)
        {
            context.Logger.Warn("ClassDesign", "Class cannot be modified while locked");
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only when the player id is non-blank, a persistence service is registered, and the
    /// stored profile has the SpaceMaster role with its SM mode flag on.
    /// </summary>
    private static bool IsSpaceMasterModeActive(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return false;

        if (ctx.Services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;

        try
        {
            // Blocks the calling thread until the profile load finishes. Any exception, including
            // one from the load, makes the result false.
            var profile = persistence.GetProfile<Torlavan.Api.Network.PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            return profile != null && profile.Roles.HasRole(PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the whole quantity of each class component whose parsed stats satisfy the predicate;
    /// designs that fail the predicate are left untouched.
    /// </summary>
    private static void RemoveComponentsMatching(
        IWorld world,
        EntityId classId,
        Func<IReadOnlyDictionary<string, double>, bool> predicate)
    {
        var designs = ClassComponentRegistry.GetClassComponentDesigns(world, classId);
        foreach (var (designId, design, quantity) in designs)
        {
            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            if (predicate(stats))
                ClassComponentRegistry.RemoveComponent(world, classId, designId.Id, quantity);
        }
    }

    /// <summary>
    /// Absent keys read as 0.0, so a predicate cannot tell a missing stat from a zero one.
    /// </summary>
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
        => stats.TryGetValue(key, out var val) ? val : 0.0;

    /// <summary>
    /// Reads a named value from an object payload, trying the name as given and then with its first
    /// letter upper-cased, for example range and then Range. Numbers are formatted with at most two
    /// decimals in the current culture, so 3.14159 becomes 3.14 and 2 stays 2. A bare JSON string
    /// or a plain string payload is returned as it is, and anything else gives null.
    /// </summary>
    private static string? TryGetPayloadString(object? payload, string propertyName)
    {
        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { propertyName, char.ToUpperInvariant(propertyName[0]) + propertyName[1..] })
                {
                    if (je.TryGetProperty(name, out var prop))
                    {
                        // Within one casing a string value is taken before a number. A property of
                        // any other kind falls through to the next casing.
                        if (prop.ValueKind == JsonValueKind.String)
                            return prop.GetString();
                        if (prop.ValueKind == JsonValueKind.Number)
                            return prop.GetDouble().ToString("0.##");
                    }
                }
            }
            if (je.ValueKind == JsonValueKind.String)
                return je.GetString();
        }

        return payload as string;
    }

    /// <summary>
    /// Accepts a bare number, an object with a numeric value property such as {"value": 5}, or text
    /// taken from UiPayloadParser, trying the input-value form before a plain string. The value is
    /// 0 whenever the method returns false.
    /// </summary>
    private static bool TryParseInt(object? payload, out int value)
    {
        value = 0;
        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number)
            {
                value = je.GetInt32();
                return true;
            }
            if (je.ValueKind == JsonValueKind.Object && je.TryGetProperty("value", out var valueProp)
                && valueProp.ValueKind == JsonValueKind.Number)
            {
                value = valueProp.GetInt32();
                return true;
            }
        }

        var str = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        return int.TryParse(str, out value);
    }

    /// <summary>
    /// Unlike TryParseInt, reads a named property in both casings and also accepts a numeric string
    /// inside it, so name count with {"Count": "7"} yields 7. A bare number payload is rejected.
    /// </summary>
    private static bool TryGetPayloadInt(object? payload, string propertyName, out int value)
    {
        value = 0;
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in new[] { propertyName, char.ToUpperInvariant(propertyName[0]) + propertyName[1..] })
            {
                if (je.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.Number)
                    {
                        value = prop.GetInt32();
                        return true;
                    }

                    if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out value))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the same payload shapes as TryParseInt, widened to 64 bits, and ShipsInClassSelect
    /// uses it for ship ids.
    /// </summary>
    private static bool TryParseLong(object? payload, out long value)
    {
        value = 0;
        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number)
            {
                value = je.GetInt64();
                return true;
            }
            if (je.ValueKind == JsonValueKind.Object && je.TryGetProperty("value", out var valueProp)
                && valueProp.ValueKind == JsonValueKind.Number)
            {
                value = valueProp.GetInt64();
                return true;
            }
        }

        var str = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        return long.TryParse(str, out value);
    }

    /// <summary>
    /// Accepts the same shapes again. The text path uses double.TryParse, so decimal separators
    /// follow the current culture.
    /// </summary>
    private static bool TryParseDouble(object? payload, out double value)
    {
        value = 0;
        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number)
            {
                value = je.GetDouble();
                return true;
            }
            if (je.ValueKind == JsonValueKind.Object && je.TryGetProperty("value", out var valueProp)
                && valueProp.ValueKind == JsonValueKind.Number)
            {
                value = valueProp.GetDouble();
                return true;
            }
        }

        var str = UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);
        return double.TryParse(str, out value);
    }
    // ------------------------------------------------------------------
    // Space Master command handlers
    // ------------------------------------------------------------------

    /// <summary>Handles dismissal of the Warn modal (clicking OK).</summary>
    [ModCommand("core.class_design.dismiss_warn", PlayerRole.Player)]
    private void DismissWarn(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Closes the warn modal and clears its message, so a later warning does not briefly show
        // old text.
        var runtime = CreateRuntime(context, ctx);
        runtime.State.WarnModalOpen = false;
        runtime.State.WarnModalMessage = string.Empty;
        runtime.Reload();
    }

    /// <summary>Handles Ship Count input in the Space Master panel.</summary>
    [ModCommand("core.class_design.sm_set_ship_count", PlayerRole.Player)]
    private void SmSetShipCount(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The Space Master handlers below are registered with PlayerRole.Player like the rest of
        // the class, and each one forwards straight to the class workflow with the runtime and,
        // where present, the payload.
        _classWorkflow.SmSetShipCount(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles Include Parasites checkbox toggle.</summary>
    [ModCommand("core.class_design.sm_toggle_parasites", PlayerRole.Player)]
    private void SmToggleParasites(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.SmToggleParasites(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Create Using Templates checkbox toggle.</summary>
    [ModCommand("core.class_design.sm_toggle_templates", PlayerRole.Player)]
    private void SmToggleTemplates(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.SmToggleTemplates(CreateRuntime(context, ctx));
    }

    /// <summary>Handles Enter Names checkbox toggle.</summary>
    [ModCommand("core.class_design.sm_toggle_enter_names", PlayerRole.Player)]
    private void SmToggleEnterNames(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.SmToggleEnterNames(CreateRuntime(context, ctx));
    }

    /// <summary>Handles a typed name for one of the N ships.</summary>
    [ModCommand("core.class_design.sm_set_ship_name", PlayerRole.Player)]
    private void SmSetShipName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SmSetShipName(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Toggles whether the instant-built ships form a mothership fleet.</summary>
    [ModCommand("core.class_design.sm_toggle_mothership", PlayerRole.Player)]
    private void SmToggleMothership(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.SmToggleMothership(CreateRuntime(context, ctx));
    }

    /// <summary>Toggles whether the instant-built ships form a squadron.</summary>
    [ModCommand("core.class_design.sm_toggle_squadron", PlayerRole.Player)]
    private void SmToggleSquadron(IFeatureContext context, CommandContext ctx, object? _)
    {
        _classWorkflow.SmToggleSquadron(CreateRuntime(context, ctx));
    }

    /// <summary>Selects the class for a new or existing mothership.</summary>
    [ModCommand("core.class_design.sm_select_mothership_class", PlayerRole.Player)]
    private void SmSelectMothershipClass(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SmSelectMothershipClass(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Selects an existing mothership entity from the dropdown.</summary>
    [ModCommand("core.class_design.sm_select_mothership", PlayerRole.Player)]
    private void SmSelectMothership(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SmSelectMothership(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Selects an existing squadron entity from the dropdown.</summary>
    [ModCommand("core.class_design.sm_select_squadron", PlayerRole.Player)]
    private void SmSelectSquadron(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SmSelectSquadron(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Selects a fleet for squadron placement.</summary>
    [ModCommand("core.class_design.sm_select_fleet", PlayerRole.Player)]
    private void SmSelectFleet(IFeatureContext context, CommandContext ctx, object? payload)
    {
        _classWorkflow.SmSelectFleet(CreateRuntime(context, ctx), payload);
    }

    /// <summary>Handles the Build button — creates ships instantly in the world.</summary>
    [ModCommand("core.class_design.sm_instant_build", PlayerRole.Player)]
    private void SmInstantBuild(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Like the toggles above, the build command passes only the runtime, so anything it builds
        // comes from what the runtime exposes rather than from a payload.
        _classWorkflow.SmInstantBuild(CreateRuntime(context, ctx));
    }
}
