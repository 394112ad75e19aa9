/*
 * Turns Naval Organization session selections into standing-order and template changes. Each
 * method reads the selected node, selected order, catalog type or pending text from
 * NavalOrganizationSessionState and returns the NavalOrganizationService result unchanged. Bad
 * input never reaches the service: it returns a failed result built by Fail. Only the delete, save
 * and load paths change the session afterwards, clearing the selected order or a pending field.
 */
namespace Torlavan4X.Core.Features.SystemView;

using Torlavan.Api;
using ShipData = Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Adapter implementing the standing-order and standing-template
/// mutation methods for the Naval Organization UI.
/// Each method is a thin shim that:
///   1. Reads the relevant pending fields from the session state.
///   2. Validates and parses user input.
///   3. Delegates to a NavalOrganizationService.TryXxx static method.
///   4. Clears the consumed pending field on success.
/// </summary>
internal static class NavalOrganizationStandingOrders
{
    /// <summary>
    /// The catalog selection is left in place, so the same order type can be added again without
    /// reselecting it.
    /// </summary>
    internal static NavalOrganizationMutationResult AddStandingOrder(IWorld world, NavalOrganizationSessionState session)
    {
        if (!session.SelectedStandingCatalogOrderType.HasValue)
        {
            return Fail(session, "Select a standing-order type from the catalog tree first.");
        }

        return NavalOrganizationService.TryAddStandingOrder(world, session.SelectedNode, session.SelectedStandingCatalogOrderType.Value);
    }

    /// <summary>
    /// Both a catalog type and a parsed condition are required; the StandingCreateFleetWaypoint
    /// flag is passed through without checking.
    /// </summary>
    internal static NavalOrganizationMutationResult AddConditionalStandingOrder(IWorld world, NavalOrganizationSessionState session)
    {
        if (!session.SelectedStandingCatalogOrderType.HasValue)
        {
            return Fail(session, "Select a standing-order type from the catalog tree first.");
        }

        // The condition arrives as text holding the enum's integer value and is parsed by
        // TryParseFleetCondition.
        if (!TryParseFleetCondition(session.PendingStandingConditionValue, out var conditionType))
        {
            return Fail(session, "Select a valid fleet condition before adding a conditional order.");
        }

        return NavalOrganizationService.TryAddConditionalStandingOrder(
            world,
            session.SelectedNode,
            session.SelectedStandingCatalogOrderType.Value,
            conditionType,
            session.StandingCreateFleetWaypoint);
    }

    internal static NavalOrganizationMutationResult MoveStandingOrderUp(IWorld world, NavalOrganizationSessionState session)
    {
        // The selected order id is not checked here; the service decides what to do with an
        // invalid or stale id.
        return NavalOrganizationService.TryMoveStandingOrderUp(world, session.SelectedNode, session.SelectedStandingOrderId);
    }

    internal static NavalOrganizationMutationResult MoveStandingOrderDown(IWorld world, NavalOrganizationSessionState session)
    {
        return NavalOrganizationService.TryMoveStandingOrderDown(world, session.SelectedNode, session.SelectedStandingOrderId);
    }

    /// <summary>
    /// The positions come from the caller instead of from the session.
    /// </summary>
    internal static NavalOrganizationMutationResult ReorderStandingOrders(IWorld world, NavalOrganizationSessionState session, int sourceIndex, int targetIndex)
    {
        return NavalOrganizationService.TryReorderStandingOrderByIndex(world, session.SelectedNode, sourceIndex, targetIndex);
    }

    internal static NavalOrganizationMutationResult DeleteStandingOrder(IWorld world, NavalOrganizationSessionState session)
    {
        var result = NavalOrganizationService.TryDeleteStandingOrder(world, session.SelectedNode, session.SelectedStandingOrderId);
        if (result.Success)
        {
            // Cleared only on success, so the selection does not point at an order that no longer
            // exists.
            session.SelectedStandingOrderId = EntityId.Invalid;
        }

        return result;
    }

    internal static NavalOrganizationMutationResult DeleteAllStandingOrders(IWorld world, NavalOrganizationSessionState session)
    {
        var result = NavalOrganizationService.TryDeleteAllStandingOrders(world, session.SelectedNode);
        if (result.Success)
        {
            // Same clearing as single delete, since no order of the node remains selected after a
            // successful delete-all.
            session.SelectedStandingOrderId = EntityId.Invalid;
        }

        return result;
    }

    internal static NavalOrganizationMutationResult SaveStandingTemplate(IWorld world, NavalOrganizationSessionState session)
    {
        // The pending name goes through as is, empty included; only the service decides whether it
        // is acceptable.
        var result = NavalOrganizationService.TryCreateStandingOrderTemplate(
            world,
            session.SelectedRaceId,
            session.SelectedNode,
            session.PendingStandingTemplateName);
        if (result.Success)
        {
            // The name is cleared only on success, so a failed save keeps the typed name for
            // another try.
            session.PendingStandingTemplateName = string.Empty;
        }

        return result;
    }

    internal static NavalOrganizationMutationResult LoadStandingTemplate(IWorld world, NavalOrganizationSessionState session)
    {
        // The template id arrives as text; non-numeric, zero and negative values are rejected
        // before the service is called. For example "12" becomes new EntityId(12, 0).
        if (!int.TryParse(session.PendingStandingTemplateValue, out var templateId) || templateId <= 0)
        {
            return Fail(session, "Select a standing-order template before loading.");
        }

        var result = NavalOrganizationService.TryLoadStandingOrderTemplate(world, session.SelectedNode, new EntityId(templateId, 0));
        // Cleared whether or not the load succeeded, unlike the delete paths.
        session.SelectedStandingOrderId = EntityId.Invalid;
        return result;
    }

    internal static NavalOrganizationMutationResult DeleteStandingTemplate(IWorld world, NavalOrganizationSessionState session)
    {
        if (!int.TryParse(session.PendingStandingTemplateValue, out var templateId) || templateId <= 0)
        {
            return Fail(session, "Select a standing-order template before deleting.");
        }

        var result = NavalOrganizationService.TryDeleteStandingOrderTemplate(
            world,
            session.SelectedRaceId,
            new EntityId(templateId, 0),
            session.SelectedNode);
        if (result.Success)
        {
            // The pending template value is cleared on success so the deleted id cannot be
            // submitted again.
            session.PendingStandingTemplateValue = string.Empty;
        }

        return result;
    }

    private static NavalOrganizationMutationResult Fail(NavalOrganizationSessionState session, string message)
    {
        // The current node is returned with the failure so the UI keeps its selection.
        return new NavalOrganizationMutationResult(false, message, session.SelectedNode);
    }

    /// <summary>
    /// Returns false with NoCondition for text that is not an integer or not a defined enum value,
    /// e.g. "abc"; Enum.IsDefined rejects numbers with no named member.
    /// </summary>
    private static bool TryParseFleetCondition(string raw, out ShipData.AuroraFleetCondition conditionType)
    {
        conditionType = ShipData.AuroraFleetCondition.NoCondition;
        if (int.TryParse(raw, out var id) && Enum.IsDefined(typeof(ShipData.AuroraFleetCondition), id))
        {
            conditionType = (ShipData.AuroraFleetCondition)id;
            // A defined member with a negative value is still rejected here.
            return (int)conditionType >= 0;
        }

        return false;
    }
}
