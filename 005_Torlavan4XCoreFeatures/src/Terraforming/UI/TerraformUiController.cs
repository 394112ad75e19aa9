/*
 * Fills the colony terraforming tab's widget tree from entity data, reading a shared
 * colony-management selection to decide which colony to show. PopulateTab first ensures a
 * TerraformUiStateComponent exists on the UI state entity, then either resets every widget when no
 * valid colony is selected, or copies the colony's terraform target into that stored state and
 * fills the controls, labels and grids in turn. Most grids are built from
 * BodyEnvironmentComponent, the owning race's SpeciesComponent, and atmosphere rows gathered by
 * scanning every gas entity linked to the body. Widgets are looked up by fixed string ids, and a
 * missing or differently typed widget is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Terraforming.UI;

/// <summary>
/// UI controller for selected-colony terraforming management.
/// </summary>
public sealed class TerraformUiController
{
    /// <summary>
    /// Entry point for the tab; every call rebuilds widget values from current world data rather
    /// than keeping earlier results.
    /// </summary>
    public void PopulateTab(WidgetDefinition root, IFeatureContext context)
    {
        var world = context.World;
        var uiStateEntity = ColonyManagementUiStateAccessor.EnsureEntity(world);

        // Must run before the Get below, which needs the component to exist; it only adds a
        // default when absent, so state from earlier calls survives.
        EnsureUiState(uiStateEntity);

        // A ref local into the stored component, so later writes by PopulateUiStateFromColony and
        // ResetWidgets change the state kept on the entity itself.
        ref var uiState = ref uiStateEntity.Get<TerraformUiStateComponent>();
        // Filled before the selection check so the gas options exist on both paths; it is filled
        // again after the colony is read so the selected value follows that colony.
        PopulateGasSelect(root, uiState.SelectedGasId);

        // No stored selection and an Invalid colony id both take the reset path.
        if (!ColonyManagementUiStateAccessor.TryGetState(world, out var selected) || selected.SelectedColonyId == EntityId.Invalid)
        {
            ResetWidgets(root, ref uiState);
            return;
        }

        // The lookup rebuilds the id from the selection's Id with a second argument of 0; a null
        // entity also leads to a reset.
        var colonyEntity = world.GetEntity(new EntityId(selected.SelectedColonyId.Id, 0));
        if (colonyEntity is null)
        {
            ResetWidgets(root, ref uiState);
            return;
        }

        // Overwrites the UI state with the colony's stored target, so the controls below reflect
        // the colony and not earlier edits.
        PopulateUiStateFromColony(colonyEntity, ref uiState);
        PopulateGasSelect(root, uiState.SelectedGasId);
        PopulateControlValues(root, uiState);
        PopulateRateLabels(root, colonyEntity);
        PopulateAtmosphereGrid(root, world, colonyEntity.Id);
        PopulateAtmosphereSummaryGrid(root, world, colonyEntity);
        PopulateTemperatureSummaryGrid(root, world, colonyEntity);
        PopulateColonyCostGrid(root, world, colonyEntity);
        PopulateSpeciesRequirementsGrid(root, world, colonyEntity);
        PopulateHydrographicGrid(root, colonyEntity);
        PopulateRadiationGrid(root, colonyEntity);
        PopulateBodyRateGrid(root, colonyEntity);
    }

    /// <summary>
    /// Adds the default UI state only when the entity lacks one.
    /// </summary>
    internal static void EnsureUiState(IEntityRef uiStateEntity)
    {
        if (!uiStateEntity.Has<TerraformUiStateComponent>())
            uiStateEntity.Set(TerraformUiStateComponent.CreateDefault());
    }

    /// <summary>
    /// Builds a short text of up to three gases with the largest percentages, e.g. a gas at 78.08
    /// percent appears as its symbol followed by "78.1%", joined by commas; unlike the atmosphere
    /// grid it keeps rows with zero partial pressure.
    /// </summary>
    internal static string BuildAtmosphereSummary(IWorld world, EntityId bodyId)
    {
        var rows = CollectAtmosphereRows(world, bodyId);
        if (rows.Count == 0)
            return "No atmosphere data";

        var top = rows
            .OrderByDescending(row => row.Percentage)
            .Take(3)
            .Select(row => $"{row.Symbol} {row.Percentage.ToString("0.#", CultureInfo.InvariantCulture)}%")
            .ToList();

        return string.Join(", ", top);
    }

    /// <summary>
    /// Without a TerraformTargetComponent the default target is used, so the gas id, target level
    /// and auto flag come from zeroed fields, while add mode is forced on.
    /// </summary>
    private static void PopulateUiStateFromColony(IEntityRef colonyEntity, ref TerraformUiStateComponent uiState)
    {
        var terraformTarget = colonyEntity.Has<TerraformTargetComponent>()
            ? colonyEntity.Get<TerraformTargetComponent>()
            : default;

        uiState.SelectedGasId = terraformTarget.TargetGasId;
        uiState.IsAddMode = !colonyEntity.Has<TerraformTargetComponent>() || terraformTarget.Mode == TerraformMode.Add;
        uiState.TargetAtm = terraformTarget.TargetAtmLevel;
        uiState.AutoTerraform = terraformTarget.AutoTerraform;
        // A colony counts as having a target when a positive gas id is chosen or automatic
        // terraforming is on.
        uiState.HasTerraformTarget = terraformTarget.TargetGasId > 0 || terraformTarget.AutoTerraform;
    }

    /// <summary>
    /// Rebuilds the gas dropdown from the catalog, leaving out entries with id 0 or less and
    /// sorting by name ignoring case.
    /// </summary>
    private static void PopulateGasSelect(WidgetDefinition root, int selectedGasId)
    {
        if (WidgetUtils.FindById(root, "select_colony_terraform_gas") is not SelectDefinition gasSelect)
            return;

        var options = GasCatalog.All
            .Where(gas => gas.Id > 0)
            .OrderBy(gas => gas.Name, StringComparer.OrdinalIgnoreCase)
            .Select(gas => new SelectOptionDefinition
            {
                Value = gas.Id.ToString(CultureInfo.InvariantCulture),
                Label = $"{gas.Name} ({gas.Symbol})"
            })
            .ToList();

        // A leading "None" option with an empty value stands for no gas, matching the empty value
        // set below for ids of 0 or less.
        options.Insert(0, new SelectOptionDefinition { Value = string.Empty, Label = "None" });
        gasSelect.Options = options;
        gasSelect.Value = selectedGasId > 0 ? selectedGasId.ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    private static void PopulateControlValues(WidgetDefinition root, TerraformUiStateComponent uiState)
    {
        if (WidgetUtils.FindById(root, "checkbox_colony_terraform_mode") is CheckboxDefinition modeCheckbox)
            modeCheckbox.IsChecked = uiState.IsAddMode;

        if (WidgetUtils.FindById(root, "checkbox_colony_terraform_auto") is CheckboxDefinition autoCheckbox)
            autoCheckbox.IsChecked = uiState.AutoTerraform;

        // A target of zero or less shows as an empty input rather than "0"; positive values keep
        // up to four decimals.
        if (WidgetUtils.FindById(root, "input_colony_terraform_target_atm") is InputDefinition targetInput)
            targetInput.Value = uiState.TargetAtm > 0 ? uiState.TargetAtm.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Pushes raw numbers to formatter widgets; a missing rate component yields the default struct,
    /// so its fields show as zero.
    /// </summary>
    private static void PopulateRateLabels(WidgetDefinition root, IEntityRef colonyEntity)
    {
        var installations = colonyEntity.Has<ColonyIndustryCapacityComponent>()
            ? colonyEntity.Get<ColonyIndustryCapacityComponent>().TerraformingInstallationCount
            : 0;
        var rate = colonyEntity.Has<TerraformRateComponent>()
            ? colonyEntity.Get<TerraformRateComponent>()
            : default;

        SetValue(root, "lbl_terraform_installations_value", installations);
        SetValue(root, "lbl_terraform_orbital_modules_value", rate.ModuleRate);
        SetValue(root, "lbl_terraform_capacity_value", rate.AnnualCapacityAtm);
        SetValue(root, "lbl_terraform_ratio_value", rate.EffectiveRate);
    }

    /// <summary>
    /// Lists only gases with positive partial pressure, largest percentage first, with
    /// three-decimal strings.
    /// </summary>
    private static void PopulateAtmosphereGrid(WidgetDefinition root, IWorld world, EntityId bodyId)
    {
        if (WidgetUtils.FindById(root, "terraform_atmosphere_grid") is not DataGridDefinition atmosphereGrid)
            return;

        var rows = CollectAtmosphereRows(world, bodyId)
            .Where(row => row.PartialPressureAtm > 0.0)
            .OrderByDescending(row => row.Percentage)
            .Select(row => new Dictionary<string, object?>
            {
                ["gas"] = row.Name,
                ["percentage"] = row.Percentage.ToString("0.000", CultureInfo.InvariantCulture),
                ["atm"] = row.PartialPressureAtm.ToString("0.000", CultureInfo.InvariantCulture),
                ["status"] = row.Status,
                ["greenhouse"] = row.Greenhouse,
                ["dangerous"] = row.Dangerous
            })
            .ToList();

        atmosphereGrid.Rows = rows;
    }

    /// <summary>
    /// Sums partial pressures over every greenhouse and every anti-greenhouse row, frozen rows
    /// included, since no status filter is applied.
    /// </summary>
    private static void PopulateAtmosphereSummaryGrid(WidgetDefinition root, IWorld world, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_atmosphere_summary_grid");
        if (grid is null) return;

        // A body without environment data gets an empty grid rather than keeping rows from a
        // previously shown colony.
        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env    = colonyEntity.Get<BodyEnvironmentComponent>();
        var rows   = CollectAtmosphereRows(world, colonyEntity.Id);
        double ghPp = rows.Where(r => r.IsGreenhouse).Sum(r => r.PartialPressureAtm);
        double aghPp = rows.Where(r => r.IsAntiGreenhouse).Sum(r => r.PartialPressureAtm);

        grid.Rows = new List<Dictionary<string, object?>>
        {
            new() { ["property"] = "Atmospheric Pressure",           ["value"] = $"{env.AtmosphericPressure.ToString("0.000", CultureInfo.InvariantCulture)} atm" },
            new() { ["property"] = "Greenhouse Gas Pressure",        ["value"] = $"{ghPp.ToString("0.000", CultureInfo.InvariantCulture)} atm" },
            new() { ["property"] = "Anti-Greenhouse Gas Pressure",   ["value"] = $"{aghPp.ToString("0.000", CultureInfo.InvariantCulture)} atm" },
            new() { ["property"] = "Greenhouse Factor",              ["value"] = env.GHFactor.ToString("0.000", CultureInfo.InvariantCulture) },
            new() { ["property"] = "Anti-Greenhouse Factor",         ["value"] = env.AGHFactor.ToString("0.000", CultureInfo.InvariantCulture) },
            new() { ["property"] = "Albedo Factor",                  ["value"] = env.Albedo.ToString("0.000", CultureInfo.InvariantCulture) },
        };
    }

    /// <summary>
    /// Returns null when the id is missing or the widget is not a data grid.
    /// </summary>
    private static DataGridDefinition? FindGrid(WidgetDefinition root, string id)
        => WidgetUtils.FindById(root, id) as DataGridDefinition;

    /// <summary>
    /// Temperatures are stored in Kelvin and shown in Celsius by subtracting 273.15.
    /// </summary>
    private static void PopulateTemperatureSummaryGrid(WidgetDefinition root, IWorld world, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_temperature_summary_grid");
        if (grid is null) return;

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env  = colonyEntity.Get<BodyEnvironmentComponent>();
        double baseTemp       = env.BaseTemperature - 273.15;
        double surfTemp       = env.SurfaceTemperature - 273.15;
        // The maximum is base temperature times 3 times albedo; e.g. base 250 K with albedo 0.4
        // gives 300 K, shown as 26.850 C.
        double maxTemp        = env.BaseTemperature * 3.0 * env.Albedo - 273.15;
        // The minimum row uses the base temperature, so it shows the same Celsius value as the
        // base row.
        double minTempC       = env.BaseTemperature - 273.15;

        var species  = GetSpeciesForColony(world, colonyEntity);
        double surfVsSp = ComputeTempVsSpecies(env.SurfaceTemperature, species);
        // The Celsius minimum and maximum are turned back into Kelvin because ComputeTempVsSpecies
        // compares against the species limits in Kelvin.
        double minVsSp  = ComputeTempVsSpecies(minTempC + 273.15, species);
        double maxVsSp  = ComputeTempVsSpecies(maxTemp + 273.15, species);

        var rows = new List<Dictionary<string, object?>>
        {
            new() { ["property"] = "Base Temperature (Celsius)",         ["value"] = $"{baseTemp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Surface Temperature (Celsius)",     ["value"] = $"{surfTemp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Minimum Temperature (Celsius)",     ["value"] = $"{minTempC.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Maximum Temperature (Celsius)",     ["value"] = $"{maxTemp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Current Temp vs Species",           ["value"] = $"{surfVsSp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Min Temp vs Species",               ["value"] = $"{minVsSp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Max Temp vs Species",               ["value"] = $"{maxVsSp.ToString("0.000", CultureInfo.InvariantCulture)} C" },
            new() { ["property"] = "Base Temperature (Kelvin)",         ["value"] = $"{env.BaseTemperature.ToString("0.000", CultureInfo.InvariantCulture)} K" },
            new() { ["property"] = "Surface Temperature (Kelvin)",      ["value"] = $"{env.SurfaceTemperature.ToString("0.000", CultureInfo.InvariantCulture)} K" },
        };

        grid.Rows = rows;
    }

    /// <summary>
    /// Follows the colony's owner race id to that race's SpeciesComponent; returns default when the
    /// colony component, the race entity or its species component is missing.
    /// </summary>
    private static SpeciesComponent GetSpeciesForColony(IWorld world, IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<Torlavan4X.Core.Components.ColonyComponent>())
            return default;

        var ownerRaceRef = colonyEntity.Get<Torlavan4X.Core.Components.ColonyComponent>().OwnerRaceId;
        var raceEntity   = world.GetEntity(ownerRaceRef);
        return raceEntity is not null && raceEntity.Has<SpeciesComponent>()
            ? raceEntity.Get<SpeciesComponent>()
            : default;
    }

    /// <summary>
    /// Signed distance outside the species range: e.g. 250 K with a minimum of 273 K gives -23, 320
    /// K with a maximum of 300 K gives 20, and anything inside the range gives 0.
    /// </summary>
    private static double ComputeTempVsSpecies(double tempK, SpeciesComponent species)
    {
        if (tempK < species.MinTemperature)
            return tempK - species.MinTemperature;
        if (tempK > species.MaxTemperature)
            return tempK - species.MaxTemperature;
        return 0.0;
    }

    /// <summary>
    /// Every value is turned into a display string here; a missing ColonyCostComponent shows as
    /// 0.000.
    /// </summary>
    private static void PopulateColonyCostGrid(WidgetDefinition root, IWorld world, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_colony_cost_grid");
        if (grid is null) return;

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env     = colonyEntity.Get<BodyEnvironmentComponent>();
        var species = GetSpeciesForColony(world, colonyEntity);
        var rows    = CollectAtmosphereRows(world, colonyEntity.Id);
        double colonyCost = colonyEntity.Has<ColonyCostComponent>()
            ? colonyEntity.Get<ColonyCostComponent>().ColonyCost
            : 0.0;

        var tempFactor    = ComputeTempFactor(env.SurfaceTemperature, env.TidalLocked, species);
        var breathable    = ComputeBreathable(rows, species);
        var dangerous     = ComputeDangerous(rows, species);
        // Pressure above the species maximum shows as the ratio capped at 2, e.g. 3 atm against a
        // 2 atm maximum gives 1.500 and 5 atm gives 2.000; a maximum of 0 or less shows 0.000.
        var pressureFactor = env.AtmosphericPressure > species.MaxPressure && species.MaxPressure > 0
            ? Math.Min(env.AtmosphericPressure / species.MaxPressure, 2.0).ToString("0.000", CultureInfo.InvariantCulture)
            : "0.000";
        // Hydrographic extent below 20 adds one point per 10 percent missing, e.g. an extent of 5
        // gives 1.500.
        var waterFactor   = env.HydroExtent < 20.0
            ? ((20.0 - env.HydroExtent) / 10.0).ToString("0.000", CultureInfo.InvariantCulture)
            : "0.000";
        // Gravity within the species range shows "Yes"; below the minimum it shows the larger of
        // colony cost and 1 with an "LG" suffix; above the maximum it shows "No"; "--" when
        // MaxGravity is 0 or less.
        var gravityFactor = species.MaxGravity > 0
            ? (env.SurfaceGravity >= species.MinGravity && env.SurfaceGravity <= species.MaxGravity
                ? "Yes"
                : env.SurfaceGravity < species.MinGravity
                    ? $"{Math.Max(colonyCost, 1.0):0.000} LG"
                    : "No")
            : "--";
        // Atmosphere retention is a fixed check that surface gravity is at least 0.1.
        var atmRetention  = env.SurfaceGravity >= 0.1 ? "Yes" : "No";
        var baseCostStr   = colonyCost.ToString("0.000", CultureInfo.InvariantCulture);

        // The same stored cost string fills the overall, perihelion and aphelion rows.
        grid.Rows = new List<Dictionary<string, object?>>
        {
            new() { ["factor"] = "Overall Colony Cost",           ["value"] = baseCostStr },
            new() { ["factor"] = "Temperature Factor",            ["value"] = tempFactor },
            new() { ["factor"] = "Breathable Atmosphere",         ["value"] = breathable },
            new() { ["factor"] = "Dangerous Atmosphere",          ["value"] = dangerous },
            new() { ["factor"] = "Atmospheric Pressure",          ["value"] = pressureFactor },
            new() { ["factor"] = "Water Available",               ["value"] = waterFactor },
            new() { ["factor"] = "Acceptable Gravity",            ["value"] = gravityFactor },
            new() { ["factor"] = "Atmosphere Retention",          ["value"] = atmRetention },
            new() { ["factor"] = "Perihelion Colony Cost",        ["value"] = baseCostStr },
            new() { ["factor"] = "Aphelion Colony Cost",          ["value"] = baseCostStr },
        };
    }

    /// <summary>
    /// MaxGravity of 0 or less is treated as having no species data here and in the other species
    /// checks, giving "--".
    /// </summary>
    private static string ComputeTempFactor(double surfaceTempK, bool tidalLocked, SpeciesComponent species)
    {
        if (species.MaxGravity <= 0)
            return "--";
        if (surfaceTempK >= species.MinTemperature && surfaceTempK <= species.MaxTemperature)
            return "0.000";
        // Each 10 K outside the range adds one point, or each 5 K for a tidally locked body; e.g.
        // 250 K against a 273 K minimum gives 2.300, or 4.600 when tidally locked.
        double range = tidalLocked ? 5.0 : 10.0;
        double diff  = surfaceTempK < species.MinTemperature
            ? species.MinTemperature - surfaceTempK
            : surfaceTempK - species.MaxTemperature;
        return (diff / range).ToString("0.000", CultureInfo.InvariantCulture);
    }

    private static string ComputeBreathable(System.Collections.Generic.List<AtmosphereRow> gasRows, SpeciesComponent species)
    {
        if (species.MaxGravity <= 0)
            return "--";
        // If the breathable gas is absent, FirstOrDefault yields a zeroed row, so the check passes
        // only when MinOxygen is 0 or less.
        var breathableGasRow = gasRows.FirstOrDefault(r => r.GasId == species.BreathableGasId);
        // Partial pressure must lie within the species range and the gas must not exceed 30
        // percent of the atmosphere; the result is 0.000 on a pass, otherwise 2.000.
        bool breathable = breathableGasRow.PartialPressureAtm >= species.MinOxygen
                       && breathableGasRow.PartialPressureAtm <= species.MaxOxygen
                       && breathableGasRow.Percentage <= 30.0;
        return breathable ? "0.000" : "2.000";
    }

    /// <summary>
    /// Reports the highest DangerousLevel among gases present, skipping the breathable gas and rows
    /// whose status is the "Frozen" string set in CollectAtmosphereRows; 0.000 when none qualify.
    /// </summary>
    private static string ComputeDangerous(System.Collections.Generic.List<AtmosphereRow> gasRows, SpeciesComponent species)
    {
        if (species.MaxGravity <= 0)
            return "--";
        double maxDanger = 0.0;
        foreach (var row in gasRows)
        {
            if (row.GasId == species.BreathableGasId || row.Status == "Frozen")
                continue;
            var gt = GasCatalog.GetById(row.GasId);
            if (gt.DangerousLevel > 0 && row.Percentage > 0)
                maxDanger = Math.Max(maxDanger, gt.DangerousLevel);
        }
        return maxDanger.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows the species limits; the fixed "30%" safe level matches the percentage cap used in
    /// ComputeBreathable.
    /// </summary>
    private static void PopulateSpeciesRequirementsGrid(WidgetDefinition root, IWorld world, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_species_requirements_grid");
        if (grid is null) return;

        var species = GetSpeciesForColony(world, colonyEntity);
        if (species.MaxGravity <= 0)
        {
            grid.Rows = [];
            return;
        }

        var gasName      = GasCatalog.GetById(species.BreathableGasId).Name;
        grid.Rows = new List<Dictionary<string, object?>>
        {
            new() { ["requirement"] = "Breathe Gas",    ["value"] = gasName },
            new() { ["requirement"] = "Breathe (atm)",  ["value"] = $"{species.MinOxygen.ToString("0.000", CultureInfo.InvariantCulture)} to {species.MaxOxygen.ToString("0.000", CultureInfo.InvariantCulture)}" },
            new() { ["requirement"] = "Safe Level",     ["value"] = "30%" },
            new() { ["requirement"] = "Gravity",        ["value"] = $"{species.MinGravity.ToString("0.000", CultureInfo.InvariantCulture)} to {species.MaxGravity.ToString("0.000", CultureInfo.InvariantCulture)}" },
            new() { ["requirement"] = "Temperature",    ["value"] = $"{(species.MinTemperature - 273.15).ToString("0.00", CultureInfo.InvariantCulture)} to {(species.MaxTemperature - 273.15).ToString("0.00", CultureInfo.InvariantCulture)}" },
            new() { ["requirement"] = "Max Pressure",   ["value"] = $"{species.MaxPressure.ToString("0.00", CultureInfo.InvariantCulture)} atm" },
        };
    }

    private static void PopulateHydrographicGrid(WidgetDefinition root, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_hydrographic_grid");
        if (grid is null) return;

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env = colonyEntity.Get<BodyEnvironmentComponent>();
        grid.Rows = new List<Dictionary<string, object?>>
        {
            new() { ["property"] = "Hydrographic Extent", ["value"] = $"{env.HydroExtent.ToString("0.00", CultureInfo.InvariantCulture)}%" },
        };
    }

    /// <summary>
    /// The two impact rows appear only when radiation is positive; e.g. a level of 500 shows 0.05%
    /// production impact and 1.25% growth rate impact.
    /// </summary>
    private static void PopulateRadiationGrid(WidgetDefinition root, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_radiation_grid");
        if (grid is null) return;

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env = colonyEntity.Get<BodyEnvironmentComponent>();
        var rows = new List<Dictionary<string, object?>>
        {
            new() { ["property"] = "Radiation Level",     ["value"] = env.RadiationLevel.ToString("0.00", CultureInfo.InvariantCulture) },
            new() { ["property"] = "Atmospheric Dust Level", ["value"] = env.DustLevel.ToString("0.00", CultureInfo.InvariantCulture) },
        };

        if (env.RadiationLevel > 0)
        {
            rows.Add(new() { ["property"] = "Radiation Production Impact",   ["value"] = $"{(env.RadiationLevel / 10000.0).ToString("0.00", CultureInfo.InvariantCulture)}%" });
            rows.Add(new() { ["property"] = "Radiation Growth Rate Impact",  ["value"] = $"{(env.RadiationLevel * 0.0025).ToString("0.00", CultureInfo.InvariantCulture)}%" });
        }

        grid.Rows = rows;
    }

    /// <summary>
    /// Shows body size against Earth, installation count and terraform capacity.
    /// </summary>
    private static void PopulateBodyRateGrid(WidgetDefinition root, IEntityRef colonyEntity)
    {
        var grid = FindGrid(root, "terraform_body_rate_grid");
        if (grid is null) return;

        if (!colonyEntity.Has<BodyEnvironmentComponent>())
        {
            grid.Rows = [];
            return;
        }

        var env  = colonyEntity.Get<BodyEnvironmentComponent>();
        var rate = colonyEntity.Has<TerraformRateComponent>()
            ? colonyEntity.Get<TerraformRateComponent>()
            : default;

        // Diameter comes from DimensionsComponent, then twice the CelestialBodyComponent radius,
        // then 6371 divided by surface gravity times 2 (e.g. gravity 0.5 gives 25,484 km); it
        // stays 0 when none apply.
        double diameter = 0.0;
        if (colonyEntity.Has<DimensionsComponent>())
            diameter = colonyEntity.Get<DimensionsComponent>().DiameterInKm;
        else if (colonyEntity.Has<CelestialBodyComponent>())
            diameter = colonyEntity.Get<CelestialBodyComponent>().Radius * 2.0;
        else if (env.SurfaceGravity > 0)
            diameter = 6371.0 / env.SurfaceGravity * 2.0;

        const double EarthDiameterKm = 6371.0 * 2.0;
        // Pi times the squared diameter equals 4 pi r squared, so both areas use the same sphere
        // formula.
        const double EarthAreaKm2 = Math.PI * EarthDiameterKm * EarthDiameterKm;
        double bodyAreaKm2 = diameter > 0 ? 4.0 * Math.PI * (diameter / 2.0) * (diameter / 2.0) : 0;
        // Earth's surface area divided by the body's, e.g. a 6,371 km body gives 4.00; an unknown
        // diameter shows 0.
        double terraformRateVsEarth = bodyAreaKm2 > 0 ? EarthAreaKm2 / bodyAreaKm2 : 0;

        int installations = colonyEntity.Has<ColonyIndustryCapacityComponent>()
            ? colonyEntity.Get<ColonyIndustryCapacityComponent>().TerraformingInstallationCount
            : 0;

        var rows = new List<Dictionary<string, object?>>
        {
            new() { ["property"] = "Body Diameter",                       ["value"] = $"{diameter.ToString("N0", CultureInfo.InvariantCulture)} km" },
            new() { ["property"] = "Terraform Rate vs Earth (1.00)",      ["value"] = terraformRateVsEarth.ToString("0.00", CultureInfo.InvariantCulture) },
            new() { ["property"] = "Terraforming Installations",          ["value"] = installations.ToString(CultureInfo.InvariantCulture) },
            new() { ["property"] = "Annual Terraform Capacity (atm)",     ["value"] = rate.AnnualCapacityAtm.ToString("0.0000", CultureInfo.InvariantCulture) },
        };

        // The orbital modules row is added only when their rate is positive.
        if (rate.ModuleRate > 0)
            rows.Add(new() { ["property"] = "Orbital Terraforming Modules", ["value"] = rate.ModuleRate.ToString("0.0000", CultureInfo.InvariantCulture) });

        grid.Rows = rows;
    }

    /// <summary>
    /// Replaces the stored UI state with the default and empties every control, label and grid the
    /// populate methods write, so nothing from a previous colony remains visible.
    /// </summary>
    private static void ResetWidgets(WidgetDefinition root, ref TerraformUiStateComponent uiState)
    {
        uiState = TerraformUiStateComponent.CreateDefault();
        PopulateControlValues(root, uiState);
        PopulateGasSelect(root, uiState.SelectedGasId);

        if (WidgetUtils.FindById(root, "terraform_atmosphere_grid") is DataGridDefinition atmosphereGrid)
            atmosphereGrid.Rows = [];

        if (WidgetUtils.FindById(root, "terraform_atmosphere_summary_grid") is DataGridDefinition atmSummaryGrid)
            atmSummaryGrid.Rows = [];

        if (WidgetUtils.FindById(root, "terraform_temperature_summary_grid") is DataGridDefinition tempSummaryGrid)
            tempSummaryGrid.Rows = [];

        SetValue(root, "lbl_terraform_installations_value", 0);
        SetValue(root, "lbl_terraform_orbital_modules_value", 0);
        SetValue(root, "lbl_terraform_capacity_value", 0);
        SetValue(root, "lbl_terraform_ratio_value", 0);

        if (FindGrid(root, "terraform_colony_cost_grid") is { } costGrid)
            costGrid.Rows = [];

        if (FindGrid(root, "terraform_species_requirements_grid") is { } specReqGrid)
            specReqGrid.Rows = [];

        if (FindGrid(root, "terraform_hydrographic_grid") is { } hydroGrid)
            hydroGrid.Rows = [];

        if (FindGrid(root, "terraform_radiation_grid") is { } radiationGrid)
            radiationGrid.Rows = [];

        if (FindGrid(root, "terraform_body_rate_grid") is { } bodyRateGrid)
            bodyRateGrid.Rows = [];
    }

    /// <summary>
    /// Scans every entity holding both a gas entry and a body link, keeping those whose linked body
    /// matches bodyId.Id; the cost grows with the total gas entity count, and each call repeats the
    /// scan.
    /// </summary>
    private static List<AtmosphereRow> CollectAtmosphereRows(IWorld world, EntityId bodyId)
    {
        var rows = new List<AtmosphereRow>();
        world.ForEach<GasEntry, AtmosphereBodyLink>((entity, ref gas, ref link) =>
        {
            if (link.BodyEntityId != bodyId.Id)
                return;

            var gasType = GasCatalog.GetById(gas.GasId);
            rows.Add(new AtmosphereRow(
                gas.GasId,
                gasType.Name,
                gasType.Symbol,
                gas.Percentage,
                gas.PartialPressureAtm,
                gas.FrozenOut ? "Frozen" : "Active",
                gasType.IsGreenhouse ? "Yes" : gasType.IsAntiGreenhouse ? "Cooling" : "No",
                gasType.DangerousLevel > 0 ? gasType.DangerousLevel.ToString(CultureInfo.InvariantCulture) : "No",
                gasType.IsGreenhouse,
                gasType.IsAntiGreenhouse));
        });

        return rows;
    }

    /// <summary>
    /// Writes text only when the id resolves to a label widget; otherwise nothing happens.
    /// </summary>
    private static void SetLabel(WidgetDefinition root, string id, string text)
    {
        if (WidgetUtils.FindById(root, id) is LabelDefinition label)
            label.Text = text;
    }

    /// <summary>
    /// Assigns a raw value to a formatter widget, which formats it; ids that are missing or of
    /// another widget type are ignored.
    /// </summary>
    private static void SetValue(WidgetDefinition root, string id, object value)
    {
        if (WidgetUtils.FindById(root, id) is DataFormatterDefinition formatter)
            formatter.Value = value;
    }

    /// <summary>
    /// One gas of a body's atmosphere, holding display strings for the grids along with greenhouse
    /// flags kept as booleans for the pressure sums.
    /// </summary>
    private readonly record struct AtmosphereRow(
        int GasId,
        string Name,
        string Symbol,
        double Percentage,
        double PartialPressureAtm,
        string Status,
        string Greenhouse,
        string Dangerous,
        bool IsGreenhouse,
        bool IsAntiGreenhouse);
}
