using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;

namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>
/// Reads the shipyard commands' payloads. Ids are taken from the payload when it names them
/// (a "shipyardId", "taskId", "colonyId", ... property, or a bare id for the shipyard and task
/// menus), else from the selection held in the colony management UI state. Every id comes back
/// with generation 0. The generic readers are <see cref="UiPayloadParser"/>'s.
/// </summary>
internal static class ShipyardCommandPayloads
{
    internal static EntityId NormalizeEntityId(EntityId entityId)
        => ShipyardUiStateSystem.NormalizeEntityId(entityId);

    /// <summary>A missing id normalizes to Invalid.</summary>
    internal static EntityId NormalizeEntityId(EntityId? entityId)
        => entityId.HasValue ? NormalizeEntityId(entityId.Value) : EntityId.Invalid;

    internal static string? TryGetStringProperty(object? payload, string propertyName)
        => UiPayloadParser.TryGetStringProperty(payload, propertyName);

    internal static bool? TryGetBooleanProperty(object? payload, string propertyName)
        => UiPayloadParser.TryGetBooleanProperty(payload, propertyName);

    internal static int? TryGetIntProperty(object? payload, string propertyName)
        => UiPayloadParser.TryGetInt32Property(payload, propertyName);

    internal static EntityId? ResolveEntityIdProperty(object? payload, string propertyName)
        => UiPayloadParser.TryGetEntityIdProperty(payload, propertyName);

    internal static EntityId? TryParseEntityIdFromValuePayload(object? payload)
        => UiPayloadParser.TryParseEntityIdValue(payload);

