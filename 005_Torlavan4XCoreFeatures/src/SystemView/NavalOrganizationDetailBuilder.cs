/*
 * Turns a NavalOrganizationSnapshot into display data for the naval organization view: table
 * cells, ship list rows, admin command detail rows, select options and indented order-of-battle
 * text. Every method is static and only reads the snapshot and world it is given, so the methods
 * can be called in any order. Each cell goes through BuildCell, and gaps in the data become a
 * muted "n/a" cell from BuildUnavailableCell. Threshold methods pick a colour class from fixed
 * bands. BuildShipListRow puts these cell builders together into one row per ship.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features._Shared;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationDetailBuilder
{
    /// <summary>
    /// A cell is a dictionary with capitalised keys Text, Title and Classes. A null title is stored
    /// as an empty string, and calling it with no classes gives an empty array, never null.
    /// </summary>
    internal static Dictionary<string, object?> BuildCell(string text, string? title = null, params string[] cssClasses) => new()
    {
        ["Text"] = text,
        ["Title"] = title ?? string.Empty,
        ["Classes"] = cssClasses
    };

    /// <summary>
    /// A null percent means deployment cannot be worked out and gives an n/a cell. Otherwise, above
    /// 150 is danger, above 100 up to 150 is warning, and anything else is plain. For example, 120
    /// gives "120%" in warning. The band is chosen before rounding, so 150.4 shows as "150%" but is
    /// still danger.
    /// </summary>
    internal static object BuildDeployCell(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var deployPercent = ResolveDeployPercent(snapshot, shipId);
        if (!deployPercent.HasValue)
        {
            return BuildUnavailableCell("Deployment interval is not available.");
        }

        if (deployPercent.Value > 150)
        {
            return BuildCell($"{deployPercent.Value:0}%", null, "ps-text-danger");
        }

        if (deployPercent.Value > 100)
        {
            return BuildCell($"{deployPercent.Value:0}%", null, "ps-text-warning");
        }

        return BuildCell($"{deployPercent.Value:0}%");
    }

    /// <summary>
    /// The label is always a muted cell. The value is passed through as given, so callers must
    /// already have built it as a cell.
    /// </summary>
    internal static Dictionary<string, object?> BuildDetailRow(string label, object value) => new()
    {
        ["label"] = BuildCell(label, null, "ps-text-muted"),
        ["value"] = value
    };

    /// <summary>
    /// The checks run in order. Capacity of zero or less gives n/a, then empty, then full. Only
    /// after that is the ratio used: 0.5 or more is Normal, 0.2 or more is Low, and below that is
    /// Critical. For example, 30 of 100 gives 0.3, which is "Low" in warning.
    /// </summary>
    internal static object BuildFuelStateCell(double current, double capacity)
    {
        if (capacity <= 0d)
        {
            return BuildUnavailableCell("Fuel state is not available.");
        }

        if (current <= 0d)
        {
            return BuildCell("Empty", null, "ps-text-danger");
        }

        if (current >= capacity)
        {
            return BuildCell("Full", null, "ps-text-success");
        }

        var ratio = current / capacity;
        if (ratio >= 0.5d)
        {
            return BuildCell("Normal");
        }

        if (ratio >= 0.2d)
        {
            return BuildCell("Low", null, "ps-text-warning");
        }

        return BuildCell("Critical", null, "ps-text-danger");
    }

    /// <summary>
    /// A ship with no maintenance record counts as Ready. When it has one, outstanding damage wins
    /// over overhaul, and overhaul wins over overdue. So a damaged ship in overhaul still shows its
    /// repair cost in BP.
    /// </summary>
    internal static object BuildMaintenanceCell(NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.ShipMaintenance.TryGetValue(shipId, out var maintenance))
        {
            return BuildCell("Ready");
        }

        if (maintenance.DamageCost > 0d)
        {
            return BuildCell($"{maintenance.DamageCost:0.#} BP", "Outstanding repair cost.", "ps-text-danger");
        }

        if (maintenance.OverhaulFactor < 1d)
        {
            return BuildCell("Overhaul", null, "ps-text-success");
        }

        if (maintenance.State == ShipMaintenanceState.Overdue)
        {
            return BuildCell("Overdue", null, "ps-text-warning");
        }

        return BuildCell("Ready");
    }

    /// <summary>
    /// The percent is clamped to 0–999 so bad data cannot give a negative or huge figure. Below 20
    /// is danger and below 40 is warning. For example, 15 of 100 gives "15%" in danger.
    /// </summary>
    internal static object BuildResourcePercentCell(double current, double capacity, string unsupportedTitle)
    {
        if (capacity <= 0)
        {
            return BuildUnavailableCell(unsupportedTitle);
        }

        var percent = Math.Clamp((current / capacity) * 100d, 0d, 999d);
        if (percent < 20d)
        {
            return BuildCell($"{percent:0}%", null, "ps-text-danger");
        }

        if (percent < 40d)
        {
            return BuildCell($"{percent:0}%", null, "ps-text-warning");
        }

        return BuildCell($"{percent:0}%");
    }

    /// <summary>
    /// The leader is looked up through the ship's assigned leader. If that leader is also the fleet
    /// commander, the cell is titled "Fleet commander" and shown in success colour. The
    /// Crew_Training ability bonus is added to the name text.
    /// </summary>
    internal static object BuildShipCommanderCell(
        NavalOrganizationSnapshot snapshot,
        long shipId,
        EntityId fleetCommanderId)
    {
        var commanderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, shipId);
        if (commanderId == EntityId.Invalid)
        {
            return BuildCell("—", "No ship commander assigned.", "ps-text-muted");
        }

        var isFleetCommander = commanderId == fleetCommanderId;
        var title = isFleetCommander
            ? "Fleet commander"
            : "Ship commander";
        var classes = isFleetCommander
            ? new[] { "ps-text-success" }
            : Array.Empty<string>();

        return BuildCell(
            ResolveLeaderDisplayText(snapshot, commanderId, "Crew_Training"),
            title,
            classes);
    }

    /// <summary>
    /// If the ship is missing from snapshot.Ships, the class name is used as its name. A hull
    /// abbreviation, when there is one, goes first, with the hull number after a dash if it is
    /// positive. For example, "DD", 3 and "Arrow" give "DD-3 Arrow". Carriers get " (carrier)"
    /// added at the end.
    /// </summary>
    internal static string BuildShipDisplayName(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var shipName = snapshot.Ships.TryGetValue(shipId, out var ship)
            ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(ship.ShipName.ToString(), NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId))
            : NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId);
        var hull = NavalOrganizationHierarchyProjection.ResolveHullAbbreviation(snapshot, shipId);
        var hullPrefix = !string.IsNullOrWhiteSpace(hull)
            ? ship.HullNumber > 0 ? $"{hull}-{ship.HullNumber} {shipName}" : hull + " " + shipName
            : shipName;
        if (NavalOrganizationHierarchyProjection.ResolveShipHasCarrierBadge(snapshot, shipId))
        {
            hullPrefix += " (carrier)";
        }

        return hullPrefix;
    }

    internal static Dictionary<string, object?> BuildShipListRow(
        NavalOrganizationSnapshot snapshot,
        long shipId,
        EntityId fleetCommanderId)
    {
        // The keys here are lower case, unlike the cell keys. When ship stats are missing,
        // capacity falls back to 0, which turns the fuel, msp and shields cells into n/a. The
        // ammo, morale, grade and training cells are always n/a.
        var row = new Dictionary<string, object?>
        {
            ["id"] = shipId.ToString(CultureInfo.InvariantCulture),
            ["node_id"] = NavalOrganizationHierarchyProjection.BuildNodeId(NavalOrganizationNodeType.Ship, shipId),
            ["ship_name"] = BuildCell(BuildShipDisplayName(snapshot, shipId), NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId)),
            ["class_name"] = BuildCell(NavalOrganizationHierarchyProjection.ResolveShipClassName(snapshot, shipId)),
            ["status"] = BuildShipStatusCell(snapshot, shipId),
            ["fuel"] = BuildResourcePercentCell(ResolveShipFuel(snapshot, shipId), NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.FuelCapacity ?? 0d, "Fuel state is not available."),
            ["ammo"] = BuildUnavailableCell("Ammo state is not modelled yet."),
            ["msp"] = BuildResourcePercentCell(ResolveShipMaintSupply(snapshot, shipId), NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.MSPStored ?? 0d, "Maintenance supply state is not available."),
            ["shields"] = BuildResourcePercentCell(ResolveShipShield(snapshot, shipId), NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.ShieldStrength ?? 0d, "Shield state is not available."),
            ["deploy"] = BuildDeployCell(snapshot, shipId),
            ["maint"] = BuildMaintenanceCell(snapshot, shipId),
            ["morale"] = BuildUnavailableCell("Morale is not modelled yet."),
            ["grade"] = BuildUnavailableCell("Crew grade is not modelled yet."),
            ["training"] = BuildUnavailableCell("Training state is not modelled yet."),
            ["thermal"] = BuildThermalCell(snapshot, shipId),
            ["commander"] = BuildShipCommanderCell(snapshot, shipId, fleetCommanderId)
        };

        // These two keys start with an underscore, which sets them apart from the column keys;
        // they carry the tooltip body and its severity.
        row["_row_tooltip_content"] = FleetTooltipBuilder.BuildShipTooltip(snapshot, shipId);
        row["_row_tooltip_severity"] = FleetTooltipBuilder.GetShipSeverity(snapshot, shipId);
        // The menu item holds only a label and a command id. It carries no ship id of its own, so
        // the row's id has to identify the ship.
        row["ContextMenuItems"] = new[]
        {
            new Dictionary<string, object?>
            {
                ["Text"] = "Transfer to…",
                ["Command"] = "core.system_view.open_ship_transfer_modal"
            }
        };

        return row;
    }

    /// <summary>
    /// Flags are added in a fixed order: "A" for active sensors, "O" for overdue maintenance, "DMG"
    /// for damage. Their order in the text follows this order.
    /// </summary>
    internal static object BuildShipStatusCell(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var flags = new List<string>();
        if (NavalOrganizationHierarchyProjection.ShipActiveSensorsIsOn(snapshot, shipId))
        {
            flags.Add("A");
        }

        if (snapshot.ShipMaintenance.TryGetValue(shipId, out var maintenance))
        {
            if (maintenance.State == ShipMaintenanceState.Overdue)
            {
                flags.Add("O");
            }

            if (maintenance.DamageCost > 0d)
            {
                flags.Add("DMG");
            }
        }

        // With no flags at all, a muted dash is shown instead of an empty cell.
        if (flags.Count == 0)
        {
            return BuildCell("—", "No currently modelled status flags.", "ps-text-muted");
        }

        // DMG always gives danger. "A" on its own gives secondary, and any other mix gives
        // warning. For example, A and O together give "A O" in warning, titled "Active sensors
        // emitting".
        var classes = flags.Contains("DMG", StringComparer.Ordinal) ? new[] { "ps-text-danger" }
            : flags.Count == 1 && flags[0] == "A" ? new[] { "ps-text-secondary" }
            : new[] { "ps-text-warning" };
        var title = flags.Contains("A", StringComparer.Ordinal) ? "Active sensors emitting" : null;
        return BuildCell(string.Join(' ', flags), title, classes);
    }

    internal static object BuildThermalCell(NavalOrganizationSnapshot snapshot, long shipId)
    {
        // The null-conditional call gives null when stats are missing, and that leads to the n/a
        // cell.
        var thermal = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.ThermalSignature;
        return thermal.HasValue
            ? BuildCell(thermal.Value.ToString("0.#", CultureInfo.InvariantCulture))
            : BuildUnavailableCell("Thermal signature is not available.");
    }

    internal static object BuildUnavailableCell(string title) => BuildCell("n/a", title, "ps-text-muted");

    /// <summary>
    /// The bands are chosen on the absolute value, so negatives scale too: -1,500 gives "-1.5k".
    /// 2,340 gives "2.3k", and 999 stays "999".
    /// </summary>
    internal static string FormatScaledValue(double value)
    {
        var absolute = Math.Abs(value);
        if (absolute >= 1_000_000d)
        {
            return $"{value / 1_000_000d:0.#}m";
        }

        if (absolute >= 1_000d)
        {
            return $"{value / 1_000d:0.#}k";
        }

        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Halves round away from zero before grouping. For example, 1234.5 gives "1,235", and 2.5
    /// gives "3".
    /// </summary>
    internal static string FormatWholeNumber(double value) => Math.Round(value, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture);

    internal static string GameSecondsToDate(IWorld world, double gameTimeSeconds)
    {
        // Game time 0 maps to 1 January of the game's starting year; e.g. 86,400 seconds gives the
        // following day.
        return GameTimeHelper.SecondsToDateTime(world, gameTimeSeconds).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The admin's assigned leader is resolved the same way as a ship's. The Fleet_Initiative bonus
    /// is shown in place of Crew_Training.
    /// </summary>
    internal static string ResolveAdminCommanderText(
        NavalOrganizationSnapshot snapshot,
        long adminId)
    {
        var commanderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, adminId);
        if (commanderId == EntityId.Invalid)
        {
            return "No admin commander assigned";
        }

        return ResolveLeaderDisplayText(snapshot, commanderId, "Fleet_Initiative");
    }

    /// <summary>
    /// Returns null when the ship, its class reference or its class is missing, or when the class
    /// has no planned deployment. These are the cases BuildDeployCell shows as n/a.
    /// </summary>
    internal static double? ResolveDeployPercent(NavalOrganizationSnapshot snapshot, long shipId)
    {
        if (!snapshot.Ships.TryGetValue(shipId, out var ship)
            || !snapshot.ShipClassRefs.TryGetValue(shipId, out var classRef)
            || !snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var shipClass)
            || shipClass.PlannedDeployment <= 0d)
        {
            return null;
        }

        // The clock starts at construction. A recorded overhaul time above zero restarts it from
        // that overhaul.
        var lastDeploymentStart = ship.ConstructedGameTime;
        if (snapshot.ShipTimestamps.TryGetValue(shipId, out var timestamps) && timestamps.LastOverhaulGameTime > 0d)
        {
            lastDeploymentStart = timestamps.LastOverhaulGameTime;
        }

        // PlannedDeployment is counted in 30-day months of game seconds. For example, 6 gives 6 ×
        // 2,592,000 = 15,552,000 seconds.
        var deploymentGameTimeSeconds = shipClass.PlannedDeployment * 30d * 24d * 60d * 60d;
        if (deploymentGameTimeSeconds <= 0d)
        {
            return null;
        }

        // Elapsed time below zero is clamped to 0. For example, 7,776,000 seconds into a 6-month
        // deployment gives 50.
        return Math.Max(0d, snapshot.GameTime.TotalTime - lastDeploymentStart) / deploymentGameTimeSeconds * 100d;
    }

    /// <summary>
    /// Unlike ResolveLeaderDisplayText, this adds every naval commander bonus category above 1
    /// instead of one named ability.
    /// </summary>
    internal static string ResolveFleetCommanderText(NavalOrganizationSnapshot snapshot, long fleetId)
    {
        var commanderId = NavalOrganizationHierarchyProjection.ResolveFleetCommanderId(snapshot, fleetId);
        if (commanderId == EntityId.Invalid)
        {
            return "No Fleet Commander";
        }

        var name = ResolveLeaderName(snapshot, commanderId);
        var title = string.Empty;
        // Without a registry no rank title is looked up. Any exception from the lookup is
        // swallowed and the title stays empty, so a failed lookup only drops the title.
        if (snapshot.Registry is not null)
        {
            try
            {
                title = NamingService.GetRankTitle(snapshot.World, snapshot.Registry, commanderId);
            }
            catch
            {
                title = string.Empty;
            }
        }

        var commanderLabel = string.IsNullOrWhiteSpace(title)
            ? name
            : $"{title} {name}";

        var commanderBonuses = new List<string>();
        foreach (var category in LeaderBonusCatalog.GetCategoriesForLeaderType(global::Torlavan4X.Core.Components.LeaderType.NavalCommander))
        {
            var multiplier = LeaderBonusLookup.GetBonus(snapshot.World, commanderId, category);
            // Multipliers of 1 or less are left out, so neutral or negative bonuses are not
            // listed.
            if (multiplier <= 1f)
            {
                continue;
            }

            // For example, a multiplier of 1.15 gives "15%". Entries are separated from the name
            // and from each other by three spaces.
            var percent = (multiplier - 1f) * 100f;
            var label = LeaderBonusTypeRegistry.GetDisplayName(category);
            commanderBonuses.Add($"{label} {percent:0.#}%");
        }

        return commanderBonuses.Count > 0
            ? commanderLabel + "   " + string.Join("   ", commanderBonuses)
            : commanderLabel;
    }

    /// <summary>
    /// The leader's name as the commanders screen gives it, which makes one for a seeded leader
    /// that has none yet; without a registry only a stored name is read. "Leader {id}" when none.
    /// </summary>
    private static string ResolveLeaderName(NavalOrganizationSnapshot snapshot, EntityId leaderId)
    {
        var name = snapshot.Registry is not null
            ? NamingService.EnsureLeaderDisplayName(snapshot.World!, snapshot.Registry, leaderId)
            : NamingService.ResolveName(snapshot.World!, leaderId);
        return name.Length > 0 ? name : $"Leader {leaderId.Id}";
    }

    internal static string ResolveLeaderDisplayText(
        NavalOrganizationSnapshot snapshot,
        EntityId leaderId,
        string abilityId)
    {
        // The text is built in this order: rank title, then name, then bonus. Both the title
        // lookup and the bonus lookup can be absent without failing.
        var name = ResolveLeaderName(snapshot, leaderId);

        var title = string.Empty;
        if (snapshot.Registry is not null)
        {
            try
            {
                title = NamingService.GetRankTitle(snapshot.World, snapshot.Registry, leaderId);
            }
            catch
            {
                title = string.Empty;
            }
        }

        var bonus = LeaderAbilityService.GetAbilityBonus(snapshot.World, leaderId, abilityId);
        var label = string.IsNullOrWhiteSpace(title)
            ? name
            : $"{title} {name}";

        // The bonus shows only when it is above 1. For example, 1.25 adds " x1.25".
        return bonus > 1f
            ? $"{label} x{bonus:0.##}"
            : label;
    }

    /// <summary>
    /// A ship with no resource record is taken to be full. Its fuel equals capacity, so the percent
    /// cell shows 100%.
    /// </summary>
    internal static double ResolveShipFuel(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var capacity = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.FuelCapacity ?? 0d;
        return snapshot.ShipResources.TryGetValue(shipId, out var resources)
            ? resources.Fuel
            : capacity;
    }

    /// <summary>
    /// Follows the same rule as fuel: with no resource record, stored maintenance supply is assumed
    /// to be at capacity.
    /// </summary>
    internal static double ResolveShipMaintSupply(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var capacity = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.MSPStored ?? 0d;
        return snapshot.ShipResources.TryGetValue(shipId, out var resources)
            ? resources.MaintSupplyPoints
            : capacity;
    }

    /// <summary>
    /// Follows the same rule: with no resource record, shield HP is assumed to be at full strength.
    /// </summary>
    internal static double ResolveShipShield(NavalOrganizationSnapshot snapshot, long shipId)
    {
        var capacity = NavalOrganizationQueries.ResolveShipStats(snapshot, shipId)?.ShieldStrength ?? 0d;
        return snapshot.ShipResources.TryGetValue(shipId, out var resources)
            ? resources.ShieldHP
            : capacity;
    }

    /// <summary>
    /// Root sub-fleets come first, sorted by name without regard to case. Direct ships follow. Both
    /// get the same indent, so they appear as siblings under the fleet.
    /// </summary>
    internal static void AppendFleetOobChildren(
        StringBuilder builder,
        NavalOrganizationSnapshot snapshot,
        EntityId fleetId,
        int indent)
    {
        if (snapshot.RootSubFleetIdsByFleet.TryGetValue(fleetId.Id, out var subFleetIds))
        {
            foreach (var subFleetId in subFleetIds.OrderBy(id => NavalOrganizationHierarchyProjection.ResolveSubFleetName(snapshot, id), StringComparer.OrdinalIgnoreCase))
            {
                AppendSubFleetOob(builder, snapshot, subFleetId, indent);
            }
        }

        if (snapshot.DirectShipIdsByFleet.TryGetValue(fleetId.Id, out var shipIds))
        {
            foreach (var shipId in NavalOrganizationHierarchyProjection.SortShips(
                snapshot,
                shipIds.Where(id => !snapshot.SquadronShipIds.Contains(id.Id)).ToArray()))
            {
                AppendShipOob(builder, snapshot, shipId, indent);
            }
        }
    }

    internal static void AppendIndentedLine(StringBuilder builder, int indent, string text)
    {
        // Each indent level is two spaces. A negative indent is treated as 0.
        builder.Append(' ', Math.Max(0, indent) * 2);
        builder.AppendLine(text);
    }

    internal static List<Dictionary<string, object?>> BuildAdminCommandRows(
        NavalOrganizationSnapshot snapshot,
        EntityId adminId,
        NavalAdminCommand admin)
    {
        // A parent id of 0 marks a root command. A parent missing from snapshot.Admins still gets
        // a "Admin {id}" label, not an error.
        var adminName = NavalOrganizationHierarchyProjection.BuildNameOrFallback(admin.Name.ToString(), $"Admin {adminId.Id}");
        var homeColonyName = snapshot.MetadataNames.TryGetValue(admin.HomeColonyEntityId, out var homeColony)
            ? homeColony
            : "No home colony";
        var parentLabel = admin.ParentAdminEntityId == 0L
            ? "Root command"
            : snapshot.Admins.TryGetValue(admin.ParentAdminEntityId, out var parentAdmin)
                ? NavalOrganizationHierarchyProjection.BuildNameOrFallback(parentAdmin.Name.ToString(), $"Admin {admin.ParentAdminEntityId}")
                : $"Admin {admin.ParentAdminEntityId}";
        var childCount = snapshot.ChildAdminIdsByParent.TryGetValue(adminId.Id, out var childAdminIds)
            ? childAdminIds.Count
            : 0;
        // Civilian fleets are not counted, so the number is naval fleets only.
        var assignedFleets = snapshot.FleetIdsByAdmin.TryGetValue(adminId.Id, out var fleetIds)
            ? fleetIds.Count(fleetId => !NavalOrganizationHierarchyProjection.IsCivilianFleet(snapshot, fleetId))
            : 0;
        var commanderId = NavalOrganizationHierarchyProjection.ResolveAssignedLeaderId(snapshot, adminId.Id);
        var commanderText = ResolveAdminCommanderText(snapshot, adminId.Id);
        // When there is a commander, the multiplier is always shown, even at x1. Without one, both
        // bonus rows read "No commander bonus" in muted style.
        var initiativeText = commanderId == EntityId.Invalid
            ? "No commander bonus"
            : $"x{LeaderAbilityService.GetAbilityBonus(snapshot.World, commanderId, "Fleet_Initiative"):0.##}";
        var trainingText = commanderId == EntityId.Invalid
            ? "No commander bonus"
            : $"x{LeaderAbilityService.GetAbilityBonus(snapshot.World, commanderId, "Crew_Training"):0.##}";
        // The row order here is the display order. Each entry pairs a muted label with its value
        // cell.
        return new List<Dictionary<string, object?>>
        {
            BuildDetailRow("Command", BuildCell(adminName, null)),
            BuildDetailRow("Commander", BuildCell(
                commanderText,
                null,
                commanderId == EntityId.Invalid
                    ? new[] { "ps-text-muted" }
                    : Array.Empty<string>())),
            BuildDetailRow("Type", BuildCell(BuildAdminTypeLabel(admin.AdminTypeId))),
            BuildDetailRow("Priority", BuildCell(admin.CommandPriority.ToString(CultureInfo.InvariantCulture))),
            BuildDetailRow("Home Colony", BuildCell(homeColonyName)),
            BuildDetailRow("Parent", BuildCell(parentLabel, null, admin.ParentAdminEntityId == 0L ? new[] { "ps-text-muted" } : Array.Empty<string>())),
            BuildDetailRow("Child Commands", BuildCell(childCount.ToString(CultureInfo.InvariantCulture))),
            BuildDetailRow("Assigned Fleets", BuildCell(assignedFleets.ToString(CultureInfo.InvariantCulture))),
            BuildDetailRow("Fleet Initiative", BuildCell(initiativeText, null, commanderId == EntityId.Invalid ? new[] { "ps-text-muted" } : Array.Empty<string>())),
            BuildDetailRow("Crew Training", BuildCell(trainingText, null, commanderId == EntityId.Invalid ? new[] { "ps-text-muted" } : Array.Empty<string>())),
            BuildDetailRow("Available Leaders", BuildCell(NavalOrganizationQueries.GetAvailableNavalLeaderIds(snapshot.World, snapshot.RaceId).Count.ToString(CultureInfo.InvariantCulture), "Unassigned naval commanders that match the active race when race metadata is available.")),
            BuildDetailRow("Auto Assign", BuildCell(admin.AutoAssign ? "Yes" : "No")),
            BuildDetailRow("Required Bonus", BuildCell(FormatBonusLabel(admin.RequiredBonusId))),
            BuildDetailRow("Secondary Bonus", BuildCell(FormatBonusLabel(admin.SecondaryBonusId))),
            BuildDetailRow("Tertiary Bonus", BuildCell(FormatBonusLabel(admin.TertiaryBonusId))),
            BuildDetailRow("Minimum Rank", BuildCell(FormatMinimumRankLabel(snapshot, admin.MinimumRankPriority))),
            BuildDetailRow("Status", BuildCell("All admin command settings are live.", null, "ps-text-muted"))
        };
    }

    /// <summary>
    /// One option per colony. Its label is the metadata name, or "Colony {id}" when there is none,
    /// and its value is the colony id in invariant form. Options are sorted by label without regard
    /// to case.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildAdminHomeColonyOptions(NavalOrganizationSnapshot snapshot)
    {
        var options = snapshot.Colonies
            .Select(entry => new SelectOptionDefinition
            {
                Label = snapshot.MetadataNames.TryGetValue(entry.Key, out var colonyName)
                    ? colonyName
                    : $"Colony {entry.Key}",
                Value = entry.Key.ToString(CultureInfo.InvariantCulture)
            })
            .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list is replaced by one disabled placeholder with an empty value, so the select
        // is never empty.
        if (options.Count == 0)
        {
            options.Add(new SelectOptionDefinition
            {
                Label = "No colonies available",
                Value = string.Empty,
                IsDisabled = true
            });
        }

        return options;
    }

    /// <summary>
    /// Ids 0 to 6 have names, and any other id shows as "Type {id}". BuildAdminTypeOptions offers
    /// only these seven ids.
    /// </summary>
    internal static string BuildAdminTypeLabel(int adminTypeId) => adminTypeId switch
    {
        0 => "General",
        1 => "Naval",
        2 => "Survey",
        3 => "Patrol",
        4 => "Logistics",
        5 => "Training",
        6 => "Industrial",
        _ => $"Type {adminTypeId}"
    };

    internal static List<SelectOptionDefinition> BuildAdminTypeOptions()
    {
        // Each Value is the id passed to BuildAdminTypeLabel, written as a string, so parsing a
        // chosen value back gives the same label.
        return new List<SelectOptionDefinition>
        {
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(0),
                Value = "0"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(1),
                Value = "1"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(2),
                Value = "2"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(3),
                Value = "3"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(4),
                Value = "4"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(5),
                Value = "5"
            },
            new SelectOptionDefinition
            {
                Label = BuildAdminTypeLabel(6),
                Value = "6"
            }
        };
    }

    internal static List<SelectOptionDefinition> BuildBonusOptions()
    {
        var builder = new SelectOptionBuilder();
        var categories = LeaderBonusCatalog.GetCategoriesForLeaderType(global::Torlavan4X.Core.Components.LeaderType.NavalCommander);
        foreach (var category in categories)
        {
            // Category 37 is left out of the options even though it is among the naval commander
            // categories.
            if (category == 37)
            {
                continue;
            }

            var label = LeaderBonusTypeRegistry.GetDisplayName(category);
            // A category with no display name is shown as "Bonus {category}". Its value is the
            // category number in invariant form.
            builder.Add(
                string.IsNullOrEmpty(label) ? $"Bonus {category}" : label,
                category.ToString(CultureInfo.InvariantCulture));
        }

        return builder.Build();
    }
}
