/*
 * Runs a per-connection engagement overlay. Registered commands open it, close it, select a ship,
 * set a search string or toggle an engaged-only filter, and each one changes a session record kept
 * in a static dictionary keyed by connection id. Opening clones the widget asset, fills it from
 * BuildPanelState and shows it as an overlay window. Later changes rebuild the same panel state
 * and send it as a UI.Patch of widget properties to that connection. Selecting a ship also passes
 * the ship and its fleet to the naval organization controller, so that view follows the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.ReadModels;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Combat.UI;

/// <summary>
/// Combat-owned engagement workspace. Reuses the Naval Organization weapon-assignment tree and
/// target picker in its detail region, and adds a fleet -> ship rail so the player can select
/// which ship is being assigned targets.
/// </summary>
internal sealed class EngagementOverviewController
{
    internal const string AssetId = "combat_engagement";
    internal const string OpenCommandId = "core.engagement.open";
    internal const string CloseCommandId = "core.engagement.close";
    internal const string SelectShipCommandId = "core.engagement.select_ship";
    internal const string SetSearchCommandId = "core.engagement.set_search";
    internal const string ToggleEngagedOnlyCommandId = "core.engagement.toggle_engaged_only";

    /// <summary>
    /// This dictionary is shared by every instance of the controller, and its ordinal comparer
    /// matches connection ids exactly and case-sensitively. Only Open creates entries, and only
    /// Reset removes them. A session that was closed and is reopened therefore keeps its earlier
    /// search text and engaged-only flag.
    /// </summary>
    private static readonly Dictionary<string, EngagementSessionState> Sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps a dragged node kind to the node kinds it may be dropped on, and is handed to the
    /// assignment tree in BuildDetailChildren. For example, MissileWeapon may land on MissileFC or
    /// Unassigned, while PdPriority and PdConcentration may land only on BeamFC.
    /// </summary>
    private static readonly Dictionary<string, List<string>> DropMatrix = new()
    {
        ["BeamWeapon"] = new List<string> { "BeamFC", "Unassigned" },
        ["MissileWeapon"] = new List<string> { "MissileFC", "Unassigned" },
        ["PdMode"] = new List<string> { "BeamFC", "MissileFC" },
        ["PdPriority"] = new List<string> { "BeamFC" },
        ["PdConcentration"] = new List<string> { "BeamFC" },
    };

    /// <summary>
    /// Each handler captures the feature context and also receives the dispatcher's per-call
    /// context. Select, search and toggle use only the connection id from that per-call context.
    /// </summary>
    internal void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register(OpenCommandId, (ctx, payload) => HandleOpen(context, ctx, payload));
        context.CommandDispatcher.Register(CloseCommandId, (ctx, _) => Close(context, ctx));
        context.CommandDispatcher.Register(
            SelectShipCommandId,
            (ctx, payload) => SelectShip(context, ctx.ConnectionId, payload));
        context.CommandDispatcher.Register(
            SetSearchCommandId,
            (ctx, payload) => SetSearch(context, ctx.ConnectionId, payload));
        context.CommandDispatcher.Register(
            ToggleEngagedOnlyCommandId,
            (ctx, payload) => ToggleEngagedOnly(context, ctx.ConnectionId, payload));

        // The close-on-navigation hook is attached only when the navigation service also raises
        // change events. Without it, a session stays open until Close is called.
        if (context.Navigation is INavigationState state)
        {
            state.NavigationChanged += connectionId =>
            {
                // A navigation change only marks the session closed and does not close the overlay
                // window. After that, RefreshOpenPanels skips the connection, and select, search
                // and filter commands are ignored until Open runs again.
                if (Sessions.TryGetValue(connectionId, out var session) && session.IsOpen)
                {
                    session.IsOpen = false;
                }
            };
        }
    }

    /// <summary>
    /// Chooses the ship in three fallbacks: an explicit shipId, then an open-firing ship of a given
    /// fleetId, then the viewer race's summaries. If all three fail, the id stays invalid and the
    /// panel opens with no ship selected.
    /// </summary>
    internal void HandleOpen(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var viewerRace = ActiveRaceResolver.GetActiveRaceId(context.World, ctx.ConnectionId);
        var shipId = UiPayloadParser.TryGetEntityIdProperty(payload, "shipId") ?? EntityId.Invalid;

        if (shipId == EntityId.Invalid)
        {
            // The payload may carry a fleetId instead: resolve to a ship of that fleet whose fire
            // control is open-firing so it opens on live combat.
            var fleetId = UiPayloadParser.TryGetEntityIdProperty(payload, "fleetId") ?? EntityId.Invalid;
            if (fleetId != EntityId.Invalid)
            {
                // If no open-firing ship in that fleet is found, this returns Invalid and the
                // summary fallback below runs.
                shipId = FirstEngagingShipInFleet(context.World, fleetId);
            }
        }

        if (shipId == EntityId.Invalid)
        {
            // The preference is the first firing summary, then the first with a target, then
            // simply the first summary, all in the read model's list order. An empty list yields
            // Invalid. Example: summaries [A idle, B targeting, C firing] pick C.
            var summaries = CombatEngagementReadModel.BuildShipEngagementSummaries(context.World, viewerRace);
            var firstFiring = summaries.FirstOrDefault(s => s.IsFiring);
            var firstWithTarget = firstFiring ?? summaries.FirstOrDefault(s => s.HasTarget);
            shipId = firstWithTarget?.ShipId ?? summaries.FirstOrDefault()?.ShipId ?? EntityId.Invalid;
        }

        Open(context, ctx.ConnectionId, shipId);
    }

    /// <summary>
    /// A missing asset logs a warning and returns before any session is created or changed.
    /// </summary>
    internal void Open(IFeatureContext context, string connectionId, EntityId shipId)
    {
        var source = context.Assets.Get<WidgetDefinition>(AssetId);
        if (source is null)
        {
            context.Logger.Warn("Combat", $"Missing UI asset: {AssetId}");
            return;
        }

        // ApplyState writes into this clone rather than into the object returned by the asset
        // store.
        var layout = WidgetUtils.CloneWidget(source);
        var session = GetOrCreateState(connectionId);
        // The session must be marked open and given its ship before ApplyState runs, because
        // ApplyState reads the session to build the panel. Later refreshes also run only while
        // IsOpen is true.
        session.IsOpen = true;
        session.SelectedShipId = shipId;
        BridgeSession(context, connectionId, shipId);

        var viewerRace = ActiveRaceResolver.GetActiveRaceId(context.World, connectionId);
        ApplyState(layout, context.World, viewerRace, session);
        context.Navigation.OpenOverlayWindow(connectionId, AssetId, layout);
    }

    /// <summary>
    /// The overlay window is closed even if the connection has no session. An existing session
    /// record is kept, so its search and filter return on the next open.
    /// </summary>
    internal void Close(IFeatureContext context, CommandContext ctx)
    {
        if (Sessions.TryGetValue(ctx.ConnectionId, out var session))
        {
            session.IsOpen = false;
        }

        context.Navigation.CloseOverlayWindow(ctx.ConnectionId, AssetId);
    }

    internal void RefreshOpenPanels(IFeatureContext context)
    {
        // Open ids are copied with ToArray before the loop, so the refresh work does not enumerate
        // Sessions while it runs.
        foreach (var connectionId in Sessions.Where(s => s.Value.IsOpen).Select(s => s.Key).ToArray())
        {
            RefreshConnection(context, connectionId);
        }
    }

    /// <summary>
    /// Recomputes the whole panel from the world and sends it as one patch. The patch targets the
    /// same widget ids that ApplyState fills at open time, so a widget added to one list must be
    /// added to the other. The search and checkbox values are sent back so the client shows the
    /// session's values.
    /// </summary>
    internal void RefreshConnection(IFeatureContext context, string connectionId)
    {
        if (!Sessions.TryGetValue(connectionId, out var session) || !session.IsOpen)
        {
            return;
        }

        var viewerRace = ActiveRaceResolver.GetActiveRaceId(context.World, connectionId);
        var state = BuildPanelState(
            context.World,
            viewerRace,
            session.SelectedShipId,
            session.SearchText,
            session.EngagedOnly);

        context.Network.SendToConnection(connectionId, "UI.Patch", new
        {
            changes = new object[]
            {
                new
                {
                    id = "engagement_title",
                    property = "Text",
                    value = state.Title
                },
                new
                {
                    id = "engagement_rail",
                    property = "Nodes",
                    value = state.RailNodes
                },
                new
                {
                    id = "engagement_detail_title",
                    property = "Text",
                    value = state.DetailTitle
                },
                new
                {
                    id = "engagement_assignment_tree",
                    property = "Nodes",
                    value = state.AssignmentNodes
                },
                new
                {
                    id = "engagement_targets_tree",
                    property = "Nodes",
                    value = state.TargetsNodes
                },
                new
                {
                    id = "engagement_search",
                    property = "Value",
                    value = session.SearchText
                },
                new
                {
                    id = "engagement_engaged_only",
                    property = "IsChecked",
                    value = session.EngagedOnly
                },
            }
        });
    }

    /// <summary>
    /// A missing or invalid shipId leaves the selection unchanged and sends no patch. Otherwise the
    /// selection is stored, bridged to naval organization, and then patched, in that order.
    /// </summary>
    internal void SelectShip(IFeatureContext context, string connectionId, object? payload)
    {
        if (!Sessions.TryGetValue(connectionId, out var session) || !session.IsOpen)
        {
            return;
        }

        var shipId = UiPayloadParser.TryGetEntityIdProperty(payload, "shipId") ?? EntityId.Invalid;
        if (shipId == EntityId.Invalid)
        {
            return;
        }

        session.SelectedShipId = shipId;
        BridgeSession(context, connectionId, shipId);
        RefreshConnection(context, connectionId);
    }

    internal void SetSearch(IFeatureContext context, string connectionId, object? payload)
    {
        if (!Sessions.TryGetValue(connectionId, out var session) || !session.IsOpen)
        {
            return;
        }

        // A payload with no value clears the search to empty instead of keeping the previous text.
        session.SearchText = UiPayloadParser.TryGetStringProperty(payload, "value") ?? string.Empty;
        RefreshConnection(context, connectionId);
    }

    internal void ToggleEngagedOnly(IFeatureContext context, string connectionId, object? payload)
    {
        if (!Sessions.TryGetValue(connectionId, out var session) || !session.IsOpen)
        {
            return;
        }

        // If the payload can't be read as a checkbox state, the old flag is kept, but a patch is
        // still sent.
        session.EngagedOnly = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? session.EngagedOnly;
        RefreshConnection(context, connectionId);
    }

    /// <summary>
    /// Drops the sessions of every connection. After this, refreshes and select, search and filter
    /// commands do nothing until Open creates a session again.
    /// </summary>
    internal void Reset()
    {
        Sessions.Clear();
    }

    private static EngagementSessionState GetOrCreateState(string connectionId)
    {
        if (!Sessions.TryGetValue(connectionId, out var session))
        {
            session = new EngagementSessionState();
            Sessions[connectionId] = session;
        }

        return session;
    }

    /// <summary>
    /// Does nothing when the ship is invalid or its fleet can't be resolved. Otherwise it turns the
    /// raw fleet id from the read model into an EntityId and has the naval organization controller
    /// select that fleet and ship for the same connection.
    /// </summary>
    private static void BridgeSession(IFeatureContext context, string connectionId, EntityId shipId)
    {
        if (shipId == EntityId.Invalid)
        {
            return;
        }

        if (!CombatEngagementReadModel.TryResolveShipFleetId(context.World, shipId, out var fleetRawId))
        {
            return;
        }

        NavalOrganizationController.SelectFleetByEntityIdWithShip(
            context,
            connectionId,
            new EntityId(fleetRawId),
            shipId);
    }

    /// <summary>
    /// Scans every fire-control component and returns the ship of the first one that has OpenFire
    /// and whose ship's fleet reference equals fleetId's raw id. "First" means whatever order
    /// ForEach yields. It returns Invalid when nothing matches.
    /// </summary>
    private static EntityId FirstEngagingShipInFleet(IWorld world, EntityId fleetId)
    {
        var found = EntityId.Invalid;
        world.ForEach<ShipFireControlInstance>((id, ref fc) =>
        {
            // Once a ship is found, the remaining components return at once, because returning
            // from the callback only skips that component.
            if (found != EntityId.Invalid || !fc.OpenFire)
            {
                return;
            }

            // Ships with no entity, or with no fleet reference, can never match and are skipped.
            var entity = world.GetEntity(fc.ShipEntityId);
            if (entity is null || !entity.Has<ShipFleetRef>())
            {
                return;
            }

            if (entity.Get<ShipFleetRef>().FleetEntityId == fleetId.Id)
            {
                found = fc.ShipEntityId;
            }
        });
        return found;
    }

    /// <summary>
    /// Each widget is written only if the cloned layout holds that id with the expected widget
    /// type. An id that is missing, or has a different type, is skipped without error.
    /// </summary>
    private static void ApplyState(WidgetDefinition layout, IWorld world, EntityId viewerRace, EngagementSessionState session)
    {
        var state = BuildPanelState(world, viewerRace, session.SelectedShipId, session.SearchText, session.EngagedOnly);

        if (WidgetUtils.FindById(layout, "engagement_title") is LabelDefinition title)
        {
            title.Text = state.Title;
        }

        if (WidgetUtils.FindById(layout, "engagement_rail") is TreeDefinition rail)
        {
            rail.Nodes = state.RailNodes;
        }

        if (WidgetUtils.FindById(layout, "engagement_detail_title") is LabelDefinition detailTitle)
        {
            detailTitle.Text = state.DetailTitle;
        }

        if (WidgetUtils.FindById(layout, "engagement_assignment_tree") is TreeDefinition assignment)
        {
            assignment.Nodes = state.AssignmentNodes;
        }

        if (WidgetUtils.FindById(layout, "engagement_targets_tree") is TreeDefinition targets)
        {
            targets.Nodes = state.TargetsNodes;
        }

        if (WidgetUtils.FindById(layout, "engagement_search") is InputDefinition search)
        {
            search.Value = session.SearchText;
        }

        if (WidgetUtils.FindById(layout, "engagement_engaged_only") is CheckboxDefinition engagedOnly)
        {
            engagedOnly.IsChecked = session.EngagedOnly;
        }
    }

    /// <summary>
    /// Builds everything shown for one viewer. The rail comes from the race's ship summaries after
    /// search and engaged-only filtering. The detail trees come from the ship combat tab builder
    /// for the selected ship. The title is looked up in the unfiltered summaries, so a selected
    /// ship hidden by the search still gives the panel its title.
    /// </summary>
    internal static EngagementPanelState BuildPanelState(
        IWorld world,
        EntityId viewerRace,
        EntityId selectedShipId,
        string? search,
        bool engagedOnly)
    {
        var summaries = CombatEngagementReadModel.BuildShipEngagementSummaries(world, viewerRace);
        var rail = BuildRailTree(summaries, selectedShipId, search, engagedOnly);
        List<TreeNodeDefinition> assignment;
        List<TreeNodeDefinition> targets;
        string detailTitle;

        // With no ship selected, the assignment tree shows a single hint node and the targets tree
        // is empty.
        if (selectedShipId == EntityId.Invalid)
        {
            detailTitle = "Select a ship";
            assignment = new List<TreeNodeDefinition>
            {
                new()
                {
                    Text = "Select a ship to view its fire controls.",
                    Style = "tree-node--section"
                }
            };
            targets = new List<TreeNodeDefinition>();
        }
        else
        {
            detailTitle = "Weapons & Fire Controls";
            assignment = ShipCombatTabBuilder.BuildAssignmentTree(world, selectedShipId);
            targets = ShipCombatTabBuilder.BuildTargetsTree(world, selectedShipId);
        }

        var selected = summaries.FirstOrDefault(s => s.ShipId == selectedShipId);
        // Example titles: a ship Alpha targeting Beta gives "Alpha ➜ Beta"; with a blank target
        // name it gives just "Alpha". A selected id not found in the viewer's summaries gives
        // "Engagement".
        var title = selected is null
            ? "Engagement"
            : string.IsNullOrWhiteSpace(selected.PrimaryTargetName)
                ? selected.ShipName
                : $"{selected.ShipName} ➜ {selected.PrimaryTargetName}";

        return new EngagementPanelState(
            title,
            detailTitle,
            rail,
            assignment,
            targets);
    }

    private static List<TreeNodeDefinition> BuildRailTree(
        List<ShipEngagementSummary> summaries,
        EntityId selectedShipId,
        string? search,
        bool engagedOnly)
    {
        // The rail filters first, then puts engaged ships first, then groups the sorted,
        // materialized list by fleet.
        var filtered = CombatEngagementReadModel.FilterShips(summaries, search, engagedOnly);
        var ordered = CombatEngagementReadModel.SortEngagedFirst(filtered);
        var groups = CombatEngagementReadModel.GroupByFleet(ordered.ToList());
        var nodes = new List<TreeNodeDefinition>();

        foreach (var group in groups)
        {
            // A ship counts as engaged if it is firing or has a target. For example, a fleet Home
            // with 3 listed ships, 2 of them engaged, shows "Home  (2/3)". Both counts are taken
            // after filtering, so they change with the search.
            var engagedCount = group.Ships.Count(s => s.IsFiring || s.HasTarget);
            var fleetNode = new TreeNodeDefinition
            {
                Text = $"{group.FleetName}  ({engagedCount}/{group.Ships.Count})",
                Style = "tree-node--section",
                IsExpanded = true
            };
            foreach (var ship in group.Ships)
            {
                fleetNode.Children.Add(BuildShipNode(ship, ship.ShipId == selectedShipId));
            }

            nodes.Add(fleetNode);
        }

        // If the rail is empty, whether because there are no ships or because the filters hid them
        // all, one placeholder node is added so the tree is not blank.
        if (nodes.Count == 0)
        {
            nodes.Add(new TreeNodeDefinition
            {
                Text = "No ships with fire controls.",
                Style = "tree-node--section"
            });
        }

        return nodes;
    }

    /// <summary>
    /// The icon is filled when the ship is firing, half when it only has a target, and empty
    /// otherwise. Meta example: 2 fire controls, 5 weapons and any out-of-range count give "2fc
    /// 5wpn  ⚠rng"; if all are zero, MetaText is null. Clicking the node sends SelectShipCommandId
    /// with the raw ship id as shipId, which SelectShip reads back.
    /// </summary>
    private static TreeNodeDefinition BuildShipNode(ShipEngagementSummary s, bool selected)
    {
        var label = s.ShipName;
        // The target suffix is added only when the ship has a target and its name is not blank.
        if (s.HasTarget && !string.IsNullOrWhiteSpace(s.PrimaryTargetName))
        {
            label += $"  ➜ {s.PrimaryTargetName}";
        }

        var meta = new List<string>();
        if (s.FireControlCount > 0)
        {
            meta.Add($"{s.FireControlCount}fc");
        }

        if (s.WeaponCount > 0)
        {
            meta.Add($"{s.WeaponCount}wpn");
        }

        if (s.OutOfRangeCount > 0)
        {
            meta.Add("⚠rng");
        }

        return new TreeNodeDefinition
        {
            Text = label,
            Icon = s.IsFiring ? "●" : s.HasTarget ? "◐" : "○",
            Style = selected ? "tree-node--fc-armed" : "tree-node--weapon",
            MetaText = meta.Count > 0 ? string.Join("  ", meta) : null,
            IsSelected = selected,
            Command = SelectShipCommandId,
            CommandPayload = new { shipId = s.ShipId.Id }
        };
    }

    /// <summary>
    /// Builds detail content as full widgets: header labels, an assignment tree whose drag and drop
    /// is limited by DropMatrix, and a targets tree in the same drop group. Both trees report moves
    /// to the naval organization drag command. Its out detail titles match those in
    /// BuildPanelState.
    /// </summary>
    private static List<WidgetDefinition> BuildDetailChildren(IWorld world, EntityId selectedShipId, out string detailTitle)
    {
        if (selectedShipId == EntityId.Invalid)
        {
            detailTitle = "Select a ship";
            return new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    Text = "Select a ship to view its fire controls.",
                    Classes = new List<string> { "ps-text-secondary" }
                }
            };
        }

        detailTitle = "Weapons & Fire Controls";

        var children = new List<WidgetDefinition>
        {
            new LabelDefinition
            {
                Text = "Weapons & Fire Controls",
                Style = "H4",
                Classes = new List<string> { "ps-text-secondary" }
            },
            new TreeDefinition
            {
                Nodes = ShipCombatTabBuilder.BuildAssignmentTree(world, selectedShipId),
                Width = "100%",
                EnableVerticalScroll = true,
                DragDropEnabled = true,
                AllowReparenting = true,
                DropGroupId = "ship_combat_fc",
                DropMatrix = DropMatrix,
                OnNodeMoved = "core.naval_org.ship_combat_drag_target"
            },
            new LabelDefinition
            {
                Text = "Targets (drag onto a fire control, or click to assign to the selected FC)",
                Style = "H4",
                Classes = new List<string> { "ps-text-secondary" }
            },
            new TreeDefinition
            {
                Nodes = ShipCombatTabBuilder.BuildTargetsTree(world, selectedShipId),
                Width = "100%",
                EnableVerticalScroll = true,
                DropGroupId = "ship_combat_fc",
                OnNodeMoved = "core.naval_org.ship_combat_drag_target"
            }
        };

        return children;
    }

    /// <summary>
    /// A new session has no ship selected, empty search text and the filter off, so it shows no
    /// selection and no filter text.
    /// </summary>
    private sealed class EngagementSessionState
    {
        public bool IsOpen { get; set; }

        public EntityId SelectedShipId { get; set; } = EntityId.Invalid;

        public string SearchText { get; set; } = string.Empty;

        public bool EngagedOnly { get; set; }
    }

    /// <summary>
    /// Holds the computed panel values used both by ApplyState when opening and by the patch sent
    /// in RefreshConnection.
    /// </summary>
    internal sealed record EngagementPanelState(
        string Title,
        string DetailTitle,
        List<TreeNodeDefinition> RailNodes,
        List<TreeNodeDefinition> AssignmentNodes,
        List<TreeNodeDefinition> TargetsNodes);
}