    internal static EntityId? TryParseSelectedEntityIdFromDataGridPayload(object? payload)
        => UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);

    /// <summary>The payload's value (a bare number or the "value" of a value object) as an int.</summary>
    internal static int? TryParseIntValuePayload(object? payload)
        => int.TryParse(UiPayloadParser.TryParseInputValue(payload), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    internal static IEntityRef? GetShipyardEntity(IWorld world, EntityId? shipyardId)
    {
        var entity = ShipyardValidation.GetShipyardEntity(world, shipyardId);
        return entity is not null && entity.Has<Components.Shipyard>() ? entity : null;
    }

    internal static IEntityRef? GetTaskEntity(IWorld world, EntityId taskId)
    {
        if (taskId == EntityId.Invalid)
            return null;

        var entity = world.GetEntity(taskId);
        return entity is not null && entity.Has<ShipyardTask>() ? entity : null;
    }

    internal static IEntityRef? GetColonyEntity(IWorld world, EntityId colonyId)
    {
        if (colonyId == EntityId.Invalid)
            return null;

        var entity = world.GetEntity(colonyId);
        return entity is not null && entity.Has<ColonyComponent>() ? entity : null;
    }

    internal static EntityId ResolveSelectedShipyardId(IWorld world)
        => ColonyManagementUiStateAccessor.TryGetState(world, out var state)
            ? NormalizeEntityId(state.SelectedShipyardId)
            : EntityId.Invalid;

    /// <summary>The payload's "colonyId", else the selected colony.</summary>
    internal static EntityId ResolveColonyId(IWorld world, object? payload)
    {
        var fromPayload = ResolveEntityIdProperty(payload, "colonyId");
        if (fromPayload.HasValue)
            return NormalizeEntityId(fromPayload.Value);

        return ColonyManagementUiStateAccessor.TryGetState(world, out var state)
            ? NormalizeEntityId(state.SelectedColonyId)
            : EntityId.Invalid;
    }

    /// <summary>
    /// The payload's "shipyardId", else the payload itself read as an id, else the selected
    /// shipyard. Returns the entity only when it carries a Shipyard.
    /// </summary>
    internal static IEntityRef? ResolveShipyardEntity(IWorld world, object? payload, out EntityId shipyardId)
    {
        var fromPayload = ResolveEntityIdProperty(payload, "shipyardId") ?? UiPayloadParser.TryParseEntityId(payload);
        shipyardId = fromPayload.HasValue ? NormalizeEntityId(fromPayload.Value) : ResolveSelectedShipyardId(world);
        return GetShipyardEntity(world, shipyardId);
    }

    /// <summary>
    /// The payload's "taskId", else the payload itself read as an id, else the selected task.
    /// Returns the entity only when it carries a ShipyardTask.
    /// </summary>
    internal static IEntityRef? ResolveTaskEntity(IWorld world, object? payload, out EntityId taskId)
    {
        var fromPayload = ResolveEntityIdProperty(payload, "taskId") ?? UiPayloadParser.TryParseEntityId(payload);
        if (fromPayload.HasValue)
            taskId = NormalizeEntityId(fromPayload.Value);
        else
            taskId = ColonyManagementUiStateAccessor.TryGetState(world, out var state)
                ? NormalizeEntityId(state.SelectedShipyardTaskId)
                : EntityId.Invalid;

        return GetTaskEntity(world, taskId);
    }

    /// <summary>The payload's "classId", else the class chosen in the task panel.</summary>
    internal static EntityId ResolveTaskClassId(IWorld world, object? payload)
        => ResolveTaskSelection(world, payload, "classId", static state => state.SelectedTaskClassId);

    /// <summary>The payload's "shipId", else the ship chosen in the task panel.</summary>
    internal static EntityId ResolveTaskShipId(IWorld world, object? payload)
        => ResolveTaskSelection(world, payload, "shipId", static state => state.SelectedTaskShipId);

    /// <summary>The payload's "fleetId", else the fleet chosen in the task panel.</summary>
    internal static EntityId ResolveTaskFleetId(IWorld world, object? payload)
        => ResolveTaskSelection(world, payload, "fleetId", static state => state.SelectedTaskFleetId);

    /// <summary>The payload's "adminId"; the task panel has no admin choice, so Invalid otherwise.</summary>
    internal static EntityId ResolveTaskAdminId(IWorld world, object? payload)
        => ResolveTaskSelection(world, payload, "adminId", static _ => EntityId.Invalid);

    /// <summary>
    /// The payload's "shipName" or "name", else its input value, else the name typed in the task
    /// panel; trimmed, and null when blank.
    /// </summary>
    internal static string? ResolveTaskShipName(IWorld world, object? payload)
    {
        var name = TryGetStringProperty(payload, "shipName")
                   ?? TryGetStringProperty(payload, "name")
                   ?? UiPayloadParser.TryParseInputValue(payload);
        if (name is null && ColonyManagementUiStateAccessor.TryGetState(world, out var state))
            name = state.TaskShipName.ToString();

        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    /// <summary>The payload's "shipyardType" or "type", else its value; a name or a number.</summary>
    internal static bool TryParseShipyardType(object? payload, out ShipyardType shipyardType)
        => TryParseEnum(
            TryGetStringProperty(payload, "shipyardType")
            ?? TryGetStringProperty(payload, "type")
            ?? UiPayloadParser.TryParseInputValue(payload),
            out shipyardType);

    /// <summary>The payload's "upgradeType", else its value; a name or a number.</summary>
    internal static bool TryParseUpgradeType(object? payload, out ShipyardUpgradeType upgradeType)
        => TryParseEnum(
            TryGetStringProperty(payload, "upgradeType") ?? UiPayloadParser.TryParseInputValue(payload),
            out upgradeType);

    /// <summary>
    /// The payload's "taskType" (a name or a number), else the task type chosen in the task panel.
    /// </summary>
    internal static bool TryParseTaskType(IWorld world, object? payload, out ShipyardTaskType taskType)
    {
        var raw = TryGetStringProperty(payload, "taskType");
        if (raw is not null)
            return TryParseEnum(raw, out taskType);

        taskType = default;
        return ColonyManagementUiStateAccessor.TryGetState(world, out var state)
               && TryParseEnum(state.SelectedTaskType.ToString(CultureInfo.InvariantCulture), out taskType);
    }

    private static EntityId ResolveTaskSelection(
        IWorld world,
        object? payload,
        string propertyName,
        Func<ColonyManagementUiStateComponent, EntityId> fromState)
    {
        var fromPayload = ResolveEntityIdProperty(payload, propertyName);
        if (fromPayload.HasValue)
            return NormalizeEntityId(fromPayload.Value);

        return ColonyManagementUiStateAccessor.TryGetState(world, out var state)
            ? NormalizeEntityId(fromState(state))
            : EntityId.Invalid;
    }

    /// <summary>A defined member of <typeparamref name="T"/>, by name (any case) or by number.</summary>
    private static bool TryParseEnum<T>(string? raw, out T value) where T : struct, Enum
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        raw = raw.Trim();
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            value = (T)Enum.ToObject(typeof(T), number);
            return Enum.IsDefined(typeof(T), value);
        }

        return Enum.TryParse(raw, ignoreCase: true, out value) && Enum.IsDefined(typeof(T), value);
    }
}
