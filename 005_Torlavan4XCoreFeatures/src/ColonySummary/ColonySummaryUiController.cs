/*
 * PopulateSummary looks up the three property grids in the layout by id and clears each one it
 * finds. It then reads the selected colony from the colony management UI state and hands the
 * colony to one builder per grid, and each builder returns a single section. A grid missing from
 * the layout is skipped without affecting the others. Metrics and installations come from
 * components on the colony entity, while minerals come from a scan of every stockpile entity in
 * the world matched back to the colony id. All numbers are turned into display strings here.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.ColonySummary;

/// <summary>
/// Fills the colony window's summary tab for the selected colony: its population and maintenance
/// figures, its installations and stores, and its mineral stockpiles. With no colony selected the
/// three grids are left empty.
/// </summary>
internal static class ColonySummaryUiController
{
    public static void PopulateSummary(WidgetDefinition layout, IFeatureContext featureContext)
    {
        var world = featureContext.World;
        // The as-cast gives null when the id is absent or names another widget kind, and every
        // later use of a grid is null-guarded, so such a grid is simply left alone.
        var metricsGrid = WidgetUtils.FindById(layout, "summary_metrics_grid") as PropertyGridDefinition;
        var industryGrid = WidgetUtils.FindById(layout, "summary_industry_grid") as PropertyGridDefinition;
        var mineralsGrid = WidgetUtils.FindById(layout, "summary_minerals_grid") as PropertyGridDefinition;

        // The grids are rebuilt on every call, so nothing of an earlier colony remains.
        if (metricsGrid is not null) metricsGrid.Sections = new List<PropertySection>();
        if (industryGrid is not null) industryGrid.Sections = new List<PropertySection>();
        if (mineralsGrid is not null) mineralsGrid.Sections = new List<PropertySection>();

        // Returning here, after the clearing above, is what leaves the grids empty when there is
        // no UI state or no valid selection.
        if (!ColonyManagementUiStateAccessor.TryGetState(world, out var state) || state.SelectedColonyId == EntityId.Invalid)
            return;

        // The stored id is rebuilt with a second argument of 0 before lookup; a colony entity that
        // no longer exists also leaves the grids empty.
        var colonyId = new EntityId(state.SelectedColonyId.Id, 0);
        var colony = world.GetEntity(colonyId);
        if (colony is null)
            return;

        metricsGrid?.Sections.Add(BuildMetricsSection(world, colony, colonyId));
        industryGrid?.Sections.Add(BuildIndustrySection(colony));
        mineralsGrid?.Sections.Add(BuildMineralsSection(world, featureContext.Registry, colonyId));
    }

    private static PropertySection BuildMetricsSection(IWorld world, IEntityRef colony, EntityId colonyId)
    {
        var section = new PropertySection { Title = "Colony" };
        double population = colony.Has<PopulationComponent>() ? PopulationStatus.GetTotalPopulation(colony.Get<PopulationComponent>()) : 0;
        // Population is shown in millions to two decimals: 2,500,000 people becomes 2.5 passed
        // with 2 decimals, then an m suffix; a colony without PopulationComponent shows 0.
        section.Fields.Add(Field("Population", FormatHelper.FormatDecimal(population / 1_000_000.0, 2) + "m"));
        section.Fields.Add(Field("Homeworld", colony.Has<HomeworldTag>() ? "Yes" : "No"));
        // Both the component and its IsCapital flag are needed, so a colony without
        // ColonyComponent reads No.
        section.Fields.Add(Field("Capital", colony.Has<ColonyComponent>() && colony.Get<ColonyComponent>().IsCapital ? "Yes" : "No"));
        // Each maintenance row is its own query over the world for this colony id, formatted as
        // tonnage.
        section.Fields.Add(Field("Maintenance Capacity", FormatHelper.FormatTons(MaintenanceSummaryQueries.GetMaintenanceFacilitiesCapacity(world, colonyId))));
        section.Fields.Add(Field("Capacity incl. Orbital", FormatHelper.FormatTons(MaintenanceSummaryQueries.GetMaintenanceCapacityIncludingOrbital(world, colonyId))));
        section.Fields.Add(Field("Shipping Maintained", FormatHelper.FormatTons(MaintenanceSummaryQueries.GetShippingTonnageMaintained(world, colonyId))));
        section.Fields.Add(Field("Maintained incl. Shipyard Tasks", FormatHelper.FormatTons(MaintenanceSummaryQueries.GetMaintainedPlusSYTaskTonnage(world, colonyId))));
        section.Fields.Add(Field("Repair Yard Capacity", FormatHelper.FormatTons(MaintenanceSummaryQueries.GetRepairYardCapacity(world, colonyId))));
        return section;
    }

    private static PropertySection BuildIndustrySection(IEntityRef colony)
    {
        var section = new PropertySection { Title = "Installations" };
        if (colony.Has<ColonyIndustryCapacityComponent>())
        {
            var capacity = colony.Get<ColonyIndustryCapacityComponent>();
            // Only installations the colony has are listed, in installation type order.
            foreach (var type in System.Enum.GetValues<InstallationType>())
            {
                if (type == InstallationType.None)
                    continue;
                int count = IndustryInstallationCounter.GetInstallationCount(in capacity, type);
                if (count > 0)
                    section.Fields.Add(Field(InstallationCargoPointRegistry.GetDisplayName(type), FormatHelper.FormatInteger(count)));
            }
        }

        // These two rows are added even without the industry component, reading 0 when their
        // component is missing.
        double fuel = colony.Has<ColonyFuelReserves>() ? colony.Get<ColonyFuelReserves>().FuelAmount : 0;
        double msp = colony.Has<ColonyMSPStockpile>() ? colony.Get<ColonyMSPStockpile>().MSPAmount : 0;
        section.Fields.Add(Field("Fuel", FormatHelper.FormatInteger(fuel) + " litres"));
        section.Fields.Add(Field("Maintenance Supplies", FormatHelper.FormatInteger(msp)));
        return section;
    }

    private static PropertySection BuildMineralsSection(IWorld world, IGameRegistry registry, EntityId colonyId)
    {
        var section = new PropertySection { Title = "Minerals" };
        var resources = registry.Get<GameResource>();
        // A resource whose index is negative gets no entry, so any stockpile holding that handle
        // falls back to the placeholder label below.
        var nameByHandle = new Dictionary<int, string>();
        foreach (var resource in resources.GetAll())
        {
            var handle = resources.GetIndex(resource.Id);
            if (handle >= 0)
                nameByHandle[handle] = resource.Name;
        }

        var rows = new List<(string Name, double Amount)>();
        // Every stockpile entity in the world is visited, so the cost grows with all stockpiles,
        // not only this colony's.
        world.ForEach((EntityId _, ref ColonyStockpileComponent stockpile) =>
        {
            // Only the Id part is compared, which matches the rebuilt colony id.
            if (stockpile.ColonyId.Id != colonyId.Id)
                return;
            // For example, handle 7 with no registry name is shown as "Resource 7".
            var name = nameByHandle.TryGetValue(stockpile.ResourceHandle, out var resourceName)
                ? resourceName
                : $"Resource {stockpile.ResourceHandle}";
            rows.Add((name, stockpile.Amount));
        });

        // The case-insensitive sort makes the order independent of entity iteration, for example
        // "duranium" before "Neutronium"; rows with equal names all stay.
        foreach (var (name, amount) in rows.OrderBy(row => row.Name, System.StringComparer.OrdinalIgnoreCase))
            section.Fields.Add(Field(name, FormatHelper.FormatInteger(amount)));

        return section;
    }

    private static PropertyField Field(string label, string value) => new() { Label = label, Value = value };
}
