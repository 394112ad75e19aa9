/*
 * Builds the option lists for a command palette flow: destinations for a fleet, actions valid for
 * a destination type, loadable items for an action, and research projects for a scientist. Each
 * list is returned as CommandPaletteOption values. The chosen fleet order or research assignment
 * is then carried out by delegating to NavalOrganizationService and ScientistAssignmentSystem. The
 * class holds no state, and every call works on the world it is given. Option ids for entities are
 * the numeric entity id as text, and they are rebuilt into EntityId values with a second argument
 * of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.CommandPalette;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.CommandPalette;

/// <summary>
/// Backend service providing command palette flow data.
/// Executes actions using existing backend services.
/// </summary>
internal static class CommandPaletteFlowService
{
    /// <summary>
    /// Returns full list of possible destinations for a fleet.
    /// </summary>
    public static List<CommandPaletteOption> GetDestinations(
        IWorld world, EntityId fleetId, EntityId raceId)
    {
        // A missing fleet, or one without a FleetComponent, yields an empty list rather than an
        // error.
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef == null || !fleetRef.Has<FleetComponent>())
            return new List<CommandPaletteOption>();

        var fleet = fleetRef.Get<FleetComponent>();
        // The system id is rebuilt from the stored numeric id with 0 as the second part.
        var systemId = new EntityId(fleet.SystemEntityId, 0);

        // The shared default filters are copied into a new dictionary, so forcing these eight
        // categories on leaves DestinationListBuilder.DefaultFilters unchanged. Any other category
        // keeps its default value.
        var filters = new Dictionary<DestinationFilterCategory, bool>(
            SystemView.DestinationListBuilder.DefaultFilters)
        {
            [DestinationFilterCategory.Fleets] = true,
            [DestinationFilterCategory.Waypoints] = true,
            [DestinationFilterCategory.LagrangePoints] = true,
            [DestinationFilterCategory.Moons] = true,
            [DestinationFilterCategory.Comets] = true,
            [DestinationFilterCategory.Asteroids] = true,
            [DestinationFilterCategory.Civilians] = true,
            [DestinationFilterCategory.Contacts] = true,
        };

        // An option with a null Value gets an empty id and the "unknown" badge. Type and
        // BadgeLabel carry the same resolved string, which is computed twice.
        return SystemView.DestinationListBuilder.Build(world, systemId, raceId, fleetId, filters)
            .Select(opt => new CommandPaletteOption
            {
                Id = opt.Value?.ToString() ?? "",
                Name = opt.Label,
                Type = ResolveDestinationBadgeType(world, opt.Value?.ToString()),
                BadgeLabel = ResolveDestinationBadgeType(world, opt.Value?.ToString()),
                ParentName = null
            }).ToList();
    }

    /// <summary>
    /// Returns valid actions for a selected destination.
    /// </summary>
    public static List<CommandPaletteOption> GetActions(DestinationType destType)
    {
        // Type is the lower-cased category name and BadgeLabel is its short code. The metadata
        // flags tell the palette whether it must ask for an item and a quantity next.
        return ActionDefinition.GetValidActions(destType)
            .Select(actionId => new CommandPaletteOption
            {
                Id = actionId.ToString(),
                Name = ActionDefinition.GetActionDisplayName(actionId),
                Type = ActionDefinition.GetCategory(actionId).ToString().ToLowerInvariant(),
                BadgeLabel = GetCategoryBadge(ActionDefinition.GetCategory(actionId)),
                Metadata = new Dictionary<string, object>
                {
                    ["needsItem"] = ActionDefinition.NeedsItemSelection(actionId),
                    ["needsQuantity"] = ActionDefinition.RequiresQuantity(actionId)
                }
            }).ToList();
    }

    /// <summary>
    /// Returns loadable items for a transit/load action.
    /// </summary>
    public static List<CommandPaletteOption> GetItems(
        IWorld world, EntityId fleetId, EntityId destinationId,
        int actionType, IGameRegistry? registry)
    {
        var items = NavalOrganizationService.BuildLoadableItemRows(
            world, fleetId, destinationId, actionType, registry);

        // Rows with no "id" key or a null id are dropped. A missing name shows as "Unknown", and
        // quantity metadata appears only when the row has a "quantity" key.
        return items.Where(row => row.ContainsKey("id") && row["id"] != null)
            .Select(row => new CommandPaletteOption
            {
                Id = row["id"]?.ToString() ?? "",
                Name = row.GetValueOrDefault("name")?.ToString() ?? "Unknown",
                Type = ResolveItemType(actionType),
                BadgeLabel = ResolveItemType(actionType),
                Metadata = row.ContainsKey("quantity")
                    ? new Dictionary<string, object?> { ["quantity"] = row["quantity"] }
                    : null
            }).ToList();
    }

    /// <summary>
    /// Executes a fleet order using existing backend services.
    /// </summary>
    public static NavalOrganizationMutationResult ExecuteFleetOrder(
        IWorld world, EntityId fleetId, EntityId destinationId,
        int actionType, string? loadItem, int quantity,
        bool replaceOrders, IGameRegistry? registry)
    {
        // Clear existing orders if replace mode
        if (replaceOrders)
        {
            ClearAllWaypoints(world, fleetId);
        }

        // The order is issued against the fleet as a whole, not against single ships.
        var selection = new NavalOrganizationSelection(
            NavalOrganizationNodeType.Fleet, fleetId);

        // The mutation result is returned unchanged. Waypoints destroyed in replace mode stay
        // destroyed whatever the result is.
        return NavalOrganizationService.TryAddActionOrder(
            world, selection, destinationId, actionType,
            loadItem, registry, quantity);
    }

    /// <summary>
    /// Ids are collected first and destroyed after the ForEach finishes, so no entity is removed
    /// while the world is being iterated. Matching compares only the numeric part of fleetId.
    /// </summary>
    private static void ClearAllWaypoints(IWorld world, EntityId fleetId)
    {
        var waypointIds = new List<EntityId>();
        world.ForEach<FleetWaypoint>((wpId, ref wp) =>
        {
            if (wp.FleetEntityId == fleetId.Id)
                waypointIds.Add(wpId);
        });

        foreach (var wpId in waypointIds)
            world.DestroyEntity(wpId);
    }

    private static string ResolveDestinationBadgeType(IWorld world, string? entityIdStr)
    {
        // An empty or non-numeric id gives "unknown" before any world lookup is made.
        if (string.IsNullOrEmpty(entityIdStr) || !long.TryParse(entityIdStr, out var entId))
            return "unknown";

        var id = new EntityId(entId, 0);
        var destType = NavalOrganizationService.ResolveDestinationType(world, id);
        return destType switch
        {
            DestinationType.Population => "population",
            DestinationType.JumpPoint => "jump_point",
            DestinationType.SystemBody => "body",
            DestinationType.Contact => "contact",
            DestinationType.Fleet => "fleet",
            DestinationType.SurveyLocation => "survey",
            DestinationType.Waypoint => "waypoint",
            DestinationType.LagrangePoint => "lagrange",
            DestinationType.MineralSite => "mineral",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Any category without its own code falls back to "ACT".
    /// </summary>
    private static string GetCategoryBadge(ActionCategory category) => category switch
    {
        ActionCategory.Movement => "MOV",
        ActionCategory.Transit => "TRN",
        ActionCategory.Survey => "SRV",
        ActionCategory.Cargo => "CARGO",
        ActionCategory.Fuel => "FUEL",
        ActionCategory.Ordnance => "ORD",
        ActionCategory.FleetManagement => "FLT",
        ActionCategory.Colony => "COL",
        ActionCategory.CombatSensors => "SEN",
        ActionCategory.Special => "SPC",
        _ => "ACT"
    };
    /// <summary>
    /// Load and unload orders for the same cargo kind share one type string, and any other action
    /// value becomes "item".
    /// </summary>
    private static string ResolveItemType(int actionType) => actionType switch
    {
        (int)Torlavan.Api.Data.OrderType.LoadMineral or (int)Torlavan.Api.Data.OrderType.UnloadMineral => "mineral",
        (int)Torlavan.Api.Data.OrderType.LoadInstallation or (int)Torlavan.Api.Data.OrderType.UnloadInstallation => "installation",
        (int)Torlavan.Api.Data.OrderType.LoadOrdnance or (int)Torlavan.Api.Data.OrderType.UnloadOrdnance => "ordnance",
        (int)Torlavan.Api.Data.OrderType.LoadComponent or (int)Torlavan.Api.Data.OrderType.UnloadComponent => "component",
        _ => "item"
    };

    /// <summary>
    /// Returns active, unpaused research projects matching the scientist's field.
    /// </summary>
    public static List<CommandPaletteOption> GetResearchProjects(IWorld world, EntityId scientistId)
    {
        var scientistRef = world.GetEntity(scientistId);
        // A scientist without a specialization component gets an empty list.
        if (scientistRef == null || !scientistRef.Has<ResearchSpecializationComponent>())
            return new List<CommandPaletteOption>();

        var specialization = scientistRef.Get<ResearchSpecializationComponent>();
        var projects = new List<CommandPaletteOption>();

        world.ForEach<ResearchProjectAssignment>((id, ref assignment) =>
        {
            if (!assignment.IsActive || assignment.IsPaused)
                return;

            // The field filter applies only when both fields are non-empty, and it ignores case. A
            // project or scientist with an empty field is always included.
            if (!string.IsNullOrEmpty(specialization.Field.ToString()) &&
                !string.IsNullOrEmpty(assignment.Field.ToString()) &&
                !string.Equals(specialization.Field.ToString(), assignment.Field.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var techId = assignment.TechnologyId.ToString();
            // When the technology id is empty, the name falls back to the entity number, for
            // example "Project 42".
            var projectName = string.IsNullOrEmpty(techId) ? $"Project {id.Id}" : techId;
            // For example, 250 of 1000 RP gives " (25%)", rounded to a whole percent by F0. A zero
            // or negative total cost adds no suffix, which avoids a division by zero.
            var statusText = assignment.TotalCostRP > 0
                ? $" ({100.0 * assignment.ProgressRP / assignment.TotalCostRP:F0}%)"
                : "";

            projects.Add(new CommandPaletteOption
            {
                Id = id.Id.ToString(),
                Name = projectName + statusText,
                Type = "research",
                BadgeLabel = "TECH",
                ParentName = assignment.Field.ToString()
            });
        });

        // The sort uses the full displayed name, percentage suffix included, and ignores case.
        return projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Assigns the scientist to the selected research project.
    /// </summary>
    public static bool ExecuteResearchAssignment(
        IWorld world, EntityId scientistId, EntityId projectId, IGameRegistry registry)
    {
        return ScientistAssignmentSystem.AssignScientist(world, scientistId, projectId, registry);
    }
}
