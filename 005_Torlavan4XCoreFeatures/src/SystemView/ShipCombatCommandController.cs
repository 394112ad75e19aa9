/*
 * Turns ship-combat UI commands from the naval organization and system views into calls on
 * ShipCombatService and NavalOrganizationService, using per-connection session state to know what
 * the player has selected. RegisterShipCombatCommands binds each command id to a handler. Most
 * handlers fetch the caller's session and resolve the selected ship, plus a fire control from the
 * payload or the session where needed. If anything required is invalid they return quietly;
 * otherwise they change the world and republish the view to that connection. The session also
 * carries the selected fire control, the toggle flags read by auto-targeting, and the pending text
 * and open flags of two numeric modals. Those modals follow an open, edit, commit order.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Holds no state of its own; everything that lasts between commands lives in the per-connection
/// session or in the world.
/// </summary>
internal static class ShipCombatCommandController
{
    /// <summary>
    /// Technology type id passed to TechnologyRegistry.GetTechsByTechTypeId when searching for the
    /// best fire-control tracking speed used by auto-assign.
    /// </summary>
    private const int FireControlSpeedTechTypeId = 5;

    /// <summary>
    /// Run during feature setup; each lambda captures the feature context so handlers can reach the
    /// world and registry, while the dispatcher supplies the per-call CommandContext and payload.
    /// </summary>
    internal static void RegisterShipCombatCommands(IFeatureContext context)
    {
        // Commands registered with a discarded payload (_) take everything they need from the
        // session rather than from the request.
        context.CommandDispatcher.Register("core.naval_org.ship_combat_toggle_flag", (ctx, payload) => HandleShipCombatToggleFlag(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_toggle_sync_fire", (ctx, _) => HandleShipCombatToggleSyncFire(context, ctx));
        // The sensor toggle first moves the session selection to the node named in the payload, so
        // it acts on the clicked node rather than on the earlier selection, and that new selection
        // persists afterwards.
        context.CommandDispatcher.Register("core.naval_org.toggle_active_sensors", (ctx, payload) => { NavalOrganizationController.SelectContextNode(ctx, payload); HandleToggleActiveSensors(context, ctx); });
        context.CommandDispatcher.Register("core.naval_org.toggle_shields", (ctx, _) => HandleToggleShields(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fleet_sync", (ctx, payload) => HandleShipCombatFleetSync(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_open_fire_all", (ctx, _) => HandleShipCombatOpenFireAll(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_clear_all_targets", (ctx, _) => HandleShipCombatClearAllTargets(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_auto_assign_fc", (ctx, _) => HandleShipCombatAutoAssignFc(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fire_at_will", (ctx, _) => HandleShipCombatFireAtWill(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fire_at_will_fc", (ctx, payload) => HandleShipCombatFireAtWillFc(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_open_fire_fleet", (ctx, _) => HandleShipCombatOpenFireFleet(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_cease_fire_fleet", (ctx, _) => HandleShipCombatCeaseFireFleet(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fleet_fire_at_will", (ctx, _) => HandleShipCombatFleetFireAtWill(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fire_fleet_mfc", (ctx, _) => HandleShipCombatFireFleetMfc(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_fire_fleet_bfc", (ctx, _) => HandleShipCombatFireFleetBfc(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_assign_fleet", (ctx, _) => HandleShipCombatAssignFleet(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_assign_sub_fleet", (ctx, _) => HandleShipCombatAssignSubFleet(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_assign_system", (ctx, _) => HandleShipCombatAssignSystem(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_assign_all", (ctx, _) => HandleShipCombatAssignAll(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_auto_target_mfc", (ctx, _) => HandleShipCombatAutoTargetMfc(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_auto_target_bfc", (ctx, _) => HandleShipCombatAutoTargetBfc(context, ctx));
        context.CommandDispatcher.Register("core.system_view.select_ship_combat_fc", (ctx, payload) => HandleSelectShipCombatFc(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_assign_target", (ctx, payload) => HandleShipCombatAssignTarget(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_drag_target", (ctx, payload) => HandleShipCombatDragTarget(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_apply_pd", (ctx, payload) => HandleShipCombatApplyPd(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_open_fire_fc", (ctx, payload) => HandleShipCombatOpenFireFc(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_clear_target", (ctx, payload) => HandleShipCombatClearTarget(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_unassign_weapon", (ctx, payload) => HandleShipCombatUnassignWeapon(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_open_min_amm_modal", (ctx, _) => HandleShipCombatOpenMinAmmModal(context, ctx));
        // The two set_*_value commands only store the typed text in the session's pending field;
        // nothing reaches the world until the matching set_min_amm_range or set_decoy_threshold
        // command commits it.
        context.CommandDispatcher.Register("core.naval_org.ship_combat_set_min_amm_value", (ctx, payload) => NavalOrganizationController.HandleSetPendingString(context, ctx, payload, (s, v) => s.ShipCombatPendingMinAmmRange = v));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_set_min_amm_range", (ctx, _) => HandleShipCombatSetMinAmmRange(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_open_decoy_modal", (ctx, _) => HandleShipCombatOpenDecoyModal(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_set_decoy_value", (ctx, payload) => NavalOrganizationController.HandleSetPendingString(context, ctx, payload, (s, v) => s.ShipCombatPendingDecoyThreshold = v));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_set_decoy_threshold", (ctx, _) => HandleShipCombatSetDecoyThreshold(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.ship_combat_close_modal", (ctx, _) => HandleShipCombatCloseModal(context, ctx));
    }

    /// <summary>
    /// Returns the selected node's entity only when that node is a ship; with no selection, or a
    /// fleet or other node selected, it yields EntityId.Invalid, which the ship-level handlers
    /// treat as a reason to do nothing.
    /// </summary>
    private static EntityId ResolveSelectedShip(NavalOrganizationSessionState session)
    {
        if (session.SelectedNode is { NodeType: NavalOrganizationNodeType.Ship } sel)
            return sel.EntityId;
        return EntityId.Invalid;
    }

    /// <summary>
    /// Flips one of four session-only booleans named by the payload's flag string; an unknown or
    /// missing flag returns before publishing, so no view update is sent. These flags change no
    /// world state by themselves; range_x2, for example, is only read later by
    /// HandleShipCombatAutoTarget.
    /// </summary>
    private static void HandleShipCombatToggleFlag(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var flag = NavalOrganizationPayloadReader.TryGetString(payload, "flag");
        switch (flag)
        {
            case "hostile_only": session.ShipCombatHostileOnly = !session.ShipCombatHostileOnly; break;
            case "assign_all": session.ShipCombatAssignAll = !session.ShipCombatAssignAll; break;
            case "assign_num": session.ShipCombatAssignNum = !session.ShipCombatAssignNum; break;
            case "range_x2": session.ShipCombatRangeX2 = !session.ShipCombatRangeX2; break;
            default: return;
        }
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatToggleSyncFire(IFeatureContext context, CommandContext ctx)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        // Reads the current sync-fire state and writes its negation, so two calls return the ship
        // to where it started.
        ShipCombatService.SetSyncFire(context.World, shipId, !ShipCombatService.GetSyncFire(context.World, shipId));
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Dispatches on the kind of selected node: a ship toggles its own sensors, a fleet uses the
    /// fleet-wide variant, and any other node type returns without publishing.
    /// </summary>
    private static void HandleToggleActiveSensors(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode == null) return;
        var sel = session.SelectedNode!.Value;
        if (sel.NodeType == NavalOrganizationNodeType.Ship)
            NavalOrganizationService.ToggleActiveSensors(context.World, sel.EntityId);
        else if (sel.NodeType == NavalOrganizationNodeType.Fleet)
            NavalOrganizationService.ToggleActiveSensorsFleet(context.World, sel.EntityId);
        else return;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Same ship/fleet dispatch as the sensor toggle, applied to shields; unlike that command it
    /// does not take a node from the payload, so it acts on whatever node is already selected.
    /// </summary>
    private static void HandleToggleShields(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode == null) return;
        var sel = session.SelectedNode!.Value;
        if (sel.NodeType == NavalOrganizationNodeType.Ship)
            ShipCombatService.ToggleShields(context.World, sel.EntityId);
        else if (sel.NodeType == NavalOrganizationNodeType.Fleet)
            ShipCombatService.ToggleShieldsFleet(context.World, sel.EntityId);
        else return;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Sets fleet sync fire from the selected ship to an explicit armed state rather than toggling
    /// it; a payload without a parseable arm boolean, or no selected ship, leaves everything
    /// unchanged and publishes nothing.
    /// </summary>
    private static void HandleShipCombatFleetSync(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var leaderId = ResolveSelectedShip(session);
        if (leaderId == EntityId.Invalid || !NavalOrganizationPayloadReader.TryParseBoolean(payload, "arm", out var arm)) return;
        ShipCombatService.SetSyncFireFleet(context.World, leaderId, arm);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatOpenFireAll(IFeatureContext context, CommandContext ctx)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        ShipCombatService.OpenFireAllToggle(context.World, shipId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatClearAllTargets(IFeatureContext context, CommandContext ctx)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        ShipCombatService.ClearAllTargets(context.World, shipId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatAutoAssignFc(IFeatureContext context, CommandContext ctx)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        // The tracking speed comes from unlocked technology rather than from the ship, so any ship
        // auto-assigned under the same unlock state receives the same value.
        var techSpeed = ResolveBestFireControlTrackingSpeed(context);
        ShipCombatService.AutoAssignFC(context.World, shipId, techSpeed);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatFireAtWill(IFeatureContext context, CommandContext ctx)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        // Passes EntityId.Invalid as the fire-control argument, whereas
        // HandleShipCombatFireAtWillFc passes a resolved fire control to the same service method.
        ShipCombatService.FireAtWill(context.World, shipId, EntityId.Invalid);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatFireAtWillFc(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        // Both values are resolved before the validity check, so an fcId in the payload is stored
        // as the session's selected fire control even when no ship is selected and the command
        // then does nothing.
        var (shipId, fcId) = (ResolveSelectedShip(session), ResolveShipCombatFc(session, payload));
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid) return;
        ShipCombatService.FireAtWill(context.World, shipId, fcId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatOpenFireFleet(IFeatureContext context, CommandContext ctx)
        => HandleFleetCombat(context, ctx, ShipCombatService.OpenFireFleet);

    private static void HandleShipCombatCeaseFireFleet(IFeatureContext context, CommandContext ctx)
        => HandleFleetCombat(context, ctx, ShipCombatService.CeaseFireFleet);

    private static void HandleShipCombatFleetFireAtWill(IFeatureContext context, CommandContext ctx)
        => HandleFleetCombat(context, ctx, ShipCombatService.FleetFireAtWill);

    private static void HandleShipCombatFireFleetMfc(IFeatureContext context, CommandContext ctx)
        => HandleFleetCombat(context, ctx, ShipCombatService.FireFleetMfc);

    private static void HandleShipCombatFireFleetBfc(IFeatureContext context, CommandContext ctx)
        => HandleFleetCombat(context, ctx, ShipCombatService.FireFleetBfc);

    /// <summary>
    /// Shared body for the five fleet-wide fire orders, each passing a service method that takes
    /// the world and the selected ship. The int those methods return is discarded, so the view is
    /// published whatever the result.
    /// </summary>
    private static void HandleFleetCombat(IFeatureContext context, CommandContext ctx, Func<IWorld, EntityId, int> fleetOp)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        if (shipId == EntityId.Invalid) return;
        fleetOp(context.World, shipId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatAssignFleet(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAssign(context, ctx, AssignScope.Fleet);

    private static void HandleShipCombatAssignSubFleet(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAssign(context, ctx, AssignScope.SubFleet);

    private static void HandleShipCombatAssignSystem(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAssign(context, ctx, AssignScope.System);

    private static void HandleShipCombatAssignAll(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAssign(context, ctx, AssignScope.All);

    /// <summary>
    /// Assigns within the given scope starting from the selected ship. The service's Error is
    /// copied into the session status message, and a null Error becomes an empty string, so a
    /// successful assignment clears any earlier error shown to the player.
    /// </summary>
    private static void HandleShipCombatAssign(IFeatureContext context, CommandContext ctx, AssignScope scope)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var shipId = ResolveSelectedShip(session);
        if (shipId == EntityId.Invalid) return;
        var result = ShipCombatService.AssignToScope(context.World, shipId, scope);
        session.ShipCombatStatusMessage = result.Error ?? string.Empty;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatAutoTargetMfc(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAutoTarget(context, ctx, FireControlType.Missile);

    private static void HandleShipCombatAutoTargetBfc(IFeatureContext context, CommandContext ctx)
        => HandleShipCombatAutoTarget(context, ctx, FireControlType.Beam);

    /// <summary>
    /// Auto-targets with the given fire control type, using a range multiplier of 2.0 when the
    /// session's range_x2 flag is set and 1.0 otherwise.
    /// </summary>
    private static void HandleShipCombatAutoTarget(IFeatureContext context, CommandContext ctx, FireControlType fcType)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var shipId = ResolveSelectedShip(session);
        if (shipId == EntityId.Invalid) return;
        var rangeMultiplier = session.ShipCombatRangeX2 ? 2.0 : 1.0;
        ShipCombatService.AutoTargetFleet(context.World, shipId, fcType, rangeMultiplier);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Takes the highest positive value from GetAdditionalInfo index 1 among technologies of the
    /// fire-control type that count as unlocked. If none yields a positive value, for example when
    /// the registry lists no such technologies, it returns 1250. Example: qualifying values 800 and
    /// 1600 give 1600; values that are all 0 give 1250.
    /// </summary>
    private static double ResolveBestFireControlTrackingSpeed(IFeatureContext context)
    {
        var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, context.Registry, 0, 0);
        var fcTechs = TechnologyRegistry.GetTechsByTechTypeId(context.Registry, FireControlSpeedTechTypeId);
        double best = 0;
        foreach (var techId in fcTechs)
        {
            // An empty unlocked set is treated as no restriction, so every technology of the type
            // is considered.
            if (unlocked.Count == 0 || unlocked.Contains(techId))
            {
                var speed = TechnologyRegistry.GetAdditionalInfo(context.Registry, techId, 1);
                if (speed > best) best = speed;
            }
        }
        return best > 0 ? best : 1250;
    }

    /// <summary>
    /// Unlike ResolveShipCombatFc, this ignores the payload and uses only the fire control already
    /// stored in the session.
    /// </summary>
    private static (EntityId ShipId, EntityId FcId) ResolveSelectedShipAndFc(NavalOrganizationSessionState session)
        => (ResolveSelectedShip(session), session.ShipCombatSelectedFireControlId);

    /// <summary>
    /// A valid fcId in the payload wins and also becomes the session's selected fire control, so
    /// later commands without an fcId act on it; without one the stored selection is returned
    /// unchanged, which may itself be EntityId.Invalid. Example: a payload naming the entity with
    /// id 7 returns and stores it, and an empty payload afterwards returns that same entity.
    /// </summary>
    private static EntityId ResolveShipCombatFc(NavalOrganizationSessionState session, object? payload)
    {
        var fcId = NavalOrganizationPayloadReader.ParseEntityId(payload, "fcId");
        if (fcId != EntityId.Invalid)
        {
            session.ShipCombatSelectedFireControlId = fcId;
            return fcId;
        }
        return session.ShipCombatSelectedFireControlId;
    }

    private static void HandleSelectShipCombatFc(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Stores the parsed id without a validity check; if it is EntityId.Invalid, the handlers
        // that take the fire control from the session return early until another one is selected.
        NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId).ShipCombatSelectedFireControlId = NavalOrganizationPayloadReader.ParseEntityId(payload, "fcId");
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Uses the session's selected fire control, not one from the payload, so the target lands on
    /// whichever fire control was last selected; the payload supplies only targetId.
    /// </summary>
    private static void HandleShipCombatAssignTarget(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = ResolveSelectedShipAndFc(session);
        var targetId = NavalOrganizationPayloadReader.ParseEntityId(payload, "targetId");
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid || targetId == EntityId.Invalid) return;
        ShipCombatService.AssignTarget(context.World, shipId, fcId, targetId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Routes a drag-and-drop by the kinds of its source and drop site. Dropping a target or a
    /// point-defence setting on a fire control also makes that fire control the session selection.
    /// Pairs that match no branch, such as PdPriority dropped on a MissileFC, change nothing and
    /// publish no view.
    /// </summary>
    private static void HandleShipCombatDragTarget(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // A payload that does not parse returns before the session is even fetched.
        if (!NavalOrganizationPayloadReader.TryParseShipCombatDrag(payload, out var sourceKind, out var sourceId, out var targetKind, out var targetId)) return;
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var shipId = ResolveSelectedShip(session);
        if (shipId == EntityId.Invalid) return;
        if (sourceKind == "Target" && (targetKind == "BeamFC" || targetKind == "MissileFC"))
        {
            session.ShipCombatSelectedFireControlId = targetId;
            // Here the dragged item is the target and the drop site is the fire control, so the
            // ids swap roles: targetId is passed as the fire control and sourceId as the target.
            ShipCombatService.AssignTarget(context.World, shipId, targetId, sourceId);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
        else if ((sourceKind == "BeamWeapon" || sourceKind == "MissileWeapon") && (targetKind == "BeamFC" || targetKind == "MissileFC"))
        {
            ShipCombatService.AssignWeaponToFireControl(context.World, shipId, sourceId, targetId);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
        else if ((sourceKind == "BeamWeapon" || sourceKind == "MissileWeapon") && targetKind == "Unassigned")
        {
            ShipCombatService.UnassignWeapon(context.World, shipId, sourceId);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
        else if (sourceKind == "PdMode" && (targetKind == "BeamFC" || targetKind == "MissileFC"))
        {
            session.ShipCombatSelectedFireControlId = targetId;
            // For the point-defence kinds the numeric Id of the source, cast to int, is passed as
            // the setting value.
            ShipCombatService.SetPointDefenceMode(context.World, shipId, targetId, (int)sourceId.Id);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
        else if (sourceKind == "PdPriority" && targetKind == "BeamFC")
        {
            session.ShipCombatSelectedFireControlId = targetId;
            ShipCombatService.SetPointDefencePriority(context.World, shipId, targetId, (int)sourceId.Id);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
        else if (sourceKind == "PdConcentration" && targetKind == "BeamFC")
        {
            session.ShipCombatSelectedFireControlId = targetId;
            ShipCombatService.SetPointDefenceFireConcentration(context.World, shipId, targetId, (int)sourceId.Id);
            NavalOrganizationController.PublishView(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Applies a point-defence setting to the fire control selected in the session; a kind other
    /// than the three handled below returns without publishing.
    /// </summary>
    private static void HandleShipCombatApplyPd(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = ResolveSelectedShipAndFc(session);
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid) return;
        // The item's dropPayload, its node id string, encodes both the setting kind and its value.
        // One that does not parse is ignored.
        if (!NavalOrganizationPayloadReader.TryParseShipCombatNodeId(NavalOrganizationPayloadReader.TryGetString(payload, "dropPayload"), out var kind, out var valueId)) return;
        // As in the drag handler, the numeric Id of the parsed value, cast to int, is the setting
        // passed on.
        var setting = (int)valueId.Id;
        switch (kind)
        {
            case "PdMode": ShipCombatService.SetPointDefenceMode(context.World, shipId, fcId, setting); break;
            case "PdPriority": ShipCombatService.SetPointDefencePriority(context.World, shipId, fcId, setting); break;
            case "PdConcentration": ShipCombatService.SetPointDefenceFireConcentration(context.World, shipId, fcId, setting); break;
            default: return;
        }
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Same fire-control resolution as the fire-at-will variant, so an fcId in the payload also
    /// updates the session selection.
    /// </summary>
    private static void HandleShipCombatOpenFireFc(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = (ResolveSelectedShip(session), ResolveShipCombatFc(session, payload));
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid) return;
        ShipCombatService.OpenFireFC(context.World, shipId, fcId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Clears the target of the resolved fire control only; the ship-wide clear is
    /// HandleShipCombatClearAllTargets.
    /// </summary>
    private static void HandleShipCombatClearTarget(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = (ResolveSelectedShip(session), ResolveShipCombatFc(session, payload));
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid) return;
        ShipCombatService.ClearTarget(context.World, shipId, fcId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Unassigns by weapon id from the payload with no fire control needed; a drag onto Unassigned
    /// reaches the same service call.
    /// </summary>
    private static void HandleShipCombatUnassignWeapon(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var shipId = ResolveSelectedShip(NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId));
        var weaponId = NavalOrganizationPayloadReader.ParseEntityId(payload, "weaponId");
        if (shipId == EntityId.Invalid || weaponId == EntityId.Invalid) return;
        ShipCombatService.UnassignWeapon(context.World, shipId, weaponId);
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Seeds the pending text from the current value formatted with at most one decimal in
    /// invariant culture, so 12.34 becomes "12.3" and 5.0 becomes "5", then opens the modal.
    /// Without both a ship and a selected fire control the modal stays closed.
    /// </summary>
    private static void HandleShipCombatOpenMinAmmModal(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = ResolveSelectedShipAndFc(session);
        if (shipId == EntityId.Invalid || fcId == EntityId.Invalid) return;
        session.ShipCombatPendingMinAmmRange = ShipCombatService.GetMinAmmRange(context.World, shipId, fcId).ToString("0.#", CultureInfo.InvariantCulture);
        session.ShipCombatMinAmmRangeModalOpen = true;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    private static void HandleShipCombatSetMinAmmRange(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var (shipId, fcId) = ResolveSelectedShipAndFc(session);
        // The fire control is read from the session at commit time, so it is the current selection
        // that receives the value. Text that does not parse as an invariant-culture number, such
        // as "abc" or "12,5", is dropped silently.
        if (shipId != EntityId.Invalid && fcId != EntityId.Invalid && double.TryParse(session.ShipCombatPendingMinAmmRange, NumberStyles.Float, CultureInfo.InvariantCulture, out var minAmm))
            ShipCombatService.SetMinAmmRange(context.World, shipId, fcId, minAmm);
        // The modal closes and the view publishes in every case, so a failed parse or a lost
        // selection just discards the edit.
        session.ShipCombatMinAmmRangeModalOpen = false;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Works like the min-amm modal, but the decoy threshold is read and set per ship, so no fire
    /// control is required.
    /// </summary>
    private static void HandleShipCombatOpenDecoyModal(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var shipId = ResolveSelectedShip(session);
        if (shipId == EntityId.Invalid) return;
        session.ShipCombatPendingDecoyThreshold = ShipCombatService.GetDecoyThreshold(context.World, shipId).ToString("0.#", CultureInfo.InvariantCulture);
        session.ShipCombatDecoyThresholdModalOpen = true;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Same commit rule as the min-amm range: apply only on a successful invariant parse with a
    /// valid ship, then close and publish regardless.
    /// </summary>
    private static void HandleShipCombatSetDecoyThreshold(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        var shipId = ResolveSelectedShip(session);
        if (shipId != EntityId.Invalid && double.TryParse(session.ShipCombatPendingDecoyThreshold, NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold))
            ShipCombatService.SetDecoyThreshold(context.World, shipId, threshold);
        session.ShipCombatDecoyThresholdModalOpen = false;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Cancels by closing both modals without applying anything; the pending strings stay in the
    /// session but are overwritten the next time a modal opens.
    /// </summary>
    private static void HandleShipCombatCloseModal(IFeatureContext context, CommandContext ctx)
    {
        var session = NavalOrganizationController.GetOrCreateSession(ctx.ConnectionId);
        session.ShipCombatMinAmmRangeModalOpen = false;
        session.ShipCombatDecoyThresholdModalOpen = false;
        NavalOrganizationController.PublishView(context, ctx.ConnectionId);
    }
}
