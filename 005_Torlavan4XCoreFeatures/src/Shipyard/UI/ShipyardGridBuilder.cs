/*
 * Rebuilds the shipyard grid rows for the selected colony on each call. Rows are cleared first.
 * One pass over tasks builds a per-shipyard task count, and a second pass collects the colony's
 * shipyards, which are sorted before any rows are written. Each row derives free slipways, a
 * progress value, styled type and activity cells, the tooled class, and a context menu whose
 * commands carry the shipyard's Id and Generation.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Shipyard.UI;

// Populates the Shipyards DataGrid in the shipyard management tab.
// Lists all shipyards for the selected colony with their type, capacity,
// and current activity (free / upgrading / retooling).
internal sealed class ShipyardGridBuilder
{
    public void Populate(WidgetDefinition root, IWorld world, ref ColonyManagementUiStateComponent state)
    {
        var grid = WidgetUtils.FindById(root, "datagrid_shipyards") as DataGridDefinition;
        if (grid == null)
            return;
        // Rows are cleared before the colony check, so with no colony selected the grid ends up
        // empty instead of showing a stale list.
        grid.Rows ??= new List<Dictionary<string, object?>>();
        grid.Rows.Clear();

        if (state.SelectedColonyId == EntityId.Invalid)
            return;

        // Single query: index active queue counts by shipyard id to avoid a per-shipyard world scan.
        var selectedColonyId = ShipyardUiController.NormalizeEntityId(state.SelectedColonyId);
        // Keyed by the shipyard's Id alone; the generation is not part of the key.
        var activeTasksByShipyardId = new Dictionary<long, int>();
        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            if (ShipyardUiController.NormalizeEntityId(task.ColonyId) != selectedColonyId)
                return;
            // A missing key reads as 0 through TryGetValue, so the first task for a shipyard
            // stores 1 and each later one adds 1.
            activeTasksByShipyardId.TryGetValue(task.ShipyardId.Id, out int count);
            activeTasksByShipyardId[task.ShipyardId.Id] = count + 1;
        });

        var shipyards = new List<(EntityId id, ShipyardComponent shipyard)>();
        world.ForEach<ShipyardComponent>((id, ref shipyard) =>
        {
            // Only shipyards whose normalized colony id equals the normalized selection are
            // listed.
            if (ShipyardUiController.NormalizeEntityId(shipyard.ColonyId) != selectedColonyId)
                return;
            shipyards.Add((id, shipyard));
        });

        // Rows are ordered by type ascending in enum order, then capacity descending, then
        // slipways descending. For example, two Naval yards of capacity 5000 and 8000 list the
        // 8000 one first, and at equal capacity a yard with 4 slipways comes before one with 2.
        shipyards.Sort((left, right) =>
        {
            int typeComparison = left.shipyard.Type.CompareTo(right.shipyard.Type);
            if (typeComparison != 0)
                return typeComparison;

            int capacityComparison = right.shipyard.Capacity.CompareTo(left.shipyard.Capacity);
            if (capacityComparison != 0)
                return capacityComparison;

            return right.shipyard.Slipways.CompareTo(left.shipyard.Slipways);
        });

        for (int i = 0; i < shipyards.Count; i++)
        {
            var (shipyardId, shipyard) = shipyards[i];
            var shipyardEntity = world.GetEntity(shipyardId);
            // Shipyards whose entity no longer resolves are skipped and get no row.
            if (shipyardEntity == null) continue;
            activeTasksByShipyardId.TryGetValue(shipyardId.Id, out int taskCount);
            // Subtracts the indexed task count, which is 0 when the shipyard had no tasks, and
            // floors the result at zero.
            int availableSlipways = Math.Max(0, shipyard.Slipways - taskCount);
            bool upgradeActive = shipyard.UpgradeType != ShipyardUpgradeType.None;
            var shipyardEcsId = new { Id = shipyardId.Id, Generation = shipyardId.Generation };
            double progressPct = 0.0;
            // Non-Continual activities with a positive requirement get completed over required
            // build points, clamped to 0–100. A Continual activity still below its capacity target
            // gets -1 instead of a percentage. Everything else, including idle shipyards, stays at
            // 0.
            if (upgradeActive && shipyard.UpgradeType != ShipyardUpgradeType.Continual && shipyard.RequiredBP > 0)
                progressPct = Math.Clamp(shipyard.CompletedBP / shipyard.RequiredBP, 0.0, 1.0) * 100;
            else if (upgradeActive && shipyard.UpgradeType == ShipyardUpgradeType.Continual && shipyard.CapacityTarget > shipyard.Capacity)
                progressPct = -1;
            var typeLabel = ShipyardUiController.GetShipyardTypeLabel(shipyard.Type);
            // Type colours map per known type; any other type gets no extra classes.
            var typeVariant = shipyard.Type switch
            {
                ShipyardType.Naval => new[] { "ps-text-accent" },
                ShipyardType.Commercial => new[] { "ps-text-success" },
                ShipyardType.Repair => new[] { "ps-text-warning" },
                _ => Array.Empty<string>()
            };

            string activityText = ShipyardUiController.DescribeActivity(world, shipyard);
            // Shipyards with an active upgrade use the accent color.
            var activityClasses = upgradeActive ? new[] { "ps-text-accent" } : Array.Empty<string>();

            // Selection matches on Id only. Cancel and Pause are disabled while idle, and the
            // pause item reads Resume only when an active activity is paused. Rename nests the id
            // under ShipyardId, while the other commands take the id object directly. When no
            // class is tooled, the assigned-class cell falls back to "none" with the muted and
            // italic flags set.
            grid.Rows.Add(new Dictionary<string, object?>
            {
                ["id"] = shipyardEcsId,
                ["name"] = ShipyardUiController.ResolveEntityName(shipyardEntity),
                // A styled cell object: the grid renders it as a styled label.
                ["type"] = new Dictionary<string, object?>
                {
                    ["Text"] = typeLabel,
                    ["Classes"] = typeVariant
                },
                ["capacity"] = ShipyardUiController.FormatWhole(shipyard.Capacity),
                ["slipways"] = $"{availableSlipways}/{shipyard.Slipways}",
                // LED strip over the shipyard's slipways.
                ["utilUsed"] = availableSlipways,
                ["utilTotal"] = shipyard.Slipways,
                // Tooled-class assignment. Unset reads "none" in a muted italic.
                ["assigned_class"] = shipyard.TooledClassId == EntityId.Invalid
                    ? "none"
                    : ShipyardUiController.ResolveClassDisplayName(world, shipyard.TooledClassId),
                ["assigned_class_muted"] = shipyard.TooledClassId == EntityId.Invalid,
                ["assigned_class_italic"] = shipyard.TooledClassId == EntityId.Invalid,
                ["activity"] = new Dictionary<string, object?>
                {
                    ["Text"] = activityText,
                    ["Classes"] = activityClasses
                },
                // "progressValue" holds the numeric progress for the embedded progress bar.
                ["progress"] = upgradeActive ? ShipyardUiController.FormatUpgradeProgress(shipyard) : "-",
                ["progressValue"] = progressPct,
                ["task_count"] = taskCount.ToString(CultureInfo.InvariantCulture),
                ["IsSelected"] = state.SelectedShipyardId != EntityId.Invalid && state.SelectedShipyardId.Id == shipyardId.Id,
                ["ContextMenuItems"] = new List<MenuItemDefinition>
                {
                    new MenuItemDefinition { Text = "Cancel Activity", Command = "core.shipyard.cancel_activity", CommandPayload = shipyardEcsId, IsDisabled = !upgradeActive, Style = "Warning" },
                    new MenuItemDefinition { Text = upgradeActive && shipyard.Paused ? "Resume Activity" : "Pause Activity", Command = "core.shipyard.pause", CommandPayload = shipyardEcsId, IsDisabled = !upgradeActive },
                    MenuItemDefinition.Separator(),
                    new MenuItemDefinition { Text = "Rename...", Command = "client.shipyard.open_rename_shipyard", CommandPayload = new { ShipyardId = shipyardEcsId } },
                    new MenuItemDefinition { Text = "Auto Rename", Command = "core.shipyard.confirm_auto_rename", CommandPayload = shipyardEcsId },
                    MenuItemDefinition.Separator(),
                    new MenuItemDefinition { Text = "Delete Shipyard", Command = "core.shipyard.delete", CommandPayload = shipyardEcsId, Style = "Danger" }
                }
            });
        }
    }
}
