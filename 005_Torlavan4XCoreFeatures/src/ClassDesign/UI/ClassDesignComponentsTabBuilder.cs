/*
 * Fills the components tab of a ship class design screen: a grid with one row per component
 * design, an optional summary grid grouped by class summary type, a resources grid with footer
 * rows, and fuel and maintenance labels. Populate clears the grids first and then stops early if
 * no class is selected or the class yields no data. Otherwise ComputeComponentData collects the
 * components, quantity-weighted totals, groups, class stats and build cost once into a
 * ComponentData value, which every row builder then reads. Each component's stats are parsed from
 * its stats JSON by key, and a missing key counts as zero.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

internal sealed class ClassDesignComponentsTabBuilder
{
    /// <summary>
    /// Single shared instance; the class has no instance fields, so every caller uses the same
    /// stateless builder.
    /// </summary>
    internal static readonly ClassDesignComponentsTabBuilder Instance = new();

    /// <summary>
    /// Sets the order of the summary rows. A summary type id that is not in this array never gets a
    /// summary row, even if components were grouped under it.
    /// </summary>
    private static readonly int[] OrderedCstIds = [7, 9, 2, 4, 8, 1, 3, 6, 0];

    /// <summary>
    /// Component types counted toward electronic HTK and given an edac_pct value. The set uses the
    /// default case-sensitive comparer, whereas the armour test below ignores case.
    /// </summary>
    private static readonly HashSet<string> ElectronicComponentTypes = new()
    {
        "active_sensor",
        "passive_elint",
        "passive_em",
        "passive_thermal",
        "direct_fire_control",
        "missile_fire_control",
        "electronic_warfare",
        "survey_geological",
        "survey_gravitational"
    };

    /// <summary>
    /// Pairs each key of MineralToDictionary with its displayed label, and also fixes the row order
    /// of the resources grid.
    /// </summary>
    private static readonly (string ComponentType, string ColumnName)[] MineralColumns =
        [
            ("mat_duranium", "Duranium"),
            ("mat_neutronium", "Neutronium"),
            ("mat_corbomite", "Corbomite"),
            ("mat_tritanium", "Tritanium"),
            ("mat_boronide", "Boronide"),
            ("mat_mercassium", "Mercassium"),
            ("mat_vendarite", "Vendarite"),
            ("mat_sorium", "Sorium"),
            ("mat_uridium", "Uridium"),
            ("mat_corundium", "Corundium"),
            ("mat_gallicite", "Gallicite")
        ];

    /// <summary>
    /// Expects the grids and labels to be found by id in layout. Each missing widget is skipped,
    /// except the main components grid, whose absence ends the method.
    /// </summary>
    public void Populate(
        WidgetDefinition layout,
        IFeatureContext context,
        ClassDesignSessionState state,
        EntityId selectedClassId)
    {
        // Set before any early return, so the checkbox always reflects the toggle and is enabled
        // only while a class is selected.
        ClassDesignUiSupport.SetCheckbox(layout, "components_show_summary", state.ShowComponentSummary, selectedClassId != EntityId.Invalid);

        DataGridDefinition? summaryGrid = null;
        // Without this grid nothing further is filled: the summary grid, resources grid and labels
        // all keep their previous contents.
        var componentsGrid = WidgetUtils.FindById(layout, "class_design_components_grid") as DataGridDefinition;
        if (componentsGrid == null)
        {
            return;
        }

        // Rows are emptied up front so that a previous class's rows do not remain when one of the
        // early returns below is taken.
        componentsGrid.Rows ??= [];
        componentsGrid.Rows.Clear();

        if (WidgetUtils.FindById(layout, "class_design_components_summary_grid") is DataGridDefinition sumGrid)
        {
            summaryGrid = sumGrid;
            sumGrid.Rows ??= [];
            sumGrid.Rows.Clear();
            // Visibility follows the toggle even when no class is selected.
            sumGrid.IsVisible = state.ShowComponentSummary;
        }

        if (selectedClassId == EntityId.Invalid)
        {
            return;
        }

        // Null when the entity is missing, is not a ShipClass, or has no components. In that case
        // the grids stay empty and the labels keep their old text.
        var data = ComputeComponentData(context, selectedClassId);
        if (data == null)
        {
            return;
        }

        // Replaces the list outright. The Clear above therefore matters only for the early-return
        // paths.
        componentsGrid.Rows = BuildComponentRows(context, data.Value);

        if (state.ShowComponentSummary && summaryGrid != null)
        {
            // With the toggle off, the summary grid stays in the cleared state from above.
            summaryGrid.Rows = BuildSummaryRows(data.Value);
        }

        if (WidgetUtils.FindById(layout, "class_design_components_resources_grid") is DataGridDefinition resourcesGrid)
        {
            resourcesGrid.Rows ??= [];
            resourcesGrid.Rows.Clear();
            // Footer rows are replaced only here, so they are not reset on the early-return paths
            // above.
            var (resourceRows, resourcesFooter) = BuildResourceRows(data.Value);
            resourcesGrid.Rows = resourceRows;
            resourcesGrid.FooterRows = resourcesFooter;
        }

        // Update resources and stats below resources grid
        if (WidgetUtils.FindById(layout, "components_fuel_label") is LabelDefinition fuelLabel)
        {
            // FormatValue drops decimals at 1000 and above; for example, 12345.6 shows as "12346".
            fuelLabel.Text = "Fuel (including ordnance): " + FormatValue(data.Value.Stats.FuelCapacity);
        }
        if (WidgetUtils.FindById(layout, "components_msp_label") is LabelDefinition mspLabel)
        {
            mspLabel.Text = "Maintenance Supply Points: " + FormatValue(data.Value.Stats.MSPStored);
        }
    }

    /// <summary>
    /// Gathers everything the tab needs in one pass, so the row builders do not each have to query
    /// the world.
    /// </summary>
    private static ComponentData? ComputeComponentData(IFeatureContext context, EntityId selectedClassId)
    {
        var world = context.World;
        var classEntity = world.GetEntity(selectedClassId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            return null;
        }

        // Each entry is a (design id, design, quantity) tuple. Their order becomes the order of
        // the rows in the components grid.
        var components = ClassComponentRegistry.GetClassComponentDesigns(world, selectedClassId);
        if (components.Count == 0)
        {
            return null;
        }

        // Compute totals (including parsing stats)
        double totalSize = 0, totalCost = 0, totalCrew = 0, totalHTK = 0, totalNonArmourHTK = 0, totalElectronicHTK = 0;
        // Every stat is multiplied by quantity. For example, a design with size_hs 2 and quantity
        // 3 adds 6 to totalSize.
        foreach (var (_, design, qty) in components)
        {
            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            double size = GetStat(stats, "size_hs") * qty;
            double cost = GetStat(stats, "cost") * qty;
            double crew = GetStat(stats, "crew") * qty;
            double htk = GetStat(stats, "htk") * qty;
            totalSize += size;
            totalCost += cost;
            totalCrew += crew;
            totalHTK += htk;
            string compType = design.ComponentType.ToString();
            // Armour is excluded from the non-armour HTK total regardless of case, so "Armour" is
            // excluded as well.
            if (!string.Equals(compType, "armour", StringComparison.OrdinalIgnoreCase))
            {
                totalNonArmourHTK += htk;
            }
            // Electronic HTK is a subset of the non-armour HTK total, provided no electronic type
            // equals "armour".
            if (ElectronicComponentTypes.Contains(compType))
            {
                totalElectronicHTK += htk;
            }
        }

        // Group by CST for summary
        var grouped = components
            .GroupBy(c => ComponentTypeRegistry.GetClassSummaryTypeId(c.Item2.ComponentType.ToString()))
            .ToDictionary(g => g.Key, g => g.ToList());

        var shipClass = classEntity.Get<ShipClass>();
        var calculationInput = ClassDesignUiSupport.BuildCalculationInput(context, selectedClassId, shipClass);
        // A stored ShipClassStats or ClassBuildCost component takes precedence over calculation.
        // The calculation input is built even when both are stored.
        var stats_ = classEntity.Has<ShipClassStats>() ? classEntity.Get<ShipClassStats>() : ShipClassCalculator.Calculate(calculationInput);
        var buildCost = classEntity.Has<ClassBuildCost>() ? classEntity.Get<ClassBuildCost>() : ShipClassCalculator.CalculateBuildCost(calculationInput);

        return new ComponentData(selectedClassId, components, totalSize, totalCost, totalCrew, totalHTK, totalNonArmourHTK, totalElectronicHTK, grouped, stats_, buildCost);
    }

    /// <summary>
    /// One row per component tuple. The class totals are passed along so that each row can compute
    /// its percentage columns.
    /// </summary>
    private static List<Dictionary<string, object>> BuildComponentRows(IFeatureContext context, ComponentData data)
    {
        var rows = new List<Dictionary<string, object>>();
        foreach (var (designId, design, qty) in data.Components)
        {
            rows.Add(BuildComponentRow(context, designId, design, qty, data.TotalSize, data.TotalCost, data.TotalCrew, data.TotalHTK, data.TotalNonArmourHTK, data.TotalElectronicHTK));
        }
        return rows;
    }

    private static (List<Dictionary<string, object>> Rows, List<Dictionary<string, object>> Footer) BuildResourceRows(ComponentData data)
    {
        var rows = new List<Dictionary<string, object>>();
        var footerRows = new List<Dictionary<string, object>>();

        var stats = data.Stats;
        double fuelAmount = stats.FuelCapacity;
        double mspAmount = stats.MSPStored;
        var costDict = MineralToDictionary(data.BuildCost);

        double commonMaterialsTotal = 0;
        // Fuel is converted to sorium at 200 fuel per unit. For example, 50000 fuel gives 250 in
        // the Sorium row's fuel column.
        double sorpMines = fuelAmount > 0 ? fuelAmount / 200.0 : 0.0;

        foreach (var (componentType, columnName) in MineralColumns)
        {
            double classVal = costDict.GetValueOrDefault(componentType, 0.0);
            double ordVal = 0.0;
            double mspVal = 0.0;
            // Only the Sorium row takes a fuel share. The ordnance and MSP values of every mineral
            // row are zero here.
            double fuelVal = componentType == "mat_sorium" ? sorpMines : 0.0;
            double totalVal = classVal + ordVal + mspVal + fuelVal;

            // Minerals with zero cost and no fuel share get no row. Unlike the footer, the grid
            // lists only the minerals that are actually used.
            if (classVal != 0 || ordVal != 0 || mspVal != 0 || fuelVal != 0)
            {
                rows.Add(ResourceRow(columnName, "", classVal, ordVal, mspVal, fuelVal, totalVal, isMineral: true));
            }
        }

        // Sums all eleven build-cost values, including zeros, and adds the sorium needed for fuel
        // to give the total column.
        double mineralColumnTotal = costDict.Values.Sum();
        double totalForAmount = mineralColumnTotal + sorpMines;
        footerRows.Add(ResourceRow("Total", "", mineralColumnTotal, 0.0, 0.0, sorpMines, totalForAmount, null, false, "ps-text-bold"));

        // Wealth uses the summed component cost (cost times quantity), not BuildCost. The MSP
        // amount goes in the MSP column and is added to the row total.
        double wealthVal = data.TotalCost;
        footerRows.Add(ResourceRow("Wealth", "", wealthVal, commonMaterialsTotal, mspAmount, 0.0, wealthVal + commonMaterialsTotal + mspAmount, null, false, "ps-text-bold"));

        return (rows, footerRows);
    }

    /// <summary>
    /// The cells of one resources row. The classes are applied to every cell, and rowClass, when
    /// given, is set on the row itself. Mineral rows keep a plain string label, while other rows
    /// wrap the label in a cell.
    /// </summary>
    private static Dictionary<string, object> ResourceRow(string label, string col1, double classVal, double ordVal, double mspVal, double fuelVal, double totalVal, string? rowClass = null, bool isMineral = false, params string[] classes)
    {
        // The fuel cell shows "-" for zero or negative values; the other numeric cells are always
        // formatted.
        string fuelText = fuelVal > 0 ? FormatValue(fuelVal) : "-";
        var row = new Dictionary<string, object>
        {
            ["id"] = "res_" + label,
            ["label"] = isMineral ? label : BuildCell(label, null, classes),
            ["col1"] = BuildCell(col1, null, classes),
            ["class_val"] = BuildNumericCell(FormatValue(classVal), classVal, classes),
            ["ord_val"] = BuildNumericCell(FormatValue(ordVal), ordVal, classes),
            ["msp_val"] = BuildNumericCell(FormatValue(mspVal), mspVal, classes),
            ["fuel_val"] = BuildNumericCell(fuelText, fuelVal, classes),
            ["total_val"] = BuildNumericCell(FormatValue(totalVal), totalVal, classes)
        };
        if (rowClass != null)
        {
            row["Classes"] = new[] { rowClass };
        }
        return row;
    }

    /// <summary>
    /// The keys must match the componentType strings in MineralColumns. A key that is absent would
    /// read as 0 through GetValueOrDefault.
    /// </summary>
    private static Dictionary<string, double> MineralToDictionary(ClassBuildCost cost)
    {
        return new Dictionary<string, double>
        {
            ["mat_duranium"] = cost.Duranium,
            ["mat_neutronium"] = cost.Neutronium,
            ["mat_corbomite"] = cost.Corbomite,
            ["mat_tritanium"] = cost.Tritanium,
            ["mat_boronide"] = cost.Boronide,
            ["mat_mercassium"] = cost.Mercassium,
            ["mat_vendarite"] = cost.Vendarite,
            ["mat_sorium"] = cost.Sorium,
            ["mat_uridium"] = cost.Uridium,
            ["mat_corundium"] = cost.Corundium,
            ["mat_gallicite"] = cost.Gallicite
        };
    }

    /// <summary>
    /// Walks OrderedCstIds rather than the dictionary, so the row order is fixed and unlisted or
    /// empty groups are skipped.
    /// </summary>
    private static List<Dictionary<string, object>> BuildSummaryRows(ComponentData data)
    {
        var rows = new List<Dictionary<string, object>>();
        foreach (var cstId in OrderedCstIds)
        {
            if (!data.Grouped.TryGetValue(cstId, out var group) || group.Count == 0)
            {
                continue;
            }

            // Ids with no registered name are labelled "Other".
            string cstName = ComponentTypeRegistry.ClassSummaryTypeNames.TryGetValue(cstId, out var name) ? name : "Other";
            double groupSize = 0, groupCost = 0, groupCrew = 0, groupHtk = 0;
            // Uses the same quantity weighting as ComputeComponentData, so a group's figures are
            // its share of the class totals. The stats JSON is parsed again for each design here.
            foreach (var (_, design, qty) in group)
            {
                var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
                groupSize += GetStat(stats, "size_hs") * qty;
                groupCost += GetStat(stats, "cost") * qty;
                groupCrew += GetStat(stats, "crew") * qty;
                groupHtk += GetStat(stats, "htk") * qty;
            }
            // group.Count counts the design entries in the group, not the sum of their quantities.
            // Two designs with quantity 5 each give 2.
            rows.Add(BuildSummaryRow(cstName, group.Count, groupSize, groupCost, groupCrew, groupHtk, data.TotalSize, data.TotalCost, data.TotalCrew, data.TotalHTK, data.TotalNonArmourHTK, data.TotalElectronicHTK));
        }
        return rows;
    }

    /// <summary>
    /// Builds one grid row for a design: per-unit stats times quantity, percentages of the class
    /// totals, and a tooltip that reflects the design's status entity.
    /// </summary>
    private static Dictionary<string, object> BuildComponentRow(IFeatureContext context, EntityId designId, ComponentDesigner.Components.ComponentDesign design, int qty, double totalSize, double totalCost, double totalCrew, double totalHTK, double totalNonArmourHTK, double totalElectronicHTK)
    {
        var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
        double size = GetStat(stats, "size_hs");
        double cost = GetStat(stats, "cost");
        double crew = GetStat(stats, "crew");
        double htk = GetStat(stats, "htk");

        double groupSize = size * qty;
        double groupCost = cost * qty;
        double groupCrew = crew * qty;
        double groupHtk = htk * qty;

        // Falls back to ComponentName when AutoDesignation is empty or whitespace.
        string displayName = string.IsNullOrWhiteSpace(design.AutoDesignation.ToString())
            ? design.ComponentName.ToString()
            : design.AutoDesignation.ToString();

        string compType = design.ComponentType.ToString();
        bool isElectronic = ElectronicComponentTypes.Contains(compType);

        // dac_pct compares against non-armour HTK even for armour rows. For example, armour HTK 30
        // against a non-armour total of 20 gives 150.0%, and values are capped at 999.9%.
        var row = new Dictionary<string, object>
        {
            ["id"] = design.ComponentName.ToString(),
            ["component_name"] = BuildCell(displayName),
            ["amount"] = BuildNumericCell(qty.ToString(System.Globalization.CultureInfo.InvariantCulture), qty),
            ["size"] = BuildNumericCell(FormatValue(groupSize), groupSize),
            ["cost"] = BuildNumericCell(FormatValue(groupCost), groupCost),
            ["crew"] = BuildNumericCell(FormatValue(groupCrew), groupCrew),
            ["htk"] = BuildNumericCell(FormatValue(groupHtk), groupHtk),
            ["size_pct"] = BuildPercentCell(groupSize, totalSize),
            ["cost_pct"] = BuildPercentCell(groupCost, totalCost),
            ["crew_pct"] = BuildPercentCell(groupCrew, totalCrew),
            ["htk_pct"] = BuildPercentCell(groupHtk, totalHTK),
            ["dac_pct"] = BuildPercentCell(groupHtk, totalNonArmourHTK),
            ["edac_pct"] = isElectronic ? BuildPercentCell(groupHtk, totalElectronicHTK) : BuildCell("-", classes: new[] { "ps-text-muted" })
        };
        // Defaults are used when the design entity is missing or has no ComponentDesignStatus.
        // canActivate is never changed and is passed to GetSeverity as false.
        DesignState status = DesignState.Available;
        long timestamp = 0;
        bool canActivate = false;
        var entityOpt = context.World.GetEntity(designId);
        if (entityOpt is IEntityRef entity && entity.Has<ComponentDesignStatus>())
        {
            var s = entity.Get<ComponentDesignStatus>();
            status = s.State;
            timestamp = s.CreationTimestampTicks;
        }
        row["_row_tooltip_content"] = ComponentTooltipBuilder.BuildTooltip(design, status, stats, timestamp, context.Registry, false, "");
        row["_row_tooltip_severity"] = ComponentTooltipBuilder.GetSeverity(status, canActivate);
        return row;
    }

    /// <summary>
    /// Every cell is bold. The plain-number columns use BuildCell, so unlike component rows they
    /// carry no numeric "Value" entry, while the percentage cells still do.
    /// </summary>
    private static Dictionary<string, object> BuildSummaryRow(string cstName, int count, double groupSize, double groupCost, double groupCrew, double groupHtk, double totalSize, double totalCost, double totalCrew, double totalHTK, double totalNonArmourHTK, double totalElectronicHTK)
    {
        return new Dictionary<string, object>
        {
            ["id"] = "summary_" + cstName,
            ["component_name"] = BuildCell(cstName, classes: new[] { "ps-text-bold" }),
            ["amount"] = BuildCell(count.ToString(System.Globalization.CultureInfo.InvariantCulture), classes: new[] { "ps-text-bold" }),
            ["size"] = BuildCell(FormatValue(groupSize), classes: new[] { "ps-text-bold" }),
            ["cost"] = BuildCell(FormatValue(groupCost), classes: new[] { "ps-text-bold" }),
            ["crew"] = BuildCell(FormatValue(groupCrew), classes: new[] { "ps-text-bold" }),
            ["htk"] = BuildCell(FormatValue(groupHtk), classes: new[] { "ps-text-bold" }),
            ["size_pct"] = BuildPercentCell(groupSize, totalSize, "ps-text-bold"),
            ["cost_pct"] = BuildPercentCell(groupCost, totalCost, "ps-text-bold"),
            ["crew_pct"] = BuildPercentCell(groupCrew, totalCrew, "ps-text-bold"),
            ["htk_pct"] = BuildPercentCell(groupHtk, totalHTK, "ps-text-bold"),
            ["dac_pct"] = BuildPercentCell(groupHtk, totalNonArmourHTK, "ps-text-bold"),
            ["edac_pct"] = BuildCell("-", classes: new[] { "ps-text-muted" })
        };
    }

    /// <summary>
    /// A missing key reads as 0, so a design with no crew entry adds nothing to the crew totals.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key)
        => stats.TryGetValue(key, out var value) ? value : 0.0;

    /// <summary>
    /// The precision shrinks as the value grows, using invariant-culture digits. For example,
    /// 1234.56 gives "1235", 12.345 gives "12.3", 3.456 gives "3.46", and 2.0 gives "2". Negative
    /// values always take the "0.##" branch.
    /// </summary>
    private static string FormatValue(double value)
        => value.ToString(value >= 1000.0 ? "0" : value >= 10.0 ? "0.#" : "0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero or negative total gives a muted "-" instead of dividing. Otherwise the ratio is
    /// clamped to 0–999.9 and shown with one decimal. For example, part 3 with total 8 gives
    /// "37.5%".
    /// </summary>
    private static object BuildPercentCell(double part, double total, params string[] extraClasses)
    {
        if (total <= 0)
        {
            var toClasses = new List<string> { "ps-text-muted" };
            toClasses.AddRange(extraClasses);
            return BuildCell("-", classes: toClasses.ToArray());
        }

        var clamped = Math.Clamp(part / total * 100.0, 0.0, 999.9);
        var classes = new List<string>();
        classes.AddRange(extraClasses);
        // The interpolated format uses the current culture, unlike FormatValue, so the decimal
        // separator can differ from the other cells.
        return BuildNumericCell($"{clamped:0.0}%", clamped, classes.ToArray());
    }

    /// <summary>
    /// Shared cell shape read by the grid: Text, Title (empty when null) and the CSS class array as
    /// given.
    /// </summary>
    private static Dictionary<string, object> BuildCell(string text, string? title = null, params string[] classes)
    {
        return new Dictionary<string, object>
        {
            ["Text"] = text,
            ["Title"] = title ?? string.Empty,
            ["Classes"] = classes
        };
    }

    /// <summary>
    /// Like BuildCell, but also carries the raw number under "Value" next to its formatted text.
    /// </summary>
    private static Dictionary<string, object> BuildNumericCell(string text, double value, params string[] classes)
    {
        return new Dictionary<string, object>
        {
            ["Text"] = text,
            ["Value"] = value,
            ["Title"] = string.Empty,
            ["Classes"] = classes
        };
    }

    /// <summary>
    /// Computed once per Populate call and passed by value to the row builders. Grouped is keyed by
    /// class summary type id, and its lists reuse the tuples from Components.
    /// </summary>
    private record struct ComponentData(
        EntityId ClassId,
        List<(EntityId, ComponentDesigner.Components.ComponentDesign, int)> Components,
        double TotalSize,
        double TotalCost,
        double TotalCrew,
        double TotalHTK,
        double TotalNonArmourHTK,
        double TotalElectronicHTK,
        Dictionary<int, List<(EntityId, ComponentDesigner.Components.ComponentDesign, int)>> Grouped,
        ShipClassStats Stats,
        ClassBuildCost BuildCost);
}
