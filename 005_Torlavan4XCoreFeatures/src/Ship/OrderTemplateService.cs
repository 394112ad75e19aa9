/*
 * Saves a fleet's movement orders as a named template entity, and later replays, deletes, renames
 * or lists such templates for one race and start system. Saving gathers the fleet's FleetWaypoint
 * entities and their FleetWaypointAction entities, sorts them by OrderIndex and packs them into
 * one string. In that string, entries are joined by '|', each has the form
 * "destination:x:y:orderIndex:actions", and the actions are joined by ','. Loading parses that
 * string back and creates new waypoint and action entities after the fleet's current highest order
 * index. Each public method reports its outcome through a success flag and a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship;

/// <summary>
/// Holds no state of its own: templates, waypoints and actions all live as components on world
/// entities.
/// </summary>
internal static class OrderTemplateService
{
    // --- Save ---

    public static (bool Success, string Message) SaveTemplate(
        IWorld world, EntityId fleetId, string templateName, long raceId, long systemId)
    {
        // A blank or whitespace name is rejected before the world is read.
        if (string.IsNullOrWhiteSpace(templateName))
            return (Success: false, Message: "Template name is required.");

        IEntityRef? fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return (Success: false, Message: "Fleet not found.");

        // A fleet with no waypoints gets no template entity at all.
        List<(EntityId, FleetWaypoint, List<int>)> waypoints = CollectWaypoints(world, fleetId);
        if (waypoints.Count == 0)
            return (Success: false, Message: "Fleet has no orders to save.");

        string serialized = SerializeEntries(waypoints, world);

        // Race and system are stored exactly as passed in. This method never compares systemId
        // with the fleet's own system, but LoadTemplate later requires the two to match.
        world.CreateEntity().Set(new MovementOrderTemplate
        {
            RaceEntityId = raceId,
            StartSystemEntityId = systemId,
            Name = templateName,
            OrderData = serialized
        });

        return (Success: true, Message: $"Template '{templateName}' saved with {waypoints.Count} orders.");
    }

    // --- Load ---

    public static (bool Success, string Message) LoadTemplate(
        IWorld world, EntityId fleetId, long templateId, long raceId)
    {
        // Only the numeric id comes from the caller, and the second constructor argument is fixed
        // at 0. ListTemplates hands out that same numeric id as each option's Value.
        IEntityRef? templateRef = world.GetEntity(new EntityId(templateId, 0));
        if (templateRef is null || !templateRef.Has<MovementOrderTemplate>())
            return (Success: false, Message: "Template not found.");

        MovementOrderTemplate template = templateRef.Get<MovementOrderTemplate>();
        if (template.RaceEntityId != raceId)
            return (Success: false, Message: "Template belongs to a different race.");

        IEntityRef? fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return (Success: false, Message: "Fleet not found.");

        FleetComponent fleet = fleetRef.Get<FleetComponent>();
        // Coordinates are replayed as saved, so a template can only be applied to a fleet in the
        // system where it was recorded.
        if (fleet.SystemEntityId != template.StartSystemEntityId)
            return (Success: false, Message: "Template was saved in a different system.");

        // Parsing finishes before any entity is created, so corrupted data leaves the fleet's
        // orders untouched.
        if (!TryDeserializeEntries(template.OrderData.ToString(), out List<TemplateEntry> entries))
            return (Success: false, Message: "Template data is corrupted.");

        // Loaded orders go after the existing ones. If the fleet holds indices 0, 1 and 2, the max
        // is 2 and three loaded entries get 3, 4 and 5. A fleet with no waypoints gets max -1, so
        // loading starts at 0.
        int nextOrderIndex = GetMaxOrderIndex(world, fleetId) + 1;
        int appended = 0;

        // Saved indices serve only for ordering and are not copied. Saved indices 2, 5 and 9
        // become consecutive new indices starting at nextOrderIndex.
        foreach (TemplateEntry entry in entries.OrderBy(e => e.SequenceIndex))
        {
            EntityId wpId = CreateWaypointEntity(world, fleetId, nextOrderIndex + appended, entry.DestinationEntityId, entry.X, entry.Y);
            foreach (int actionType in entry.ActionTypes)
                CreateWaypointAction(world, wpId, actionType);
            appended++;
        }

        return (Success: true, Message: $"Loaded {appended} orders from template '{template.Name}'.");
    }

    // --- Delete ---

    public static (bool Success, string Message) DeleteTemplate(IWorld world, long templateId, long raceId)
    {
        IEntityRef? templateRef = world.GetEntity(new EntityId(templateId, 0));
        if (templateRef is null || !templateRef.Has<MovementOrderTemplate>())
            return (Success: false, Message: "Template not found.");

        MovementOrderTemplate template = templateRef.Get<MovementOrderTemplate>();
        if (template.RaceEntityId != raceId)
            return (Success: false, Message: "Template belongs to a different race.");

        // Only the template entity is removed. Waypoints previously loaded from it are separate
        // entities and stay in place.
        world.DestroyEntity(templateRef.Id);

        return (Success: true, Message: $"Template '{template.Name}' deleted.");
    }

    // --- Rename ---

    public static (bool Success, string Message) RenameTemplate(
        IWorld world, long templateId, string newName, long raceId)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return (Success: false, Message: "Name is required.");

        IEntityRef? templateRef = world.GetEntity(new EntityId(templateId, 0));
        if (templateRef is null || !templateRef.Has<MovementOrderTemplate>())
            return (Success: false, Message: "Template not found.");

        // Taken by ref so that the assignment to Name below writes into the stored component
        // instead of a copy.
        ref MovementOrderTemplate template = ref templateRef.Get<MovementOrderTemplate>();
        if (template.RaceEntityId != raceId)
            return (Success: false, Message: "Template belongs to a different race.");

        template.Name = newName;

        return (Success: true, Message: $"Template renamed.");
    }

    // --- UI ---

    public static List<SelectOptionDefinition> ListTemplates(IWorld world, long raceId, long systemId)
    {
        List<(EntityId Id, string Name, int WaypointCount)> templates = [];
        world.ForEach((EntityId templateId, ref MovementOrderTemplate template) =>
        {
            if (template.RaceEntityId != raceId || template.StartSystemEntityId != systemId)
                return;

            // Counts entries by splitting on '|' without parsing them, so an entry that
            // TryDeserializeEntries would reject is still counted here.
            int waypointCount = string.IsNullOrEmpty(template.OrderData.ToString())
                ? 0
                : template.OrderData.ToString().Split('|', StringSplitOptions.RemoveEmptyEntries).Length;

            templates.Add((templateId, template.Name.ToString(), waypointCount));
        });

        // Templates are sorted by name without regard to case. Value is the numeric entity id in
        // invariant culture, which is the form LoadTemplate and DeleteTemplate expect as
        // templateId.
        return templates
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new SelectOptionDefinition
            {
                Label = $"{t.Name} ({t.WaypointCount} orders)",
                Value = t.Id.Id.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    // --- Helpers ---

    private static List<(EntityId Id, FleetWaypoint Waypoint, List<int> ActionTypes)> CollectWaypoints(IWorld world, EntityId fleetId)
    {
        // First gather all actions grouped by waypoint
        Dictionary<long, List<int>> actionTypesByWp = new();
        // Scans every waypoint action in the world, not just this fleet's, and keys each one by
        // the numeric id of the waypoint it belongs to.
        world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (!actionTypesByWp.TryGetValue(action.WaypointEntityId, out List<int>? list))
            {
                list = [];
                actionTypesByWp[action.WaypointEntityId] = list;
            }
            list.Add(action.ActionType);
        });

        List<(EntityId Id, FleetWaypoint Waypoint, List<int> ActionTypes)> result = [];
        world.ForEach((EntityId wpId, ref FleetWaypoint wp) =>
        {
            if (wp.FleetEntityId != fleetId.Id)
                return;

            // A waypoint with no actions gets an empty list, which serializes to an empty last
            // field.
            List<int> actionTypes = actionTypesByWp.GetValueOrDefault(wpId.Id, []);
            result.Add((wpId, wp, actionTypes));
        });

        // Sorting by OrderIndex fixes the order in which entries are written, and that order is
        // the sequence loading replays.
        return result.OrderBy(w => w.Waypoint.OrderIndex).ToList();
    }

    private static string SerializeEntries(
        List<(EntityId Id, FleetWaypoint Waypoint, List<int> ActionTypes)> waypoints,
        IWorld world)
    {
        IEnumerable<string> entries = waypoints.Select(wp =>
        {
            long destEntity = wp.Waypoint.SystemBodyEntityId;
            string actionStr = string.Join(",", wp.ActionTypes.Select(actionType => actionType.ToString(CultureInfo.InvariantCulture)));
            // Destination 42, X 1.5, Y -3, OrderIndex 0 and actions 1 and 4 give
            // "42:1.5:-3:0:1,4". With no actions the entry ends in a colon, as in "42:1.5:-3:0:".
            // Every number is written in invariant culture so that the parser below reads it back
            // the same way.
            return $"{destEntity.ToString(CultureInfo.InvariantCulture)}:{wp.Waypoint.X.ToString(CultureInfo.InvariantCulture)}:{wp.Waypoint.Y.ToString(CultureInfo.InvariantCulture)}:{wp.Waypoint.OrderIndex.ToString(CultureInfo.InvariantCulture)}:{actionStr}";
        });

        return string.Join('|', entries);
    }

    private static bool TryDeserializeEntries(string serialized, out List<TemplateEntry> entries)
    {
        entries = [];

        // Empty data counts as valid with zero entries, so LoadTemplate reports success with 0
        // orders loaded.
        if (string.IsNullOrWhiteSpace(serialized))
            return true;

        foreach (string entryStr in serialized.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = entryStr.Split(':');
            // An entry with fewer than four fields makes the whole template fail. Fields past the
            // fifth are ignored.
            if (parts.Length < 4)
                return false;

            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long destEntityId))
                return false;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                return false;
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return false;
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sequenceIndex))
                return false;

            List<int> actionTypes = [];
            // Unlike the four leading fields, an action token that will not parse is silently
            // dropped instead of failing the entry.
            if (parts.Length >= 5 && !string.IsNullOrEmpty(parts[4]))
            {
                foreach (string atStr in parts[4].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (int.TryParse(atStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int actionType))
                        actionTypes.Add(actionType);
                }
            }

            entries.Add(new TemplateEntry(destEntityId, x, y, sequenceIndex, actionTypes));
        }

        return true;
    }

    private static int GetMaxOrderIndex(IWorld world, EntityId fleetId)
    {
        // Starting at -1 lets the caller's "+ 1" give 0 for a fleet that has no waypoints.
        int maxIndex = -1;
        world.ForEach((EntityId wpId, ref FleetWaypoint wp) =>
        {
            if (wp.FleetEntityId == fleetId.Id && wp.OrderIndex > maxIndex)
                maxIndex = wp.OrderIndex;
        });
        return maxIndex;
    }

    private static EntityId CreateWaypointEntity(IWorld world, EntityId fleetId, int orderIndex, long destinationId, double x, double y)
    {
        // The new waypoint is tied to the fleet only by the fleet's numeric id, the same field
        // that CollectWaypoints and GetMaxOrderIndex filter on.
        IEntityRef waypointRef = world.CreateEntity();
        waypointRef.Set(new FleetWaypoint
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = orderIndex,
            SystemBodyEntityId = destinationId,
            X = x,
            Y = y
        });
        return waypointRef.Id;
    }

    private static void CreateWaypointAction(IWorld world, EntityId waypointId, int actionType)
    {
        // Each action is a separate entity that points back to its waypoint through the waypoint's
        // numeric id.
        world.CreateEntity().Set(new FleetWaypointAction
        {
            WaypointEntityId = waypointId.Id,
            ActionType = actionType
        });
    }

    /// <summary>
    /// One parsed entry. SequenceIndex holds the saved OrderIndex and is used only to sort entries
    /// during loading.
    /// </summary>
    private readonly record struct TemplateEntry(
        long DestinationEntityId,
        double X,
        double Y,
        int SequenceIndex,
        List<int> ActionTypes);
}
