/*
 * Turns the naval organization panel's pending inputs and map-drop payloads into fleet movement
 * and action orders. It passes them to NavalOrganizationService, and to AutorouteService for
 * system-to-system routes. AddMovementOrder reads the text fields held on the session state.
 * AddMovementOrderAt reads coordinates and ids from the payload through
 * NavalOrganizationPayloadReader, and a fleet named in the payload can replace the session's
 * selected node as the order's owner. Validation failures come back as a failed mutation result,
 * while the autoroute branch reports only through session.StatusMessage. Successful action orders
 * clear the action and item selections, and generated autoroutes switch the destination mode back
 * to system locations.
 */
using Torlavan.Api.Data;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static class NavalOrganizationMovement
{
    /// <summary>
    /// In autoroute mode this always returns null, so the caller gets no mutation result and the
    /// outcome is only visible in StatusMessage.
    /// </summary>
    internal static NavalOrganizationMutationResult? AddMovementOrder(IWorld world, IGameRegistry registry, NavalOrganizationSessionState session)
    {
        if (session.DestinationMode == DestinationMode.Autoroute)
        {
            // In autoroute mode the pending location holds a system id parsed as long; zero,
            // negative or non-numeric text counts as no destination chosen.
            if (long.TryParse(session.PendingMovementLocationValue, out var targetSystemId) && targetSystemId > 0)
            {
                AddAutorouteOrder(world, session, targetSystemId);
            }
            else
            {
                session.StatusMessage = "Select a destination system before adding an autoroute order.";
            }
            return null;
        }

        if (!int.TryParse(session.PendingMovementLocationValue, out var destinationEntityId) || destinationEntityId <= 0)
        {
            // With no action chosen the prompt says "destination"; otherwise the action's display
            // name is lowercased into the message.
            var label = session.SelectedActionType == 0 ? "destination" : ActionDefinition.GetActionDisplayName(session.SelectedActionType).ToLowerInvariant();
            return Fail(session, $"Select a {label} before adding an order.");
        }

        var actionType = session.SelectedActionType;

        // Action 0 means no explicit action. With DefaultActions on, the action is derived from
        // the destination type and whether the entity in session.SelectedDestinationId carries a
        // ColonyComponent.
        if (actionType == 0)
        {
            if (session.DefaultActions)
            {
                var destEntity = world.GetEntity(session.SelectedDestinationId);
                bool hasColony = destEntity != null && destEntity.Has<ColonyComponent>();
                actionType = ActionDefinition.GetDefaultAction(session.SelectedDestinationType, hasColony);
            }
            else
            {
                return Fail(session, "Select an action before adding an order.");
            }
        }

        // Actions that move items cannot be queued without a chosen load item.
        if (ActionDefinition.NeedsItemSelection(actionType) && string.IsNullOrEmpty(session.SelectedLoadItemValue))
        {
            return Fail(session, "Select an item from the list before adding the order.");
        }

        var targetId = new EntityId(destinationEntityId);
        // Optional fields that fail to parse become 0. Min distance is read only when the action
        // shows that field, so PendingMinDistance "2.5" with ShowMinDistance false yields 0.0.
        var maxItems = int.TryParse(session.PendingMaxItems, out var mi) ? mi : 0;
        var visibility = ActionDefinition.GetParameterVisibility(actionType);
        var minDist = visibility.ShowMinDistance && double.TryParse(session.PendingMinDistance, out var md) ? md : 0.0;
        var delay = int.TryParse(session.PendingOrderDelayValue, out var dv) ? dv : 0;
        var minM = int.TryParse(session.PendingMinAvailable, out var ma) ? ma : 0;

        var result = NavalOrganizationService.TryAddActionOrder(world, session.SelectedNode, targetId, actionType, session.SelectedLoadItemValue, registry, maxItems, minDist, delay, minM);
        // Selections are cleared only on success, so a rejected order leaves the inputs in place
        // to correct.
        if (result.Success)
        {
            session.SelectedLoadItemValue = string.Empty;
            session.SelectedActionType = 0;
        }
        return result;
    }

    /// <summary>
    /// A map drop must carry numeric x and y; the dropped body and the owning fleet are optional.
    /// </summary>
    internal static NavalOrganizationMutationResult AddMovementOrderAt(IWorld world, NavalOrganizationSessionState session, object? payload)
    {
        if (!NavalOrganizationPayloadReader.TryGetDouble(payload, "x", out var targetX)
            || !NavalOrganizationPayloadReader.TryGetDouble(payload, "y", out var targetY))
        {
            return Fail(session, "Map movement orders require numeric X/Y coordinates.");
        }

        var bodyId = default(EntityId);
        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "bodyEntityId", out var droppedBodyId) && droppedBodyId > 0)
        {
            // Ids arrive as JSON doubles and are truncated, e.g. 42.0 becomes entity 42.
            bodyId = new EntityId((long)droppedBodyId);
        }

        var selection = ResolveOrderSelection(world, payload, session.SelectedNode);
        // The payload's orderType takes precedence over the session's action, and "move" forces 0,
        // so a drop can place a plain move even while an action is selected.
        var actionType = ResolveActionFromPayload(NavalOrganizationPayloadReader.TryGetString(payload, "orderType"), session.SelectedActionType);
        if (actionType == 0)
        {
            return NavalOrganizationService.TryAddMovementOrderAt(world, selection, targetX, targetY, bodyId);
        }

        if (bodyId == EntityId.Invalid)
        {
            return Fail(session, "Action orders require a target entity.");
        }

        // Map-placed action orders carry no load item and leave the optional parameters at the
        // service defaults.
        return NavalOrganizationService.TryAddActionOrder(world, selection, bodyId, actionType, null);
    }

    /// <summary>
    /// A positive fleetEntityId that resolves to an entity with a FleetComponent wins; a missing
    /// id, a non-fleet entity or an unresolved id falls back to the given selection.
    /// </summary>
    private static NavalOrganizationSelection? ResolveOrderSelection(IWorld world, object? payload, NavalOrganizationSelection? fallback)
    {
        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "fleetEntityId", out var rawFleetEntityId) && rawFleetEntityId > 0)
        {
            var fleetId = new EntityId((long)rawFleetEntityId);
            var entity = NavalOrganizationQueries.ResolveEntity(world, fleetId);
            if (entity != null && entity.Has<FleetComponent>())
            {
                return new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId);
            }
        }

        return fallback;
    }
    
    /// <summary>
    /// The route starts where the fleet's last queued transit ends, or at its current system if
    /// none is queued, so new transit orders continue the existing queue.
    /// </summary>
    internal static void AddAutorouteOrder(IWorld world, NavalOrganizationSessionState session, long targetSystemId)
    {
        if (session.SelectedNode == null) 
        {
            session.StatusMessage = "Select a fleet before adding an autoroute order.";
            return;
        }
        var fleetId = session.SelectedNode.Value.EntityId;
        
        var fleetEntity = world.GetEntity(fleetId);
        // A missing or non-fleet entity, and later a non-positive start system, return silently
        // without a status message.
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>()) return;
        var fleet = fleetEntity.Get<FleetComponent>();

        var lastDestSystemId = NavalOrganizationService.ResolveLastTransitDestinationSystem(world, fleetId);
        var currentSystemId = lastDestSystemId ?? fleet.SystemEntityId;
        
        if (currentSystemId <= 0) return;

        var path = AutorouteService.FindPath(world, currentSystemId, targetSystemId, fleetId);
        // A path with fewer than two systems, such as a target equal to the start, contains no
        // jump and is reported as no route.
        if (path == null || path.Count < 2)
        {
            session.StatusMessage = "No route found to the selected system.";
            return;
        }

        var orders = AutorouteService.GenerateTransitOrders(world, path);
        // The result of adding the orders is not checked; the destination mode switches back
        // either way.
        NavalOrganizationService.TryAddAutorouteOrders(world, session.SelectedNode, orders);
        
        session.DestinationMode = DestinationMode.SystemLocations;
    }

    internal static NavalOrganizationMutationResult RemoveLastMovementOrder(IWorld world, NavalOrganizationSessionState session)
    {
        return NavalOrganizationService.TryRemoveLastMovementOrder(world, session.SelectedNode);
    }

    internal static NavalOrganizationMutationResult RemoveAllMovementOrders(IWorld world, NavalOrganizationSessionState session, object? payload = null)
    {
        return NavalOrganizationService.TryRemoveAllMovementOrders(world, ResolveOrderSelection(world, payload, session.SelectedNode));
    }

    internal static NavalOrganizationMutationResult RepeatMovementOrders(IWorld world, NavalOrganizationSessionState session)
    {
        // Only the integer format is checked here; the range of the count is left to the service.
        if (!int.TryParse(session.PendingMovementRepeatCount, out var repeatCount))
        {
            return Fail(session, "Repeat count must be a whole number.");
        }

        return NavalOrganizationService.TryRepeatMovementOrders(world, session.SelectedNode, repeatCount);
    }

    /// <summary>
    /// Maps the front end's order type names to numeric action ids; null or unknown names keep the
    /// fallback action.
    /// </summary>
    private static int ResolveActionFromPayload(string? orderType, int fallbackActionType)
    {
        return orderType switch
        {
            "transit_standard" => 70,
            "transit_squadron" => 71,
            "stabilize_jump_point" => 4,
            "follow" => 122,
            "intercept" => 167,
            "move" => 0,
            _ => fallbackActionType
        };
    }

    /// <summary>
    /// Failures carry the current selected node alongside the message.
    /// </summary>
    private static NavalOrganizationMutationResult Fail(NavalOrganizationSessionState session, string message)
    {
        return new NavalOrganizationMutationResult(false, message, session.SelectedNode);
    }
}
