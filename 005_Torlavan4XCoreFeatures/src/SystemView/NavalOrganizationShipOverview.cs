/*
 * Turns the session's ordnance drafts into calls on OrdnanceCargoOperationService and returns a
 * message for the UI. Each action first requires a selected node of type Ship with a valid id,
 * then parses the string drafts. A missing required value returns a prompt without calling the
 * service, while an optional value that fails to parse is passed on as null. Otherwise the message
 * comes from the service result.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.SystemView
{
    internal static class NavalOrganizationShipOverview
    {
        internal static string LoadOrdnance(IWorld world, NavalOrganizationSessionState session)
        {
            if (!TryGetSelectedShip(session, out var shipId))
            {
                return "Select a ship before loading ordnance.";
            }

            if (!TryParseEntityIdValue(session.PendingOrdnanceColonyValue, out var colonyId)
                || !TryParseIntValue(session.PendingOrdnanceDesignValue, out var designId))
            {
                return "Select a colony and ordnance design before loading.";
            }

            // The quantity is optional. For example, "5" passes 5, while "" or "abc" passes null.
            int? quantity = TryParseIntValue(session.PendingOrdnanceQuantity, out var parsedQuantity)
                ? parsedQuantity
                : null;
            var result = OrdnanceCargoOperationService.TryLoadOrdnance(world, shipId, colonyId, designId, quantity);
            return result.Message;
        }

        internal static string UnloadOrdnance(IWorld world, NavalOrganizationSessionState session)
        {
            if (!TryGetSelectedShip(session, out var shipId))
            {
                return "Select a ship before unloading ordnance.";
            }

            if (!TryParseEntityIdValue(session.PendingOrdnanceColonyValue, out var colonyId))
            {
                return "Select a colony before unloading.";
            }

            // Unlike LoadOrdnance, unloading does not require a design, so a design that fails to
            // parse becomes null.
            int? designId = TryParseIntValue(session.PendingOrdnanceDesignValue, out var parsedDesignId)
                ? parsedDesignId
                : null;
            int? quantity = TryParseIntValue(session.PendingOrdnanceQuantity, out var parsedQuantity)
                ? parsedQuantity
                : null;
            var result = OrdnanceCargoOperationService.TryUnloadOrdnance(world, shipId, colonyId, designId, quantity);
            return result.Message;
        }

        internal static string LoadDefaultOrdnance(IWorld world, NavalOrganizationSessionState session)
        {
            if (!TryGetSelectedShip(session, out var shipId))
            {
                return "Select a ship before loading default ordnance.";
            }

            // When the colony text fails to parse, this passes default(EntityId) instead of
            // returning a prompt.
            var result = TryParseEntityIdValue(session.PendingOrdnanceColonyValue, out var colonyId)
                ? OrdnanceCargoOperationService.TryLoadDefaultOrdnance(world, shipId, colonyId)
                : OrdnanceCargoOperationService.TryLoadDefaultOrdnance(world, shipId, default(EntityId));
            return result.Message;
        }

        internal static bool TryGetSelectedShip(NavalOrganizationSessionState session, out EntityId shipId)
        {
            shipId = EntityId.Invalid;
            // The property pattern fails on null as well as on any non-Ship node type.
            if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Ship })
            {
                return false;
            }

            shipId = session.SelectedNode.Value.EntityId;
            // A Ship node that carries EntityId.Invalid still counts as no selection.
            return shipId != EntityId.Invalid;
        }

        internal static bool TryParseEntityIdValue(string value, out EntityId entityId)
        {
            entityId = EntityId.Invalid;
            // Rejects text that is not an integer, and also zero and negatives. For example, "42"
            // gives new EntityId(42, 0), while "0" or "-1" returns false.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                return false;
            }

            // The second constructor argument is always 0.
            entityId = new EntityId(parsed, 0);
            return true;
        }

        /// <summary>
        /// Unlike TryParseEntityIdValue, this accepts zero and negative values. For example, "-3"
        /// returns true with -3.
        /// </summary>
        internal static bool TryParseIntValue(string value, out int parsed)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
    }
}
