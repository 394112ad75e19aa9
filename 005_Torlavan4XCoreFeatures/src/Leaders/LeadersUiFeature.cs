/*
 * Handles the commanders screen and the colony governor and academy commandant controls as player
 * commands. Each command edits per-connection UI state or world components, then asks for a
 * redraw. Screen state lives in static dictionaries keyed by connection id, so every handler
 * shares the same maps, and MarkClosed clears most of them when the screen closes. Most
 * commanders-screen handlers end with ReloadLeaders, passing a navigation mode and flags that name
 * the panels to rebuild. Several colony-screen handlers write world-held state and call the
 * session coordinator's Refresh. Custom rank lists are cached per race: seeded from the race's
 * naming theme on first use, then shifted, extended or trimmed by the rank commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Leaders
{
    /// <summary>
    /// Declares CoreFeature as a dependency. ToggleLeaders calls CoreFeature's initial leader
    /// seeding before it first builds the screen.
    /// </summary>
    [Feature("torlavan4x.core.leaders_ui")]
    [FeatureDependency(typeof(CoreFeature))]
    public sealed class LeadersUiFeature : IFeature
    {
        /// <summary>
        /// Holds whether the commanders screen is open for each connection. MarkClosed sets the
        /// entry to false rather than removing it. Hot reload redraws only the connections whose
        /// value is true.
        /// </summary>
        internal static readonly Dictionary<string, bool> OpenByConnection = new();
        /// <summary>
        /// Holds a ReturnView record, a view id plus a view type, per connection. It is removed
        /// when the screen is marked closed.
        /// </summary>
        internal static readonly Dictionary<string, ReturnView> ReturnViewByConnection = new();
        /// <summary>
        /// Holds the tree filter text per connection, with an unreadable input stored as an empty
        /// string. MarkClosed does not remove it, so the filter carries over to the next opening.
        /// </summary>
        internal static readonly Dictionary<string, string> TreeFilterByConnection = new();
        /// <summary>
        /// EntityId.Invalid here means no leader is selected. SelectRank writes Invalid, and
        /// SelectLeader removes the rank entries, so picking one kind of node from the tree clears
        /// the other.
        /// </summary>
        internal static readonly Dictionary<string, EntityId> SelectedLeaderByConnection = new();
        /// <summary>
        /// Holds the raw assignment-type string chosen in the details panel. AssignLeader and the
        /// scientist branch compare it case-insensitively against Academy Commandant and
        /// ResearchProject.
        /// </summary>
        internal static readonly Dictionary<string, string> AssignmentTypeByConnection = new();
        /// <summary>
        /// Holds the chosen assignment target. It is reset to Invalid when a leader is picked from
        /// the tree or when the assignment type changes, so a target chosen for an earlier choice
        /// is dropped.
        /// </summary>
        internal static readonly Dictionary<string, EntityId> AssignmentTargetByConnection = new();
        /// <summary>
        /// Holds the eligible-only and available-only filter toggles. A missing entry reads as
        /// false, so the first toggle turns a filter on.
        /// </summary>
        internal static readonly Dictionary<string, bool> EligibleOnlyByConnection = new();
        internal static readonly Dictionary<string, bool> AvailableOnlyByConnection = new();
        /// <summary>
        /// Holds the search commander type. Changing it removes the rank range, and switching to
        /// CivilianAdministrator also sets all four sort criteria to 25.
        /// </summary>
        internal static readonly Dictionary<string, string> SearchTypeByConnection = new();
        /// <summary>
        /// Hold the minimum and maximum rank bounds for the search. They are stored as non-negative
        /// integers through TryParseRankFilterValue, and both are removed whenever the search type
        /// changes.
        /// </summary>
        internal static readonly Dictionary<string, int> SearchMinRankByConnection = new();
        internal static readonly Dictionary<string, int> SearchMaxRankByConnection = new();
        /// <summary>
        /// Hold the four search sort criteria. They are parsed with the same non-negative integer
        /// rule as the rank bounds.
        /// </summary>
        internal static readonly Dictionary<string, int> SearchSort1ByConnection = new();
        internal static readonly Dictionary<string, int> SearchSort2ByConnection = new();
        internal static readonly Dictionary<string, int> SearchSort3ByConnection = new();
        internal static readonly Dictionary<string, int> SearchSort4ByConnection = new();
        /// <summary>
        /// Rename modal state: the open flag, the leader being renamed, and the edited text. The
        /// text starts as the leader's current display name. MarkClosed leaves these three entries
        /// in place.
        /// </summary>
        internal static readonly Dictionary<string, bool> RenameModalOpenByConnection = new();
        internal static readonly Dictionary<string, EntityId> RenameTargetByConnection = new();
        internal static readonly Dictionary<string, string> RenameTextByConnection = new();
        /// <summary>
        /// Assign-error modal state. The text is written only together with the open flag, and only
        /// when an assignment fails with a non-empty message.
        /// </summary>
        internal static readonly Dictionary<string, bool> AssignErrorModalOpenByConnection = new();
        internal static readonly Dictionary<string, string> AssignErrorTextByConnection = new();
        internal static readonly Dictionary<string, bool> ReassignConfirmOpenByConnection = new();
        /// <summary>
        /// Add-rank modal state. Both text fields are reset to empty each time the modal opens and
        /// are trimmed when the rank is confirmed.
        /// </summary>
        internal static readonly Dictionary<string, bool> AddRankModalOpenByConnection = new();
        internal static readonly Dictionary<string, string> AddRankNameByConnection = new();
        internal static readonly Dictionary<string, string> AddRankAbbrevByConnection = new();
        internal static readonly Dictionary<string, bool> DeleteRankConfirmOpenByConnection = new();
        /// <summary>
        /// The selected rank node, as a leader type and a level. SelectRank writes both entries and
        /// SelectLeader removes both, which keeps them in step.
        /// </summary>
        internal static readonly Dictionary<string, LeaderType> SelectedRankTypeByConnection = new();
        internal static readonly Dictionary<string, int> SelectedRankLevelByConnection = new();
        /// <summary>
        /// Rank lists keyed by race id. They are shared by all connections and are not cleared on
        /// close. EnsureCustomRanks fills an entry once, and the add and delete commands then edit
        /// that list in place.
        /// </summary>
        internal static readonly Dictionary<long, List<CustomRank>> CustomRanksByRace = new();

        /// <summary>
        /// Cached tree nodes and search rows per connection. MarkClosed drops both.
        /// </summary>
        internal static readonly Dictionary<string, List<TreeNodeDefinition>> CachedTreeNodesByConnection = new();
        internal static readonly Dictionary<string, List<Dictionary<string, object>>> CachedSearchRowsByConnection = new();

        /// <summary>
        /// The controller that rebuilds the screen. Every call goes through ?., so commands that
        /// arrive after OnDisable still update the dictionaries but draw nothing.
        /// </summary>
        internal static LeadersUiController? Ui { get; private set; }

        public void OnEnable(IFeatureContext context)
        {
            // The controller is created before the top-bar entry is registered. That entry opens
            // the screen through the core.toggle_leaders command.
            Ui = new LeadersUiController();
            // Register shell entry
            context.Shell.Register(new ShellEntry(
                Id: "leaders",
                Surface: ShellSurface.TopBar,
                Title: "Commanders",
                Icon: Icon.Asset("UI/Icons/leaders.png"),
                OpenCommandId: "core.toggle_leaders",
                RequiredRoles: null,
                IsToggle: false,
                SortOrder: 700));
            // Subscribe hot reload
            context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
        }

        public void OnDisable()
        {
            // Dropping the controller turns every later ReloadLeaders call into a no-op. The
            // static dictionaries keep their contents.
            Ui = null;
        }

        [ModCommand("core.toggle_leaders", PlayerRole.Player)]
        private void ToggleLeaders(IFeatureContext context, CommandContext ctx, object _)
        {
            var connId = ctx.ConnectionId;
            // If the screen is already open, the command closes it instead. The navigator returns
            // to the default world view first, and then MarkClosed removes the per-connection
            // state.
            if (OpenByConnection.TryGetValue(connId, out var open) && open)
            {
                // Navigate back to the world view
                StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                MarkClosed(connId);
                return;
            }
            // Opening clears the navigator's stored state for this connection, seeds leaders, and
            // builds all panels with PushStack, where the other handlers use Replace. The open
            // flag is set only after the build call.
            StaticScreenNavigator.ClearState(connId);
            // Seed initial leaders once, as the colony screen does, so a new game lists its commanders.
            CoreFeature.EnsureInitialLeaderSeedingComplete(context.World, ctx.Logger);
            Ui?.ReloadLeaders(context, connId, NavMode.PushStack, ReloadFlags.All);
            OpenByConnection[connId] = true;
        }

        [ModCommand("core.leaders_set_tree_filter", PlayerRole.Player)]
        private void SetTreeFilter(IFeatureContext context, CommandContext ctx, object payload)
        {
            // A missing or unreadable value becomes an empty filter. Only tree and details are
            // rebuilt, and the search grid is left as it is.
            TreeFilterByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
        }

        [ModCommand("core.leaders_select", PlayerRole.Player)]
        private void SelectLeader(IFeatureContext context, CommandContext ctx, object payload)
        {
            // The payload must be a JSON object carrying Id, and optionally Generation, either
            // inside dataId or at the top level. Anything else is logged and ignored without a
            // redraw.
            if (!TryParseDataIdEntityId(payload, out var leaderId))
            {
                context.Logger.Warn("Leaders", "Select requested with invalid dataId payload.");
                return;
            }
            // Storing a leader clears both rank entries and the assignment target, so the details
            // panel shows the leader view with no target picked.
            SelectedLeaderByConnection[ctx.ConnectionId] = leaderId;
            // Clear rank selection when a leader is selected
            SelectedRankTypeByConnection.Remove(ctx.ConnectionId);
            SelectedRankLevelByConnection.Remove(ctx.ConnectionId);
            AssignmentTargetByConnection[ctx.ConnectionId] = EntityId.Invalid;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_select_rank", PlayerRole.Player)]
        private void SelectRank(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Payload is a combined string: "{LeaderType}|{Level}"
            var value = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            // Example: NavalCommander|3 selects type NavalCommander at level 3. A value without
            // exactly two parts, an unknown type name, or a non-numeric level returns without
            // changing state or redrawing.
            var parts = value.Split('|');
            if (parts.Length != 2)
            {
                return;
            }

            if (!Enum.TryParse<LeaderType>(parts[0], out var leaderType))
            {
                return;
            }

            if (!int.TryParse(parts[1], out var rankLevel))
            {
                return;
            }

            SelectedRankTypeByConnection[ctx.ConnectionId] = leaderType;
            SelectedRankLevelByConnection[ctx.ConnectionId] = rankLevel;
            // Clear leader selection when a rank is selected
            SelectedLeaderByConnection[ctx.ConnectionId] = EntityId.Invalid;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        internal static void OpenLeaderAtEntity(IFeatureContext context, string connectionId, EntityId leaderId)
        {
            // An invalid id does nothing. So a toast action without cmdr_id leaves the screen as
            // it is.
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            // When the screen is closed, the leader is stored before the first full build so the
            // opened screen starts on this leader. When the screen is already open, only the
            // details panel is replaced.
            if (!OpenByConnection.TryGetValue(connectionId, out var open) || !open)
            {
                StaticScreenNavigator.ClearState(connectionId);
                SelectedLeaderByConnection[connectionId] = leaderId;
                Ui?.ReloadLeaders(context, connectionId, NavMode.PushStack, ReloadFlags.All);
                OpenByConnection[connectionId] = true;
                return;
            }

            SelectedLeaderByConnection[connectionId] = leaderId;
            Ui?.ReloadLeaders(context, connectionId, NavMode.Replace, ReloadFlags.Details);
        }

        // Toast actions ("core.open_commander:cmdr_id:N") send the leader as cmdr_id.
        [ModCommand("core.open_commander", PlayerRole.Player)]
        private void OpenCommander(IFeatureContext context, CommandContext ctx, object payload)
            => OpenLeaderAtEntity(context, ctx.ConnectionId, UiPayloadParser.TryGetEntityIdProperty(payload, "cmdr_id") ?? EntityId.Invalid);

        [ModCommand("core.leaders_rename_open", PlayerRole.Player)]
        private void OpenRenameModal(IFeatureContext context, CommandContext ctx, object payload)
        {
            if (!TryParseDataIdEntityId(payload, out var leaderId))
            {
                context.Logger.Warn("Leaders", "Rename requested with invalid dataId payload.");
                return;
            }
            // NamingService supplies the leader's current display name, which becomes the starting
            // text of the edit box.
            var current = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, leaderId);
            RenameTargetByConnection[ctx.ConnectionId] = leaderId;
            RenameTextByConnection[ctx.ConnectionId] = current;
            RenameModalOpenByConnection[ctx.ConnectionId] = true;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_rename_cancel", PlayerRole.Player)]
        private void CancelRenameModal(IFeatureContext context, CommandContext ctx, object _)
        {
            // Cancelling only closes the modal. The target and text stay stored until the next
            // open overwrites them.
            RenameModalOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_assign_error_close", PlayerRole.Player)]
        private void CloseAssignErrorModal(IFeatureContext context, CommandContext ctx, object _)
        {
            // Only the open flag is cleared. The error text stays until the next failure
            // overwrites it or the screen closes.
            AssignErrorModalOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_rename_set_text", PlayerRole.Player)]
        private void SetRenameText(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Every text update stores the value and redraws the details panel, so the modal shows
            // exactly what is stored.
            RenameTextByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_rename_commit", PlayerRole.Player)]
        private void CommitRename(IFeatureContext context, CommandContext ctx, object _)
        {
            // A missing or invalid rename target just closes the modal and rebuilds tree and
            // details. Nothing is written to the world.
            if (!RenameTargetByConnection.TryGetValue(ctx.ConnectionId, out var leaderId) || leaderId == EntityId.Invalid)
            {
                RenameModalOpenByConnection[ctx.ConnectionId] = false;
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // The text is trimmed before conversion. A blank entry becomes an empty FixedString32,
            // and that empty value is written as the custom name.
            var nextName = RenameTextByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty).Trim();
            // TryToFixedString32 shortens a name the FixedString32 cast rejects by dropping
            // characters from its end. Example: a rejected name loses one trailing character per
            // attempt until the cast succeeds.
            if (!TryToFixedString32(nextName, out var fixedName))
            {
                context.Logger.Warn("Leaders", "Rename failed: name does not fit FixedString32.");
                return;
            }

            // If the leader entity no longer exists, the modal closes without writing anything.
            var targetEntity = context.World.GetEntity(leaderId);
            if (targetEntity == null)
            {
                RenameModalOpenByConnection[ctx.ConnectionId] = false;
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // The new name is stored as a CustomNameComponent on the leader entity. The modal is
            // then closed before the full redraw.
            targetEntity.Set(new CustomNameComponent { CustomName = fixedName });
            RenameModalOpenByConnection[ctx.ConnectionId] = false;
            // The search grid lists names too, so it is rebuilt with the tree.
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_rename_open_btn", PlayerRole.Player)]
        private void OpenRenameFromButton(IFeatureContext context, CommandContext ctx, object _)
        {
            // Opens the same modal as core.leaders_rename_open, but takes the leader from the
            // current selection instead of the payload. Nothing happens when no leader is
            // selected.
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var current = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, leaderId);
            RenameTargetByConnection[ctx.ConnectionId] = leaderId;
            RenameTextByConnection[ctx.ConnectionId] = current;
            RenameModalOpenByConnection[ctx.ConnectionId] = true;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_auto_rename", PlayerRole.Player)]
        private void AutoRenameLeader(IFeatureContext context, CommandContext ctx, object _)
        {
            // Only a selected entity that carries LeaderComponent is renamed. A blank generated
            // name returns without touching the existing name.
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var entity = context.World.GetEntity(leaderId);
            if (entity == null || !entity.Has<LeaderComponent>())
            {
                return;
            }

            var name = NamingService.GenerateLeaderName(context.World, context.Registry, leaderId);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // The generated name goes through the same end-trimming conversion as manual renames
            // before it is written.
            if (!TryToFixedString32(name, out var fixedName))
            {
                return;
            }

            entity.Set(new CustomNameComponent { CustomName = fixedName });
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_retire", PlayerRole.Player)]
        private void RetireLeaderCommand(IFeatureContext context, CommandContext ctx, object _)
        {
            // RetireLeaderPublic decides whether retirement happens. A false result returns before
            // any history entry, deselection or redraw.
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var retired = LeaderLifecycleSystem.RetireLeaderPublic(context.World, leaderId);
            if (!retired)
            {
                return;
            }

            // The time stamp is the TotalTime of GameTimeComponent. With several such entities the
            // last one visited wins, and with none the entry is stamped 0.0.
            double gameTime = 0.0;
            context.World.ForEach<GameTimeComponent>((_, ref gt) =>
            {
                gameTime = gt.TotalTime;
            });
            LeaderInitializationHelper.AddHistoryEntry(context.World, leaderId, gameTime, "Retired by player order");

            // The retired leader is deselected before the full redraw, so the details panel no
            // longer targets it.
            SelectedLeaderByConnection[ctx.ConnectionId] = EntityId.Invalid;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_reassign_naval_confirm", PlayerRole.Player)]
        private void ReassignNavalConfirm(IFeatureContext context, CommandContext ctx, object _)
        {
            // This only opens the confirmation. The reassignment itself runs in
            // core.leaders_reassign_naval_execute.
            ReassignConfirmOpenByConnection[ctx.ConnectionId] = true;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_reassign_naval_cancel", PlayerRole.Player)]
        private void ReassignNavalCancel(IFeatureContext context, CommandContext ctx, object _)
        {
            ReassignConfirmOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_reassign_naval_execute", PlayerRole.Player)]
        private void ReassignNavalExecute(IFeatureContext context, CommandContext ctx, object _)
        {
            // The confirmation is closed first. The race comes from the selected leader. Every
            // naval commander of that race is unassigned, then the automated naval assignment runs
            // with reassignAll set to false.
            ReassignConfirmOpenByConnection[ctx.ConnectionId] = false;
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            var raceId = LeadersUiQueries.ResolveLeaderRaceId(context.World, leaderId);
            LeaderAssignmentSystem.UnassignAllNavalCommanders(context.World, raceId);
            LeaderAssignmentSystem.RunAutomatedNavalAssignment(context.World, raceId, reassignAll: false);
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_auto_rename_all", PlayerRole.Player)]
        private void AutoRenameAllLeaders(IFeatureContext context, CommandContext ctx, object _)
        {
            // The selected leader only picks the race. It must be a LeaderComponent entity whose
            // race resolves to a non-zero id. Every active leader of that race then gets a newly
            // generated name.
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var entity = context.World.GetEntity(leaderId);
            if (entity == null || !entity.Has<LeaderComponent>())
            {
                return;
            }

            var raceId = LeadersUiQueries.ResolveLeaderRaceId(context.World, leaderId);
            if (raceId == 0)
            {
                return;
            }

            context.World.ForEach<LeaderComponent>((id, ref l) =>
            {
                if (!l.IsActive)
                {
                    return;
                }
                if (LeadersUiQueries.ResolveLeaderRaceId(context.World, id) != raceId)
                {
                    return;
                }
                // A leader whose generated name is blank keeps the current name. The loop just
                // returns for that leader and moves on.
                var name = NamingService.GenerateLeaderName(context.World, context.Registry, id);
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }
                if (!TryToFixedString32(name, out var fixedName))
                {
                    return;
                }
                // The entity is fetched again inside the loop so the name component can be
                // written. A missing entity is skipped through ?.
                var targetEntity = context.World.GetEntity(id);
                targetEntity?.Set(new CustomNameComponent { CustomName = fixedName });
            });

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_add_rank_open", PlayerRole.Player)]
        private void OpenAddRankModal(IFeatureContext context, CommandContext ctx, object _)
        {
            // The modal opens only when a naval or ground commander rank is selected. Any other
            // selected type, or no selected rank, returns without a redraw.
            if (!SelectedRankTypeByConnection.ContainsKey(ctx.ConnectionId))
            {
                return;
            }

            var leaderType = SelectedRankTypeByConnection[ctx.ConnectionId];
            if (leaderType != LeaderType.NavalCommander && leaderType != LeaderType.GroundForceCommander)
            {
                return;
            }

            // Both text fields start empty on every open, so text from an earlier cancelled
            // attempt is discarded.
            AddRankNameByConnection[ctx.ConnectionId] = string.Empty;
            AddRankAbbrevByConnection[ctx.ConnectionId] = string.Empty;
            AddRankModalOpenByConnection[ctx.ConnectionId] = true;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_add_rank_set_name", PlayerRole.Player)]
        private void SetAddRankName(IFeatureContext context, CommandContext ctx, object payload)
        {
            AddRankNameByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_add_rank_set_abbrev", PlayerRole.Player)]
        private void SetAddRankAbbrev(IFeatureContext context, CommandContext ctx, object payload)
        {
            AddRankAbbrevByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_add_rank_cancel", PlayerRole.Player)]
        private void CancelAddRankModal(IFeatureContext context, CommandContext ctx, object _)
        {
            AddRankModalOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_add_rank_confirm", PlayerRole.Player)]
        private void ConfirmAddRank(IFeatureContext context, CommandContext ctx, object _)
        {
            // Name and abbreviation are trimmed and must both be non-empty. A rank must be
            // selected and the player race must resolve. Any failed check just closes the modal
            // and redraws details.
            var customName = AddRankNameByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty).Trim();
            var abbreviation = AddRankAbbrevByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty).Trim();
            if (string.IsNullOrEmpty(customName) || string.IsNullOrEmpty(abbreviation))
            {
                AddRankModalOpenByConnection[ctx.ConnectionId] = false;
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            if (!SelectedRankTypeByConnection.TryGetValue(ctx.ConnectionId, out var leaderType))
            {
                AddRankModalOpenByConnection[ctx.ConnectionId] = false;
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            // The rank list edited here belongs to the player's race, not to the race of any
            // selected leader.
            var raceId = LeadersUiQueries.ResolvePlayerRaceId(context.World);
            if (raceId == 0)
            {
                AddRankModalOpenByConnection[ctx.ConnectionId] = false;
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            // Ensure custom ranks exist for this race
            EnsureCustomRanks(context, raceId);

            // Shift all levels up by 1, together with the rank levels this race's commanders hold
            var ranks = CustomRanksByRace[raceId];
            // Example: levels 1, 2, 3 become 2, 3, 4, and a commander at level 2 moves to 3. Each
            // commander keeps the same title, and level 1 is left free for the new rank.
            for (var i = 0; i < ranks.Count; i++)
            {
                // CustomRank is a record, so the with expression builds a new entry that replaces
                // the old one at the same index.
                ranks[i] = ranks[i] with { Level = ranks[i].Level + 1 };
            }

            context.World.ForEach<LeaderComponent>((id, ref l) =>
            {
                // Naval and ground commanders both shift whichever rank type is selected, because
                // one CustomRank carries both the naval and ground names. There is no IsActive
                // check, so inactive commanders of the race move too.
                if (l.Type != LeaderType.NavalCommander && l.Type != LeaderType.GroundForceCommander)
                {
                    return;
                }
                if (LeadersUiQueries.ResolveLeaderRaceId(context.World, id) != raceId)
                {
                    return;
                }
                // l is a ref into the stored component, so the increment persists without Set. The
                // RankProfileComponent, when present, is given the same level.
                l.RankLevel += 1;
                var commanderEntity = context.World.GetEntity(id);
                if (commanderEntity != null && commanderEntity.Has<RankProfileComponent>())
                {
                    ref var profile = ref commanderEntity.Get<RankProfileComponent>();
                    profile.RankLevel = l.RankLevel;
                }
            });

            // Add new rank at level 1
            ranks.Insert(0, new CustomRank(1, customName, customName, abbreviation, abbreviation));

            // The new rank uses the entered name and abbreviation for both the naval and ground
            // forms, and it is placed first in the list.
            AddRankModalOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        /// <summary>
        /// Builds a race's rank list only once. Later calls return at once, so edits made by the
        /// add and delete commands persist as long as the static dictionary does.
        /// </summary>
        private static void EnsureCustomRanks(IFeatureContext context, long raceId)
        {
            if (CustomRanksByRace.ContainsKey(raceId))
            {
                return;
            }

            var ranks = new List<CustomRank>();
            context.World.ForEach<RaceComponent, FactionRankProfileComponent>((EntityId rid, ref RaceComponent _, ref FactionRankProfileComponent rankProfile) =>
            {
                // The race entity is matched on its raw Id only, ignoring generation. Each theme
                // entry becomes a CustomRank holding its level plus the naval and ground names and
                // abbreviations.
                if (rid.Id != raceId)
                {
                    return;
                }

                var entries = NamingThemeRegistry.GetRankEntries(context.Registry, rankProfile.RankThemeHandle);
                for (var i = 0; i < entries.Length; i++)
                {
                    ranks.Add(new CustomRank(entries[i].Level, entries[i].Naval, entries[i].Ground, entries[i].NavalAbbrev, entries[i].GroundAbbrev));
                }
            });

            // If no rank profile found for this race, use the first available one
            if (ranks.Count == 0)
            {
                // The first race visited whose theme yields entries supplies the list. Races whose
                // themes are empty are passed over, because the guard checks the list count rather
                // than whether any race was seen.
                context.World.ForEach<RaceComponent, FactionRankProfileComponent>((EntityId _, ref RaceComponent __, ref FactionRankProfileComponent rankProfile) =>
                {
                    if (ranks.Count > 0)
                    {
                        return;
                    }

                    var entries = NamingThemeRegistry.GetRankEntries(context.Registry, rankProfile.RankThemeHandle);
                    for (var i = 0; i < entries.Length; i++)
                    {
                        ranks.Add(new CustomRank(entries[i].Level, entries[i].Naval, entries[i].Ground, entries[i].NavalAbbrev, entries[i].GroundAbbrev));
                    }
                });
            }

            // An empty list is stored too when no race has rank entries, so later calls do not
            // repeat the search.
            CustomRanksByRace[raceId] = ranks;
        }

        [ModCommand("core.leaders_delete_rank_confirm", PlayerRole.Player)]
        private void OpenDeleteRankConfirm(IFeatureContext context, CommandContext ctx, object _)
        {
            // The delete confirmation opens only when a naval or ground commander rank is
            // selected. Otherwise it returns without a redraw.
            if (!SelectedRankTypeByConnection.TryGetValue(ctx.ConnectionId, out var leaderType))
            {
                return;
            }

            if (leaderType != LeaderType.NavalCommander && leaderType != LeaderType.GroundForceCommander)
            {
                return;
            }

            DeleteRankConfirmOpenByConnection[ctx.ConnectionId] = true;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_delete_rank_cancel", PlayerRole.Player)]
        private void CancelDeleteRankConfirm(IFeatureContext context, CommandContext ctx, object _)
        {
            DeleteRankConfirmOpenByConnection[ctx.ConnectionId] = false;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_delete_rank_execute", PlayerRole.Player)]
        private void ExecuteDeleteRank(IFeatureContext context, CommandContext ctx, object _)
        {
            // The confirmation is closed before any check, so every exit path leaves it closed.
            DeleteRankConfirmOpenByConnection[ctx.ConnectionId] = false;

            if (!SelectedRankTypeByConnection.TryGetValue(ctx.ConnectionId, out var leaderType))
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            var raceId = LeadersUiQueries.ResolvePlayerRaceId(context.World);
            if (raceId == 0)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            // A missing rank level reads as 0, so only commanders and ranks stored at level 0
            // would match.
            var targetRankLevel = SelectedRankLevelByConnection.GetValueOrDefault(ctx.ConnectionId, 0);
            var commandersToRemove = new List<EntityId>();

            // Find commanders at this rank and retire them
            context.World.ForEach<LeaderComponent>((id, ref l) =>
            {
                // Only active commanders of the selected type and level in the player race are
                // collected. Retirement runs after the loop rather than inside ForEach.
                if (!l.IsActive)
                {
                    return;
                }
                if (l.Type != leaderType)
                {
                    return;
                }
                if (l.RankLevel != targetRankLevel)
                {
                    return;
                }
                if (LeadersUiQueries.ResolveLeaderRaceId(context.World, id) != raceId)
                {
                    return;
                }
                commandersToRemove.Add(id);
            });

            foreach (var commanderId in commandersToRemove)
            {
                // The result of each retirement is not checked. Each collected commander is
                // attempted once.
                LeaderLifecycleSystem.RetireLeaderPublic(context.World, commanderId);
            }

            // Remove the rank from the custom ranks list. The other ranks keep their levels, which are the
            // theme's (e.g. 5 to 11) and the ones their commanders hold, so each keeps its title.
            EnsureCustomRanks(context, raceId);
            var ranks = CustomRanksByRace[raceId];
            // RemoveAll drops every entry at the target level. Because one CustomRank holds both
            // forms, the naval and ground names are removed together.
            ranks.RemoveAll(r => r.Level == targetRankLevel);

            // Leader and rank selection are both cleared, because the rank is gone and its
            // commanders may have been retired, before everything is rebuilt.
            SelectedLeaderByConnection[ctx.ConnectionId] = EntityId.Invalid;
            SelectedRankTypeByConnection.Remove(ctx.ConnectionId);
            SelectedRankLevelByConnection.Remove(ctx.ConnectionId);
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_node_moved", PlayerRole.Player)]
        private void OnLeaderNodeMoved(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Parse payload
            if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            {
                // Every rejected drag ends with a rebuild of tree and details, so the tree is
                // drawn again from world state instead of the dragged layout.
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Extract nodeId and newParentId
            var nodeId = json.TryGetProperty("nodeId", out var dragged) && dragged.ValueKind == JsonValueKind.String
                ? dragged.GetString()
                : null;
            var newParentId = json.TryGetProperty("newParentId", out var parent) && parent.ValueKind == JsonValueKind.String
                ? parent.GetString()
                : null;

            // Both ids must be non-blank strings. Example: nodeId leader_42v3 dropped on
            // newParentId leaders_rank_naval_5 targets leader 42, generation 3, at naval level 5.
            if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(newParentId))
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Parse dragged leader ID from nodeId format: leader_{id}v{version}
            if (!TryParseLeaderNodeId(nodeId, out var draggedLeaderId))
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Parse target rank from newParentId format: leaders_rank_naval_{level} or leaders_rank_ground_{level}
            if (!TryParseRankNodeId(newParentId, out var targetType, out var targetRankLevel))
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Validate leader exists and is a commander
            var leaderEntity = context.World.GetEntity(draggedLeaderId);
            if (leaderEntity == null || !leaderEntity.Has<LeaderComponent>())
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // leader is a ref into the stored component, so the RankLevel write further down
            // persists without a Set call.
            ref var leader = ref leaderEntity.Get<LeaderComponent>();

            // Must be active (not retired or deceased).
            var isAlive = leader.IsActive;
            // The lifecycle component can overrule an active flag. Deceased, retired, or any death
            // cause other than None all count as not alive.
            if (leaderEntity.Has<LeaderLifecycleComponent>())
            {
                var life = leaderEntity.Get<LeaderLifecycleComponent>();
                if (life.IsDeceased || life.IsRetired || life.DeathCause != LeaderDeathCause.None)
                {
                    isAlive = false;
                }
            }

            if (!isAlive)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Validate type match (Naval <-> Naval, Ground <-> Ground).
            if (leader.Type != targetType || (leader.Type != LeaderType.NavalCommander && leader.Type != LeaderType.GroundForceCommander))
            {
                // A naval commander dropped on a ground rank node, or any leader that is not a
                // commander, is rejected with a redraw.
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
                return;
            }

            // Set new rank level
            if (targetRankLevel <= 0)
            {
                // A parsed level of zero or below keeps the leader's current level, so such a drop
                // changes nothing but the profile sync.
                targetRankLevel = leader.RankLevel;
            }

            leader.RankLevel = targetRankLevel;

            if (leaderEntity.Has<RankProfileComponent>())
            {
                ref var profile = ref leaderEntity.Get<RankProfileComponent>();
                profile.RankLevel = targetRankLevel;
                // IsNaval is rewritten from the leader type along with the level, so the profile
                // matches the LeaderComponent.
                profile.IsNaval = leader.Type == LeaderType.NavalCommander;
            }

            // The search grid shows ranks too, so it is rebuilt with the tree.
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_assign_type_change", PlayerRole.Player)]
        private void SetAssignmentType(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Changing the type clears the chosen target, because targets are listed per
            // assignment type.
            AssignmentTypeByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            AssignmentTargetByConnection[ctx.ConnectionId] = EntityId.Invalid;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_toggle_eligible_only", PlayerRole.Player)]
        private void ToggleEligibleOnly(IFeatureContext context, CommandContext ctx, object _)
        {
            // A missing entry reads as false, so the value flips to true on first use. The same
            // holds for the available-only toggle.
            var current = EligibleOnlyByConnection.GetValueOrDefault(ctx.ConnectionId, false);
            EligibleOnlyByConnection[ctx.ConnectionId] = !current;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_toggle_available_only", PlayerRole.Player)]
        private void ToggleAvailableOnly(IFeatureContext context, CommandContext ctx, object _)
        {
            var current = AvailableOnlyByConnection.GetValueOrDefault(ctx.ConnectionId, false);
            AvailableOnlyByConnection[ctx.ConnectionId] = !current;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_assignment_select", PlayerRole.Player)]
        private void SelectAssignmentTarget(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Payload identifies the selected DataGrid row; fall back to its "entity_{id}_{generation}" key
            var entityId = TryParseSelectedEntityIdFromDataGridPayload(payload) ?? TryParseEntityIdFromRowKey(payload) ?? EntityId.Invalid;
            // A payload that parses neither way stores Invalid, which clears the chosen target.
            AssignmentTargetByConnection[ctx.ConnectionId] = entityId;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_assign", PlayerRole.Player)]
        private void AssignLeader(IFeatureContext context, CommandContext ctx, object _)
        {
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            var targetId = AssignmentTargetByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);

            // Assignment needs both a selected leader and a chosen target. Without either,
            // everything is redrawn with no change.
            if (leaderId == EntityId.Invalid || targetId == EntityId.Invalid)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
                return;
            }

            var leaderEntity = context.World.GetEntity(leaderId);
            // The display name is resolved up front, because the academy, ship and generic
            // branches put it into error or history text.
            var leaderName = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, leaderId);
            var selectedAssignmentTypeValue = AssignmentTypeByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty);

            // Branches are tried in this order: academy commandant by assignment-type string, then
            // scientists with ResearchProject, then ship targets, then the generic leader
            // assignment.
            if (string.Equals(selectedAssignmentTypeValue, "Academy Commandant", StringComparison.OrdinalIgnoreCase))
            {
                AssignAcademyCommandant(context, ctx.ConnectionId, leaderId, targetId, leaderName);
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
                return;
            }

            if (leaderEntity != null
                && leaderEntity.Has<LeaderComponent>()
                && leaderEntity.Get<LeaderComponent>().Type == LeaderType.Scientist
                && string.Equals(selectedAssignmentTypeValue, "ResearchProject", StringComparison.OrdinalIgnoreCase))
            {
                // A scientist who holds an academy post is relieved there first. The colony then
                // stops naming them as commandant before the research assignment is made.
                if (leaderEntity.Has<LeaderAssignmentComponent>())
                {
                    ref var existingAssignment = ref leaderEntity.Get<LeaderAssignmentComponent>();
                    if (existingAssignment.CurrentAssignment != EntityId.Invalid
                        && existingAssignment.CurrentAssignment.Id != 0
                        && string.Equals(existingAssignment.AssignmentType.ToString(), "Academy Commandant", StringComparison.OrdinalIgnoreCase))
                    {
                        var oldColonyName = ResolveEntityName(context.World, existingAssignment.CurrentAssignment, "Colony");
                        ClearCommandantFromColony(context.World, existingAssignment.CurrentAssignment, leaderId);
                        existingAssignment.CurrentAssignment = EntityId.Invalid;
                        existingAssignment.AssignmentType = (FixedString32)string.Empty;
                        existingAssignment.AssignmentDurationSeconds = 0.0;
                        leaderEntity.Set(existingAssignment);
                        AddHistoryEntry(context.World, leaderId, $"Relieved as Academy Commandant on {oldColonyName}");
                    }
                }

                Research.Systems.ScientistAssignmentSystem.AssignScientist(context.World, leaderId, targetId, context.Registry);
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
                return;
            }

            var targetEntity = context.World.GetEntity(targetId);
            // Ships that are not leader-assignment targets go through TryAssignToShip. Everything
            // else, including ships that carry the target component, uses
            // TryAssignLeaderWithReason.
            if (targetEntity != null && !targetEntity.Has<LeaderAssignmentTargetComponent>() && targetEntity.Has<ShipInstance>())
            {
                var (success, errorMessage) = LeaderAssignmentSystem.TryAssignToShip(context.World, leaderId, targetId, leaderName);
                // A failure with an empty message opens no modal. The full redraw runs in both
                // cases.
                if (!success && !string.IsNullOrEmpty(errorMessage))
                {
                    AssignErrorModalOpenByConnection[ctx.ConnectionId] = true;
                    AssignErrorTextByConnection[ctx.ConnectionId] = errorMessage;
                }
            }
            else
            {
                var (success, errorMessage) = LeaderAssignmentSystem.TryAssignLeaderWithReason(context.World, leaderId, targetId, leaderName);
                if (!success && !string.IsNullOrEmpty(errorMessage))
                {
                    AssignErrorModalOpenByConnection[ctx.ConnectionId] = true;
                    AssignErrorTextByConnection[ctx.ConnectionId] = errorMessage;
                }
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_unassign", PlayerRole.Player)]
        private void UnassignLeader(IFeatureContext context, CommandContext ctx, object _)
        {
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
                return;
            }

            var selectedLeader = context.World.GetEntity(leaderId);
            // The assignment type is checked before the leader type, so a scientist serving as
            // academy commandant is relieved from the academy, not from a research project.
            if (selectedLeader != null
                && selectedLeader.Has<LeaderAssignmentComponent>()
                && string.Equals(selectedLeader.Get<LeaderAssignmentComponent>().AssignmentType.ToString(), "Academy Commandant", StringComparison.OrdinalIgnoreCase))
            {
                UnassignAcademyCommandant(context.World, leaderId);
            }
            else if (selectedLeader != null
                && selectedLeader.Has<LeaderComponent>()
                && selectedLeader.Get<LeaderComponent>().Type == LeaderType.Scientist)
            {
                // A scientist with no project assignment found is left as they are, and the screen
                // is still redrawn.
                var projectId = LeadersUiQueries.FindScientistProjectAssignment(context.World, leaderId);
                if (projectId != EntityId.Invalid)
                {
                    Research.Systems.ScientistAssignmentSystem.UnassignScientist(context.World, projectId, context.Registry);
                }
            }
            else
            {
                LeaderAssignmentSystem.UnassignLeader(context.World, leaderId);
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.All);
        }

        [ModCommand("core.leaders_search_type_change", PlayerRole.Player)]
        private void SetSearchType(IFeatureContext context, CommandContext ctx, object payload)
        {
            // On a type change the rank bounds are removed, not zeroed. Sort criteria are reset
            // only for CivilianAdministrator, and other types keep whatever sort values were
            // stored.
            var selectedType = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
            var previousType = SearchTypeByConnection.GetValueOrDefault(ctx.ConnectionId, string.Empty);
            SearchTypeByConnection[ctx.ConnectionId] = selectedType;
            if (selectedType != previousType)
            {
                // Reset rank filters and sort criteria when switching commander types
                SearchMinRankByConnection.Remove(ctx.ConnectionId);
                SearchMaxRankByConnection.Remove(ctx.ConnectionId);
                if (selectedType == "CivilianAdministrator")
                {
                    SearchSort1ByConnection[ctx.ConnectionId] = 25;
                    SearchSort2ByConnection[ctx.ConnectionId] = 25;
                    SearchSort3ByConnection[ctx.ConnectionId] = 25;
                    SearchSort4ByConnection[ctx.ConnectionId] = 25;
                }
            }
            // The Search flag rebuilds the grid along with the details panel. The tree is not
            // rebuilt.
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_min_rank_change", PlayerRole.Player)]
        private void SetSearchMinRank(IFeatureContext context, CommandContext ctx, object payload)
        {
            // Example: 7 stores 7, -3 stores 0, and a non-numeric or missing value stores 0.
            var value = TryParseRankFilterValue(payload);
            SearchMinRankByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_max_rank_change", PlayerRole.Player)]
        private void SetSearchMaxRank(IFeatureContext context, CommandContext ctx, object payload)
        {
            var value = TryParseRankFilterValue(payload);
            SearchMaxRankByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_sort1_change", PlayerRole.Player)]
        private void SetSearchSort1(IFeatureContext context, CommandContext ctx, object payload)
        {
            // The sort criteria reuse the rank parser, so each one is a non-negative integer with
            // 0 for unparsable input.
            var value = TryParseRankFilterValue(payload);
            SearchSort1ByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_sort2_change", PlayerRole.Player)]
        private void SetSearchSort2(IFeatureContext context, CommandContext ctx, object payload)
        {
            var value = TryParseRankFilterValue(payload);
            SearchSort2ByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_sort3_change", PlayerRole.Player)]
        private void SetSearchSort3(IFeatureContext context, CommandContext ctx, object payload)
        {
            var value = TryParseRankFilterValue(payload);
            SearchSort3ByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_sort4_change", PlayerRole.Player)]
        private void SetSearchSort4(IFeatureContext context, CommandContext ctx, object payload)
        {
            var value = TryParseRankFilterValue(payload);
            SearchSort4ByConnection[ctx.ConnectionId] = value;
            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details | ReloadFlags.Search);
        }

        [ModCommand("core.leaders_search_select", PlayerRole.Player)]
        private void SelectLeaderFromSearch(IFeatureContext context, CommandContext ctx, object payload)
        {
            // The DataGrid selection payload is tried first, then an entity_{id}_{generation} row
            // key. If neither matches, the current selection stays.
            var selectedLeaderId = TryParseSelectedEntityIdFromDataGridPayload(payload) ?? TryParseEntityIdFromRowKey(payload);
            if (selectedLeaderId is not null)
            {
                SelectedLeaderByConnection[ctx.ConnectionId] = selectedLeaderId!.Value;
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Tree | ReloadFlags.Details);
        }

        [ModCommand("core.leaders_toggle_story_character", PlayerRole.Player)]
        private void ToggleStoryCharacter(IFeatureContext context, CommandContext ctx, object _)
        {
            // Without a selected leader, the command only redraws the details panel.
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            var entity = context.World.GetEntity(leaderId);
            if (entity != null)
            {
                // A leader without a profile first gets a default one, so the first toggle flips
                // the default value.
                if (!entity.Has<LeaderProfileComponent>())
                {
                    entity.Set(new LeaderProfileComponent());
                }

                // The flag is flipped on a local copy and stored back with Set.
                var profile = entity.Get<LeaderProfileComponent>();
                profile.StoryCharacter = !profile.StoryCharacter;
                entity.Set(profile);
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_toggle_do_not_promote", PlayerRole.Player)]
        private void ToggleDoNotPromote(IFeatureContext context, CommandContext ctx, object _)
        {
            var leaderId = SelectedLeaderByConnection.GetValueOrDefault(ctx.ConnectionId, EntityId.Invalid);
            if (leaderId == EntityId.Invalid)
            {
                Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
                return;
            }

            // Works like the story-character toggle. A missing profile is created with defaults,
            // and the DoNotPromote flag is flipped on a copy and written back.
            var entity = context.World.GetEntity(leaderId);
            if (entity != null)
            {
                if (!entity.Has<LeaderProfileComponent>())
                {
                    entity.Set(new LeaderProfileComponent());
                }

                var profile = entity.Get<LeaderProfileComponent>();
                profile.DoNotPromote = !profile.DoNotPromote;
                entity.Set(profile);
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        [ModCommand("core.leaders_toggle_auto_assign", PlayerRole.Player)]
        private void ToggleAutoAssign(IFeatureContext context, CommandContext ctx, object _)
        {
            // The setting belongs to the player's race. A race id of 0 stops here without a
            // redraw.
            var raceId = LeadersUiQueries.ResolvePlayerRaceId(context.World);
            if (raceId == 0)
            {
                return;
            }

            // The race id is cast to int and used as an entity id with generation 0 to reach the
            // faction entity.
            var faction = context.World.GetEntity(new EntityId((int)raceId, 0));
            if (faction == null)
            {
                return;
            }

            if (!faction.Has<RaceAutoAssignComponent>())
            {
                // A race without the component starts with auto-assign on, so the first toggle
                // enables it.
                faction.Set(new RaceAutoAssignComponent { AutoAssignCommanders = true });
            }
            else
            {
                // The flag is flipped through the ref and also written back with Set.
                ref var autoAssign = ref faction.Get<RaceAutoAssignComponent>();
                autoAssign.AutoAssignCommanders = !autoAssign.AutoAssignCommanders;
                faction.Set(autoAssign);
            }

            Ui?.ReloadLeaders(context, ctx.ConnectionId, NavMode.Replace, ReloadFlags.Details);
        }

        /// <summary>
        /// Shared by the commanders screen and the colony screen. Refusals go to the error modal
        /// for the given connection, while missing entities or components return silently.
        /// </summary>
        private static void AssignAcademyCommandant(IFeatureContext context, string connectionId, EntityId leaderId, EntityId colonyId, string leaderName)
        {
            var world = context.World;
            var leaderEntity = world.GetEntity(leaderId);
            var colonyEntity = world.GetEntity(colonyId);

            if (leaderEntity == null || colonyEntity == null || !leaderEntity.Has<LeaderComponent>() || !leaderEntity.Has<LeaderAssignmentComponent>() || !colonyEntity.Has<ColonyAcademyComponent>())
            {
                return;
            }

            ref var leader = ref leaderEntity.Get<LeaderComponent>();
            if (!leader.IsActive)
            {
                AssignErrorModalOpenByConnection[connectionId] = true;
                AssignErrorTextByConnection[connectionId] = $"{leaderName} is not active";
                return;
            }

            ref var assignment = ref leaderEntity.Get<LeaderAssignmentComponent>();
            // The comparison includes generation, so only the exact same id counts as the current
            // post.
            if (assignment.CurrentAssignment == colonyId)
            {
                AssignErrorModalOpenByConnection[connectionId] = true;
                AssignErrorTextByConnection[connectionId] = $"{leaderName} is already assigned to this role";
                return;
            }

            // An existing post is released first. An academy post goes through
            // ClearCommandantFromColony, and any other post has its target's CurrentLeader
            // cleared. Either way a history line is added.
            if (assignment.CurrentAssignment != EntityId.Invalid && assignment.CurrentAssignment.Id != 0)
            {
                var oldAssignmentId = assignment.CurrentAssignment;
                var oldAssignmentEntity = world.GetEntity(oldAssignmentId);

                if (string.Equals(assignment.AssignmentType.ToString(), "Academy Commandant", StringComparison.OrdinalIgnoreCase))
                {
                    ClearCommandantFromColony(world, oldAssignmentId, leaderId);
                }
                else if (oldAssignmentEntity != null && oldAssignmentEntity.Has<LeaderAssignmentTargetComponent>())
                {
                    ref var target = ref oldAssignmentEntity.Get<LeaderAssignmentTargetComponent>();
                    target.CurrentLeader = EntityId.Invalid;
                }

                AddHistoryEntry(world, leaderId, "Relieved of command");
                assignment.CurrentAssignment = EntityId.Invalid;
                assignment.AssignmentType = (FixedString32)string.Empty;
                assignment.AssignmentDurationSeconds = 0.0;
            }

            // Scientists also lose any active research project, so the scientist is not left on a
            // project while commanding the academy.
            if (leader.Type == LeaderType.Scientist)
            {
                ClearScientistProjectAssignment(world, leaderId);
            }

            // colony is a ref into the component. NormalizeAcademyId treats Invalid and an Id of 0
            // as no commandant. A different current commandant is relieved before the replacement.
            ref var colony = ref colonyEntity.Get<ColonyAcademyComponent>();
            var normalizedExisting = NormalizeAcademyId(colony.CommandantId);
            if (normalizedExisting != EntityId.Invalid && normalizedExisting != leaderId)
            {
                var existingEntity = world.GetEntity(normalizedExisting);
                if (existingEntity != null && existingEntity.Has<LeaderAssignmentComponent>())
                {
                    ref var existingAssignment = ref existingEntity.Get<LeaderAssignmentComponent>();
                    // The displaced commandant's assignment is cleared through the ref. Its
                    // assignment duration is left as it was.
                    existingAssignment.CurrentAssignment = EntityId.Invalid;
                    existingAssignment.AssignmentType = (FixedString32)string.Empty;
                    AddHistoryEntry(world, normalizedExisting, "Relieved of command");
                }
            }

            // Both sides of the link are written. The colony records the commandant and its type,
            // and the leader records the colony and the Academy Commandant type, with duration
            // reset to 0.
            colony.CommandantId = leaderId;
            colony.CommandantType = leader.Type;
            colonyEntity.Set(colony);

            assignment.CurrentAssignment = colonyId;
            assignment.AssignmentType = (FixedString32)"Academy Commandant";
            assignment.AssignmentDurationSeconds = 0.0;
            leaderEntity.Set(assignment);

            var colonyName = ResolveEntityName(world, colonyId, "Colony");
            AddHistoryEntry(world, leaderId, $"Assigned as Academy Commandant on {colonyName}");
        }

        /// <summary>
        /// Relieves the leader from the colony stored in their current assignment. The colony is
        /// cleared only if it still names this leader, while the leader's assignment is cleared
        /// either way.
        /// </summary>
        private static void UnassignAcademyCommandant(IWorld world, EntityId leaderId)
        {
            var leaderEntity = world.GetEntity(leaderId);
            if (leaderEntity == null || !leaderEntity.Has<LeaderAssignmentComponent>())
            {
                return;
            }

            ref var assignment = ref leaderEntity.Get<LeaderAssignmentComponent>();
            var colonyId = assignment.CurrentAssignment;
            // Falls back to the word Colony when the id is invalid or the entity no longer exists.
            var colonyName = ResolveEntityName(world, colonyId, "Colony");

            ClearCommandantFromColony(world, colonyId, leaderId);

            assignment.CurrentAssignment = EntityId.Invalid;
            assignment.AssignmentType = (FixedString32)string.Empty;
            assignment.AssignmentDurationSeconds = 0.0;
            leaderEntity.Set(assignment);
            AddHistoryEntry(world, leaderId, $"Relieved as Academy Commandant on {colonyName}");
        }

        /// <summary>
        /// Clears the colony's commandant only when it matches the given leader, with both ids
        /// compared at generation 0. The commandant type is reset to NavalCommander along with the
        /// id.
        /// </summary>
        private static void ClearCommandantFromColony(IWorld world, EntityId colonyId, EntityId leaderId)
        {
            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyAcademyComponent>())
            {
                return;
            }

            var colony = colonyEntity.Get<ColonyAcademyComponent>();
            var normalizedCommandantId = NormalizeEntityId(colony.CommandantId);
            var normalizedLeaderId = NormalizeEntityId(leaderId);
            if (normalizedCommandantId != normalizedLeaderId)
            {
                return;
            }

            colony.CommandantId = EntityId.Invalid;
            colony.CommandantType = LeaderType.NavalCommander;
            colonyEntity.Set(colony);
        }

        /// <summary>
        /// Clears this scientist from every active project that names them. Inactive projects keep
        /// the reference.
        /// </summary>
        private static void ClearScientistProjectAssignment(IWorld world, EntityId scientistId)
        {
            world.ForEach<Research.Components.ResearchProjectAssignment>((_, ref project) =>
            {
                if (project.AssignedScientist == scientistId && project.IsActive)
                {
                    project.AssignedScientist = EntityId.Invalid;
                }
            });
        }

        /// <summary>
        /// Stamps the entry with TotalTime from GameTimeComponent: the last one visited if there
        /// are several, or 0.0 if there is none.
        /// </summary>
        private static void AddHistoryEntry(IWorld world, EntityId leaderId, string eventText)
        {
            double gameTime = 0.0;
            world.ForEach<GameTimeComponent>((_, ref gt) =>
            {
                gameTime = gt.TotalTime;
            });
            LeaderInitializationHelper.AddHistoryEntry(world, leaderId, gameTime, eventText);
        }

        /// <summary>
        /// Returns the trimmed metadata name first, then the trimmed custom name. The fallback is
        /// used when the id is invalid, the entity is gone, or both names are blank.
        /// </summary>
        private static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
        {
            if (entityId == EntityId.Invalid)
            {
                return fallback;
            }

            var entity = world.GetEntity(entityId);
            if (entity == null)
            {
                return fallback;
            }

            if (entity.Has<MetadataComponent>())
            {
                var metadataName = entity.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(metadataName))
                {
                    return metadataName;
                }
            }

            if (entity.Has<CustomNameComponent>())
            {
                var customName = entity.Get<CustomNameComponent>().CustomName.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(customName))
                {
                    return customName;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Drops the generation so ids compare on Id alone, e.g. (12, 3) becomes (12, 0). Invalid
        /// stays Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(EntityId entityId)
        {
            if (entityId == EntityId.Invalid)
            {
                return EntityId.Invalid;
            }

            return new EntityId(entityId.Id, 0);
        }

        /// <summary>
        /// Same as NormalizeEntityId, but an Id of 0 also maps to Invalid. This matches the
        /// Invalid-or-zero checks used on assignments.
        /// </summary>
        private static EntityId NormalizeAcademyId(EntityId entityId)
        {
            if (entityId == EntityId.Invalid || entityId.Id == 0)
            {
                return EntityId.Invalid;
            }

            return new EntityId(entityId.Id, 0);
        }

        /// <summary>
        /// Returns 0 for unparsable input and raises negatives to 0, so stored filters and sorts
        /// are never negative.
        /// </summary>
        private static int TryParseRankFilterValue(object payload)
        {
            var value = UiPayloadParser.TryParseInputValue(payload);
            if (!int.TryParse(value, out var rank))
            {
                return 0;
            }

            return Math.Max(0, rank);
        }

        private static EntityId? TryParseSelectedEntityIdFromDataGridPayload(object payload)
        {
            // Delegates to the shared UiPayloadParser. Null means the payload named no selected
            // entity.
            return UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        }

        /// <summary>
        /// Parses entity ID from a DataGrid row key string.
        /// </summary>
        private static EntityId? TryParseEntityIdFromRowKey(object payload)
        {
            if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Checks id first, then selectedKey. Example: entity_12_3 gives EntityId(12, 3). Keys
            // like entity_12 or entity_12_x fail and the next property is tried.
            foreach (var propertyName in new[] { "id", "selectedKey" })
            {
                if (!json.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var key = value.GetString() ?? string.Empty;
                if (!key.StartsWith("entity_", StringComparison.Ordinal))
                {
                    continue;
                }

                var parts = key["entity_".Length..].Split('_');
                if (parts.Length == 2 && long.TryParse(parts[0], out var id) && int.TryParse(parts[1], out var generation))
                {
                    return new EntityId(id, generation);
                }
            }

            return null;
        }

        private static bool TryParseLeaderNodeId(string nodeId, out EntityId entityId)
        {
            // Format: leader_{id}v{version}
            entityId = EntityId.Invalid;
            if (!nodeId.StartsWith("leader_", StringComparison.Ordinal))
            {
                return false;
            }

            var payload = nodeId["leader_".Length..];
            // Only the first v splits id from generation. Example: leader_42v3 gives (42, 3).
            // leader_v3 and leader_42v fail, and leader_42vx gives (42, 0) because an unparsable
            // generation falls back to 0.
            var separator = payload.IndexOf('v');
            if (separator <= 0 || separator >= payload.Length - 1)
            {
                return false;
            }

            var idPart = payload[..separator];
            var versionPart = payload[(separator + 1)..];
            if (!long.TryParse(idPart, out var id))
            {
                return false;
            }

            if (!int.TryParse(versionPart, out var generation))
            {
                generation = 0;
            }

            entityId = new EntityId(id, generation);
            return true;
        }

        private static bool TryParseRankNodeId(string nodeId, out LeaderType type, out int rank)
        {
            // Format: leaders_rank_naval_{level} or leaders_rank_ground_{level}
            type = LeaderType.NavalCommander;
            rank = 0;
            if (!nodeId.StartsWith("leaders_rank_", StringComparison.Ordinal))
            {
                return false;
            }

            // The naval marker is tested first. The level is whatever follows the last underscore,
            // e.g. leaders_rank_naval_7 gives NavalCommander and 7, while leaders_rank_ground_x
            // fails on the integer parse.
            if (nodeId.Contains("_naval_"))
            {
                type = LeaderType.NavalCommander;
                var lastUnderscore = nodeId.LastIndexOf('_');
                if (lastUnderscore < 0 || lastUnderscore >= nodeId.Length - 1)
                {
                    return false;
                }
                return int.TryParse(nodeId[(lastUnderscore + 1)..], out rank);
            }
            else if (nodeId.Contains("_ground_"))
            {
                type = LeaderType.GroundForceCommander;
                var lastUnderscore = nodeId.LastIndexOf('_');
                if (lastUnderscore < 0 || lastUnderscore >= nodeId.Length - 1)
                {
                    return false;
                }
                return int.TryParse(nodeId[(lastUnderscore + 1)..], out rank);
            }

            return false;
        }

        internal sealed record ReturnView(string ViewId, ViewType Type);
        /// <summary>
        /// One rank level with naval and ground names and abbreviations. Being a record, an entry
        /// is changed by building a replacement with a with expression.
        /// </summary>
        internal sealed record CustomRank(int Level, string NavalName, string GroundName, string NavalAbbrev, string GroundAbbrev);

        /// <summary>
        /// Keeps the open entry but sets it to false, and removes the other screen state listed
        /// here. The tree filter, rename modal state and custom ranks are not touched, so they
        /// carry over to the next opening.
        /// </summary>
        internal static void MarkClosed(string connectionId)
        {
            OpenByConnection[connectionId] = false;
            ReturnViewByConnection.Remove(connectionId);
            SelectedLeaderByConnection.Remove(connectionId);
            AssignmentTypeByConnection.Remove(connectionId);
            AssignmentTargetByConnection.Remove(connectionId);
            EligibleOnlyByConnection.Remove(connectionId);
            AvailableOnlyByConnection.Remove(connectionId);
            SearchTypeByConnection.Remove(connectionId);
            SearchMinRankByConnection.Remove(connectionId);
            SearchMaxRankByConnection.Remove(connectionId);
            SearchSort1ByConnection.Remove(connectionId);
            SearchSort2ByConnection.Remove(connectionId);
            SearchSort3ByConnection.Remove(connectionId);
            SearchSort4ByConnection.Remove(connectionId);
            CachedSearchRowsByConnection.Remove(connectionId);
            CachedTreeNodesByConnection.Remove(connectionId);
            AssignErrorModalOpenByConnection.Remove(connectionId);
            AssignErrorTextByConnection.Remove(connectionId);
            ReassignConfirmOpenByConnection.Remove(connectionId);
            AddRankModalOpenByConnection.Remove(connectionId);
            AddRankNameByConnection.Remove(connectionId);
            AddRankAbbrevByConnection.Remove(connectionId);
            DeleteRankConfirmOpenByConnection.Remove(connectionId);
            SelectedRankTypeByConnection.Remove(connectionId);
            SelectedRankLevelByConnection.Remove(connectionId);
        }

        private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
        {
            // A reload that reports an error is only logged. Open screens are then left as they
            // are.
            if (!string.IsNullOrWhiteSpace(evt.Error))
            {
                context.Logger.Warn("HotReload", evt.Error);
                return;
            }

            // Every connection whose screen is marked open is rebuilt in full with Replace.
            foreach (var kv in OpenByConnection)
            {
                if (kv.Value)
                {
                    Ui?.ReloadLeaders(context, kv.Key, NavMode.Replace, ReloadFlags.All);
                }
            }
        }

        /// <summary>
        /// Opens the screen without the leader seeding that ToggleLeaders runs, and without first
        /// checking whether it is already open.
        /// </summary>
        internal static void OpenLeaders(IFeatureContext context, string connectionId)
        {
            StaticScreenNavigator.ClearState(connectionId);
            Ui?.ReloadLeaders(context, connectionId, NavMode.PushStack, ReloadFlags.All);
            OpenByConnection[connectionId] = true;
        }

        /// <summary>
        /// Bit flags that callers combine. All equals 7, and Tree | Details equals 3, a redraw that
        /// leaves the search grid as it was.
        /// </summary>
        [Flags]
        internal enum ReloadFlags
        {
            None = 0,
            Tree = 1,
            Details = 2,
            Search = 4,
            All = Tree | Details | Search
        }

        /// <summary>
        /// Reports success on every path. A blank input becomes an empty value right away.
        /// </summary>
        private static bool TryToFixedString32(string value, out FixedString32 result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                result = (FixedString32)string.Empty;
                return true;
            }
            var candidate = value;
            // A rejected cast drops one trailing character and retries, so the longest prefix the
            // FixedString32 cast accepts is returned.
            while (candidate.Length > 0)
            {
                try
                {
                    result = (FixedString32)candidate;
                    return true;
                }
                catch
                {
                    candidate = candidate[..^1];
                }
            }
            // When no prefix is accepted, the result is the empty string, still reported as
            // success.
            result = (FixedString32)string.Empty;
            return true;
        }

        /// <summary>
        /// Parses entity ID from a JSON object payload, either wrapped in "dataId" or given directly.
        /// Returns false if parsing fails.
        /// </summary>
        private static bool TryParseDataIdEntityId(object payload, out EntityId entityId)
        {
            entityId = EntityId.Invalid;

            if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Format: { "dataId": {Id: ..., Generation: ...}, ... } or direct {Id: ..., Generation: ...}
            if (json.TryGetProperty("dataId", out var dataIdElement) && dataIdElement.ValueKind == JsonValueKind.Object)
            {
                return TryParseEntityIdObject(dataIdElement, out entityId);
            }

            // A dataId that is present but not an object falls through to the top-level parse.
            // Example: {"dataId":{"Id":5,"Generation":2}} gives (5, 2), and {"Id":5} gives (5, 0).
            return TryParseEntityIdObject(json, out entityId);
        }

        /// <summary>
        /// Parses entity ID from an object with Id and Generation fields.
        /// </summary>
        private static bool TryParseEntityIdObject(JsonElement obj, out EntityId entityId)
        {
            entityId = EntityId.Invalid;

            // Id must be a JSON number. A missing or non-numeric Generation becomes 0.
            if (!obj.TryGetProperty("Id", out var idEl) || idEl.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            var id = idEl.GetInt64();
            var generation = 0;

            if (obj.TryGetProperty("Generation", out var genEl) && genEl.ValueKind == JsonValueKind.Number)
            {
                generation = genEl.GetInt32();
            }

            entityId = new EntityId(id, generation);
            return true;
        }

        [ModCommand("core.colony_governor_select_candidate", PlayerRole.Player)]
        private void GovernorSelectCandidate(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            // Colony-screen state comes from the world through EnsureState, not from the
            // per-connection dictionaries above. A row key that does not parse clears the
            // candidate.
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var candidateId = TryParseEntityIdFromRowKey(payload);
            if (candidateId.HasValue)
            {
                state.SelectedGovernorCandidateId = candidateId.Value;
                // A parsed Invalid id still counts as no selection.
                state.GovernorCandidateSelected = candidateId.Value != EntityId.Invalid;
                return;
            }

            state.SelectedGovernorCandidateId = EntityId.Invalid;
            state.GovernorCandidateSelected = false;
        }

        [ModCommand("core.colony_governor_assign", PlayerRole.Player)]
        private void GovernorAssign(IFeatureContext context, CommandContext ctx, object _)
        {
            // Needs both a candidate and a selected colony. The candidate is cleared after the
            // attempt whether or not it succeeded, since AssignGovernor reports failures as a
            // toast.
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var candidateId = state.SelectedGovernorCandidateId;
            var colonyId = state.SelectedColonyId;
            if (candidateId == EntityId.Invalid || colonyId == EntityId.Invalid)
            {
                return;
            }

            var leaderName = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, candidateId);
            AssignGovernor(context, ctx, candidateId, colonyId, leaderName);
            state.SelectedGovernorCandidateId = EntityId.Invalid;
            state.GovernorCandidateSelected = false;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_unassign", PlayerRole.Player)]
        private void GovernorUnassign(IFeatureContext context, CommandContext ctx, object _)
        {
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var colonyId = state.SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<LeaderAssignmentTargetComponent>())
            {
                return;
            }

            // The governor is read from the colony's LeaderAssignmentTargetComponent. A colony
            // without one, or with no current leader, changes nothing.
            var governorId = colonyEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader;
            if (governorId == EntityId.Invalid)
            {
                return;
            }

            LeaderAssignmentSystem.UnassignLeader(context.World, governorId);
            state.SelectedGovernorCandidateId = EntityId.Invalid;
            state.GovernorCandidateSelected = false;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_double_click", PlayerRole.Player)]
        private void GovernorDoubleClick(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            // Double-click assigns the leader named in the payload directly, skipping the
            // candidate selection step.
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var colonyId = state.SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var leaderId = TryParseLeaderIdFromPayload(payload);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var leaderName = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, leaderId);
            AssignGovernor(context, ctx, leaderId, colonyId, leaderName);
            state.SelectedGovernorCandidateId = EntityId.Invalid;
            state.GovernorCandidateSelected = false;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_commandant_double_click", PlayerRole.Player)]
        private void CommandantDoubleClick(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            // Works like the governor double-click, but routes through AssignAcademyCommandant.
            // Its refusals land in the commanders screen's error modal state, not a toast.
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var colonyId = state.SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var leaderId = TryParseLeaderIdFromPayload(payload);
            if (leaderId == EntityId.Invalid)
            {
                return;
            }

            var leaderName = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, leaderId);
            AssignAcademyCommandant(context, ctx.ConnectionId, leaderId, colonyId, leaderName);
            state.SelectedCommandantCandidateId = EntityId.Invalid;
            state.CommandantCandidateSelected = false;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        /// <summary>
        /// The colony becomes a governor post on the first turn; before one has run it is made one
        /// here. A refused assignment tells the player why.
        /// </summary>
        private static void AssignGovernor(IFeatureContext context, CommandContext ctx, EntityId leaderId, EntityId colonyId, string leaderName)
        {
            // EnsureGovernorTarget runs only when the colony entity exists and lacks the target
            // component.
            if (context.World.GetEntity(colonyId) is { } colony && !colony.Has<LeaderAssignmentTargetComponent>())
            {
                LeaderAssignmentTargetSyncSystem.EnsureGovernorTarget(context.World, colonyId);
            }

            var (success, reason) = LeaderAssignmentSystem.TryAssignLeaderWithReason(context.World, leaderId, colonyId, leaderName);
            if (!success)
            {
                // The toast goes only to this connection, with a GUID-based id and a
                // Unix-millisecond timestamp. The system's reason is shown when present, and a
                // generic message otherwise.
                context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
                {
                    Id = $"governor_{Guid.NewGuid():N}",
                    Severity = "warning",
                    Title = "Governor",
                    Message = string.IsNullOrEmpty(reason) ? leaderName + " could not be assigned to this colony" : reason,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
            }
        }

        /// <summary>
        /// Reads a positive leader ID from the "leaderId" property, given as number or numeric string.
        /// </summary>
        private static EntityId TryParseLeaderIdFromPayload(JsonElement payload)
        {
            // Example: {"leaderId": 17} and {"leaderId": "17"} both give EntityId(17, 0). Zero,
            // negatives, other JSON kinds or a missing property give Invalid.
            if (!payload.TryGetProperty("leaderId", out var leaderIdElement))
            {
                return EntityId.Invalid;
            }

            long id;
            if (leaderIdElement.ValueKind == JsonValueKind.Number)
            {
                id = leaderIdElement.GetInt64();
            }
            else if (leaderIdElement.ValueKind == JsonValueKind.String && long.TryParse(leaderIdElement.GetString(), out var parsedId))
            {
                id = parsedId;
            }
            else
            {
                return EntityId.Invalid;
            }

            if (id <= 0)
            {
                return EntityId.Invalid;
            }

            return new EntityId(id, 0);
        }

        [ModCommand("core.colony_commandant_select_candidate", PlayerRole.Player)]
        private void CommandantSelectCandidate(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            // Same parsing as the governor candidate. A row key that fails to parse clears the
            // commandant candidate.
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var candidateId = TryParseEntityIdFromRowKey(payload);
            if (candidateId.HasValue)
            {
                state.SelectedCommandantCandidateId = candidateId.Value;
                state.CommandantCandidateSelected = candidateId.Value != EntityId.Invalid;
                return;
            }

            state.SelectedCommandantCandidateId = EntityId.Invalid;
            state.CommandantCandidateSelected = false;
        }

        [ModCommand("core.colony_commandant_assign", PlayerRole.Player)]
        private void CommandantAssign(IFeatureContext context, CommandContext ctx, object _)
        {
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            // Needs both a candidate and a selected colony. The candidate is cleared after the
            // attempt, and the colony screen is refreshed.
            var candidateId = state.SelectedCommandantCandidateId;
            var colonyId = state.SelectedColonyId;
            if (candidateId == EntityId.Invalid || colonyId == EntityId.Invalid)
            {
                return;
            }

            var leaderName = NamingService.EnsureLeaderDisplayName(context.World, context.Registry, candidateId);
            AssignAcademyCommandant(context, ctx.ConnectionId, candidateId, colonyId, leaderName);
            state.SelectedCommandantCandidateId = EntityId.Invalid;
            state.CommandantCandidateSelected = false;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_commandant_unassign", PlayerRole.Player)]
        private void CommandantUnassign(IFeatureContext context, CommandContext ctx, object _)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyAcademyComponent>())
            {
                return;
            }

            // The commandant id comes from the colony, with an Id of 0 meaning none. The leader
            // side is then relieved through UnassignAcademyCommandant.
            var commandantId = NormalizeAcademyId(colonyEntity.Get<ColonyAcademyComponent>().CommandantId);
            if (commandantId == EntityId.Invalid)
            {
                return;
            }

            UnassignAcademyCommandant(context.World, commandantId);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_set_importance", PlayerRole.Player)]
        private void GovernorSetImportance(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var colonyId = state.SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            // Defaults to 5 when no usable value arrives, then clamps to 1 through 10. Example: 0
            // becomes 1, 14 becomes 10, and a missing value stays 5.
            var importance = 5;
            if (payload.TryGetProperty("value", out var valueElement))
            {
                if (valueElement.ValueKind == JsonValueKind.Number)
                {
                    importance = valueElement.GetInt32();
                }
                else if (valueElement.ValueKind == JsonValueKind.String && int.TryParse(valueElement.GetString(), out var parsedImportance))
                {
                    importance = parsedImportance;
                }
            }

            importance = Math.Clamp(importance, 1, 10);
            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            if (!colonyEntity.Has<ColonyGovernorPreferencesComponent>())
            {
                // AutoAssign 0 is the value GovernorSetAssignment stores for manual assignment.
                colonyEntity.Set(new ColonyGovernorPreferencesComponent { Importance = importance, AutoAssign = 0, WarningConstant = 1 });
            }
            else
            {
                // Get returns a ref, so assigning the field writes straight into the stored
                // component.
                colonyEntity.Get<ColonyGovernorPreferencesComponent>().Importance = importance;
            }

            // The UI state mirrors the clamped value.
            state.ColonyImportance = importance;
        }

        [ModCommand("core.colony_governor_set_bonus_one", PlayerRole.Player)]
        private void GovernorSetBonusOne(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            // Each bonus command writes one of three slots of the colony's governor preferences,
            // then refreshes the colony screen.
            SetColonyBonusPreference(context, payload, 1);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_set_bonus_two", PlayerRole.Player)]
        private void GovernorSetBonusTwo(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            SetColonyBonusPreference(context, payload, 2);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_set_bonus_three", PlayerRole.Player)]
        private void GovernorSetBonusThree(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            SetColonyBonusPreference(context, payload, 3);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_set_assignment", PlayerRole.Player)]
        private void GovernorSetAssignment(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            ref var state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            var colonyId = state.SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            // A missing value counts as manual. Example: automated stores 1, none stores 2, and
            // manual or any other string stores 0.
            var mode = payload.TryGetProperty("value", out var valueElement)
                ? valueElement.GetString() ?? "manual"
                : "manual";

            var autoAssign = mode switch
            {
                "automated" => 1,
                "none" => 2,
                _ => 0
            };

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            if (!colonyEntity.Has<ColonyGovernorPreferencesComponent>())
            {
                colonyEntity.Set(new ColonyGovernorPreferencesComponent { Importance = 5, AutoAssign = autoAssign, WarningConstant = 1 });
            }
            else
            {
                colonyEntity.Get<ColonyGovernorPreferencesComponent>().AutoAssign = autoAssign;
            }

            state.GovernorAssignmentMode = (FixedString32)mode;
            // Assignment tabs show only when the mode string is exactly manual.
            state.ShowLeaderAssignmentTabs = mode == "manual";
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        private static void SetColonyBonusPreference(IFeatureContext context, JsonElement payload, int bonusSlot)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            // A missing value stores an empty bonus string in the slot.
            var bonus = payload.TryGetProperty("value", out var valueElement)
                ? valueElement.GetString() ?? ""
                : "";

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            if (!colonyEntity.Has<ColonyGovernorPreferencesComponent>())
            {
                var prefs = new ColonyGovernorPreferencesComponent { Importance = 5, AutoAssign = 0, WarningConstant = 1 };
                // A colony without preferences gets new ones with default importance and manual
                // assignment, with the slot already filled before the first Set.
                SetBonusSlot(ref prefs, bonusSlot, bonus);
                colonyEntity.Set(prefs);
                return;
            }

            SetBonusSlot(ref colonyEntity.Get<ColonyGovernorPreferencesComponent>(), bonusSlot, bonus);
        }

        private static void SetBonusSlot(ref ColonyGovernorPreferencesComponent prefs, int slot, string value)
        {
            // Slot 1 is the required bonus, 2 the secondary and 3 the tertiary. Any other slot
            // changes nothing.
            switch (slot)
            {
                case 1:
                    prefs.RequiredBonus = (FixedString32)value;
                    break;
                case 2:
                    prefs.SecondaryBonus = (FixedString32)value;
                    break;
                case 3:
                    prefs.TertiaryBonus = (FixedString32)value;
                    break;
            }
        }

        [ModCommand("core.colony_set_fuel_warning", PlayerRole.Player)]
        private void SetFuelWarning(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            // Accepts a number or a numeric string. A missing value gives 0, and negatives are
            // raised to 0 before storing.
            var threshold = 0;
            if (payload.TryGetProperty("value", out var valueElement))
            {
                if (valueElement.ValueKind == JsonValueKind.Number)
                {
                    threshold = valueElement.GetInt32();
                }
                else if (valueElement.ValueKind == JsonValueKind.String && int.TryParse(valueElement.GetString(), out var parsedThreshold))
                {
                    threshold = parsedThreshold;
                }
            }

            threshold = Math.Max(0, threshold);
            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            // EnsurePrefs returns a ref, so the threshold is written into the stored component.
            EnsurePrefs(colonyEntity).WarningFuel = threshold;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_set_msp_warning", PlayerRole.Player)]
        private void SetMspWarning(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            // Same parsing as the fuel warning: 0 for missing input, negatives raised to 0.
            var threshold = 0;
            if (payload.TryGetProperty("value", out var valueElement))
            {
                if (valueElement.ValueKind == JsonValueKind.Number)
                {
                    threshold = valueElement.GetInt32();
                }
                else if (valueElement.ValueKind == JsonValueKind.String && int.TryParse(valueElement.GetString(), out var parsedThreshold))
                {
                    threshold = parsedThreshold;
                }
            }

            threshold = Math.Max(0, threshold);
            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            EnsurePrefs(colonyEntity).WarningMSP = threshold;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_set_warning_mode", PlayerRole.Player)]
        private void SetWarningMode(IFeatureContext context, CommandContext ctx, JsonElement payload)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var mode = payload.TryGetProperty("value", out var valueElement)
                ? valueElement.GetString() ?? "constant"
                : "constant";
            // single stores 0. constant, a missing value, or any other string stores 1.
            var warningConstant = mode == "single" ? 0 : 1;

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            EnsurePrefs(colonyEntity).WarningConstant = warningConstant;
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_assign_vacancies", PlayerRole.Player)]
        private void GovernorAssignVacancies(IFeatureContext context, CommandContext ctx, object _)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyComponent>())
            {
                return;
            }

            // The race is the colony owner's. The false flag asks the automated pass to fill
            // vacancies, in contrast to GovernorReassignAll below, which passes true.
            var raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId.Id;
            LeaderAssignmentSystem.RunAutomatedGovernorAssignment(context.World, raceId, false);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        [ModCommand("core.colony_governor_reassign_all", PlayerRole.Player)]
        private void GovernorReassignAll(IFeatureContext context, CommandContext ctx, object _)
        {
            var colonyId = ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId;
            if (colonyId == EntityId.Invalid)
            {
                return;
            }

            var colonyEntity = context.World.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyComponent>())
            {
                return;
            }

            var raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId.Id;
            // Same as the vacancy command, but with the reassign flag set to true.
            LeaderAssignmentSystem.RunAutomatedGovernorAssignment(context.World, raceId, true);
            ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
        }

        // New preferences start with constant warnings, the mode the governor tab shows for a colony
        // that has none yet; the other places that create them above do the same.
        private static ref ColonyGovernorPreferencesComponent EnsurePrefs(IEntityRef colony)
        {
            if (!colony.Has<ColonyGovernorPreferencesComponent>())
            {
                colony.Set(new ColonyGovernorPreferencesComponent { Importance = 5, AutoAssign = 0, WarningConstant = 1 });
            }

            // Returns a ref, so callers write fields straight into the stored component without a
            // Set call.
            return ref colony.Get<ColonyGovernorPreferencesComponent>();
        }
    }
}
