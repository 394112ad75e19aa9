/*
 * Routes system-viewer UI actions by name to handlers that update the per-session state and return
 * a rebuilt document. The file also holds the body-grid column catalog and the saving of
 * column-visibility preferences, regeneration of the selected system, ship move and maneuver
 * focus, and Lagrange beacon commissioning. Handle replaces a null state or payload, ensures a
 * selection, then dispatches; an unmatched name that parses as a number becomes a timeline scrub.
 * Commissioning resolves a star and companion from the context-menu row, takes the first free
 * Lagrange point number for that companion, reuses or creates a per-race beacon design, and
 * creates a beacon ship plus a Lagrange-point marker that later availability scans count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan4X.Core.Events;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colonization.Components;
using Torlavan4X.Core.Features.Colonization.Data;
using Torlavan4X.Core.Features.Faction.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Races.Data;
using Torlavan4X.Core.Features.Ruins.Data;
using Torlavan4X.Core.Features.Ruins.Providers;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.ShipGeneration.Components;
using Torlavan4X.Core.Features.ShipGeneration.Design.Components;
using Torlavan4X.Core.Features.ShipGeneration.Design.Data;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming.Data;
using Torlavan4X.Core.Features.OrbitalMechanics.Data;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.Turn.Components;
using Torlavan4X.Core.Features.UI.Data;
using Torlavan4X.Core.Features.UI.Views.SystemViewer;
using Torlavan4X.Core.Features.Unification.Components;
using Torlavan4X.Core.Features.Ecology.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Fleets.Missions.Components;
using Torlavan4X.Core.Features.Events.Data;
using Torlavan4X.Core.Features.UI.Components;
using Torlavan4X.Core.Features.Power.Components;
using Torlavan4X.Core.Features.Power.Data;
using Torlavan4X.Core.Components.Common;
using Torlavan4X.Core.Features.Fleets.Messaging;
using Torlavan4X.Core.Features.Medical.Components;
using Torlavan4X.Core.Features.Medical.Data;
using Torlavan4X.Core.Features.Traits.Data;
using Torlavan4X.Core.Features.Traits.Services;
using Torlavan.Api.UI.Serialization;
using static Torlavan4X.Core.Systems.LikeSystem;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    private sealed partial record BodyRowModel;

    private static readonly TimeSpan s_hoverThrottle = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Catalog of body-grid columns, whose Field values are the only names accepted when visibility
    /// preferences are read back. Format strings are standard .NET numeric formats: "F2" gives two
    /// fixed decimals, "E3" gives scientific notation with three decimals, and "P1" multiplies by
    /// 100 and adds a percent sign, so 0.734 shows as about 73.4 %. The ninth positional argument
    /// fills Header. The "Derived" entries are read-only, and the final Id column is hidden unless
    /// it is chosen.
    /// </summary>
    private static readonly BodyGridColumnSpec[] AllBodyColumns =
    {
        new(nameof(OrbitComponent.TimeOfPeriapsisSeconds), "TimeOfPeriapsisSeconds", "Orbit", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.SemiMajorAxisMetres), "SemiMajorAxisMetres", "Orbit", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.Eccentricity), "Eccentricity", "Orbit", typeof(double), DataGridCellKind.Number, "F4", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.InclinationRadians), "InclinationRadians", "Orbit", typeof(double), DataGridCellKind.Number, "F4", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.LongitudeOfAscendingNodeRadians), "LongitudeOfAscendingNodeRadians", "Orbit", typeof(double), DataGridCellKind.Number, "F4", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.ArgumentOfPeriapsisRadians), "ArgumentOfPeriapsisRadians", "Orbit", typeof(double), DataGridCellKind.Number, "F4", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(OrbitComponent.ObliquityAngle), "ObliquityAngle", "Orbit", typeof(double), DataGridCellKind.Number, "F4", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats"),
        new(nameof(CelestialBodyComponent.GravitationalParameter), "GravitationalParameter", "Body", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(CelestialBodyComponent.Radius), "Radius", "Body", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(CelestialBodyComponent.Mass), "Mass", "Body", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false, UsesMetresSubscriptFormat: true),
        new(nameof(BodyEnvironmentComponent.SurfaceTemperature), "SurfaceTemperature", "Body", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.PressureAtm), "PressureAtm", "Body", typeof(double), DataGridCellKind.Number, "E2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.Habitability), "Habitability", "Body", typeof(double), DataGridCellKind.Number, "P1", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.Radiation), "Radiation", "Body", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(SurveyableBody.MineralWealth), "MineralWealth", "Body", typeof(double), DataGridCellKind.Number, "P1", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.SpaceTemperature), "SpaceTemperature", "Space", typeof(double), DataGridCellKind.Number, "F1", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space", SupportsSelfMask: false),
        new(nameof(OrbitComponent.ThrustAcceleration), "ThrustAcceleration", "Space", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space"),
        new(nameof(SensorComponent.PassiveSignature), "PassiveSignature", "Space", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space", SupportsSelfMask: false),
        new(nameof(SensorComponent.PassiveRange), "PassiveRange", "Space", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space", SupportsSelfMask: false),
        new(nameof(SensorComponent.SignatureStrength), "SignatureStrength", "Space", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space", SupportsSelfMask: false),
        new(nameof(SensorComponent.ActiveRange), "ActiveRange", "Space", typeof(double), DataGridCellKind.Number, "E3", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Space", SupportsSelfMask: false),
        new(nameof(OrbitComponent.Period), "Period", "Derived", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", IsReadOnly: true, SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.SurfaceGravity), "SurfaceGravity", "Derived", typeof(double), DataGridCellKind.Number, "E2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", IsReadOnly: true, SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.EscapeVelocity), "EscapeVelocity", "Derived", typeof(double), DataGridCellKind.Number, "E2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", IsReadOnly: true, SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.CoreHeat), "CoreHeat", "Derived", typeof(double), DataGridCellKind.Number, "F2", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", IsReadOnly: true, SupportsSelfMask: false),
        new(nameof(BodyEnvironmentComponent.Insolation), "Insolation", "Derived", typeof(double), DataGridCellKind.Number, "F7", DataGridFilterMode.Range, DataGridSortMode.Numeric, "Stats", IsReadOnly: true, SupportsSelfMask: false),
        new(nameof(SystemViewerBodyRow.BodyId), "Id", "Hidden", typeof(long), DataGridCellKind.Number, IsVisibleByDefault: false, SupportsSelfMask: false),
    };

    /// <summary>
    /// Dispatches one UI action and returns the resulting document or action result. A later arm is
    /// reached only when no earlier name or guard matched.
    /// </summary>
    public SystemViewerActionResult Handle(
        SystemViewerSessionState state,
        string actionName,
        IReadOnlyDictionary<string, string> payload,
        GameSummary summary)
    {
        // A null state is replaced by a fresh session, so every handler below can dereference
        // state.
        state ??= new SystemViewerSessionState();
        // The substitute payload is empty and case-insensitive, so TryGetValue lookups in the
        // handlers simply miss instead of throwing.
        payload ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Selection is repaired before dispatch, so every handler sees a selected system and star
        // that fit the current view mode.
        EnsureSelection(state, summary, state.ViewMode);

        // The guarded "seed_world" arm must stay above the unguarded one: on the surface tab it
        // builds the world view, and otherwise it builds the normal document. Both seed arms wrap
        // the result with the pending message through CreateClosedDocument.
        return actionName switch
        {
            "system_viewer_preferences_load" => SystemViewerActionResult.FromDocument(
                BuildPreferencesDocument(state)),
            "system_viewer_preferences_save" => SaveBodyGridVisibleColumns(state, payload),
            "system_viewer_seed_world" when state.WorldViewTab == "surface" =>
                SystemViewerActionResult.FromDocument(CreateClosedDocument(
                    BuildWorldViewDocument(summary.Snapshot, state), state.PendingMessage)),
            "system_viewer_seed_world" => SystemViewerActionResult.FromDocument(CreateClosedDocument(
                BuildDocument(summary.Snapshot, state), state.PendingMessage)),
            "system_viewer_seed_race_stars" => SystemViewerActionResult.FromDocument(CreateClosedDocument(
                BuildDocument(summary.Snapshot, state), state.PendingMessage)),
            "system_viewer_set_view_mode" => SetViewMode(state, summary, payload),
            "system_viewer_toggle_known_unknown_systems" => SystemViewerActionResult.FromDocument(ToggleKnownUnknownSystems(state, summary)),
            "system_viewer_select_star" => SelectStar(state, summary, payload),
            "system_viewer_select_body" => SelectBody(state, summary, payload),
            "system_viewer_context_menu" => ApplyContextMenuAction(state, summary, payload),
            "system_viewer_picker_select" => ApplyPickerSelection(state, summary, payload),
            "system_viewer_skip_delay" => SkipMoveDelay(state, summary, captureResultDocument: false),
            "system_viewer_jump_to_systems_tab" =>
                SystemViewerActionResult.FromDocument(JumpToSystemsTab(state, summary)),
            "system_viewer_hover_return_start" => StartHoverReturn(state, summary),
            "system_viewer_hover_return_cancel" => CancelHoverReturn(state, summary),
            "system_viewer_cancel_move_delay" =>
                SystemViewerActionResult.FromDocument(CancelMoveDelay(state, summary)),
            "system_viewer_commission_survey_ship" => ApplySurveyMenuAction(state, summary,
                "Commission Survey Ship"),
            "system_viewer_create_mining_colony_ship" => QueueMiningColonyShip(state, summary),
            "system_viewer_commission_lagrange_beacon" => ApplyCoordinateLagrangeMenuAction(state, summary,
                "Commission Lagrange Beacon"),
            "system_viewer_switch_to_star_system_tab" => SystemViewerActionResult.FromDocument(
                SwitchToStarSystemTab(state, summary)),
            "system_viewer_jump_to_unsurveyed_body" => SystemViewerActionResult.FromDocument(
                JumpToUnsurveyedBody(state, summary)),
            "system_viewer_close_side_panel" => SystemViewerActionResult.FromDocument(
                CloseDetailsPanel(state, summary)),
            "system_viewer_switch_world_view" => SwitchWorldView(state, summary, payload),
            "system_viewer_select_surface_tile" => SelectSurfaceTile(state, summary, payload),
            "system_viewer_construct_surface_building" => ConstructSurfaceBuilding(state, summary, payload),
            "system_viewer_reinforce_troop_bay" => ReinforceTroopBay(state, summary, payload),
            "system_viewer_switch_planetary_tab" => SwitchPlanetaryTab(state, summary, payload),
            "system_viewer_switch_space_tab" => SwitchSpaceTab(state, summary, payload),
            _ => double.TryParse(actionName, out var date)
                ? ApplyTimelineScrubAction(state, summary, date)
                : SystemViewerActionResult.FromDocument(BuildDocument(summary.Snapshot, state))
        };
    }

    /// <summary>
    /// Stores the column list posted by the client and echoes the stored preferences back without a
    /// section change.
    /// </summary>
    private static SystemViewerActionResult SaveBodyGridVisibleColumns(
        SystemViewerSessionState state,
        IReadOnlyDictionary<string, string> payload)
    {
        // A missing "response_value" key stores null, while a present but blank value stores an
        // empty array. BuildPreferencesDocument later reports both as an empty list.
        state.BodyGridVisibleColumns = payload.TryGetValue("response_value", out var raw)
            ? DeserializeVisibleColumns(raw)
            : null;

        return SystemViewerActionResult.FromDocument(BuildPreferencesDocument(state), isSectionChange: false);
    }

    private static SerializedDocument BuildPreferencesDocument(SystemViewerSessionState state)
    {
        // Only the body-grid preferences are filled; a null visible-column list is sent as an
        // empty array.
        return new SerializedDocument
        {
            Preferences = new SystemViewerPreferences
            {
                BodyGrid = new ViewGridPreferences
                {
                    VisibleColumns = state.BodyGridVisibleColumns ?? Array.Empty<string>(),
                    ColumnPickerPosition = state.BodyGridColumnPickerPosition
                }
            }
        };
    }

    /// <summary>
    /// Turns a serialized DataGrid definition into the list of column fields it names, keeping only
    /// fields known to AllBodyColumns.
    /// </summary>
    private static string[] DeserializeVisibleColumns(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return Array.Empty<string>();

        // If the JSON yields null, definition?.Tag is null and the tag check below returns an
        // empty array.
        var definition = UiJson.Deserialize<SerializedElement>(rawValue);
        if (!string.Equals(definition?.Tag, "DataGrid", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();

        // Lookup is case-insensitive, so "eccentricity" matches the catalog field "Eccentricity".
        var columnNames = new HashSet<string>(
            AllBodyColumns.Select(spec => spec.Field),
            StringComparer.OrdinalIgnoreCase);

        // The fields keep the client's spelling and order, and the first of any case-insensitive
        // duplicates wins. For example, ["eccentricity","Mass","Bogus","MASS"] becomes
        // ["eccentricity","Mass"]. A definition without Columns gives an empty array.
        return definition.Columns?
                   .Select(column => column.Field)
                   .Where(fieldName => columnNames.Contains(fieldName))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToArray()
               ?? Array.Empty<string>();
    }

    private static void RefreshSelectedSystemDerivedData(SystemViewerSessionState state, GameSummary summary)
    {
        try
        {
            // The system's synchronized day is derived from the game's current relative date, and
            // the derived body data is then brought up to that day.
            var synchronized = StellarSystemPathResolver.ResolveSynchronizedSystemDay(
                state.SelectedSystemId,
                summary.Game.CurrentDate.RelativeDate);

            SystemDerivedDataService.EnsureAndSynchronize(summary.World, state.SelectedSystemId, synchronized);
        }
        catch
        {
            // Some generated/test systems may not expose a valid primary star for path rehydration yet.
            // Keep the viewer usable rather than failing on a best-effort rehydrate.
        }
    }

    /// <summary>
    /// Throws away the selected star system, generates replacement random systems, and resets every
    /// piece of session state that pointed at the old system's entities. It does nothing when no
    /// system is selected (id 0 or below).
    /// </summary>
    private static void RegenerateSelectedSystem(SystemViewerSessionState state, GameSummary summary)
    {
        if (state.SelectedSystemId <= 0)
            return;

        // The set of unlisted systems is taken before anything is deleted, and the system being
        // replaced is removed from it. The labels assigned at the end therefore go only to the
        // other surviving systems.
        var remainingStarSystemIds = GetUnlistedStarSystemIdSnapshot(summary.World, state);
        remainingStarSystemIds.Remove(state.SelectedSystemId);

        // Labels, bodies and the system subtree are removed in that order before generation. The
        // body cleanup runs again after generation, using the same system id.
        CleanupInitialUnknownLocationLabels(summary.World);
        CleanupSelectedSystemBodies(summary.World, state.SelectedSystemId);
        DeleteStarSystemSubtree(summary.World, state.SelectedSystemId);
        // Space input is captured for the primary race before new systems are created, and is then
        // fed into the generator.
        var spaceInput = SolSystemFactory.CaptureSpaceInput(summary.Snapshot.PrimaryRaceId);

        SolSystemFactory.CreateRandomStarSystems(summary.World, summary.Game.CurrentDate.RelativeDate, spaceInput);
        CleanupSelectedSystemBodies(summary.World, state.SelectedSystemId);
        AssignRegeneratedSystemLabels(summary.World, remainingStarSystemIds);
        EnsurePrimaryStarSystemVisibility(summary.World, summary.Snapshot.PrimaryRaceId);

        // The selection is resolved again after generation, so the old id may be replaced by a
        // preferred system for the current view mode.
        state.SelectedSystemId = ResolvePreferredSystemId(summary, state.ViewMode, state.SelectedSystemId);
        // Takes the first star id of the resolved system; an empty star list here would throw on
        // indexing.
        state.SelectedStarId = GetSystemStarIds(summary.World, state.SelectedSystemId)[0];
        // Approvals, results, drafts and ship/logistics focus are all reset, because they may name
        // bodies or ships from the deleted system. The maneuver state returns to the same
        // "IgnitionOffDesign" default that FocusShipManeuver uses.
        state.ConfirmationType = null;
        state.ExpandedMineralStarIds.Clear();
        state.MinSurveySystemApprovedId = 0;
        state.TerraformApproved = false;
        state.MinSurveyResult = null;
        state.DisclosureExpandedPanelIds.Clear();
        state.SpecifyMinGenerationApproved = false;
        state.SpecifyMinGenerationResult = null;
        state.SpecifyMinGenerationMineralIds.Clear();
        state.SpecifyMinDeleteApproved = false;
        state.SpecifyMinDeleteResult = null;
        state.SpecifyMinDeleteMineralIds.Clear();
        state.SpecifyMinAutoSpawn = false;
        state.ClearEdits();
        state.ShipMoveFleetId = 0;
        state.ShipMoveCandidateRowIds.Clear();
        state.ShipActionSourceRowId = null;
        state.ShipManeuverTargetRowId = null;
        state.ShipManeuverState = "IgnitionOffDesign";
        state.LogisticsSourceShipId = 0;
        state.LogisticsCargoState = 0;
        state.TerraformGasDraft.Clear();

        // Expanded mineral entries are kept only for stars of the new system.
        var visibleStarIds = GetSystemStarIds(summary.World, state.SelectedSystemId).ToHashSet();
        foreach (var expandedStarId in state.ExpandedMineralStarIds.Where(expandedStarId => !visibleStarIds.Contains(expandedStarId)).ToArray())
        {
            state.ExpandedMineralStarIds.Remove(expandedStarId);
        }

        // The summary is recomputed last, after every selection field above has its final value.
        state.Summary = SummarizeSelection(summary.Snapshot, state);
    }

    /// <summary>
    /// Prepares move candidates for a ship row. A ship in a resolvable fleet moves as a fleet;
    /// otherwise it moves alone with ShipMoveFleetId set to 0.
    /// </summary>
    private static void FocusShipMove(SystemViewerSessionState state, GameSummary summary, string sourceRowId)
    {
        var rowId = NormalizeComparableRowId(sourceRowId);
        var world = summary.World;
        // The normalized id is tagged as a Ship row before lookup. A missing entity, or one
        // without ShipComponent, leaves the state unchanged.
        if (!TryGetEntityByRowId(world, SystemViewerRowIdentity.WithBodyType(rowId, (int)RowEntityType.Ship), out var shipEntity)
            || !shipEntity.Has<ShipComponent>())
        {
            return;
        }

        if (shipEntity.Has<FleetMemberComponent>())
        {
            var fleetId = shipEntity.Get<FleetMemberComponent>().FleetId;
            // The fleet path is taken only when the fleet id resolves to a Fleet row that itself
            // carries FleetMemberComponent; otherwise control falls through to the single-ship
            // path.
            if (TryGetEntityByRowId(world, SystemViewerRowIdentity.WithBodyType(fleetId, (int)RowEntityType.Fleet), out var fleetEntity)
                && fleetEntity.Has<FleetMemberComponent>())
            {
                state.ShipMoveFleetId = fleetId;
                // The ship's own role chooses the target set. A civilian ship gets civilian
                // targets for the selected system, while any other role gets fleet targets built
                // from the fleet entity's membership data.
                state.ShipMoveCandidateRowIds = GetFleetMemberComponent(shipEntity).FleetRole == FleetRoleType.Civilian
                    ? GetCivilianMoveTargets(world, state.SelectedSystemId).ToList()
                    : GetFleetMoveTargets(world, state.SelectedSystemId, GetFleetMemberComponent(fleetEntity)).ToList();
                return;
            }
        }

        var targetId = rowId;
        var isCivilian = GetFleetMemberComponent(shipEntity).FleetRole == FleetRoleType.Civilian;
        state.ShipMoveFleetId = 0;
        // In the single-ship path, a civilian ship passes its own row id to the civilian target
        // query, and other ships get targets computed from the ship entity.
        state.ShipMoveCandidateRowIds = isCivilian
            ? GetCivilianMoveTargets(world, state.SelectedSystemId, targetId).ToList()
            : GetShipMoveTargets(world, state.SelectedSystemId, shipEntity).ToList();
    }

    /// <summary>
    /// Points both the action source and the maneuver target at the same ship row and resets the
    /// maneuver state. A row that is not a ship changes nothing.
    /// </summary>
    private static void FocusShipManeuver(SystemViewerSessionState state, GameSummary summary, string sourceRowId)
    {
        var rowId = NormalizeComparableRowId(sourceRowId);
        var world = summary.World;
        if (!TryGetEntityByRowId(world, SystemViewerRowIdentity.WithBodyType(rowId, (int)RowEntityType.Ship), out var shipEntity)
            || !shipEntity.Has<ShipComponent>())
        {
            return;
        }

        state.ShipActionSourceRowId = rowId;
        state.ShipManeuverTargetRowId = rowId;
        state.ShipManeuverState = "IgnitionOffDesign";
    }

    private static SystemViewerActionResult ApplyCoordinateLagrangeMenuAction(
        SystemViewerSessionState state,
        GameSummary summary,
        string actionLabel)
    {
        // Only the first context-menu source row is used, and an empty selection becomes null,
        // which yields the generic selection message.
        var sourceRowId = state.ContextMenuSourceRowIds.Count == 0 ? null : state.ContextMenuSourceRowIds[0];
        // The menu is cleared before the attempt, so it closes whether commissioning succeeds or
        // fails.
        ClearContextMenu(state);

        // Both outcomes show the result text as the pending message. Only success marks the
        // document as a section change.
        if (!TryCommissionCoordinateLagrangeBeacon(summary.World, sourceRowId, summary.Snapshot.PrimaryRaceId, out var result))
        {
            state.PendingMessage = result;
            return SystemViewerActionResult.FromDocument(
                BuildDocument(summary.Snapshot, state),
                isSectionChange: false);
        }

        state.PendingMessage = result;
        return SystemViewerActionResult.FromDocument(
            BuildDocument(summary.Snapshot, state),
            isSectionChange: true);
    }

    /// <summary>
    /// Creates a beacon ship and its Lagrange-point marker for the selected body and returns a
    /// message for the user. A blank or unresolvable row keeps the preset "select a valid..." text.
    /// </summary>
    private static bool TryCommissionCoordinateLagrangeBeacon(
        IWorld world,
        string? sourceRowId,
        long requestingRaceId,
        out string result)
    {
        result = "Select a valid star, system, or star-system location first.";
        if (string.IsNullOrWhiteSpace(sourceRowId))
            return false;

        if (!TryResolveLagrangeTarget(world, sourceRowId, out var primaryId, out var companionId))
            return false;

        // Selecting a star directly resolves to that star with no companion, so it ends here with
        // the single-star message.
        if (companionId.Id <= 0)
        {
            result = $"{GetObjectDisplayName(world, primaryId)} is a single star and has no companion body available for Lagrange point placement.";
            return false;
        }

        // Occupied points are collected across every marker whose companion matches, whatever its
        // primary or race. The race id is narrowed to int for the tuple.
        var existing = new List<(int Point, int RaceId, EntityId ShipId)>();
        world.ForEach<LagrangePointComponent>((entityId, ref lp) =>
        {
            if (lp.CompanionEntityId != companionId.Id)
                return;

            existing.Add((lp.PointNumber, (int)BodyComponentHelpers.ResolveControllingRace(world, entityId), lp.ShipEntityId));
        });

        var option = GetNextAvailableLagrangePointOption(primaryId, companionId, existing, requestingRaceId);
        if (option is null)
        {
            result = "All Lagrange points already contain beacons.";
            return false;
        }

        // The design is looked up or created per race and per point number, so each Lagrange point
        // number has its own beacon design.
        var design = EnsureDefaultLagrangeBeaconDesign(world, requestingRaceId, option.Id);
        var shipHullAndCivilian = HullDataCatalog.GetById(design.HullId);

        var beaconEntity = world.CreateEntity();
        beaconEntity.Set(new FleetContainerComponent { ContainerType = FleetContainerType.LagrangeBeacon, ParentEntityId = 0 });
        // The beacon belongs to no fleet (FleetId 0). It is stationkeeping when the chosen option
        // is stable and escort otherwise.
        beaconEntity.Set(new FleetMemberComponent
        {
            FleetId = 0,
            FleetRole = option.IsStable ? FleetRoleType.Stationkeeping : FleetRoleType.Escort,
            EnrolledAtSeconds = GetSummaryRelativeDaySeconds(world)
        });
        // The race is recorded both on the metadata here and on the design's faction.
        beaconEntity.Set(new MetadataComponent { RaceId = requestingRaceId });
        beaconEntity.Set(new GroupableEntityComponent { EntityType = GroupableEntityType.Ship });
        
        // Explicitly set the orbit to the L-point
        beaconEntity.Set(new OrbitComponent
        {
            EntryRelativeDaySeconds = GetSummaryRelativeDaySeconds(world),
            EntryDate = GetCurrentDate(world),
            Parent = primaryId,
            SemiMajorAxisMetres = world.GetEntity(companionId).Get<OrbitComponent>().SemiMajorAxisMetres,
            ArgumentOfPeriapsisRadians = 0.0,
            LongitudeOfAscendingNodeRadians = 0.0,
            InclinationRadians = 0.0,
            Eccentricity = 0.0
        });

        // Set InSituComponent for the ship itself
        beaconEntity.Set(new InSituComponent { Position = option.OffsetPosition });

        // The marker entity is what later scans find by CompanionEntityId, so creating it is what
        // makes this point number count as occupied. Its system id is the primary's orbit parent,
        // which requires the primary to have an orbit.
        var lagrangeEntity = world.CreateEntity();
        lagrangeEntity.Set(new DetectableComponent());
        lagrangeEntity.Set(new LagrangePointComponent
        {
            PrimaryEntityId = primaryId.Id,
            CompanionEntityId = companionId.Id,
            SystemEntityId = world.GetEntity(primaryId).Get<OrbitComponent>().Parent.Id,
            PointNumber = option.Point,
            Symbol = string.Empty,
            Position = option.OffsetPosition,
            ShipEntityId = beaconEntity.Id
        });

        result = $"Commissioned {beaconEntity.Get<MetadataComponent>().DisplayName} at company L{option.Point}.";
        return true;
    }

    /// <summary>
    /// Returns the first of five fixed options, in order L1 to L5, whose point number is not
    /// already taken by any race. For example, with points {1, 3} taken it returns L2; with all
    /// five taken it returns null.
    /// </summary>
    private static LagrangePointOption? GetNextAvailableLagrangePointOption(
        EntityId primaryId,
        EntityId companionId,
        IEnumerable<(int Point, int RaceId, EntityId ShipId)> existing,
        long raceId)
    {
        var options = new[]
        {
            new LagrangePointOption(1, new Vec2(0.8660254037844387, 0.5)),
            new LagrangePointOption(2, new Vec2(0.8660254037844387, -0.5)),
            new LagrangePointOption(3, new Vec2(1.0, 0.0)),
            new LagrangePointOption(4, new Vec2(0.0, 1.0)),
            new LagrangePointOption(5, new Vec2(0.0, -1.0))
        };

        var existingPoints = existing.Select(e => e.Point).ToHashSet();
        foreach (var option in options)
        {
            if (existingPoints.Contains(option.Point))
                continue;

            return option;
        }

        return null;
    }

    /// <summary>
    /// Returns this race's beacon design for one point number, creating and registering it on first
    /// use. A name match is case-insensitive and must also match the faction, so repeat commissions
    /// reuse one design.
    /// </summary>
    private static HullAndEngineDesignComponent EnsureDefaultLagrangeBeaconDesign(
        IWorld world,
        long requestingRaceId,
        int lagrangePoint)
    {
        var name = $"Lagrange Beacon (L{lagrangePoint})";
        foreach (var (_, design) in world.QueryComponent<HullAndEngineDesignComponent>())
        {
            if (design.FactionEntityId == requestingRaceId && string.Equals(design.DesignName, name, StringComparison.OrdinalIgnoreCase))
                return design;
        }

        // A new design uses a fixed hull and two fixed components in slots 0 and 1. The propulsion
        // and power figures come from simulating those component codes on that hull.
        var hullDefinition = HullDataCatalog.GetById("big-freighter");
        var designComponents = new List<ShipDesignComponentComponent>
        {
            new() { ComponentCode = GameDataCatalog.GetShipComponent("uitb_ship_long_range_scanner_com").Code, SlotIndex = 0 },
            new() { ComponentCode = GameDataCatalog.GetShipComponent("uitb_ship_improved_quantum_router_f01").Code, SlotIndex = 1 },
        };
        var componentCodes = designComponents.Select(entry => entry.ComponentCode).ToArray();
        var propulsionObservable = new ShipPropulsionSimulationService().GetSummary(
            componentCodes,
            hullDefinition.Code,
            world);
        const double structurePoints = HullAndEngineDesignComponent.StandardStructurePoints;
        // Cost sums per-component costs rounded up with a minimum of 1. For example, build costs
        // of 2.3 and 0.4 give 3 + 1 = 4. A structure component instead costs half the standard
        // structure points, rounded up.
        var totalCost = designComponents.Sum(component =>
        {
            var componentDefinition = GameDataCatalog.GetShipComponent(component.ComponentCode);
            return component.ComponentCode == StandardComponentCodes.Structure
                ? Math.Max(1, (int)Math.Ceiling(structurePoints * 0.5d))
                : Math.Max(1, (int)Math.Ceiling(componentDefinition.BuildCostResourceUnits));
        });
        // The hull's IsSeekable flag selects the pricing profile. When it is set, per-unit
        // structure, cargo and consumer-goods points come from the race's technology values (1 is
        // passed as the default) truncated to int with a minimum of 1, and the treatment is
        // Commercial. When it is clear, the fixed values 10, 5 and 5 and Standard treatment apply.
        var commercialCivilian = hullDefinition.IsSeekable;
        var structurePointsPerUnit = commercialCivilian
            ? Math.Max(1, (int)world.TechnologyGetAs(requestingRaceId, "tech_ship_structure", 1d))
            : 10;
        var cargoPointsPerUnit = commercialCivilian
            ? Math.Max(1, (int)world.TechnologyGetAs(requestingRaceId, "tech_ship_cargo_ability", 1d))
            : 5;
        var consumerGoodsPointsPerUnit = commercialCivilian
            ? Math.Max(1, (int)world.TechnologyGetAs(requestingRaceId, "tech_ship_consumer_goods_ability", 1d))
            : 5;
        var defaultTreatment = commercialCivilian
            ? CreateTreatmentComponent.Commercial
            : CreateTreatmentComponent.Standard;

        var e = world.CreateEntity();
        e.Set(new MetadataComponent { Name = name, RaceId = requestingRaceId });
        e.Set(new GroupableEntityComponent { EntityType = GroupableEntityType.Design });
        e.Set(new HullAndEngineDesignComponent
        {
            FactionEntityId = requestingRaceId,
            DesignName = name,
            HullCode = hullDefinition.Code,
            CrewQuarters = hullDefinition.CrewQuarters,
            ArmourRequired = hullDefinition.ArmourRequired,
            EnduranceDays = hullDefinition.EnduranceDays,
            StructurePoints = structurePoints,
            RetainFaction = false,
            DesignVersion = 0,
            ActiveRetooling = false,
            CargoPointsPerUnit = cargoPointsPerUnit,
            ConsumerGoodsPointsPerUnit = consumerGoodsPointsPerUnit,
            StructurePointsPerUnit = structurePointsPerUnit,
            ShipRole = ShipRoleType.LagrangianBeacon,
            DesignComponents = designComponents,
            CreateTreatment = defaultTreatment,
            Cost = totalCost,
            Propulsion = propulsionObservable.Propulsion,
            PowerGeneration = propulsionObservable.PowerGeneration
        });
        // The component is read back from the new entity after it has been stored, so the entity's
        // stored copy is what gets returned.
        return e.Get<HullAndEngineDesignComponent>();
    }

    /// <summary>
    /// Maps an entity to a (primary, companion) pair. A star yields its orbit parent as primary and
    /// itself as companion, and a body orbiting a star directly yields that star and the body. Any
    /// other case yields an invalid pair.
    /// </summary>
    private static (EntityId PrimaryId, EntityId CompanionId) ResolveLagrangeTarget(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        var body = entity.Get<CelestialBodyComponent>();

        if (body.Type == CelestialType.Star)
        {
            var orbit = entity.Get<OrbitComponent>();
            return (orbit.Parent, entityId);
        }

        if (!entity.Has<OrbitComponent>())
            return (EntityId.Invalid, EntityId.Invalid);

        var directOrbit = entity.Get<OrbitComponent>();
        // The parent counts only when it has a positive id and its body type is Star.
        if (directOrbit.Parent.Id > 0
            && world.GetEntity(directOrbit.Parent).Has<CelestialBodyComponent>()
            && world.GetEntity(directOrbit.Parent).Get<CelestialBodyComponent>().Type == CelestialType.Star)
        {
            return (directOrbit.Parent, entityId);
        }

        // This repeats the star test through the parent id itself. A moon whose parent is a planet
        // fails here and gets the invalid pair.
        var parentOrbit = directOrbit;
        if (!parentOrbit.Parent.Has<CelestialBodyComponent>())
            return (EntityId.Invalid, EntityId.Invalid);

        var parentBody = parentOrbit.Parent.Get<CelestialBodyComponent>();
        if (parentBody.Type != CelestialType.Star)
            return (EntityId.Invalid, EntityId.Invalid);

        return (parentOrbit.Parent, entityId);
    }

    /// <summary>
    /// Resolves a row id to a Lagrange primary and companion. It reports success for a star with no
    /// companion, or for a pair whose two ids are both positive.
    /// </summary>
    private static bool TryResolveLagrangeTarget(
        IWorld world,
        string sourceRowId,
        out EntityId primaryId,
        out EntityId companionId)
    {
        primaryId = EntityId.Invalid;
        companionId = EntityId.Invalid;

        if (!TryGetEntityByRowId(world, sourceRowId, out var entity))
            return false;

        if (entity.Has<CelestialBodyComponent>())
        {
            var body = entity.Get<CelestialBodyComponent>();

            // A selected star becomes the primary with an invalid companion, and callers treat
            // that as having no room for Lagrange points.
            if (body.Type == CelestialType.Star)
            {
                primaryId = entity.Id;
                companionId = EntityId.Invalid;
                return true;
            }

            (primaryId, companionId) = ResolveLagrangeTarget(world, entity.Id);
            return primaryId.Id > 0 && companionId.Id > 0;
        }

        (primaryId, companionId) = ResolveLagrangeTarget(world, entity.Id);
        return primaryId.Id > 0 && companionId.Id > 0;
    }

    /// <summary>
    /// A feasibility check that passes race 0 and creates nothing, so it can decide whether the
    /// commission option is offered.
    /// </summary>
    private static bool CanCommissionCoordinateLagrangeBeacon(IWorld world, string sourceRowId)
    {
        return BeginCommissionCoordinateLagrangeBeacon(world, sourceRowId, 0);
    }

    /// <summary>
    /// Repeats the target resolution and the occupancy scan of
    /// TryCommissionCoordinateLagrangeBeacon without creating entities or messages. It is true only
    /// when a companion exists and one of the five point numbers is still free.
    /// </summary>
    private static bool BeginCommissionCoordinateLagrangeBeacon(
        IWorld world,
        string sourceRowId,
        long requestingRaceId)
    {
        if (!TryResolveLagrangeTarget(world, sourceRowId, out var primaryId, out var companionId))
            return false;

        if (companionId.Id <= 0)
            return false;

        var existing = new List<(int Point, int RaceId, EntityId ShipId)>();
        world.ForEach<LagrangePointComponent>((entityId, ref lp) =>
        {
            if (lp.CompanionEntityId != companionId.Id)
                return;

            existing.Add((lp.PointNumber, (int)BodyComponentHelpers.ResolveControllingRace(world, entityId), lp.ShipEntityId));
        });

        return GetNextAvailableLagrangePointOption(primaryId, companionId, existing, requestingRaceId) is not null;
    }

    /// <summary>
    /// Describes one body-grid column. Field is the identity used for saved visibility, and the
    /// optional arguments default to an editable, visible, self-maskable column with no filtering
    /// and default sorting.
    /// </summary>
    private sealed record BodyGridColumnSpec(
        string PropertyName,
        string Field,
        string GroupKey,
        Type ValueType,
        DataGridCellKind CellKind,
        string? Format = null,
        DataGridFilterMode FilterMode = DataGridFilterMode.None,
        DataGridSortMode SortMode = DataGridSortMode.Default,
        string? Header = null,
        bool IsReadOnly = false,
        bool IsVisibleByDefault = true,
        bool SupportsSelfMask = true,
        bool UsesMetresSubscriptFormat = false);
}
