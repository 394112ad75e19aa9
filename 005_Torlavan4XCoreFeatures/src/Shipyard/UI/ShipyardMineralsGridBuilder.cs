using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Shipyard.UI;

// Populates the Mineral Usage Summary sub-grid in the shipyard management tab.
// Displays a per-mineral breakdown (Mineral | Units) of what the shipyard's
// activity costs:
//   - A task is already running for the selected shipyard → show that task's cost.
//   - The staged activity matches the one in progress → show its remaining cost.
//   - Otherwise → show the cost of the staged activity.
internal sealed class ShipyardMineralsGridBuilder
{
    public void Populate(WidgetDefinition root, IWorld world, IGameRegistry registry, ref ColonyManagementUiStateComponent state)
    {
        const string ducId = "p4x.duranium";
        const string neutId = "p4x.neutronium";

        var grid = WidgetUtils.FindById(root, "grid_shipyard_minerals") as DataGridDefinition;
        if (grid == null)
            return;
        grid.Rows ??= new List<Dictionary<string, object?>>();
        grid.Rows.Clear();

        // Priority 1: a task is already running for the selected shipyard → show that task's cost.
        if (ShipyardUiController.TryPopulateSelectedTaskMinerals(grid, world, registry, ref state))
            return;

        var shipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, state.SelectedShipyardId);
        if (shipyardEntity == null || !shipyardEntity.Has<ShipyardComponent>())
            return;

        ref var shipyard = ref shipyardEntity.Get<ShipyardComponent>();
        // An unset staged type falls back to the shipyard's current activity, so an active
        // shipyard still shows its remaining cost when nothing is staged.
        var upgradeType = ShipyardUiStateSystem.ClampUpgradeType(state.SelectedUpgradeType);
        if (upgradeType == ShipyardUpgradeType.None)
            upgradeType = shipyard.UpgradeType;
        if (upgradeType == ShipyardUpgradeType.None)
            return;

        // Remaining cost is used only when the staged type matches the running one; then Continual
        // uses its target preview and other types use unspent BP. Otherwise the staged retool
        // class and target capacity are priced.
        double preview = shipyard.UpgradeType == upgradeType && shipyard.UpgradeType != ShipyardUpgradeType.None
            ? upgradeType == ShipyardUpgradeType.Continual
                ? ShipyardUiStateSystem.ComputeUpgradePreviewCost(world, shipyardEntity, upgradeType, shipyard.RetoolClassId, shipyard.CapacityTarget)
                : Math.Max(0.0, shipyard.RequiredBP - shipyard.CompletedBP)
            : ShipyardUiStateSystem.ComputeUpgradePreviewCost(world, shipyardEntity, upgradeType, ShipyardUiStateSystem.NormalizeEntityId(state.SelectedRetoolClassId), state.ContinualTargetCapacity);

        // Zero or negative cost shows an empty grid rather than rows of zero units.
        if (preview <= 0)
            return;

        // Stock lookup needs the colony, so an unassigned shipyard shows no rows.
        if (shipyard.ColonyId == EntityId.Invalid)
            return;

        var registryManager = registry.Get<GameResource>();
        int ducIndex = registryManager.GetIndex(ducId);
        int neutIndex = registryManager.GetIndex(neutId);
        var stockByHandle = ShipyardUiController.BuildStockByHandle(world, shipyard.ColonyId);

        // The cost is split evenly between the two minerals, e.g. 300 BP gives 150 units of each.
        double halfCost = preview / 2.0;
        ShipyardUiController.AddMineralRow(grid, registryManager, ducIndex, halfCost, stockByHandle);
        ShipyardUiController.AddMineralRow(grid, registryManager, neutIndex, halfCost, stockByHandle);
    }
}
