/*
 * Converts loosely shaped UI payloads, usually JsonElement values, into entity ids, tree
 * selections, enum values and numbers for the naval organization view. Many readers share
 * TryGetString's chain: the named property, then a "value" property, then the payload as a plain
 * string. Tree node ids use the colon-separated form "naval:<nodeType>:<id>", and ship combat
 * nodes use "shipcombat:<kind>:<id>". Bad input is reported by returning false or
 * EntityId.Invalid, and non-positive ids are rejected everywhere except in ship combat node ids.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static class NavalOrganizationPayloadReader
{
    /// <summary>
    /// Accepts a bare JSON number or an object with a numeric tabIndex, so both 3 and
    /// {"tabIndex":3} give 3. The string "3" and non-integers such as 2.5 are rejected.
    /// </summary>
    internal static bool TryParseTabIndex(object? payload, out int tabIndex)
    {
        tabIndex = 0;
        if (payload is JsonElement directJson)
        {
            if (directJson.ValueKind == JsonValueKind.Number && directJson.TryGetInt32(out tabIndex))
            {
                return true;
            }

            if (directJson.ValueKind == JsonValueKind.Object && directJson.TryGetProperty("tabIndex", out var tabElement) && tabElement.ValueKind == JsonValueKind.Number && tabElement.TryGetInt32(out tabIndex))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both parts must succeed: nodeType must match an enum name case-insensitively (Enum.TryParse
    /// also accepts numeric text), and entityId must be positive.
    /// </summary>
    internal static bool TryParseSelection(object? payload, out NavalOrganizationSelection selection)
    {
        selection = default;
        if (!TryParseNodeType(payload, "nodeType", out var nodeType))
        {
            return false;
        }

        var entityId = ParseEntityId(payload, "entityId");
        if (entityId == EntityId.Invalid)
        {
            return false;
        }

        selection = new NavalOrganizationSelection(nodeType, entityId);
        return true;
    }

    /// <summary>
    /// Drag-and-drop of one tree node onto another. ctrlKey is set only from a JSON true or false,
    /// and both node ids must parse in the "naval:" form.
    /// </summary>
    internal static bool TryParseNodeMove(object? payload, out NavalOrganizationSelection source, out NavalOrganizationSelection target, out bool ctrlKey)
    {
        source = default;
        target = default;
        ctrlKey = false;

        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var nodeId = element.TryGetProperty("nodeId", out var nodeIdElement) && nodeIdElement.ValueKind == JsonValueKind.String
            ? nodeIdElement.GetString()
            : null;
        var targetId = element.TryGetProperty("targetId", out var targetIdElement) && targetIdElement.ValueKind == JsonValueKind.String
            ? targetIdElement.GetString()
            : null;

        if (element.TryGetProperty("ctrlKey", out var ctrlElement) && (ctrlElement.ValueKind == JsonValueKind.True || ctrlElement.ValueKind == JsonValueKind.False))
        {
            ctrlKey = ctrlElement.GetBoolean();
        }

        return TryParseNodeId(nodeId, out source) && TryParseNodeId(targetId, out target);
    }

    /// <summary>
    /// Same drag shape as TryParseNodeMove, but for ship combat nodes. When targetId is absent or
    /// blank, newParentId supplies the target.
    /// </summary>
    internal static bool TryParseShipCombatDrag(
        object? payload,
        out string sourceKind,
        out EntityId sourceId,
        out string targetKind,
        out EntityId targetId)
    {
        sourceKind = string.Empty;
        sourceId = EntityId.Invalid;
        targetKind = string.Empty;
        targetId = EntityId.Invalid;

        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var nodeId = element.TryGetProperty("nodeId", out var nodeIdElement) && nodeIdElement.ValueKind == JsonValueKind.String
            ? nodeIdElement.GetString()
            : null;
        var targetNodeId = element.TryGetProperty("targetId", out var targetIdElement) && targetIdElement.ValueKind == JsonValueKind.String
            ? targetIdElement.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(targetNodeId)
            && element.TryGetProperty("newParentId", out var newParentElement)
            && newParentElement.ValueKind == JsonValueKind.String)
        {
            targetNodeId = newParentElement.GetString();
        }

        return TryParseShipCombatNodeId(nodeId, out sourceKind, out sourceId)
            && TryParseShipCombatNodeId(targetNodeId, out targetKind, out targetId);
    }

    /// <summary>
    /// Needs at least three colon parts, "shipcombat" first (any case) and a non-empty kind; parts
    /// after the third are ignored. "shipcombat:Ship:12:x" gives kind "Ship" and id 12. A
    /// non-numeric third part still returns true with an id built from 0, and the id is not checked
    /// for being positive.
    /// </summary>
    internal static bool TryParseShipCombatNodeId(
        string? raw,
        out string kind,
        out EntityId entityId)
    {
        kind = string.Empty;
        entityId = EntityId.Invalid;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var parts = raw.Split(':');
        if (parts.Length < 3
            || !string.Equals(parts[0], "shipcombat", StringComparison.OrdinalIgnoreCase)
            || parts[1].Length == 0)
        {
            return false;
        }

        kind = parts[1];
        long.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value);
        entityId = new EntityId(value);
        return true;
    }

    /// <summary>
    /// selectedKey may be an array or a single value. Entries that are not positive integers are
    /// skipped, and the enumeration is lazy, so nothing is parsed until it is iterated.
    /// </summary>
    internal static IEnumerable<EntityId> ParseSelectedShipIds(object? payload)
    {
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        if (!element.TryGetProperty("selectedKey", out var selectedElement))
        {
            yield break;
        }

        if (selectedElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in selectedElement.EnumerateArray())
            {
                if (TryParseSelectedShipId(item, out var shipId))
                {
                    yield return shipId;
                }
            }

            yield break;
        }

        if (TryParseSelectedShipId(selectedElement, out var singleShipId))
        {
            yield return singleShipId;
        }
    }

    internal static EntityId ParseSelectedEntityId(object? payload)
    {
        // Returns default(EntityId) when no entry parses.
        return ParseSelectedShipIds(payload).FirstOrDefault();
    }

    internal static bool TryParseCreateType(object? payload, out NavalOrganizationCreateType createType)
    {
        createType = NavalOrganizationCreateType.Fleet;
        // Enum names match case-insensitively, and Enum.TryParse overwrites the initial Fleet
        // value even on failure.
        var raw = TryGetString(payload, "createType") ?? UiPayloadParser.TryParseString(payload);
        return Enum.TryParse(raw, true, out createType);
    }

    internal static bool TryParseStandingOrderType(object? payload, out AuroraStandingOrder orderType)
    {
        orderType = AuroraStandingOrder.NoOrder;
        var raw = TryGetString(payload, "orderType") ?? TryGetString(payload, "value") ?? UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload);

        // Only numeric index text is accepted, and it must be a defined member; the >= 0 check
        // also rejects negative defined values.
        if (int.TryParse(raw, out var index) && Enum.IsDefined(typeof(AuroraStandingOrder), index))
        {
            orderType = (AuroraStandingOrder)index;
            return (int)orderType >= 0;
        }

        return false;
    }

    /// <summary>
    /// Tried in order: a bare number, the named numeric property, a "value" string, then the
    /// TryGetString chain. Ids are 32-bit ints, and a non-positive match returns Invalid at once,
    /// e.g. {"entityId":0}, without trying later forms.
    /// </summary>
    internal static EntityId ParseEntityId(object? payload, string propertyName)
    {
        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var rawDirect))
            {
                return rawDirect <= 0 ? EntityId.Invalid : new EntityId(rawDirect);
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty(propertyName, out var propertyElement) && propertyElement.ValueKind == JsonValueKind.Number && propertyElement.TryGetInt32(out var rawProperty))
                {
                    return rawProperty <= 0 ? EntityId.Invalid : new EntityId(rawProperty);
                }

                if (element.TryGetProperty("value", out var valueElement) && valueElement.ValueKind == JsonValueKind.String && int.TryParse(valueElement.GetString(), out var rawValue))
                {
                    return rawValue <= 0 ? EntityId.Invalid : new EntityId(rawValue);
                }
            }
        }

        if (!int.TryParse(TryGetString(payload, propertyName) ?? UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload), out var raw) || raw <= 0)
        {
            return EntityId.Invalid;
        }

        return new EntityId(raw);
    }

    internal static bool TryParseBoolean(object? payload, string propertyName, out bool value)
    {
        // value is false when the property is absent; the return value tells presence apart from
        // an explicit false.
        value = UiPayloadParser.TryGetBooleanProperty(payload, propertyName) ?? false;
        return UiPayloadParser.TryGetBooleanProperty(payload, propertyName).HasValue;
    }

    /// <summary>
    /// Tried in order: the named property as a number or invariant-culture string (thousands
    /// separators allowed, so "1,250.5" gives 1250.5), then the payload itself as a number or
    /// string, then the TryGetString chain. A named property that fails to parse falls through to
    /// these later forms.
    /// </summary>
    internal static bool TryGetDouble(object? payload, string propertyName, out double value)
    {
        value = 0.0;
        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var propertyElement))
            {
                if (propertyElement.ValueKind == JsonValueKind.Number && propertyElement.TryGetDouble(out value))
                {
                    return true;
                }

                if (propertyElement.ValueKind == JsonValueKind.String
                    && double.TryParse(propertyElement.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    return true;
                }
            }

            if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out value))
            {
                return true;
            }

            if (element.ValueKind == JsonValueKind.String
                && double.TryParse(element.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
        }

        return double.TryParse(TryGetString(payload, propertyName) ?? UiPayloadParser.TryParseInputValue(payload) ?? UiPayloadParser.TryParseString(payload), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Because of the "value" fallback, a request for an absent property can return the payload's
    /// generic value instead of null.
    /// </summary>
    internal static string? TryGetString(object? payload, string propertyName)
    {
        return UiPayloadParser.TryGetStringProperty(payload, propertyName)
            ?? UiPayloadParser.TryGetStringProperty(payload, "value")
            ?? UiPayloadParser.TryParseString(payload);
    }

    private static bool TryParseNodeType(object? payload, string propertyName, out NavalOrganizationNodeType nodeType)
    {
        nodeType = NavalOrganizationNodeType.AdminCommand;
        // The AdminCommand default is overwritten by Enum.TryParse, and a payload without the
        // property can still match through the "value" or raw string fallbacks.
        var raw = TryGetString(payload, propertyName) ?? UiPayloadParser.TryParseString(payload);
        return Enum.TryParse(raw, true, out nodeType);
    }

    private static bool TryParseNodeId(string? raw, out NavalOrganizationSelection selection)
    {
        selection = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Trimming and dropping empty segments let "naval: Fleet : 7" and "naval::Fleet:7" parse,
        // but exactly three segments must remain.
        var parts = raw.Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], "naval", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!Enum.TryParse<NavalOrganizationNodeType>(parts[1], true, out var nodeType))
        {
            return false;
        }

        if (!int.TryParse(parts[2], out var id) || id <= 0)
        {
            return false;
        }

        selection = new NavalOrganizationSelection(nodeType, new EntityId(id));
        return true;
    }

    internal static bool TryParseSelectionFromNodeId(object? payload, out NavalOrganizationSelection selection)
    {
        selection = default;
        // The node id can come from a nodeId property, a "value" property or the raw string
        // payload.
        var raw = TryGetString(payload, "nodeId");
        return TryParseNodeId(raw, out selection);
    }

    /// <summary>
    /// Accepts a JSON string or number holding a positive 32-bit integer; anything else leaves
    /// Invalid.
    /// </summary>
    private static bool TryParseSelectedShipId(JsonElement element, out EntityId shipId)
    {
        shipId = EntityId.Invalid;

        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var shipIdValue) && shipIdValue > 0)
        {
            shipId = new EntityId(shipIdValue);
            return true;
        }

        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out shipIdValue) && shipIdValue > 0)
        {
            shipId = new EntityId(shipIdValue);
            return true;
        }

        return false;
    }
}
