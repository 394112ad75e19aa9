/*
 * Builds and refreshes the per-connection system viewer screen and reacts to its commands.
 * RegisterCommands maps each "core.system_viewer.*" command to a handler, and each handler updates
 * the connection's SystemViewerSessionState. Most handlers then rebuild the screen through
 * ReloadSystemViewer, which clones the "system_viewer" widget template, fills it in PopulateLayout
 * and navigates to it with NavMode.Replace. PopulateLayout first resolves the selected system and
 * race, then writes the selectors, info labels, star summary, tables and modal and button states
 * into the clone. The jump-point row selection only patches buttons over the network, and entering
 * a jump point only changes the state and notifies the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.ActiveRace;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Serves two purposes: the asset key for the widget template and the view id passed to
    /// Navigation.NavigateTo.
    /// </summary>
    private const string AssetId = "system_viewer";
    /// <summary>
    /// Reference physical values used for converting sizes and masses: diameter and radii in
    /// kilometres, masses in kilograms, and G in SI units.
    /// </summary>
    private const double SolarDiameterKm = 1.39268e6;
    /// <summary>
    /// Filter keys for the body, moon, asteroid and comet list filters.
    /// </summary>
    private const string FilterAll = "all";
    private const string FilterMinerals = "minerals";
    private const string FilterHide = "hide";
    /// <summary>
    /// Earth and solar reference masses in kilograms, used for expressing body masses in relative
    /// units.
    /// </summary>
    private const double EarthMassKg = 5.972e24;
    private const double SolarMassKg = 1.98847e30;
    private const double EarthRadiusKm = 6371d;
    private const double SolarRadiusKm = 696340d;
    private const double GravitationalConstant = 6.6743e-11;

    /// <summary>
    /// Each lambda keeps the feature context and passes along the per-command context, whose
    /// ConnectionId picks the session state to change.
    /// </summary>
    internal void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register("core.system_viewer.select_system", (ctx, payload) =>
        {
            HandleSelectSystem(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.select_race", (ctx, payload) =>
        {
            HandleSelectRace(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.toggle_star_summary", (ctx, _) =>
        {
            HandleToggleStarSummary(context, ctx);
        });
        context.CommandDispatcher.Register("core.system_viewer.set_body_filter", (ctx, payload) =>
        {
            HandleSetBodyFilter(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.set_moon_filter", (ctx, payload) =>
        {
            HandleSetMoonFilter(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.set_asteroid_filter", (ctx, payload) =>
        {
            HandleSetAsteroidFilter(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.set_comet_filter", (ctx, payload) =>
        {
            HandleSetCometFilter(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.toggle_body_flags", (ctx, payload) =>
        {
            HandleToggleBodyFlags(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.toggle_column_group", (ctx, payload) =>
        {
            HandleToggleColumnGroup(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.select_body_row", (ctx, payload) =>
        {
            HandleSelectBodyRow(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.center_on_body", (ctx, payload) =>
        {
            HandleCenterOnBody(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.select_jp_row", (ctx, payload) =>
        {
            HandleSelectJpRow(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.enter_jp", (ctx, payload) =>
        {
            HandleEnterJp(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.system_viewer.select_star_row", (ctx, payload) =>
        {
            HandleSelectStarRow(context, ctx, payload);
        });
    }

    /// <summary>
    /// Rebuilds the whole viewer for one connection. Whatever mode is passed, navigation uses
    /// NavMode.Replace, so the new layout replaces the current view.
    /// </summary>
    internal void ReloadSystemViewer(
        IFeatureContext context,
        string connectionId,
        NavMode mode = NavMode.Push)
    {
        WidgetDefinition? template = context.Assets.Get<WidgetDefinition>(AssetId);
        // Without the template nothing can be rendered, so the method logs a warning and leaves
        // the client's view unchanged.
        if (template is null)
        {
            context.Logger.Warn("SystemViewer", $"Missing UI asset: {AssetId}");
            return;
        }

        // Session-specific values are written into the result of WidgetUtils.CloneWidget, not into
        // the asset returned by Assets.Get.
        WidgetDefinition layout = WidgetUtils.CloneWidget(template);
        PopulateLayout(layout, context, connectionId);
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Layout, layout, NavMode.Replace);
    }

    /// <summary>
    /// The order of steps matters. The system options are built before the selected system is
    /// resolved against them. The selected system is resolved before the star check and before
    /// anything that reads state.SelectedSystemId. The race selection is resolved before the info
    /// fields and star summary use it. If sendSystemChanged is false, the shared viewed-system id
    /// and the SystemView.SystemChanged message are skipped, but the viewer race id is still
    /// published.
    /// </summary>
    private void PopulateLayout(
        WidgetDefinition layout,
        IFeatureContext context,
        string connectionId,
        bool sendSystemChanged = true)
    {
        IWorld world = context.World;
        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(connectionId);
        EntityId viewerRaceId = ResolveViewerRaceId(world, connectionId);
        List<SelectOptionDefinition> systemOptions = BuildSystemOptions(world, connectionId, viewerRaceId);
        state.SelectedSystemId = ResolveSelectedSystemId(state.SelectedSystemId, systemOptions, connectionId, viewerRaceId, world);
        if (sendSystemChanged)
        {
            SystemViewContext.CurrentViewedSystemId = state.SelectedSystemId;
        }
        SystemViewContext.CurrentViewerRaceId = viewerRaceId.Id;

        // The selected star must belong to the selected system. If it doesn't, it falls back to
        // the system entity's own id. If no system is selected, the star selection is cleared to
        // 0.
        if (state.SelectedSystemId > 0)
        {
            var systemStarIds = CollectSystemStarIds(world, state.SelectedSystemId);
            if (!systemStarIds.Contains(state.SelectedStarId))
            {
                state.SelectedStarId = state.SelectedSystemId;
            }
        }
        else
        {
            state.SelectedStarId = 0;
        }
        if (sendSystemChanged)
        {
            context.Network.SendToConnection(connectionId, "SystemView.SystemChanged", new { CelestialID = state.SelectedSystemId });
        }

        // Race options are built after the system has been resolved. The stored race selection is
        // then checked against these options, with the viewer race as the fallback.
        List<SelectOptionDefinition> raceOptions = BuildRaceOptions(world, viewerRaceId);
        state.SelectedRaceId = ResolveSelectedRaceId(state.SelectedRaceId, raceOptions, viewerRaceId);

        SetSystemSelector(layout, systemOptions, state.SelectedSystemId);
        SetRaceSelector(layout, raceOptions, state.SelectedRaceId);
        SetSystemInfoFields(layout, world, state.SelectedSystemId, state.SelectedRaceId);
        SetStarSummaryState(layout, state, BuildStarSummaryRows(world, state.SelectedSystemId, state.SelectedRaceId, context.Registry));
        PopulateBodyTable(layout, context, connectionId, state);
        PopulateBodyDetail(layout, context, connectionId, state);
        PopulateJumpPointGrid(layout, world, state.SelectedSystemId, connectionId);
        ApplySpaceMasterVisibility(layout, connectionId);
        EnsureZoneCVisibleForJumpPoints(layout);
        UpdateExploreJpButton(layout, world, state);
        ApplyChangePosModalState(layout, state);
        ApplyCreateRuinsModalState(layout, state);
        ApplyRedoMineralsModalState(layout, state, world);
        ApplyMinAsTextModalState(layout, state, world, context.Registry.Get<GameResource>());
        ApplySpecifyMineralsModalState(layout, state, world, context.Registry.Get<GameResource>());
        ApplyCreateRaceErrorModalState(layout, state);
        ApplyCreateSystemModalState(layout, state);
        ApplyAddStarModalState(layout, state, context.Registry, world);
        ApplyAddBodyModalState(layout, state, context.Registry, world);
        ApplyAddMoonsModalState(layout, state);
        ApplyMineralButtonEnablement(layout, state, world);
        ApplyAddBodyButtonEnablement(layout, state);
        ApplyDeleteAsteroidsButtonEnablement(layout, world, state);
        ApplyAddMoonsButtonEnablement(layout, world, state);
        ApplyLagrangeButtonEnablement(layout, world, state);
        ApplyDeleteBodyModalState(layout, state);
        ApplyDeleteBodyButtonEnablement(layout, state);
        ApplyModifyBodyModalState(layout, world, state);
        ApplyModifyBodyButtonEnablement(layout, state);
        ApplyBottomBarRenameModalStates(layout, state);
        ApplyBottomBarRestrictJpModalState(layout, state);
        ApplyBottomBarBanBodyModalState(layout, state);
        ApplyBottomBarRegenJpModalState(layout, state);
        ApplyBottomBarRegenMinModalState(layout, state);
        ApplyBottomBarDeleteSystemModalState(layout, state);
        ApplyBottomBarButtonEnablement(layout, state, world, connectionId);
        ApplyAllSystemViewToggle(layout, state);
    }

    /// <summary>
    /// A missing, unparsable or non-positive system id leads to a plain reload that keeps the old
    /// selection. A valid id resets the body selection and the star selection to 0, so
    /// PopulateLayout's star check decides which star is shown.
    /// </summary>
    private void HandleSelectSystem(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryParsePayloadLong(payload, out long systemId) || systemId <= 0)
        {
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SelectedSystemId = systemId;
        state.SelectedBodyId = EntityId.Invalid;
        state.SelectedStarId = 0;
        // Clears the body info shown by the display feature before the new system's layout is
        // built, since the body selection has just been reset.
        SystemViewDisplayFeature.ClearBodyInfo(context, ctx.ConnectionId);

        WidgetDefinition? template = context.Assets.Get<WidgetDefinition>(AssetId);
        // Unlike ReloadSystemViewer, this path returns without logging when the template is
        // missing.
        if (template is null)
        {
            return;
        }

        WidgetDefinition layout = WidgetUtils.CloneWidget(template);
        // Selecting a system by hand sends SystemView.SystemChanged to the client and updates the
        // shared viewed-system id.
        PopulateLayout(layout, context, ctx.ConnectionId, sendSystemChanged: true);
        context.Navigation.NavigateTo(ctx.ConnectionId, AssetId, ViewType.Layout, layout, NavMode.Replace);
    }

    /// <summary>
    /// Sets the active race for the connection first, then stores the same id with generation 0 as
    /// the viewer's selected race, and reloads.
    /// </summary>
    private void HandleSelectRace(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryParsePayloadLong(payload, out long raceId) || raceId <= 0)
        {
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        ActiveRaceCommands.SetActiveRace(context.World, ctx.ConnectionId, raceId, ctx.Logger);
        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SelectedRaceId = new EntityId(raceId, 0);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Flips the expanded flag and reloads, so SetStarSummaryState redraws the panel visibility and
    /// the button label from the new value.
    /// </summary>
    private void HandleToggleStarSummary(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.IsStarSummaryExpanded = !state.IsStarSummaryExpanded;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores the clicked jump point's id and sends only button patches, with no full layout
    /// rebuild. A payload that doesn't parse to a positive id leaves every jump-point button
    /// disabled after PatchJpButtons.
    /// </summary>
    private void HandleSelectJpRow(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SelectedJumpPointEntityId = ParseEntityIdFromRowPayload(payload);
        PatchJpButtons(context, ctx.ConnectionId, state);
    }

    /// <summary>
    /// Works out three flags from the selected jump point. enabled means the id refers to an
    /// existing entity with a JumpPointComponent. linked means it has a positive
    /// LinkedSystemEntityId. stable means JumpGateStrength is at least 1000. Each flag starts
    /// false, so a stale or invalid id disables every button.
    /// </summary>
    private void PatchJpButtons(IFeatureContext context, string connectionId, SystemViewerSessionState state)
    {
        var world = context.World;
        var updates = new List<object>();

        bool enabled = false;
        bool linked = false;
        bool stable = false;

        if (state.SelectedJumpPointEntityId > 0)
        {
            var entity = world.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
            if (entity != null && entity.Has<JumpPointComponent>())
            {
                enabled = true;
                ref var jp = ref entity.Get<JumpPointComponent>();
                linked = jp.LinkedSystemEntityId > 0;
                stable = jp.JumpGateStrength >= 1000;
            }
        }

        // The label reads "Enter JP" only for a valid, linked jump point. Both an invalid
        // selection and an unlinked one show "Explore JP".
        updates.Add(new { Id = "sv_sm_explore_jp", Property = "Text", Value = !enabled ? "Explore JP" : linked ? "Enter JP" : "Explore JP" });
        updates.Add(new { Id = "sv_sm_explore_jp", Property = "IsEnabled", Value = enabled });

        foreach (var id in new[] { "sv_sm_del_jp", "sv_sm_change_pos" })
            updates.Add(new { Id = id, Property = "IsEnabled", Value = enabled });

        // Exactly one of stabilize and destabilize is enabled for a valid jump point. For example,
        // strength 999 enables stabilize, and strength 1000 enables destabilize.
        updates.Add(new { Id = "sv_sm_stabilize_jp", Property = "IsEnabled", Value = enabled && !stable });
        updates.Add(new { Id = "sv_sm_destabilize_jp", Property = "IsEnabled", Value = enabled && stable });

        // All updates go out in one UI.Patch message, as an array of {Id, Property, Value} entries
        // for the client to apply to widgets by id.
        context.Network.SendToConnection(connectionId, "UI.Patch", new { Updates = updates.ToArray() });
    }

    /// <summary>
    /// Non-positive or unparsable row ids are ignored. A valid star selection clears the body
    /// selection, so the detail panel doesn't keep showing a body from the earlier selection.
    /// </summary>
    private void HandleSelectStarRow(IFeatureContext context, CommandContext ctx, object? payload)
    {
        long starId = ParseEntityIdFromRowPayload(payload);
        if (starId <= 0)
        {
            return;
        }

        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SelectedStarId = starId;
        state.SelectedBodyId = EntityId.Invalid;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// An explicit jump-point id in the payload overrides the stored row selection and is also
    /// saved. Without one, the id stored by HandleSelectJpRow is used.
    /// </summary>
    private void HandleEnterJp(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);

        long explicitJpId = ParseEntityIdFromRowPayload(payload);
        if (explicitJpId > 0)
        {
            state.SelectedJumpPointEntityId = explicitJpId;
        }

        IEntityRef? jumpEntity = context.World.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
        // Does nothing if the entity is gone, isn't a jump point, or has no linked system, so an
        // unexplored jump point can't be entered.
        if (jumpEntity is null || !jumpEntity.Has<JumpPointComponent>())
        {
            return;
        }

        ref JumpPointComponent jumpPoint = ref jumpEntity.Get<JumpPointComponent>();
        if (jumpPoint.LinkedSystemEntityId <= 0)
        {
            return;
        }

        // Switches the session to the linked system and resets the body and star selection. Both
        // the viewed-system id and the replication filter are pointed at the target, and the
        // client is told through SystemView.SystemChanged. No layout is rebuilt here.
        long targetSystemId = jumpPoint.LinkedSystemEntityId;
        state.SelectedSystemId = targetSystemId;
        state.SelectedBodyId = EntityId.Invalid;
        state.SelectedStarId = 0;
        SystemViewContext.CurrentViewedSystemId = targetSystemId;
        SystemViewContext.ReplicationSystemFilterId = targetSystemId;
        context.Network.SendToConnection(ctx.ConnectionId, "SystemView.SystemChanged", new { CelestialID = targetSystemId });
    }

    /// <summary>
    /// Leaves the layout untouched if the selector widget is missing or isn't a select. An empty
    /// Value means nothing is selected when no system id is positive.
    /// </summary>
    private static void SetSystemSelector(WidgetDefinition layout, List<SelectOptionDefinition> options, long selectedSystemId)
    {
        if (WidgetUtils.FindById(layout, "sv_system_selector") is not SelectDefinition selector)
        {
            return;
        }

        selector.Options = options;
        selector.Value = selectedSystemId > 0 ? selectedSystemId.ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Option values are the race's Id as invariant text, so the Value must use the same format to
    /// match an option. EntityId.Invalid maps to an empty Value.
    /// </summary>
    private static void SetRaceSelector(WidgetDefinition layout, List<SelectOptionDefinition> options, EntityId selectedRaceId)
    {
        if (WidgetUtils.FindById(layout, "sv_race_selector") is not SelectDefinition selector)
        {
            return;
        }

        selector.Options = options;
        selector.Value = selectedRaceId != EntityId.Invalid ? selectedRaceId.Id.ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Hides the context label when the text is null, empty or whitespace, so an empty line doesn't
    /// take up space.
    /// </summary>
    private static void SetContextText(WidgetDefinition layout, string text)
    {
        if (WidgetUtils.FindById(layout, "sv_zone_a_context_text") is LabelDefinition label)
        {
            label.Text = text;
            label.IsVisible = !string.IsNullOrWhiteSpace(text);
        }
    }

    /// <summary>
    /// Age always shows "--". With no system selected, every info label shows "--". Otherwise the
    /// labels show the selected race's name, the jump-survey points per location, and two
    /// completed/total survey counts for the selected race.
    /// </summary>
    private static void SetSystemInfoFields(WidgetDefinition layout, IWorld world, long systemId, EntityId raceId)
    {
        if (systemId <= 0)
        {
            SetInfoLabel(layout, "sv_info_age", "--");
            SetInfoLabel(layout, "sv_info_discovered", "--");
            SetInfoLabel(layout, "sv_info_jsp", "--");
            SetInfoLabel(layout, "sv_info_jp_survey", "--");
            SetInfoLabel(layout, "sv_info_sb_survey", "--");
            return;
        }

        SetInfoLabel(layout, "sv_info_age", "--");
        SetInfoLabel(layout, "sv_info_discovered", ResolveDiscoveredRace(world, raceId));
        // "N0" gives a grouped integer in invariant culture, for example 1200 becomes "1,200".
        SetInfoLabel(layout, "sv_info_jsp", CalculateJspPerLocation(world, systemId).ToString("N0", CultureInfo.InvariantCulture));

        var (completedJpLocations, jpLocationCount) = CountGravSurveyProgress(world, systemId, raceId.Id);
        SetInfoLabel(layout, "sv_info_jp_survey", $"{completedJpLocations}/{jpLocationCount}");

        var (completedLocations, locationCount) = CountGeoSurveyProgress(world, systemId, raceId.Id);
        SetInfoLabel(layout, "sv_info_sb_survey", $"{completedLocations}/{locationCount}");
    }

    private static void SetInfoLabel(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is LabelDefinition label)
        {
            label.Text = text;
        }
    }

    /// <summary>
    /// A non-positive race id means no race is selected, so "--" is shown instead of a name lookup.
    /// </summary>
    private static string ResolveDiscoveredRace(IWorld world, EntityId currentRaceId)
    {
        if (currentRaceId.Id <= 0)
        {
            return "--";
        }

        return ResolveEntityName(world, currentRaceId.Id);
    }

    /// <summary>
    /// A missing system entity, or one without a CelestialBodyComponent, gives the flat default of
    /// 400. Otherwise the star mass is normalized, passed through the survey mass function,
    /// multiplied by 400, truncated and floored at 1. For example, a function result of 1.0 gives
    /// 400, and 0.0012 gives 0.48, which truncates to 0 and is raised to 1.
    /// </summary>
    private static double CalculateJspPerLocation(IWorld world, long systemId)
    {
        var systemEntity = world.GetEntity(new EntityId(systemId, 0));
        if (systemEntity is null || !systemEntity.Has<CelestialBodyComponent>())
        {
            return 400;
        }

        double massSol = SurveyLocationGenerationSystem.MassFunction(
            SurveyLocationGenerationSystem.NormalizeStarMass(systemEntity.Get<CelestialBodyComponent>().Mass));

        return Math.Max(1, Math.Truncate(massSol * 400.0));
    }

    /// <summary>
    /// Collects the distinct survey-location ids for the system, then counts the race's survey
    /// records that point at one of those locations. Each matching record counts once. The total is
    /// floored at 1, so a system with no locations shows "0/1" rather than "0/0".
    /// </summary>
    private static (int Completed, int Total) CountGravSurveyProgress(IWorld world, long systemId, long raceId)
    {
        // Total: all JP survey locations in this system.
        var locationIds = new HashSet<long>();
        world.ForEach<SurveyLocationComponent>((EntityId id, ref SurveyLocationComponent comp) =>
        {
            if (comp.SystemEntityId == systemId)
                locationIds.Add(id.Id);
        });

        int completed = 0;
        world.ForEach<SurveyedLocationRecordComponent>((EntityId _, ref SurveyedLocationRecordComponent record) =>
        {
            if (record.FactionEntityId == raceId &&
                locationIds.Contains(record.LocationEntityId))
                completed++;
        });

        return (completed, Math.Max(1, locationIds.Count));
    }

    /// <summary>
    /// A body counts toward the total only if it isn't the system entity itself, requires survey
    /// points, and resolves to this system. Completed counts the race's body records for those
    /// bodies. The total is floored at 1, so a system with no such bodies shows "0/1".
    /// </summary>
    private static (int Completed, int Total) CountGeoSurveyProgress(IWorld world, long systemId, long raceId)
    {
        // Total: bodies in this system that carry survey points.
        var bodyIds = new HashSet<long>();
        world.ForEach<CelestialBodyComponent, GeoSurveyStateComponent>((EntityId id, ref CelestialBodyComponent comp, ref GeoSurveyStateComponent geo) =>
        {
            if (id.Id != systemId && geo.PointsRequired > 0 && DetectionSupport.ResolveBodySystemId(world, id) == systemId)
                bodyIds.Add(id.Id);
        });

        // Completed: SurveyedBodyRecordComponent on any body in this system for this race.
        int completed = 0;
        world.ForEach<SurveyedBodyRecordComponent>((EntityId _, ref SurveyedBodyRecordComponent record) =>
        {
            if (record.FactionEntityId == raceId && bodyIds.Contains(record.BodyEntityId))
                completed++;
        });

        return (completed, Math.Max(1, bodyIds.Count));
    }

    /// <summary>
    /// Panel visibility and the collapse button label both follow IsStarSummaryExpanded. The grid
    /// rows are always set, but SelectedKey is written only for a positive star id, so with no
    /// selection the grid keeps the template's key.
    /// </summary>
    private static void SetStarSummaryState(WidgetDefinition layout, SystemViewerSessionState state, List<Dictionary<string, object?>> rows)
    {
        if (WidgetUtils.FindById(layout, "sv_star_summary_panel") is { } panel)
        {
            panel.IsVisible = state.IsStarSummaryExpanded;
        }

        if (WidgetUtils.FindById(layout, "sv_star_summary_collapse") is ButtonDefinition collapseButton)
        {
            collapseButton.Text = state.IsStarSummaryExpanded ? "Hide Stars" : "Show Stars";
        }

        if (WidgetUtils.FindById(layout, "sv_star_summary_grid") is DataGridDefinition grid)
        {
            grid.Rows = rows;
            if (state.SelectedStarId > 0)
            {
                grid.SelectedKey = state.SelectedStarId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Exposes IsCompanionStar to other classes without changing its rules.
    /// </summary>
    internal static bool IsCompanionStarPublic(IWorld world, EntityId id) => IsCompanionStar(world, id);

    /// <summary>
    /// True only when the entity orbits a parent that exists and is a celestial body of type Star.
    /// An entity with no orbit, or with an Invalid parent, is not a companion.
    /// </summary>
    private static bool IsCompanionStar(IWorld world, EntityId id)
    {
        IEntityRef? entity = world.GetEntity(id);
        if (entity is null || !entity.Has<OrbitComponent>())
            return false;
        EntityId parent = entity.Get<OrbitComponent>().Parent;
        if (parent == EntityId.Invalid)
            return false;
        IEntityRef? parentEntity = world.GetEntity(parent);
        return parentEntity is not null
            && parentEntity.Has<CelestialBodyComponent>()
            && parentEntity.Get<CelestialBodyComponent>().Type == CelestialType.Star;
    }

    /// <summary>
    /// With show-all on, every star system is listed. Otherwise the list holds the viewer's current
    /// system plus the systems found by the fleet and colony passes of KnownSystemsScope. If none
    /// of these add an entry, it falls back to the full list, so the selector is never left empty
    /// by this path. The dictionary keyed by system id removes duplicates. The result is sorted by
    /// name ignoring case, and each value is the id as invariant text.
    /// </summary>
    private static List<SelectOptionDefinition> BuildSystemOptions(IWorld world, string connectionId, EntityId viewerRaceId)
    {
        if (ShowAllRacesState.IsShowAllRaces(connectionId))
            return BuildAllSystemOptions(world);

        var entries = new Dictionary<long, string>();
        long currentSystemId = ResolveCurrentSystemId(world, connectionId, viewerRaceId);
        AddSystem(entries, world, currentSystemId);

        var knownSystems = new KnownSystemsScope { viewerRaceId = viewerRaceId, entries = entries, world = world };
        world.ForEach<FleetComponent>(knownSystems.AddFleetSystem);
        world.ForEach<ColonyComponent>(knownSystems.AddColonySystem);

        if (entries.Count == 0)
            return BuildAllSystemOptions(world);

        return entries
            .OrderBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new SelectOptionDefinition
            {
                Label = pair.Value,
                Value = pair.Key.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// Skips non-positive ids, ids already present (the first name added wins), and entities
    /// without metadata. The lookup uses generation 0, matching how system ids are stored as plain
    /// longs elsewhere in this class.
    /// </summary>
    private static void AddSystem(Dictionary<long, string> entries, IWorld world, long systemId)
    {
        if (systemId <= 0 || entries.ContainsKey(systemId))
        {
            return;
        }

        IEntityRef? system = world.GetEntity(new EntityId(systemId, 0));
        if (system is null || !system.Has<MetadataComponent>())
        {
            return;
        }

        entries[systemId] = system.Get<MetadataComponent>().Name.ToString();
    }

    /// <summary>
    /// Goes through every entity that has both metadata and a celestial body.
    /// StarSystemListScope.AddStarSystem decides which ones enter the list. The result is sorted
    /// and formatted the same way as in BuildSystemOptions.
    /// </summary>
    private static List<SelectOptionDefinition> BuildAllSystemOptions(IWorld world)
    {
        var entries = new Dictionary<long, string>();
        var starSystems = new StarSystemListScope { world = world, entries = entries };
        world.ForEach<MetadataComponent, CelestialBodyComponent>(starSystems.AddStarSystem);

        return entries
            .OrderBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new SelectOptionDefinition
            {
                Label = pair.Value,
                Value = pair.Key.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }
}
