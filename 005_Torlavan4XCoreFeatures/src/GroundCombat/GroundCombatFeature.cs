/*
 * Registers the ground-combat components, systems, shell entry and command handlers when the
 * feature is enabled, and resets its shared static state when it is disabled. Per-connection
 * Ground Forces screen state sits in a static dictionary keyed by connection id, and the open,
 * close and refresh helpers read or flip its IsOpen flag so that only open screens are reloaded.
 * Debug combat seeding has two stages: a console command or a colony-screen command validates
 * input and adds a formation id to a lock-guarded list. DrainPendingSeedRequests then hands those
 * ids over and empties the list, and TrySeedGroundCombat clones each formation, with its race,
 * into a hostile copy on the same body.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Commands;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.GroundCombat.UI;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SpaceMaster;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// Declares the feature id and the three features this one depends on. Several types constructed in
/// OnEnable, such as IndustryTemplateProvider, come from the namespaces of those features.
/// </summary>
[Feature("torlavan4x.core.ground_combat")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(CombatFeature))]
[FeatureDependency(typeof(IndustryFeature))]
public sealed class GroundCombatFeature : IFeature
{
    /// <summary>
    /// Set in OnEnable and reset to null in OnDisable. Callers reach it through the
    /// null-conditional operator, so a reload requested while the feature is disabled does nothing
    /// instead of throwing.
    /// </summary>
    internal static GroundForcesUiController? GroundForcesUi { get; private set; }
    /// <summary>
    /// Keys are compared ordinally, so connection ids must match exactly, including case. No entry
    /// is removed for a single connection; the whole map is emptied only in OnDisable.
    /// </summary>
    internal static readonly Dictionary<string, GroundForcesSessionState> GroundForcesStateByConnection =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the state lazily on first use. Every helper below goes through this method, so even
    /// closing or checking a connection leaves an entry for it in the map.
    /// </summary>
    internal static GroundForcesSessionState GetOrCreateGroundForcesState(string connectionId)
    {
        // A hit costs one lookup. A miss adds a fresh state under the id, so later calls for the
        // same connection get that same object back.
        if (!GroundForcesStateByConnection.TryGetValue(connectionId, out var state))
        {
            state = new GroundForcesSessionState();
            GroundForcesStateByConnection[connectionId] = state;
        }
        return state;
    }

    /// <summary>
    /// Creates an entry if none exists, so closing a connection that was never opened still records
    /// it as closed.
    /// </summary>
    internal static void MarkGroundForcesClosed(string connectionId)
        => GetOrCreateGroundForcesState(connectionId).IsOpen = false;

    /// <summary>
    /// Used after spec-changing commands. It reloads the Ground Forces screen with NavMode.Push,
    /// while OpenGroundForces uses NavMode.Open.
    /// </summary>
    internal static void RefreshOpenSpecDisplays(IFeatureContext context, CommandContext ctx)
    {
        // Returns when the flag is false, so connections whose screen is closed receive no reload.
        if (!GetOrCreateGroundForcesState(ctx.ConnectionId).IsOpen) return;
        GroundForcesUi?.Reload(context, ctx.ConnectionId, NavMode.Push);
    }

    /// <summary>
    /// Runs in a fixed order: static data tables, then system instances, the UI controller,
    /// component types, systems, the shell entry and the commands. The command lambdas capture
    /// these same system instances, so handlers and registered systems share one set of objects.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        // The static tables are filled before any system is built. SeedSelectedColonyCombat later
        // reads armour types from GroundCombatDataRegistry and indexes the first entry.
        GroundCombatConstants.Initialize();
        GroundCombatDataRegistry.Initialize();
        GroundNprDataRegistry.Initialize();
        // The logger is handed to the validator through a static property, so it is shared by
        // every use of that validator.
        GroundUnitClassComplianceValidator.Logger = context.Logger;
        // Built from the context registry and catalog. Of the systems registered here, only
        // GroundTrainingSystem receives it.
        var industryTemplateProvider = new IndustryTemplateProvider(context.Registry, context.Catalog);
        var unitDesignSystem = new GroundUnitDesignSystem();
        var templateSystem = new GroundFormationTemplateSystem();
        var seriesSystem = new UnitSeriesSystem();
        var hierarchySystem = new GroundFormationHierarchySystem();
        var transportSystem = new GroundTransportSystem();
        var detectionSystem = new GroundCombatDetectionSystem();
        var resolutionSystem = new GroundCombatResolutionSystem(context.Events, null);
        var bombardmentSystem = new OrbitalBombardmentSystem();
        var stoCombatSystem = new STOCombatSystem();
        var conquestSystem = new ColonyConquestSystem(context.Events);
        var fortificationSystem = new GroundFortificationSystem();
        var supplySystem = new GroundSupplySystem();
        // Receives the same templateSystem instance that is registered below and used by the
        // template commands.
        var deploymentSystem = new GroundNprDeploymentSystem(context.Registry, templateSystem);
        var telemetrySystem = new GroundCombatTelemetrySystem(context.Events);
        var debugSeedSystem = new GroundCombatDebugSeedSystem();
        // The controller is given four of the instances that are also registered as systems. The
        // screen therefore reads and edits the same designs, templates, hierarchy and series as
        // the commands do.
        var groundForcesUi = new GroundForcesUiController(
            unitDesignSystem,
            templateSystem,
            hierarchySystem,
            seriesSystem);
        // Published to the static property only after construction, so the static helpers never
        // see a half-built controller.
        GroundForcesUi = groundForcesUi;

        // Each component type is registered under a string id. PrisonerGroupComponent uses an id
        // without the torlavan4x prefix, so any lookup by id must use that exact string.
        context.RegisterComponent<GroundUnitClassDef>("torlavan4x.core.ground_unit_class_def");
        context.RegisterComponent<GroundFormation>("torlavan4x.core.ground_formation");
        context.RegisterComponent<GroundFormationElement>("torlavan4x.core.ground_formation_element");
        context.RegisterComponent<GroundFormationTemplate>("torlavan4x.core.ground_formation_template");
        context.RegisterComponent<GroundFormationTemplateElement>("torlavan4x.core.ground_formation_template_element");
        context.RegisterComponent<GroundTrainingTask>("torlavan4x.core.ground_training_task");
        context.RegisterComponent<GroundCombatState>("torlavan4x.core.ground_combat_state");
        context.RegisterComponent<GroundUnitCapability>("torlavan4x.core.ground_unit_capability");
        context.RegisterComponent<GroundStoFireControl>("torlavan4x.core.ground_sto_fire_control");
        context.RegisterComponent<StoPriorityTarget>("torlavan4x.core.sto_priority_target");
        context.RegisterComponent<GroundUnitSeries>("torlavan4x.core.ground_unit_series");
        context.RegisterComponent<GroundUnitSeriesClassLink>("torlavan4x.core.ground_unit_series_class_link");
        context.RegisterComponent<GroundOrganizationNode>("torlavan4x.core.ground_organization_node");
        context.RegisterComponent<ShipCrew>("torlavan4x.core.ship_crew");
        context.RegisterComponent<BoardingAttempt>("torlavan4x.core.boarding_attempt");
        context.RegisterComponent<PrisonerGroupComponent>("core.prisoner_group");

        // The locally constructed instances are registered here. The two training systems are
        // created inline because nothing else in this method needs a reference to them.
        context.RegisterSystem(unitDesignSystem);
        context.RegisterSystem(templateSystem);
        context.RegisterSystem(seriesSystem);
        context.RegisterSystem(hierarchySystem);
        context.RegisterSystem(transportSystem);
        context.RegisterSystem(detectionSystem);
        context.RegisterSystem(resolutionSystem);
        context.RegisterSystem(bombardmentSystem);
        context.RegisterSystem(stoCombatSystem);
        context.RegisterSystem(conquestSystem);
        context.RegisterSystem(fortificationSystem);
        context.RegisterSystem(supplySystem);
        context.RegisterSystem(deploymentSystem);
        context.RegisterSystem(telemetrySystem);
        context.RegisterSystem(debugSeedSystem);
        context.RegisterSystem(new GroundTrainingCapacitySystem(context.Events));
        context.RegisterSystem(new GroundTrainingSystem(industryTemplateProvider, context.Events));

        const string GroundForcesShellId = "ground_forces";
        // Adds a GUI shell entry titled Ground Forces at sort order 600. It has no role
        // restriction, and activating it issues the command id given as OpenCommandId.
        context.Shell.Register(new ShellEntry(
            Id: GroundForcesShellId,
            Surface: ShellSurface.Gui,
            Title: "Ground Forces",
            Icon: Icon.Font("⚔"),
            OpenCommandId: "ground.forces.toggle",
            RequiredRoles: null,
            IsToggle: false,
            SortOrder: 600));

        // Unit-class and template commands go to GroundUnitDesignCommandSupport. Each handler
        // receives the feature context, the matching system, the command context and the raw
        // payload.
        context.CommandDispatcher.Register("ground.unit_class.create", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleCreateUnitClass(
                context,
                unitDesignSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.create", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleCreateTemplate(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.rename", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleRenameTemplate(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.copy", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleCopyTemplate(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.obsolete", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleSetTemplateObsolete(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.element.add", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleAddTemplateElement(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.element.remove", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleRemoveTemplateElement(
                context,
                templateSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.template.element.edit", (ctx, payload) =>
            GroundUnitDesignCommandSupport.HandleEditTemplateElement(
                context,
                templateSystem,
                ctx,
                payload));
        // Formation hierarchy commands (parent, support, field position, rename, delete, scrap)
        // all share the one hierarchySystem instance.
        context.CommandDispatcher.Register("ground.formation.assign_parent", (ctx, payload) =>
            GroundFormationCommandSupport.HandleAssignParent(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.clear_hierarchy", (ctx, payload) =>
            GroundFormationCommandSupport.HandleClearHierarchy(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.assign_support", (ctx, payload) =>
            GroundFormationCommandSupport.HandleAssignSupport(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.clear_support", (ctx, payload) =>
            GroundFormationCommandSupport.HandleClearSupport(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.set_field_position", (ctx, payload) =>
            GroundFormationCommandSupport.HandleSetFieldPosition(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.rename", (ctx, payload) =>
            GroundFormationCommandSupport.HandleRename(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.delete", (ctx, payload) =>
            GroundFormationCommandSupport.HandleDelete(
                context,
                hierarchySystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.scrap", (ctx, payload) =>
            GroundFormationCommandSupport.HandleScrap(
                context,
                hierarchySystem,
                ctx,
                payload));
        // Load and unload go through transportSystem instead of hierarchySystem, although they are
        // handled by the same support class.
        context.CommandDispatcher.Register("ground.formation.load", (ctx, payload) =>
            GroundFormationCommandSupport.HandleLoad(
                context,
                transportSystem,
                ctx,
                payload));
        context.CommandDispatcher.Register("ground.formation.unload", (ctx, payload) =>
            GroundFormationCommandSupport.HandleUnload(
                context,
                transportSystem,
                ctx,
                payload));
        // The generic training commands take no system. Their handlers work only from the feature
        // context, the command context and the payload.
        context.CommandDispatcher.Register("ground.training.create", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleCreate(context, ctx, payload));
        context.CommandDispatcher.Register("ground.training.cancel", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleCancel(context, ctx, payload));
        context.CommandDispatcher.Register("ground.training.set_percentage", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleSetPercentage(context, ctx, payload));
        context.CommandDispatcher.Register("ground.training.reorder", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleReorder(context, ctx, payload));
        context.CommandDispatcher.Register("ground.training.rename", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleRename(context, ctx, payload));
        context.CommandDispatcher.Register("ground.training.clear_queue", (ctx, payload) =>
            GroundTrainingCommandSupport.HandleClearQueued(context, ctx, payload));
        // Colony-screen training commands. Those registered with a discarded payload act on state
        // reachable from the contexts alone, such as the current selection.
        context.CommandDispatcher.Register("core.colony_ground_training_select_template", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleTemplateSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_select_task", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleTaskSelectionChanged(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_create", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleCreate(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_delete", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleDelete(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_open_delete", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleOpenDelete(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_confirm_delete", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleConfirmDelete(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_cancel_delete", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleCancelDelete(context, ctx));
        // Move up and move down share one handler and differ only in the direction argument: -1
        // moves the task up and 1 moves it down.
        context.CommandDispatcher.Register("core.colony_ground_training_move_up", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleMove(context, ctx, -1));
        context.CommandDispatcher.Register("core.colony_ground_training_move_down", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleMove(context, ctx, 1));
        context.CommandDispatcher.Register("core.colony_ground_training_drag_reorder", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleDragReorder(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_open_rename", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleOpenRename(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_open_rename_template", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleOpenRenameTemplate(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_set_rename_name", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleSetRenameName(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_confirm_rename", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleConfirmRename(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_cancel_rename", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleCancelRename(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_open_clear_queue", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleOpenClearQueue(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_confirm_clear_queue", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleConfirmClearQueue(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_cancel_clear_queue", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleCancelClearQueue(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_set_percentage", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleSetTaskPercentage(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_set_formation_name", (ctx, payload) =>
            GroundTrainingColonyCommandSupport.HandleSetFormationName(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_ground_training_toggle_use_roman", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleToggleUseRoman(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_toggle_build_replacements", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleToggleBuildReplacements(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_instant_build", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleInstantBuild(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_sm_instant", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleSmInstantBuild(context, ctx));
        context.CommandDispatcher.Register("core.colony_ground_training_dismiss_warn", (ctx, _) =>
            GroundTrainingColonyCommandSupport.HandleDismissWarn(context, ctx));
        // Ground-unit stockpile commands for the colony screen. The select commands carry a
        // payload, while the scrap, transfer and disassemble commands act on what is already
        // selected.
        context.CommandDispatcher.Register("core.colony_gu_stockpile_toggle_sort_creation", (ctx, _) =>
            GUStockpileCommandSupport.HandleToggleSortCreation(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_select_formation", (ctx, payload) =>
            GUStockpileCommandSupport.HandleFormationSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_select_ordnance", (ctx, payload) =>
            GUStockpileCommandSupport.HandleOrdnanceSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_select_component", (ctx, payload) =>
            GUStockpileCommandSupport.HandleComponentSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_scrap_ordnance", (ctx, _) =>
            GUStockpileCommandSupport.HandleScrapOrdnance(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_transfer_missile", (ctx, _) =>
            GUStockpileCommandSupport.HandleTransferMissile(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_transfer_component", (ctx, _) =>
            GUStockpileCommandSupport.HandleTransferComponent(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_scrap_component", (ctx, _) =>
            GUStockpileCommandSupport.HandleScrapComponent(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_disassemble_all", (ctx, _) =>
            GUStockpileCommandSupport.HandleDisassembleAll(context, ctx));
        context.CommandDispatcher.Register("core.colony_gu_stockpile_disassemble", (ctx, _) =>
            GUStockpileCommandSupport.HandleDisassemble(context, ctx));
        // The colony-screen debug seed captures unitDesignSystem so it can create a unit class
        // when the owner race has none.
        context.CommandDispatcher.Register("core.ground_debug_seed_selected_colony_combat", (ctx, _) =>
            SeedSelectedColonyCombat(context, unitDesignSystem, ctx));
        // The controller registers its own commands last, after every handler above is in place.
        groundForcesUi.RegisterCommands(context);
    }

    /// <summary>
    /// The static fields outlive the feature instance. Clearing them here keeps stale sessions, the
    /// old controller and queued seeds from carrying into a later OnEnable.
    /// </summary>
    public void OnDisable()
    {
        GroundForcesUi = null;
        GroundForcesStateByConnection.Clear();
        // Taken under the same lock as every other access to the seed list, because the console
        // command, the colony command and the drain all touch it.
        lock (PendingSeedRequestsLock)
            PendingSeedRequests.Clear();
    }

    /// <summary>
    /// Gets the state first so the entry exists, clears the navigator state for this connection,
    /// and reloads with NavMode.Open. The flag is then set to true even when no controller is
    /// present.
    /// </summary>
    internal static void OpenGroundForces(IFeatureContext context, string connectionId)
    {
        var state = GetOrCreateGroundForcesState(connectionId);
        StaticScreenNavigator.ClearState(connectionId);
        GroundForcesUi?.Reload(context, connectionId, NavMode.Open);
        state.IsOpen = true;
    }

    /// <summary>
    /// Registered as a console command that only the SpaceMaster role may run. It validates its
    /// input and queues the request; it does not clone anything itself.
    /// </summary>
    [ConsoleCommand(
        "core.ground_debug_seed_combat",
        "Clones a deployed ground formation into a hostile attacking force on the same body.",
        "core.ground_debug_seed_combat <formationId>",
        PlayerRole.SpaceMaster)]
    public string SeedGroundCombat(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // The checks run in this order: SpaceMaster mode, arguments, world, formation, deployment
        // and race. The first failure returns its message as the command's reply.
        if (!SpaceMasterCommandSupport.ValidateSpaceMasterMode(ctx, out var spaceMasterError))
            return spaceMasterError!;

        // Rejects both a missing argument and one that does not parse as an entity id, with the
        // same usage text.
        if (args.Count < 1 ||
            !SpaceMasterCommandSupport.TryParseEntityId(args[0], out var formationId))
        {
            return "Error: Usage: core.ground_debug_seed_combat <formationId>";
        }

        // The world is resolved from the console service provider, not from a feature context.
        if (ctx.Services.GetService(typeof(IWorld)) is not IWorld world)
            return "Error: World not available.";

        // The id is normalized before lookup, and the normalized value is the one echoed in errors
        // and queued.
        formationId = SpaceMasterCommandSupport.NormalizeEntityId(formationId);
        var formationRef = world.GetEntity(formationId);
        if (formationRef == null ||
            !formationRef.Has<GroundFormation>())
        {
            return $"Error: Formation {formationId} was not found.";
        }

        var formation = formationRef.Get<GroundFormation>();
        // A formation counts as deployed only when PopulationId is above zero and it is not aboard
        // a ship. For example, PopulationId 0 is rejected, and PopulationId 5 with a valid
        // ShipEntityId is also rejected.
        if (formation.PopulationId <= 0 ||
            formation.ShipEntityId != EntityId.Invalid)
        {
            return "Error: Formation must be deployed on a colony body.";
        }

        // The formation's race must exist and carry RaceComponent. TrySeedGroundCombat copies that
        // component, and it repeats this check when the seed is applied.
        var raceRef = world.GetEntity(formation.RaceEntityId);
        if (raceRef == null || !raceRef.Has<RaceComponent>())
            return $"Error: Source race {formation.RaceEntityId} was not found.";

        // Only the id is queued here. The world can change before the drain, so
        // TrySeedGroundCombat validates everything again.
        lock (PendingSeedRequestsLock)
            PendingSeedRequests.Add(formationId);

        return $"Queued hostile ground combat seed for formation {formationId}. Advance simulation to apply it.";
    }

    /// <summary>
    /// Copies and empties the queue in one locked step, so each id is handed out once. The caller
    /// owns the returned list, and an empty queue yields a new empty list.
    /// </summary>
    internal static List<EntityId> DrainPendingSeedRequests()
    {
        lock (PendingSeedRequestsLock)
        {
            if (PendingSeedRequests.Count == 0)
                return new List<EntityId>();

            var requests = new List<EntityId>(PendingSeedRequests);
            PendingSeedRequests.Clear();
            return requests;
        }
    }

    /// <summary>
    /// On failure it returns false, leaves both out ids invalid and sets error; nothing is created
    /// before all three checks pass. On success it creates one race entity, one formation entity
    /// and one entity per source element.
    /// </summary>
    internal static bool TrySeedGroundCombat(
        IWorld world,
        EntityId formationId,
        out EntityId hostileFormationId,
        out EntityId hostileRaceId,
        out string? error)
    {
        hostileFormationId = EntityId.Invalid;
        hostileRaceId = EntityId.Invalid;
        error = null;

        // Normalized again because queued ids can also come from SeedSelectedColonyCombat, which
        // adds a freshly created id without normalizing it.
        formationId = SpaceMasterCommandSupport.NormalizeEntityId(formationId);
        var formationRef = world.GetEntity(formationId);
        if (formationRef == null ||
            !formationRef.Has<GroundFormation>())
        {
            error = $"Formation {formationId} was not found.";
            return false;
        }

        // The formation is read into a local, edited and set on the new entity only, so the source
        // formation entity is never written back.
        var template = formationRef.Get<GroundFormation>();
        if (template.PopulationId <= 0 ||
            template.ShipEntityId != EntityId.Invalid)
        {
            error = "Formation must be deployed on a colony body.";
            return false;
        }

        var sourceRaceRef = world.GetEntity(template.RaceEntityId);
        if (sourceRaceRef == null ||
            !sourceRaceRef.Has<RaceComponent>())
        {
            error = $"Source race {template.RaceEntityId} was not found.";
            return false;
        }

        // Scans every GroundFormationElement in the world and keeps copies of those whose
        // formation id matches, before any new entity is created.
        var clonedElements = new List<GroundFormationElement>();
        world.ForEach<GroundFormationElement>((_, ref element) =>
        {
            if (element.FormationEntityId != formationId)
                return;

            clonedElements.Add(element);
        });

        // The hostile side gets a new race entity with replication group 0. RaceComponent is
        // always copied, and the other four race components are copied only when the source race
        // has them.
        var debugRaceRef = world.CreateEntity();
        debugRaceRef.Set(new ReplicationGroup { GroupId = 0 });
        debugRaceRef.Set(sourceRaceRef.Get<RaceComponent>());
        if (sourceRaceRef.Has<SpeciesComponent>())
            debugRaceRef.Set(sourceRaceRef.Get<SpeciesComponent>());
        if (sourceRaceRef.Has<RaceProductionRates>())
            debugRaceRef.Set(sourceRaceRef.Get<RaceProductionRates>());
        if (sourceRaceRef.Has<RaceAutoAssignComponent>())
            debugRaceRef.Set(sourceRaceRef.Get<RaceAutoAssignComponent>());
        if (sourceRaceRef.Has<CrewPoolComponent>())
            debugRaceRef.Set(sourceRaceRef.Get<CrewPoolComponent>());

        var debugFormationRef = world.CreateEntity();
        debugFormationRef.Set(new ReplicationGroup { GroupId = 0 });
        // Only the race and field position change, so the clone keeps the source's PopulationId,
        // sits on the same colony body and is set to attack.
        template.RaceEntityId = debugRaceRef.Id;
        template.FieldPosition = GroundFieldPosition.FrontlineAttack;
        debugFormationRef.Set(template);
        // Metadata such as the name is copied when present, so the hostile formation shows the
        // source's name.
        if (formationRef.Has<MetadataComponent>())
            debugFormationRef.Set(formationRef.Get<MetadataComponent>());

        // Each element copy keeps its unit class, counts and condition and is pointed at the new
        // formation. For example, a source with three elements yields five new entities: a race, a
        // formation and three elements.
        foreach (var sourceElement in clonedElements)
        {
            var elementRef = world.CreateEntity();
            elementRef.Set(new ReplicationGroup { GroupId = 0 });
            var clone = sourceElement;
            clone.FormationEntityId = debugFormationRef.Id;
            elementRef.Set(clone);
        }

        hostileFormationId = debugFormationRef.Id;
        hostileRaceId = debugRaceRef.Id;
        return true;
    }

    /// <summary>
    /// Guards PendingSeedRequests. Every read and write of the list in this class happens inside a
    /// lock on this object.
    /// </summary>
    private static readonly object PendingSeedRequestsLock = new();
    private static readonly List<EntityId> PendingSeedRequests = new();

    /// <summary>
    /// Builds a defending formation for the owner of the colony selected on the colony screen and
    /// queues it for seeding. The applied seed then clones that force as the attacker, so both
    /// sides start with identical units. Each lookup failure returns silently.
    /// </summary>
    private static void SeedSelectedColonyCombat(IFeatureContext featureContext, GroundUnitDesignSystem unitDesignSystem, CommandContext ctx)
    {
        // The colony-screen state entity id comes from EnsureEntityId; the null and component
        // checks below still guard the lookup.
        var uiEntity = featureContext.World.GetEntity(ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World));
        if (uiEntity == null || !uiEntity.Has<Torlavan4X.Core.Components.ColonyManagementUiStateComponent>())
            return;

        var colonyId = uiEntity.Get<Torlavan4X.Core.Components.ColonyManagementUiStateComponent>().SelectedColonyId;
        // Returns when no colony is selected on the screen.
        if (colonyId == EntityId.Invalid)
            return;

        var colonyRef = featureContext.World.GetEntity(colonyId);
        if (colonyRef == null || !colonyRef.Has<Torlavan4X.Core.Components.ColonyComponent>())
            return;

        var raceId = colonyRef.Get<Torlavan4X.Core.Components.ColonyComponent>().OwnerRaceId;
        // Reuses the first unit class found for the owner race and creates one only when the race
        // has none.
        var unitClassId = FindRaceUnitClass(featureContext.World, raceId);
        if (unitClassId == EntityId.Invalid)
        {
            // The request asks for an infantry class with component id 1, the first infantry
            // armour type, no capabilities, and no STO weapon design.
            var createResult = unitDesignSystem.CreateUnitClass(
                featureContext.World,
                featureContext.Registry,
                new GroundUnitDesignRequest(
                    RaceEntityId: raceId,
                    Name: "Debug Rifle Squad",
                    BaseType: GroundUnitBaseType.Infantry,
                    // No armour component is named, so the squad wears the base type's first armour.
                    ArmourType: GroundCombatDataRegistry.GetArmourTypesForBaseType(GroundUnitBaseType.Infantry)[0].Id,
                    ComponentIds: new[] { 1 },
                    CapabilityIds: Array.Empty<int>(),
                    NonCombat: false,
                    PointDefence: false,
                    GuClassType: 0,
                    StoWeaponDesignEntityId: EntityId.Invalid));
            // When creation fails, the method stops before creating any formation, so no partial
            // force is left behind.
            if (!createResult.IsValid)
                return;

            unitClassId = createResult.EntityId;
        }

        // PopulationId is the colony entity's Id cast to int. A positive id with no ship passes
        // the deployment check in TrySeedGroundCombat; for example, colony id 42 gives
        // PopulationId 42.
        var formationRef = featureContext.World.CreateEntity();
        formationRef.Set(new GroundFormation
        {
            FormationTemplateId = 0,
            RaceEntityId = raceId,
            PopulationId = (int)colonyId.Id,
            ShipEntityId = EntityId.Invalid,
            ParentFormationId = 0,
            AssignedFormationId = 0,
            FieldPosition = GroundFieldPosition.FrontlineDefence,
            RequiredRank = 0,
            ActiveSensorsOn = false,
            Civilian = false,
            DoNotRecover = false,
            ReplacementTemplateId = 0,
            UseForReplacements = false,
            ReplacementPriority = 0,
        });
        formationRef.Set(new MetadataComponent { Name = (FixedString32)"Debug Defence Force" });

        // A single element of 10 units, with morale 100, supply 10 and fortification 1.0. Its STO
        // targeting is the default for the chosen class.
        var elementRef = featureContext.World.CreateEntity();
        elementRef.Set(new GroundFormationElement
        {
            FormationEntityId = formationRef.Id,
            UnitClassDefEntityId = unitClassId,
            UnitCount = 10,
            SpeciesEntityId = EntityId.Invalid,
            Morale = 100,
            FortificationLevel = 1.0f,
            CurrentSupply = 10,
            DamageAccumulation = 0f,
            StoTargetSelection = GroundCombatSupport.DefaultStoTargetingForClass(featureContext.World, unitClassId),
        });

        // Queues the new defence force, so its hostile clone is built when the queue is drained,
        // just as it would be from the console.
        lock (PendingSeedRequestsLock)
            PendingSeedRequests.Add(formationRef.Id);

        // Refreshes the colony screen for the connection that issued the command.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Scans every unit class and keeps the first match in iteration order. It returns
    /// EntityId.Invalid when the race owns no class.
    /// </summary>
    private static EntityId FindRaceUnitClass(IWorld world, EntityId raceId)
    {
        var resolvedId = EntityId.Invalid;
        world.ForEach<GroundUnitClassDef>((entityId, ref unitClass) =>
        {
            if (resolvedId == EntityId.Invalid && unitClass.RaceEntityId == raceId)
                resolvedId = entityId;
        });
        return resolvedId;
    }
}
