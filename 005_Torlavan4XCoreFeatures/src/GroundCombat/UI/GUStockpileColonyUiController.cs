/*
 * Fills the stockpile tab of the colony management screen for the colony chosen in the shared
 * ColonyManagementUiStateComponent, which EnsureState supplies. It builds a tree of the ground
 * formations at that colony that belong to the colony's owning race, with one child per formation
 * element. It also fills two grids from the colony's ordnance and component stockpiles. It then
 * reapplies the stored grid selections and enables the action buttons from those selections and
 * the row counts. Widgets are found by id on the passed root, and any that is missing or of
 * another type is skipped.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static class GUStockpileColonyUiController
{
    internal static void PopulateStockpileTab(WidgetDefinition root, IWorld world, string connectionId)
    {
        ref ColonyManagementUiStateComponent uiState = ref ColonyManagementUiStateAccessor.EnsureState(world);
        EntityId colonyId = uiState.SelectedColonyId;

        // With no colony selected, every list is emptied and every button disabled, so no rows
        // from an earlier colony stay on screen.
        if (colonyId == EntityId.Invalid)
        {
            SetTreeNodes(root, "gu_stockpile_formations", []);
            SetRows(root, "gu_stockpile_ordnance", []);
            SetRows(root, "gu_stockpile_components", []);
            SetButtonEnabled(root, "gu_stockpile_btn_scrap_ordnance", false);
            SetButtonEnabled(root, "gu_stockpile_btn_transfer_missile", false);
            SetButtonEnabled(root, "gu_stockpile_btn_transfer_component", false);
            SetButtonEnabled(root, "gu_stockpile_btn_scrap_component", false);
            SetButtonEnabled(root, "gu_stockpile_btn_disassemble_all", false);
            SetButtonEnabled(root, "gu_stockpile_btn_disassemble", false);
            return;
        }

        IEntityRef colonyEntity = world.GetEntity(colonyId);
        // A selected id whose entity is gone or is not a colony returns before any widget is
        // touched.
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
            return;

        EntityId raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;

        // Formation tree
        List<TreeNodeDefinition> formationNodes = [];
        // Formations match on the colony's numeric Id only, ignoring its generation, and on the
        // owning race, so formations of another race at the same population are left out.
        world.ForEach<GroundFormation>((EntityId entityId, ref GroundFormation formation) =>
        {
            if (formation.PopulationId != (int)colonyId.Id || formation.RaceEntityId != raceId)
                return;

            // A formation without metadata gets an empty node text.
            string name = string.Empty;
            IEntityRef? formationEntity = world.GetEntity(entityId);
            if (formationEntity is not null && formationEntity.Has<MetadataComponent>())
                name = formationEntity.Get<MetadataComponent>().Name.ToString();

            TreeNodeDefinition formationNode = new()
            {
                Id = EntityRowKey(entityId),
                Text = name,
                IsExpanded = false,
                DataId = entityId.Id.ToString()
            };

            // Scans every formation element once per matching formation and keeps those that point
            // at this formation. Each child reads like "12x Infantry", with "Unknown" when the
            // unit class has no metadata.
            world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != entityId)
                    return;

                string unitClassName = "Unknown";
                IEntityRef? unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
                if (unitClassEntity is not null && unitClassEntity.Has<MetadataComponent>())
                    unitClassName = unitClassEntity.Get<MetadataComponent>().Name.ToString();

                formationNode.Children.Add(new TreeNodeDefinition
                {
                    Id = $"element_{entityId.Id}_{element.UnitClassDefEntityId.Id}",
                    Text = $"{element.UnitCount}x {unitClassName}",
                    DataId = element.UnitClassDefEntityId.Id.ToString()
                });
            });

            formationNodes.Add(formationNode);
        });

        // Ordnance rows
        List<Dictionary<string, object>> ordnanceRows = [];
        if (colonyEntity.Has<ColonyOrdnanceStockpile>())
        {
            ColonyOrdnanceStockpile stockpile = colonyEntity.Get<ColonyOrdnanceStockpile>();
            for (int i = 0; i < stockpile.Count; i++)
            {
                // Entries that cannot be read, or that hold zero or a negative quantity, produce
                // no row.
                if (!stockpile.TryGetEntry(i, out int designHandle, out int quantity) || quantity <= 0)
                    continue;

                // Row keys use the design handle with the generation fixed at 0, so handle 42
                // gives "entity_42_0", the same form as the key built for the stored selection
                // below.
                ordnanceRows.Add(new Dictionary<string, object>
                {
                    ["id"] = $"entity_{designHandle}_0",
                    ["dataId"] = (designHandle, 0),
                    ["name"] = ResolveDesignName(world, designHandle),
                    ["quantity"] = quantity.ToString()
                });
            }
        }

        // Component rows
        List<Dictionary<string, object>> componentRows = [];
        if (colonyEntity.Has<ColonyComponentStockpile>())
        {
            ColonyComponentStockpile stockpile = colonyEntity.Get<ColonyComponentStockpile>();
            for (int i = 0; i < stockpile.Count; i++)
            {
                if (!stockpile.TryGetEntry(i, out int designHandle, out double quantity) || quantity <= 0.0)
                    continue;

                // Component quantities are fractional and are rounded to one decimal for display,
                // so 3.46 shows as "3.5". Keys follow the ordnance format.
                componentRows.Add(new Dictionary<string, object>
                {
                    ["id"] = $"entity_{designHandle}_0",
                    ["dataId"] = (designHandle, 0),
                    ["name"] = ResolveDesignName(world, designHandle),
                    ["quantity"] = Math.Round(quantity, 1).ToString()
                });
            }
        }

        SetTreeNodes(root, "gu_stockpile_formations", formationNodes);
        SetRows(root, "gu_stockpile_ordnance", ordnanceRows);
        SetRows(root, "gu_stockpile_components", componentRows);

        // Selection keys are rebuilt from the stored ids' Id with generation 0, so they highlight
        // only a row whose design handle equals that Id.
        if (uiState.SelectedStockpileOrdnanceId != EntityId.Invalid)
            SetSelectedKey(root, "gu_stockpile_ordnance", $"entity_{uiState.SelectedStockpileOrdnanceId.Id}_0");
        if (uiState.SelectedStockpileComponentId != EntityId.Invalid)
            SetSelectedKey(root, "gu_stockpile_components", $"entity_{uiState.SelectedStockpileComponentId.Id}_0");

        // Button enabling tests for an Id above zero rather than comparing with Invalid.
        bool hasOrdnanceSelection = uiState.SelectedStockpileOrdnanceId is { Id: > 0 };
        bool hasComponentSelection = uiState.SelectedStockpileComponentId is { Id: > 0 };

        SetButtonEnabled(root, "gu_stockpile_btn_scrap_ordnance", hasOrdnanceSelection);
        SetButtonEnabled(root, "gu_stockpile_btn_transfer_missile", hasOrdnanceSelection);
        SetButtonEnabled(root, "gu_stockpile_btn_transfer_component", hasComponentSelection);
        SetButtonEnabled(root, "gu_stockpile_btn_scrap_component", hasComponentSelection);
        // Disassemble-all needs at least one row in either grid, while single disassemble needs a
        // selection in either grid.
        SetButtonEnabled(root, "gu_stockpile_btn_disassemble_all", ordnanceRows.Count > 0 || componentRows.Count > 0);
        SetButtonEnabled(root, "gu_stockpile_btn_disassemble", hasOrdnanceSelection || hasComponentSelection);
    }

    /// <summary>
    /// Handles of zero or less give "Unknown". A handle with no entity, looked up with generation
    /// 0, or with a blank trimmed metadata name gives "Design " plus the handle, such as "Design
    /// 42". Otherwise the trimmed name is returned.
    /// </summary>
    private static string ResolveDesignName(IWorld world, int designHandle)
    {
        if (designHandle <= 0)
            return "Unknown";

        IEntityRef? designEntity = world.GetEntity(new EntityId(designHandle, 0));
        if (designEntity is null)
            return $"Design {designHandle}";

        if (designEntity.Has<MetadataComponent>())
        {
            string name = designEntity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return $"Design {designHandle}";
    }

    /// <summary>
    /// Replaces the tree's node list when the id resolves to a tree; otherwise nothing changes.
    /// </summary>
    private static void SetTreeNodes(WidgetDefinition root, string id, List<TreeNodeDefinition> nodes)
    {
        if (WidgetUtils.FindById(root, id) is TreeDefinition tree)
            tree.Nodes = nodes;
    }

    /// <summary>
    /// Copies the rows into a new list, so the grid does not share the caller's list.
    /// </summary>
    private static void SetRows(WidgetDefinition root, string id, IReadOnlyList<Dictionary<string, object>> rows)
    {
        if (WidgetUtils.FindById(root, id) is DataGridDefinition grid)
            grid.Rows = [.. rows];
    }

    private static void SetSelectedKey(WidgetDefinition root, string id, string key)
    {
        if (WidgetUtils.FindById(root, id) is DataGridDefinition grid)
            grid.SelectedKey = key;
    }

    private static void SetButtonEnabled(WidgetDefinition root, string id, bool enabled)
    {
        if (WidgetUtils.FindById(root, id) is ButtonDefinition button)
            button.IsEnabled = enabled;
    }

    /// <summary>
    /// Id 7 with generation 2 gives "entity_7_2", and Invalid gives "entity_0_0". Formation nodes
    /// carry the generation, while stockpile rows fix it at 0.
    /// </summary>
    private static string EntityRowKey(EntityId entityId) =>
        entityId != EntityId.Invalid
            ? $"entity_{entityId.Id}_{entityId.Generation}"
            : "entity_0_0";
}
