/*
 * Serves the system viewer's body table and a set of space-master commands, all working on the
 * per-connection state from SystemViewerFeature.GetOrCreateSessionState. Most handlers change that
 * state or the world and then call ReloadSystemViewer, which redraws the screen. PopulateBodyTable
 * reads the same state to choose column groups, sync the filter widgets and fill the grid rows.
 * The space-master handlers are gated by GuardSmMode. They change the world (delete a system,
 * found a colony, rename bodies) and report the affected entity ids through
 * SpaceMasterCommandSupport.BroadcastMutation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Deletes the selected system in two phases. First, callbacks on a SystemRemovalScope add ids
    /// to shared lists during several world passes. Then each distinct id is destroyed once. The
    /// passes run in a fixed order because later ones read what earlier ones put in toDestroy.
    /// </summary>
    private void HandleSmDeleteSystemExecute(IFeatureContext context, CommandContext ctx)
    {
        // Without space-master mode the command does nothing, and the confirm modal's state is
        // left unchanged.
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var systemId = state.SelectedSystemId;
        // With no system selected, the modal is only closed. Nothing is deleted, nothing is
        // broadcast and the viewer is not reloaded.
        if (systemId <= 0L)
        {
            state.DeleteSystemConfirm2ModalVisible = false;
            return;
        }

        state.DeleteSystemConfirm2ModalVisible = false;
        // Clears the pending name so a later confirm dialog does not show the deleted system's
        // name.
        state._pendingDeleteSystemName = null;

        // destroyed holds every id that is actually removed, including deposits removed by
        // DestroyAllDepositsForBody. It is the list that gets broadcast. toDestroy only gathers
        // candidates.
        var destroyed = new List<EntityId>();
        var toDestroy = new List<EntityId>();
        var linkedJps = new List<EntityId>();
        var surveyProgress = new List<EntityId>();
        // The scope carries the shared lists, and each Collect callback appends to one of them as
        // ForEach visits matching entities.
        var removal = new SystemRemovalScope
        {
            systemId = systemId,
            toDestroy = toDestroy,
            world = world,
            linkedJps = linkedJps,
            surveyProgress = surveyProgress
        };

        // The primary star and every body of the system are the roots of the deletion.
        world.ForEach<CelestialBodyComponent>(removal.CollectPrimaryStar);
        world.ForEach<CelestialBodyComponent, OrbitComponent>(removal.CollectOrbitingBody);

        // The system's jump points are removed together with their far ends, so no jump point is
        // left pointing at a deleted system.
        world.ForEach<JumpPointComponent>(removal.CollectJumpPoint);
        // Far-end jump points are gathered in their own list during the jump point pass and merged
        // here, before the passes that key on jump points.
        toDestroy.AddRange(linkedJps);

        // Survey locations are added before the deposit loop, so they are also passed to
        // DestroyAllDepositsForBody.
        world.ForEach<SurveyLocationComponent>(removal.CollectSurveyLocation);

        // Delete mineral deposits for all matched bodies
        foreach (var bodyId in toDestroy)
            DestroyAllDepositsForBody(world, bodyId, destroyed);

        // Survey progress entities are collected after the deposit loop, so they never reach
        // DestroyAllDepositsForBody. They are merged into toDestroy only for the final destroy
        // pass.
        world.ForEach<GeoSurveyProgressComponent>(removal.CollectGeoSurveyProgress);
        world.ForEach<GravSurveyProgressComponent>(removal.CollectGravSurveyProgress);
        toDestroy.AddRange(surveyProgress);

        world.ForEach<SurveyedBodyRecordComponent>(removal.CollectSurveyedBodyRecord);
        world.ForEach<SurveyedLocationRecordComponent>(removal.CollectSurveyedLocationRecord);

        // Survey state is keyed by jump point, so this pass depends on the jump points already
        // being in toDestroy.
        world.ForEach<JumpPointSurveyState>(removal.CollectJumpPointSurvey);
        world.ForEach<ColonyComponent>(removal.CollectColony);
        world.ForEach<BannedBodyRecordComponent>(removal.CollectBannedBody);

        // Distinct stops an id that several passes added from being destroyed twice. An id with no
        // live entity is skipped and left out of destroyed.
        foreach (var entityId in toDestroy.Distinct())
        {
            var entity = world.GetEntity(entityId);
            if (entity is null) continue;
            destroyed.Add(entityId);
            world.DestroyEntity(entity.Id);
        }

        // Clears every selection so the next reload does not look up entities that no longer
        // exist.
        state.SelectedSystemId = 0L;
        state.SelectedBodyId = EntityId.Invalid;
        state.SelectedStarId = 0L;

        // Sends the ids that were actually removed under the "sm_delete_system" mutation name.
        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            Torlavan.Api.Console.ConsoleCommandContext.FromUiCommand(ctx),
            "sm_delete_system",
            destroyed);

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Founds a colony on the selected body for the viewer's race. A missing body or race ends the
    /// command silently, with no reload.
    /// </summary>
    private void HandleSmCreateColonyBar(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var selectedBody = FindSelectedBody(world, state);
        if (selectedBody is null)
            return;

        var viewerRaceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        if (viewerRaceId == EntityId.Invalid)
            return;

        // The command passes a zero date, skips homeworld setup and flags the request as coming
        // from the space master.
        var establishment = ColonyEstablishmentCommand.TryEstablishColony(
            world,
            selectedBody.Id,
            viewerRaceId,
            preferHomeworldSetup: false,
            currentDateUnixTicks: 0L,
            sourceIsSpaceMaster: true);

        // The mutation is broadcast only when establishment succeeds. The viewer is reloaded
        // either way, so a failure still refreshes the screen.
        if (establishment.Success)
        {
            SpaceMasterCommandSupport.BroadcastMutation(
                context.Network,
                Torlavan.Api.Console.ConsoleCommandContext.FromUiCommand(ctx),
                "sm_create_colony",
                [selectedBody.Id]);
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Flips the all-system view on each call. HandleSmNormalView below always turns it off.
    /// </summary>
    private void HandleSmAllSystemView(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.IsAllSystemView = !state.IsAllSystemView;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    private void HandleSmNormalView(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.IsAllSystemView = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Renames the selected system's planets and moons from SolBodyNameCatalog. Planets are
    /// numbered by distance from the star, and moons are numbered separately under each planet.
    /// </summary>
    private void HandleSmNameSolBodies(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        if (state.SelectedSystemId <= 0L)
            return;

        var catalog = SolBodyNameCatalog.Load();
        var systemId = state.SelectedSystemId;

        // Planets are planet-class bodies orbiting the system's star directly; moons are grouped
        // under such a planet.
        var planets = new List<(EntityId Id, IEntityRef Ref, double SemiMajorAxisAu)>();
        // Moons are keyed by their parent's raw long id, which is why the lookup below uses
        // planetId.Id and not the EntityId.
        var moonsByParent = new Dictionary<long, List<(EntityId Id, IEntityRef Ref, double SemiMajorAxisAu)>>();

        var hierarchy = new PlanetHierarchyScope { systemId = systemId, planets = planets, world = world, moonsByParent = moonsByParent };
        world.ForEach<OrbitComponent, CelestialBodyComponent, MetadataComponent>(hierarchy.CollectPlanetOrMoon);

        // Sorts planets by ascending semi-major axis before numbering. For example, axes 1.5, 0.4
        // and 1.0 AU become planets 1 (0.4), 2 (1.0) and 3 (1.5).
        planets.Sort((a, b) => a.SemiMajorAxisAu.CompareTo(b.SemiMajorAxisAu));
        var toSave = new List<EntityId>();

        for (var i = 0; i < planets.Count; i++)
        {
            var planetNumber = i + 1;
            var (planetId, planetRef, _) = planets[i];
            var canonicalPlanetName = catalog.GetPlanetName(planetNumber);
            // A null catalog name means the catalog has no name for that planet number. The planet
            // keeps its name, but its moons are still processed.
            if (canonicalPlanetName is not null && planetRef is not null)
            {
                // The name is written straight into the planet's MetadataComponent, converted to
                // FixedString32.
                planetRef.Get<MetadataComponent>().Name = (FixedString32)canonicalPlanetName;
                toSave.Add(planetId);
            }

            // A planet with no moons recorded, or an empty moon list, is done after its own
            // rename.
            if (!moonsByParent.TryGetValue(planetId.Id, out var moons) || moons.Count == 0)
                continue;

            // Moons are ordered by their own semi-major axis and numbered from 1 for each planet.
            // The second-closest moon of planet 3 asks the catalog for (3, 2).
            moons.Sort((a, b) => a.SemiMajorAxisAu.CompareTo(b.SemiMajorAxisAu));
            for (var moonIndex = 0; moonIndex < moons.Count; moonIndex++)
            {
                var canonicalMoonName = catalog.GetMoonName(planetNumber, moonIndex + 1);
                if (canonicalMoonName is null)
                    continue;

                moons[moonIndex].Ref.Get<MetadataComponent>().Name = (FixedString32)canonicalMoonName;
                toSave.Add(moons[moonIndex].Id);
            }
        }

        // The broadcast is skipped when nothing was renamed. The reload below runs in every case
        // once a system is selected.
        if (toSave.Count > 0)
        {
            SpaceMasterCommandSupport.BroadcastMutation(
                context.Network,
                Torlavan.Api.Console.ConsoleCommandContext.FromUiCommand(ctx),
                "sm_name_sol_bodies",
                toSave.ToArray());
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Builds the body grid for the session. It sets up columns and filter widgets first, then,
    /// when a system is selected, builds rows, filters them and fills the footers and the status
    /// label.
    /// </summary>
    private void PopulateBodyTable(WidgetDefinition layout, IFeatureContext context, string connectionId, SystemViewerSessionState state)
    {
        var world = context.World;
        var viewerRaceId = ResolveViewerRaceId(world, connectionId);
        // The selected body is recomputed on every populate, and it is cleared when the display's
        // selection belongs to another system.
        state.SelectedBodyId = ResolveSelectedBodyId(world, connectionId, state);

        // ResolveVisibleGroups can write default groups into state, so it must run before the
        // columns and filter widgets are built.
        var visibleGroups = ResolveVisibleGroups(state);
        SetBodyFilterWidgets(layout, state, visibleGroups);

        // Without the grid widget the filter widgets are still synced, but no rows or footers are
        // set.
        if (WidgetUtils.FindById(layout, "sv_body_table_grid") is not DataGridDefinition grid)
            return;

        grid.Columns = BuildBodyGridColumns(visibleGroups);
        grid.ColumnGroups = BuildBodyGridColumnGroups(visibleGroups);
        grid.EnableHorizontalScroll = true;
        grid.SelectionMode = "Single";

        // With no system selected, the grid is cleared and only the prompt status is shown.
        if (state.SelectedSystemId <= 0L)
        {
            grid.Rows = new List<Dictionary<string, object>>();
            grid.FooterLeftText = string.Empty;
            grid.FooterRightText = string.Empty;
            SetBodyTableStatus(layout, "Select a system to load bodies.", isVisible: true);
            return;
        }

        // The survey visibility index is built once here and shared by the deposit counts and the
        // row builder.
        var surveyVisibility = SurveyVisibilityIndex.Build(world);
        var visibleDepositsByBody = BuildVisibleDepositsByBody(world, surveyVisibility, viewerRaceId);
        var selectedSpecies = ResolveSelectedSpecies(world, state.SelectedRaceId);
        var rows = BuildBodyRows(world, context.Registry, state, state.SelectedStarId, viewerRaceId, selectedSpecies, visibleDepositsByBody, surveyVisibility);
        var filteredRows = ApplyBodyFilters(rows, state);
        grid.Rows = filteredRows.Select(model => model.Row).ToList();
        grid.FooterLeftText = filteredRows.Count == 0
            ? "No matching bodies"
            : filteredRows.Count.ToString(CultureInfo.InvariantCulture) + " bodies shown";
        // The right footer shows the system name only when no row was filtered out. Otherwise it
        // shows the unfiltered count: 12 rows cut to 5 give "5 bodies shown" and "Filtered from
        // 12".
        grid.FooterRightText = filteredRows.Count == rows.Count
            ? ResolveEntityName(world, state.SelectedSystemId)
            : "Filtered from " + rows.Count.ToString(CultureInfo.InvariantCulture);
        // The status label is shown only when the filter leaves no rows. Otherwise it is hidden
        // with empty text.
        SetBodyTableStatus(layout, filteredRows.Count == 0 ? "No bodies match the current filter set." : string.Empty, filteredRows.Count == 0 ? true : false);
    }

    /// <summary>
    /// Stores the search text trimmed. A missing payload value becomes an empty string.
    /// </summary>
    private void HandleSetBodyFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var raw = TryGetPayloadString(payload, "value", "Value");
        state.BodySearch = raw?.Trim() ?? string.Empty;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Like the asteroid and comet handlers, it stores the normalized radio value, so state holds
    /// only one of three known values.
    /// </summary>
    private void HandleSetMoonFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.MoonFilter = NormalizeBodyTypeFilter(TryGetPayloadString(payload, "value", "Value"));
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    private void HandleSetAsteroidFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.AsteroidFilter = NormalizeBodyTypeFilter(TryGetPayloadString(payload, "value", "Value"));
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    private void HandleSetCometFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CometFilter = NormalizeBodyTypeFilter(TryGetPayloadString(payload, "value", "Value"));
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Turns one body flag on or off from the changed checkbox. An unknown value changes no flag
    /// but still reloads, and a missing isChecked counts as false.
    /// </summary>
    private void HandleToggleBodyFlags(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var changedValue = TryGetPayloadString(payload, "changedValue", "ChangedValue")?.Trim().ToLowerInvariant();
        var isChecked = TryGetPayloadBool(payload, "isChecked", "IsChecked") ?? false;

        switch (changedValue)
        {
            case FilterMinerals:
                state.ShowMineralsFlag = isChecked;
                break;
            case "no_survey":
                state.ShowNoSurveyFlag = isChecked;
                break;
            case "ground_survey":
                state.ShowGroundSurveyPotential = isChecked;
                break;
            case "om_eligible":
                state.ShowOmEligible = isChecked;
                break;
            case "max_cc_temp":
                state.ShowMaxCCTemp = isChecked;
                break;
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Values are trimmed and lowercased. Anything other than the minerals or hide value, null
    /// included, falls back to FilterAll.
    /// </summary>
    private static string NormalizeBodyTypeFilter(string? raw)
    {
        return (raw?.Trim().ToLowerInvariant()) switch
        {
            FilterMinerals => FilterMinerals,
            FilterHide => FilterHide,
            _ => FilterAll
        };
    }

    /// <summary>
    /// Accepts two payload shapes. A non-empty selectedValues list replaces the whole set, and
    /// values from it are stored without trimming or lowercasing. Otherwise a single
    /// changedValue/isChecked pair adds or removes one group.
    /// </summary>
    private void HandleToggleColumnGroup(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var selectedValues = TryGetPayloadStringArray(payload, "selectedValues", "SelectedValues");
        if (selectedValues.Count > 0)
        {
            state.VisibleColumnGroups.Clear();
            foreach (var value in selectedValues)
                state.VisibleColumnGroups.Add(value);
        }
        else
        {
            var changedValue = TryGetPayloadString(payload, "changedValue", "ChangedValue")?.Trim().ToLowerInvariant();
            var isChecked = TryGetPayloadBool(payload, "isChecked", "IsChecked") ?? false;
            // A blank changedValue is ignored, so the set is left unchanged.
            if (!string.IsNullOrWhiteSpace(changedValue))
            {
                if (isChecked)
                    state.VisibleColumnGroups.Add(changedValue);
                else
                    state.VisibleColumnGroups.Remove(changedValue);
            }
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Stores the clicked body id, even when it is invalid. An invalid id clears the body info
    /// panel, and a valid one selects the body in the display feature.
    /// </summary>
    private void HandleSelectBodyRow(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var bodyId = ParseBodyIdFromPayload(payload);
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SelectedBodyId = bodyId;
        if (bodyId == EntityId.Invalid)
        {
            SystemViewDisplayFeature.ClearBodyInfo(context, ctx.ConnectionId);
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
            return;
        }
        SystemViewDisplayFeature.SelectBody(context, ctx.ConnectionId, bodyId);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Update);
    }

    /// <summary>
    /// Centers and tracks the body in the world view, then closes the viewer and navigates away. An
    /// invalid id, a missing entity or an entity with no position does nothing.
    /// </summary>
    private void HandleCenterOnBody(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var bodyId = ParseBodyIdFromPayload(payload);
        if (bodyId == EntityId.Invalid)
            return;

        var entity = context.World.GetEntity(bodyId);
        if (entity is null)
            return;

        double worldX, worldY;
        // System-view visuals are used first because their coordinates are already in AU.
        if (entity.Has<SystemViewVisualsComponent>())
        {
            var sv = entity.Get<SystemViewVisualsComponent>();
            worldX = sv.WorldXAu;
            worldY = sv.WorldYAu;
        }
        else if (entity.Has<PositionComponent>())
        {
            var pos = entity.Get<PositionComponent>();
            // Values with magnitude of 1000 or more are treated as kilometres and divided by
            // 1.496e8 km per AU. Smaller values are taken as AU. For example, 2.992e8 becomes 2.0,
            // while 5.2 stays 5.2.
            worldX = Math.Abs(pos.X) >= 1000 ? pos.X / 1.496e8 : pos.X;
            worldY = Math.Abs(pos.Y) >= 1000 ? pos.Y / 1.496e8 : pos.Y;
        }
        else
        {
            return;
        }

        // The center message is sent before tracking starts, and both are sent before the viewer
        // is marked closed and the default world view opens.
        context.Network.SendToConnection(ctx.ConnectionId, "SystemView.CenterOn", new { x = worldX, y = worldY });
        context.Network.SendToConnection(ctx.ConnectionId, "SystemView.StartTracking", new { entityId = bodyId.Id });
        SystemViewerFeature.MarkClosed(ctx.ConnectionId);
        StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
    }

    /// <summary>
    /// Copies the session's filter values into the layout widgets and enables them, so a reload
    /// shows what the state holds. Widgets missing from the layout are skipped.
    /// </summary>
    private static void SetBodyFilterWidgets(WidgetDefinition layout, SystemViewerSessionState state, IReadOnlyCollection<string> visibleGroups)
    {
        if (WidgetUtils.FindById(layout, "sv_table_search") is InputDefinition search)
            search.Value = state.BodySearch;
        if (WidgetUtils.FindById(layout, "sv_moon_filter") is RadioGroupDefinition moonFilter)
        {
            moonFilter.SelectedValue = state.MoonFilter;
            moonFilter.IsEnabled = true;
        }
        if (WidgetUtils.FindById(layout, "sv_asteroid_filter") is RadioGroupDefinition asteroidFilter)
        {
            asteroidFilter.SelectedValue = state.AsteroidFilter;
            asteroidFilter.IsEnabled = true;
        }
        if (WidgetUtils.FindById(layout, "sv_comet_filter") is RadioGroupDefinition cometFilter)
        {
            cometFilter.SelectedValue = state.CometFilter;
            cometFilter.IsEnabled = true;
        }
        // The flag list is rebuilt from the booleans with the same values HandleToggleBodyFlags
        // matches.
        if (WidgetUtils.FindById(layout, "sv_body_flag_filter") is CheckGroupDefinition bodyFlags)
        {
            var selected = new List<string>();
            if (state.ShowMineralsFlag)
                selected.Add(FilterMinerals);
            if (state.ShowNoSurveyFlag)
                selected.Add("no_survey");
            if (state.ShowGroundSurveyPotential)
                selected.Add("ground_survey");
            if (state.ShowOmEligible)
                selected.Add("om_eligible");
            if (state.ShowMaxCCTemp)
                selected.Add("max_cc_temp");
            bodyFlags.SelectedValues = selected;
            bodyFlags.IsEnabled = true;
        }
    }

    /// <summary>
    /// A missing status label is skipped without error.
    /// </summary>
    private static void SetBodyTableStatus(WidgetDefinition layout, string? text, bool isVisible)
    {
        if (WidgetUtils.FindById(layout, "sv_body_table_status") is not LabelDefinition label)
            return;

        label.Text = text;
        label.IsVisible = isVisible;
    }

    private static IReadOnlyCollection<string> ResolveVisibleGroups(SystemViewerSessionState state)
    {
        // An empty set is refilled with identity, environment and orbital, and the state itself is
        // changed. Unchecking every group therefore brings these three back on the next populate.
        if (state.VisibleColumnGroups.Count == 0)
        {
            state.VisibleColumnGroups.Add("identity");
            state.VisibleColumnGroups.Add("environment");
            state.VisibleColumnGroups.Add("orbital");
        }

        return state.VisibleColumnGroups;
    }

    /// <summary>
    /// The display's selected body is kept only when it resolves to the currently selected system.
    /// Otherwise the result is Invalid.
    /// </summary>
    private static EntityId ResolveSelectedBodyId(IWorld world, string connectionId, SystemViewerSessionState state)
    {
        var selected = SystemViewDisplayFeature.GetSelectedBody(connectionId);
        if (selected != EntityId.Invalid && DetectionSupport.ResolveBodySystemId(world, selected) == state.SelectedSystemId)
            return selected;

        return EntityId.Invalid;
    }

    /// <summary>
    /// Falls back to a default species when no race is selected or the race entity lacks a
    /// SpeciesComponent.
    /// </summary>
    private static SpeciesComponent ResolveSelectedSpecies(IWorld world, EntityId selectedRaceId)
    {
        if (selectedRaceId != EntityId.Invalid)
        {
            var race = world.GetEntity(selectedRaceId);
            if (race is not null && race.Has<SpeciesComponent>())
                return race.Get<SpeciesComponent>();
        }

        return SpeciesComponent.CreateDefault();
    }

    /// <summary>
    /// Column order follows AllBodyColumns, not the order of visibleGroups.
    /// </summary>
    private static List<DataGridColumnDefinition> BuildBodyGridColumns(IReadOnlyCollection<string> visibleGroups)
    {
        return AllBodyColumns
            .Where(spec => visibleGroups.Contains(spec.GroupKey))
            .Select(spec => new DataGridColumnDefinition
            {
                Header = spec.Header,
                Field = spec.Field,
                Width = spec.Width,
                Align = spec.Align
            })
            .ToList();
    }

    /// <summary>
    /// Group order follows ColumnGroupOrder. A visible key not listed there gets no column group
    /// header. Each group lists the fields of its columns from AllBodyColumns.
    /// </summary>
    private static List<DataGridColumnGroupDefinition> BuildBodyGridColumnGroups(IReadOnlyCollection<string> visibleGroups)
    {
        return ColumnGroupOrder
            .Where(visibleGroups.Contains)
            .Select(groupKey => new DataGridColumnGroupDefinition
            {
                Key = groupKey,
                Header = ToColumnGroupHeader(groupKey),
                Fields = AllBodyColumns.Where(spec => spec.GroupKey == groupKey).Select(spec => spec.Field).ToList()
            })
            .ToList();
    }

    /// <summary>
    /// An unknown group key is shown as the header unchanged.
    /// </summary>
    private static string ToColumnGroupHeader(string groupKey) => groupKey switch
    {
        "identity" => "Identity",
        "environment" => "Environment",
        "orbital" => "Orbital",
        "physical" => "Physical",
        _ => groupKey
    };

    /// <summary>
    /// Builds one row model per body through BodyRowsScope. AddBodyRow decides which bodies it
    /// appends. The models are then sorted.
    /// </summary>
    private static List<BodyRowModel> BuildBodyRows(
        IWorld world,
        Torlavan.Api.Data.IGameRegistry registry,
        SystemViewerSessionState state,
        long starId,
        EntityId viewerRaceId,
        SpeciesComponent? selectedSpecies,
        IReadOnlyDictionary<long, int> visibleDepositsByBody,
        SurveyVisibilityIndex surveyVisibility)
    {
        var rows = new List<BodyRowModel>();
        var bodyRows = new BodyRowsScope
        {
            world = world,
            starId = starId,
            visibleDepositsByBody = visibleDepositsByBody,
            viewerRaceId = viewerRaceId,
            registry = registry,
            state = state,
            selectedSpecies = selectedSpecies ?? SpeciesComponent.CreateDefault(),
            surveyVisibility = surveyVisibility,
            rows = rows
        };
        // AddBodyRow appends to the rows list shared through the scope.
        world.ForEach<MetadataComponent, CelestialBodyComponent>(bodyRows.AddBodyRow);

        // Rows are sorted by tier, then distance, then name ignoring case, so bodies with equal
        // tier and distance keep a stable alphabetical order.
        return rows
            .OrderBy(model => model.SortTier)
            .ThenBy(model => model.SortDistance)
            .ThenBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
