/*
 * Registers the system viewer: a header shell entry, a toggle command, the controller's normal and
 * SM commands, and a hot-reload handler. Per-connection UI state lives in a static dictionary
 * keyed by connection id, created on first use and kept until the feature is disabled. Toggling
 * first copies SM mode from the player profile, then either returns to the default world view and
 * marks the session closed, or clears static screen state, reloads the viewer with Push and marks
 * it open. After a successful hot reload, every open session is re-rendered with Replace.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Settings;
using static Torlavan.Api.UI.Serialization.DataGridRowHelper;
using Torlavan.Api.Server;
using Torlavan.Api.Network;

namespace Torlavan4X.Core.Features.SystemView
{
    /// <summary>
    /// Ui and SessionStateByConnection are static, so they outlive any single instance. Ui is set
    /// in OnEnable and nulled in OnDisable, and every render call goes through the null-conditional
    /// operator, so rendering is skipped while the feature is disabled.
    /// </summary>
    [Feature("torlavan4x.core.system_viewer")]
    [FeatureDependency(typeof(CoreFeature))]
    [FeatureDependency(typeof(SystemViewDisplayFeature))]
    public sealed class SystemViewerFeature : IFeature
    {
        internal static readonly Dictionary<string, SystemViewerSessionState> SessionStateByConnection = new();
        internal static SystemViewerController? Ui { get; private set; }

        /// <summary>
        /// Lazily creates one state object per connection id; later calls return the same instance,
        /// so selections and modal flags made by the controller persist between commands.
        /// </summary>
        internal static SystemViewerSessionState GetOrCreateSessionState(string connectionId)
        {
            if (!SessionStateByConnection.TryGetValue(connectionId, out var state))
            {
                state = new SystemViewerSessionState();
                SessionStateByConnection[connectionId] = state;
            }

            return state;
        }

        public void OnEnable(IFeatureContext context)
        {
            // The controller must exist before the RegisterCommands and RegisterSmCommands calls
            // below, which are made on it.
            Ui = new SystemViewerController();

            context.Shell.Register(
                new ShellEntry(
                    "system_viewer",
                    ShellSurface.HeaderText,
                    "System View",
                    Icon.Font("🔭"),
                    "core.toggle_system_viewer",
                    null,
                    false,
                    900));

            // The shell entry above triggers this command id, and the lambda captures this feature
            // context for every later toggle.
            context.CommandDispatcher.Register("core.toggle_system_viewer",
                (CommandContext ctx, object? _) => ToggleSystemViewer(context, ctx));
            Ui.RegisterCommands(context);
            Ui.RegisterSmCommands(context);

            context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
        }

        public void OnDisable()
        {
            // Clearing the dictionary drops every connection's selections and modal state; the
            // next access through GetOrCreateSessionState starts from the defaults.
            Ui = null;
            SessionStateByConnection.Clear();
        }

        internal static void MarkClosed(string connectionId)
        {
            // Goes through GetOrCreateSessionState, so closing a connection that has no state
            // leaves a new, closed default entry behind.
            GetOrCreateSessionState(connectionId).IsOpen = false;
        }

        /// <summary>
        /// IsOpen is set after the reload request and is set even when Ui is null.
        /// </summary>
        internal static void OpenSystemViewer(IFeatureContext context, string connectionId)
        {
            var state = GetOrCreateSessionState(connectionId);

            // Clear galaxy/system detail state so the route value is not ignored.
            StaticScreenNavigator.ClearState(connectionId);

            Ui?.ReloadSystemViewer(context, connectionId, NavMode.Push);
            state.IsOpen = true;
        }

        private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
        {
            // A reload that reports an error is only logged; open viewers are not re-rendered.
            if (!string.IsNullOrWhiteSpace(evt.Error))
            {
                context.Logger.Warn("SystemViewer", evt.Error!);
                return;
            }

            // Closed sessions are skipped. Open ones are redrawn in place with NavMode.Replace
            // instead of the Push used when opening.
            foreach (var (connectionId, state) in SessionStateByConnection)
            {
                if (state.IsOpen)
                    Ui?.ReloadSystemViewer(context, connectionId, NavMode.Replace);
            }
        }

        private static void ToggleSystemViewer(IFeatureContext context, CommandContext ctx)
        {
            // Runs before the open/close branch, so an SM flag stored in the profile is already
            // recorded for this connection when the viewer is reloaded.
            SyncSmStateFromProfile(ctx);

            var state = GetOrCreateSessionState(ctx.ConnectionId);
            if (state.IsOpen)
            {
                // Currently open: close by returning to system details
                StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                MarkClosed(ctx.ConnectionId);
            }
            else
            {
                // Clear any persisted galaxy/system detail state so the route value
                // is not ignored by ClearsCoreState when opening the System Viewer.
                StaticScreenNavigator.ClearState(ctx.ConnectionId);

                Ui?.ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Push);
                state.IsOpen = true;
            }
        }

        /// <summary>
        /// Can only turn SM mode on, never off, and does nothing if it is already on. The profile
        /// load is awaited synchronously with GetAwaiter().GetResult(). Any exception, including a
        /// missing service or a failed load, is swallowed so that the toggle still goes ahead.
        /// </summary>
        private static void SyncSmStateFromProfile(CommandContext ctx)
        {
            if (SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
                return;

            try
            {
                var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
                if (persistence == null)
                    return;

                var playerId = ctx.PlayerId;
                if (string.IsNullOrWhiteSpace(playerId))
                    return;

                var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
                // Comparing with == true treats a null profile the same as SM mode being off.
                if (profile?.IsSmModeActive == true)
                    SpaceMasterModeState.Update(ctx.ConnectionId, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds everything the viewer remembers for one connection: current selections, filters, grid
    /// paging, and the visibility flag and text inputs of each modal. Many numeric-looking inputs
    /// are kept as strings, with defaults such as "10" or "0".
    /// </summary>
    internal sealed class SystemViewerSessionState
    {
        public bool IsOpen { get; set; }
        /// <summary>
        /// Entity selections start at EntityId.Invalid, while the long id selections start at 0.
        /// </summary>
        public EntityId SelectedRaceId { get; set; } = EntityId.Invalid;
        public long SelectedSystemId { get; set; }
        public EntityId SelectedBodyId { get; set; } = EntityId.Invalid;
        public long SelectedJumpPointEntityId { get; set; }
        public long SelectedStarId { get; set; }
        public bool ShowOmEligible { get; set; }
        public bool ShowMaxCCTemp { get; set; }
        public bool IsStarSummaryExpanded { get; set; } = true;
        public string BodySearch { get; set; } = string.Empty;
        public string BodyTypeFilter { get; set; } = "all";
        public string MoonFilter { get; set; } = "all";
        public string AsteroidFilter { get; set; } = "hide";
        public string CometFilter { get; set; } = "minerals";
        public bool ShowMineralsFlag { get; set; } = true;
        public bool ShowNoSurveyFlag { get; set; } = true;
        public bool ShowGroundSurveyPotential { get; set; } = true;
        public bool ChangePosModalVisible { get; set; }
        public string ChangePosDistance { get; set; } = string.Empty;
        public string ChangePosBearing { get; set; } = string.Empty;
        public bool CreateRuinsModalVisible { get; set; }
        public int SelectedRuinTypeId { get; set; }
        public bool RedoMineralsModalVisible { get; set; }
        public bool MinAsTextModalVisible { get; set; }
        public bool SpecifyMineralsModalVisible { get; set; }
        /// <summary>
        /// Edits are keyed by an int id and keep the amount and accessibility as entered text, as a
        /// pair.
        /// </summary>
        public Dictionary<int, (string Amount, string Accessibility)> SpecifyMineralEdits { get; set; } = new();
        public bool CreateRaceErrorModalVisible { get; set; }
        public string CreateRaceErrorMessage { get; set; } = string.Empty;
        public bool CreateSystemModalVisible { get; set; }
        public bool CreateSystemIncludeExisting { get; set; }
        public string CreateSystemMinMass { get; set; } = string.Empty;
        public string CreateSystemSortMode { get; set; } = "name";
        public long CreateSystemSelectedSystemId { get; set; }
        public string CreateSystemSelectedCatalogId { get; set; } = string.Empty;
        public int CreateSystemTotalRows { get; set; }
        public bool CreateSystemIsHabitable { get; set; }
        public List<System.Collections.Generic.Dictionary<string, object?>> CreateSystemGridRows { get; set; } = new();
        /// <summary>
        /// Both the create-system and select-system grids start on page 1 with 50 rows per page.
        /// </summary>
        public int CreateSystemCurrentPage { get; set; } = 1;
        public int CreateSystemPageSize { get; set; } = 50;
        /// <summary>
        /// CreateSystemAllRows and CreateSystemGridRows are separate lists, one with all rows and
        /// the other with the rows on display.
        /// </summary>
        public List<System.Collections.Generic.Dictionary<string, object?>> CreateSystemAllRows { get; set; } = new();
        public string CreateSystemSearch { get; set; } = string.Empty;
        public string CreateSystemSortField { get; set; } = "name";
        public bool CreateSystemSortAsc { get; set; } = true;
        public bool SelectSystemModalVisible { get; set; }
        public int SelectSystemTotalRows { get; set; }
        public List<System.Collections.Generic.Dictionary<string, object?>> SelectSystemGridRows { get; set; } = new();
        public int SelectSystemCurrentPage { get; set; } = 1;
        public int SelectSystemPageSize { get; set; } = 50;
        /// <summary>
        /// Starts at -1, which is outside any zero-based row index.
        /// </summary>
        public int SelectSystemSelectedRow { get; set; } = -1;
        public bool JpSurveyModalVisible { get; set; }
        public bool MessageModalVisible { get; set; }
        public bool FleetJumpConfirmModalVisible { get; set; }
        public bool AddStarModalVisible { get; set; }
        public long AddStarOrbitTargetId { get; set; }
        public bool AddStarIsEditMode { get; set; }
        public long AddStarEditEntityId { get; set; }
        public string AddStarSpectralClassId { get; set; } = "core.g2_v";
        public string AddStarOrbitAu { get; set; } = "10";
        public string AddStarBearing { get; set; } = "0";
        public string AddStarEccentricity { get; set; } = "0";
        public string AddStarEccBearing { get; set; } = "0";
        public bool AddBodyModalVisible { get; set; }
        public string AddBodyBodyType { get; set; } = "Planet";
        public string AddBodyOrbitDistance { get; set; } = "";
        public bool AddBodyGenerateMoons { get; set; }
        public bool AddBodyGenerateTrojans { get; set; }
        public string AddBodyNumMoons { get; set; } = "0";
        public string AddBodyNumTrojans { get; set; } = "0";
        public string AddBodyCometStartDistance { get; set; } = "0";
        public string AddBodyNumAsteroids { get; set; } = "0";
        public string AddBodyBeltWidth { get; set; } = "0";
        public bool AddMoonsModalVisible { get; set; }
        /// <summary>
        /// The moon types and distances are parallel five-entry arrays: index i in one pairs with
        /// index i in the other, starting with "None" at "100".
        /// </summary>
        public string[] AddMoonsTypes { get; set; } = new[] { "None", "None", "None", "None", "None" };
        public string[] AddMoonsDistances { get; set; } = new[] { "100", "200", "300", "400", "500" };
        public bool DeleteBodyConfirm1ModalVisible { get; set; }
        public bool DeleteBodyConfirm2ModalVisible { get; set; }
        public bool ModifyBodyModalVisible { get; set; }
        public bool ModifyBodyIsMoon { get; set; }
        public string ModifyBodyDistance { get; set; } = "";
        public string ModifyBodyDiameter { get; set; } = "";
        public string ModifyBodyHydroExtent { get; set; } = "";
        public string ModifyBodyAlbedo { get; set; } = "";
        public string ModifyBodyDensity { get; set; } = "";
        public string ModifyBodyDayLength { get; set; } = "";
        public string ModifyBodyBearing { get; set; } = "";
        public string ModifyBodyRadiation { get; set; } = "";
        public string ModifyBodyDustLevel { get; set; } = "";
        public string ModifyBodyEccentricity { get; set; } = "";
        public string ModifyBodySelectedGasId { get; set; } = "";
        public string ModifyBodyGasAmount { get; set; } = "";
        public int ModifyBodyTerrainId { get; set; } = 1;
        public bool RenameSystemModalVisible { get; set; }
        public string RenameSystemInput { get; set; } = string.Empty;
        public bool RenameBodyModalVisible { get; set; }
        public string RenameBodyInput { get; set; } = string.Empty;
        public bool RenameSysAllModalVisible { get; set; }
        public string RenameSysAllInput { get; set; } = string.Empty;
        public bool RenameBodyAllModalVisible { get; set; }
        public string RenameBodyAllInput { get; set; } = string.Empty;
        public bool RestrictJpModalVisible { get; set; }
        public string RestrictJpWarningText { get; set; } = string.Empty;
        public bool BanBodyCascadeModalVisible { get; set; }
        public bool RegenJpModalVisible { get; set; }
        public bool RegenMinModalVisible { get; set; }
        public string RegenJpMinCount { get; set; } = "0";
        public bool DeleteSystemConfirm1ModalVisible { get; set; }
        public bool DeleteSystemConfirm2ModalVisible { get; set; }
        public bool IsAllSystemView { get; set; }
        /// <summary>
        /// Get-only, so the set can be changed but never replaced. Lookups ignore case, and it
        /// starts with four column groups visible.
        /// </summary>
        public HashSet<string> VisibleColumnGroups { get; } = new(StringComparer.OrdinalIgnoreCase)
        {
            "identity", "environment", "orbital", "physical",
        };
        /// <summary>
        /// Nullable fields holding a body name and a system name, separate from the two-step delete
        /// confirmation flags above.
        /// </summary>
        internal string? _pendingDeleteBodyName;
        internal string? _pendingDeleteSystemName;
    }
}
