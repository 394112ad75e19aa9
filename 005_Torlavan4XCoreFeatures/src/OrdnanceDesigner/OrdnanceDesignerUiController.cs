/*
 * Builds the ordnance designer window. ReloadDesigner clones the registered widget asset, fills
 * every panel from per-connection state held by OrdnanceDesignerUiFeature, and replaces the open
 * window with the result. PopulateLayout first reads the connection's MSP, flag, count, engine,
 * second-stage and name state. It then resolves the owning race and its designs and asks
 * TryBuildCurrentDesign for calculated stats, all before any panel is filled. Each helper looks up
 * widgets by id and does nothing when a widget is absent or of another kind, so the asset's ids
 * and widget types must match the strings used here.
 */
using System.Globalization;
using System.Text;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.State;
using Torlavan4X.Core.Features.OrdnanceDesigner.UI;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.OrdnanceDesigner;

/// <summary>
/// Holds no fields of its own; everything it shows is read afresh from OrdnanceDesignerUiFeature
/// and the world each time a layout is built, so repeated reloads for one connection show the same
/// state.
/// </summary>
internal sealed class OrdnanceDesignerUiController
{
    /// <summary>
    /// Serves both as the key of the widget asset and as the view id passed to NavigateTo.
    /// </summary>
    internal const string AssetId = "ordnance_designer";
    internal const string OrdnanceResearchCategoryId = "Core:MissileResearch";
    /// <summary>
    /// Numeric technology type ids. In this class only the two thrust-modifier ids are looked up,
    /// by GetMaxPowerTechValue and GetMinPowerTechValue, to bound the engine power list.
    /// </summary>
    internal const int WarheadTechTypeId = 12;
    internal const int EnginePowerTechTypeId = 40;
    internal const int ReactorTechTypeId = 41;
    internal const int ActiveSensorTechTypeId = 20;
    internal const int ThermalSensorTechTypeId = 19;
    internal const int EmSensorTechTypeId = 125;
    internal const int GeoSensorTechTypeId = 89;
    internal const int EccmTechTypeId = 83;
    internal const int RadiationTechTypeId = 163;
    internal const int AtgTechTypeId = 275;
    internal const int LaserWarheadTechTypeId = 274;
    internal const int EnginePowerDisplayTechTypeId = 251;
    internal const int EngineSizeTechTypeId = 259;
    internal const int FuelEfficiencyTechTypeId = 65;
    internal const int MaxEngineThrustModifierTechTypeId = 130;
    internal const int MinEngineThrustModifierTechTypeId = 198;

    public void ReloadDesigner(IFeatureContext context, string connectionId, NavMode navMode = NavMode.Shallow)
{
    // Without the registered asset nothing is navigated: the error is logged and the open window
    // stays as it was.
    if (context.Assets.Get<WidgetDefinition>(AssetId) is not { } baseAsset)
    {
        context.Logger.Error("OrdnanceDesigner", $"Missing UI asset: {AssetId}");
        return;
    }

    // The populate steps write into widgets found inside the layout, so they run on the
    // CloneWidget result and not on baseAsset itself.
    var layout = WidgetUtils.CloneWidget(baseAsset);
    PopulateLayout(layout, context, connectionId);

    // Use NavMode.Replace and ViewType.Window to replace the already-open window content in-place.
    // Using the default Shallow would push a NEW window on top of the existing one,
    // leaving the user stranded back on the source view (e.g. Fleet Display)
    // when they close the new window.
    context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Window, layout, NavMode.Replace);
}

public void PatchDesigner(IFeatureContext context, string connectionId)
    {
        // A patch is a full rebuild: ReloadDesigner repopulates every panel and replaces the
        // window content in place.
        ReloadDesigner(context, connectionId, NavMode.Shallow);
    }

    private void PopulateLayout(WidgetDefinition layout, IFeatureContext context, string connectionId)
    {
        // Runs before any of the per-connection state below is read or created.
        OrdnanceDesignerUiFeature.EnsureConnectionDefaults(connectionId);

        OrdnanceMspState msp = OrdnanceDesignerUiFeature.GetOrCreateMspState(connectionId);
        OrdnanceFlagState flags = OrdnanceDesignerUiFeature.GetOrCreateFlagState(connectionId);
        OrdnanceCountState counts = OrdnanceDesignerUiFeature.GetOrCreateCountState(connectionId);
        EngineSelection engine = OrdnanceDesignerUiFeature.GetOrCreateEngineSelection(connectionId);
        SecondStageSelection secondStage = OrdnanceDesignerUiFeature.GetOrCreateSecondStageSelection(connectionId);
        OrdnanceNameState names = OrdnanceDesignerUiFeature.GetOrCreateNameState(connectionId);

        string playerId = OrdnanceDesignerUiFeature.GetPlayerId(connectionId);
        // designs holds this race's ordnance designs and feeds the toolbar select, the
        // second-stage select and the designs grid.
        EntityId ownerRaceId = OrdnanceDesignerUiFeature.ResolveOwnerRaceId(context.World, playerId);
        var designs = OrdnanceDesignerUiFeature.GetRaceDesigns(context.World, ownerRaceId);

        // Stats are calculated once for the whole layout. When this fails, hasStats is false, the
        // helpers given hasStats ? stats : null receive null and show their empty text, and
        // calculationError carries the message to the summary and status.
        bool hasStats = OrdnanceDesignerUiFeature.TryBuildCurrentDesign(context, connectionId, out var currentInput, out var stats, out var calculationError);

        PopulateToolbar(layout, context, connectionId, ownerRaceId, designs);
        PopulateMspGrid(layout, msp, flags, counts, stats);
        PopulateEnginePanel(layout, context, engine, stats, flags);
        PopulateSecondStagePanel(layout, context, secondStage, designs, currentInput!, stats!);
        SetText(layout, "ordnance_company_name_input", names.CompanyName);
        SetText(layout, "ordnance_design_name_input", names.DesignName);
        SetSummary(layout, context, connectionId, currentInput!, hasStats ? stats : null, calculationError);
        SetStatus(layout, connectionId, calculationError, hasStats ? stats : null);
        SetActionButtons(layout, connectionId);
        SetFieldPresentation(layout, flags, hasStats ? stats : null);
        PopulateDesignsGrid(layout, designs, connectionId);
        PopulateAttributeGrid(layout, context, currentInput!, hasStats ? stats : null);
        ApplyModalState(layout, connectionId);
    }

    private static void PopulateEnginePanel(WidgetDefinition layout, IFeatureContext context, EngineSelection engine, OrdnanceStats? stats, OrdnanceFlagState flags)
    {
        // The same three flags hide the engine panel in SetFieldPresentation; here they blank both
        // select values and put N/A in the engine stats grid.
        bool suppressEngine = flags.NoEngine || flags.ShipDecoy || flags.HasFighterPod;

        // ── Engine Power Select ────────────────────────────────────────
        if (WidgetUtils.FindById(layout, "ordnance_engine_power_select") is SelectDefinition powerSelect)
        {
            // Options are rebuilt on every load, and the selected value must equal one option
            // Value string exactly, which is why PowerModifier is formatted with the same "0.####"
            // invariant pattern as the Values.
            powerSelect.Options = [];
            // Worked example with both fallbacks (max 1.0, min 0.5): the displayed ceiling is 2.0
            // and rows run 0.50, 0.55 … 2.00, which is 31 options.
            double maxPower = GetMaxPowerTechValue(context);
            double maxDisplayedPower = maxPower * 2.0;
            double minPower = GetMinPowerTechValue(context);

            // Generate rows exactly from the configured unlocked min thrust modifier
            // through 2x the maximum thrust modifier.
            for (double p = minPower; p <= maxDisplayedPower + 0.001; p += 0.05)
            {
                // p picks up binary rounding error from repeated 0.05 steps. Rounding to two
                // places gives clean values, the 0.001 slack in the loop bound keeps the last
                // step, and this check drops any rounded value that still overshoots.
                double power = Math.Round(p, 2);
                if (power > maxDisplayedPower)
                {
                    break;
                }

                // Base fuel is power^2.5, e.g. 1.5 gives 2.76. Above maxPower it is multiplied by
                // (power − maxPower) / maxPower × 4 + 1: with maxPower 1.0, power 1.5 gives a
                // penalty of 3 and fuel 8.28, while power 1.0 keeps fuel 1.0.
                double fuel = Math.Round(System.Math.Pow(power, 2.5), 2);
                if (power > maxPower && maxPower > 0.0)
                {
                    double penalty = (power - maxPower) / maxPower * 4.0 + 1.0;
                    fuel = Math.Round(fuel * penalty, 2);
                }

                // The label shows the modifier as a percentage, e.g. 0.75 becomes "75"; the Value
                // keeps the raw modifier to four decimals in invariant culture, so its decimal
                // separator is always a dot.
                string pctStr = (power * 100.0).ToString("0.#", CultureInfo.InvariantCulture);

                powerSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = $"Engine Power: {pctStr}%   Fuel Consumption: {fuel:0.##}",
                    Value = power.ToString("0.####", CultureInfo.InvariantCulture)
                });
            }

            // No selection is shown while the missile carries no engine.
            powerSelect.Value = suppressEngine ? string.Empty : engine.PowerModifier.ToString("0.####", CultureInfo.InvariantCulture);
        }

        // ── Engine Size Select ────────────────────────────────────────
        if (WidgetUtils.FindById(layout, "ordnance_engine_size_select") is SelectDefinition sizeSelect)
        {
            // Three tiers of step size: 0.01 MSP from 0.10 to 2.99 (290 options), 0.1 from 3.0 to
            // 9.9 (70), and 0.5 from 10.0 to 50.0 inclusive (81). Each loop bound sits between two
            // steps so floating drift neither drops nor repeats an end value.
            sizeSelect.Options = [];

            // Tier 1: 0.10 -> 2.99
            for (double p = 0.10; p < 2.999; p += 0.01)
            {
                double size = Math.Round(p, 2);
                // Fuel consumption falls as size grows, as sqrt(200 / size): 0.5 MSP gives 20, 2.0
                // gives 10 and 50 gives 2.
                double fuel = Math.Round(Math.Sqrt(200.0 / size), 2);
                sizeSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = $"Engine Size: {size:0.00} MSP   Fuel Consumption: {fuel:0.##}",
                    Value = size.ToString("0.####", CultureInfo.InvariantCulture)
                });
            }
            // Tier 2: 3.0 -> 9.9
            for (double p = 3.0; p < 9.99; p += 0.1)
            {
                // Label and Value differ in form: 4.0 is labelled "4.0" but its Value is "4",
                // since "0.####" drops trailing zeros.
                double size = Math.Round(p, 1);
                double fuel = Math.Round(Math.Sqrt(200.0 / size), 2);
                sizeSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = $"Engine Size: {size:0.0} MSP   Fuel Consumption: {fuel:0.##}",
                    Value = size.ToString("0.####", CultureInfo.InvariantCulture)
                });
            }
            // Tier 3: 10.0 -> 50.0
            for (double p = 10.0; p <= 50.01; p += 0.5)
            {
                double size = Math.Round(p, 1);
                double fuel = Math.Round(Math.Sqrt(200.0 / size), 2);
                sizeSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = $"Engine Size: {size:0.0} MSP   Fuel Consumption: {fuel:0.##}",
                    Value = size.ToString("0.####", CultureInfo.InvariantCulture)
                });
            }

            // Matching the option list works because EngineSizeMsp goes through the same "0.####"
            // invariant pattern, so 4.0 becomes "4" on both sides.
            sizeSelect.Value = suppressEngine ? string.Empty : engine.EngineSizeMsp.ToString("0.####", CultureInfo.InvariantCulture);
        }

        if (WidgetUtils.FindById(layout, "ordnance_engine_stats") is PropertyGridDefinition engineStatsGrid)
        {
            // N/A appears both when the flags suppress the engine and when no stats were
            // calculated.
            if (suppressEngine || stats is null)
            {
                engineStatsGrid.Sections = PropertyGridBuilder.Create()
                    .Section()
                        .Field("Engine Power", "N/A")
                        .Field("Total Engine Cost", "N/A")
                        .Field("Fuel Efficiency", "N/A")
                        .Field("Fuel per EPH", "N/A")
                    .Build();
            }
            else
            {
                // Display-only text, formatted with the current culture rather than the invariant
                // culture used for option Values.
                engineStatsGrid.Sections = PropertyGridBuilder.Create()
                    .Section()
                        .Field("Engine Power", stats.EnginePower.ToString("0.##"))
                        .Field("Total Engine Cost", stats.EngineCost.ToString("0.##"))
                        .Field("Fuel Efficiency", stats.FuelConsumptionRate.ToString("0.###"))
                        .Field("Fuel per EPH", stats.FuelPerHour.ToString("0.##"))
                    .Build();
            }
        }
    }

    private static double GetMaxPowerTechValue(IFeatureContext context)
    {
        try
        {
            // Resolves the technologies currently unlocked and picks the best unlocked handle of
            // the max thrust-modifier type; a negative handle means none is unlocked.
            var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, context.Registry, 0, 0);
            int th = OrdnanceDesignerUiFeature.GetBestUnlockedTechHandle(context.Registry, unlocked, [MaxEngineThrustModifierTechTypeId]);
            // Falls back to 1.0 when no such tech is unlocked, when its Additional Info 1 is zero
            // or negative, or when any step throws, so the power list always has a positive
            // ceiling.
            if (th < 0) return 1.0;

            // Additional Info 1, if populated, drives the generated option
            // list up to 2x the selected thrust modifier.
            double val = TechnologyRegistry.GetAdditionalInfo(context.Registry, th, 1);
            return val > 0 ? val : 1.0;
        }
        catch { return 1.0; }
    }

    private static double GetMinPowerTechValue(IFeatureContext context)
    {
        try
        {
            var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, context.Registry, 0, 0);
            int th = OrdnanceDesignerUiFeature.GetBestUnlockedTechHandle(context.Registry, unlocked, [MinEngineThrustModifierTechTypeId]);
            // Falls back to 0.5 under the same three conditions. Nothing orders min against max
            // here: a minimum above twice the maximum would leave the power loop with no options.
            if (th < 0) return 0.5;

            // Additional Info 1, if populated, drives the actual generated option
            // list from the minimum thrust modifier through 2x the selected modifier.
            double val = TechnologyRegistry.GetAdditionalInfo(context.Registry, th, 1);
            return val > 0 ? val : 0.5;
        }
        catch { return 0.5; }
    }
    
    private static void PopulateSecondStagePanel(WidgetDefinition layout, IFeatureContext context, SecondStageSelection secondStage, IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs, MissileDesignInput? currentInput, OrdnanceStats? stats)
    {
        // The select and both inputs always show the stored selection, even when the stats grid
        // below falls back to N/A.
        PopulateSecondStageSelect(layout, secondStage.DesignEntityId, designs);
        SetInputValue(layout, "ordnance_second_stage_count", secondStage.Count);
        SetInputValue(layout, "ordnance_second_stage_range", secondStage.SeparationRange);

        if (WidgetUtils.FindById(layout, "ordnance_second_stage_stats") is PropertyGridDefinition stageGrid)
        {
            // Totals appear only for a positive design id and a positive count whose entity still
            // exists and has an OrdnanceDesign; every other case uses SetSecondStageGridNA.
            if (secondStage.DesignEntityId > 0 && secondStage.Count > 0)
            {
                var entity = context.World.GetEntity(new EntityId(secondStage.DesignEntityId, 0));
                if (entity is not null && entity.Has<OrdnanceDesign>())
                {
                    OrdnanceDesign design = entity.Get<OrdnanceDesign>();
                    // Example: a 3 MSP design costing 1.5 with a count of 4 shows Total Size 12
                    // and Total Cost 6.
                    int missileCount = Math.Max(1, secondStage.Count);
                    stageGrid.Sections = PropertyGridBuilder.Create()
                        .Section()
                            .Field("Missile Size", $"{design.TotalMsp:0.###}")
                            .Field("Missile Cost", $"{design.Cost:0.###}")
                            .Field("Total Size", $"{design.TotalMsp * missileCount:0.###}")
                            .Field("Total Cost", $"{design.Cost * missileCount:0.###}")
                        .Build();
                }
                else
                {
                    SetSecondStageGridNA(stageGrid);
                }
            }
            else
            {
                SetSecondStageGridNA(stageGrid);
            }
        }
    }

    /// <summary>
    /// Uses the same four field names as the populated grid, with N/A in place of each value.
    /// </summary>
    private static void SetSecondStageGridNA(PropertyGridDefinition grid)
    {
        grid.Sections = PropertyGridBuilder.Create()
            .Section()
                .Field("Missile Size", "N/A")
                .Field("Missile Cost", "N/A")
                .Field("Total Size", "N/A")
                .Field("Total Cost", "N/A")
            .Build();
    }

    private static void PopulateSecondStageSelect(WidgetDefinition layout, long selectedEntityId, IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs)
    {
        if (WidgetUtils.FindById(layout, "ordnance_second_stage_select") is not SelectDefinition select)
        {
            return;
        }

        // "0" stands for no second stage, and any stored id of zero or less selects it; every
        // other Value is a design's entity id as an invariant string.
        select.Options = [new SelectOptionDefinition { Label = "No second stage", Value = "0" }];
        for (int i = 0; i < designs.Count; i++)
        {
            OrdnanceDesignerUiFeature.OrdnanceDesignRecord row = designs[i];
            select.Options.Add(new SelectOptionDefinition
            {
                Label = $"{row.DisplayName} ({row.Design.TotalMsp:0.##} MSP)",
                Value = row.Id.Id.ToString(CultureInfo.InvariantCulture)
            });
        }

        select.Value = selectedEntityId > 0 ? selectedEntityId.ToString(CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>
    /// Doubles are written with up to four decimals in invariant culture; the int overload below
    /// writes plain invariant digits.
    /// </summary>
    private static void SetInputValue(WidgetDefinition layout, string id, double value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
        {
            input.Value = value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }

    private static void SetInputValue(WidgetDefinition layout, string id, int value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
        {
            input.Value = value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Names are shown in input widgets, so this only matches an InputDefinition and leaves labels
    /// alone.
    /// </summary>
    private static void SetText(WidgetDefinition layout, string id, string value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
        {
            input.Value = value;
        }
    }

    private static void SetLabel(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is LabelDefinition label)
        {
            label.Text = text;
        }
    }

    private static void SetCheckbox(WidgetDefinition layout, string id, bool value)
    {
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
        {
            checkbox.IsChecked = value;
        }
    }

    private static void PopulateToolbar(WidgetDefinition layout, IFeatureContext context, string connectionId, EntityId ownerRaceId, IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs)
    {
        // Race options are every world race with a non-blank name, sorted case-insensitively.
        // Label and Value are both the name, so the selection is matched by name, not by entity
        // id.
        if (WidgetUtils.FindById(layout, "ordnance_race_select") is SelectDefinition raceSelect)
        {
            var races = new List<(long Id, string Name)>();
            context.World.ForEach((EntityId id, ref RaceComponent race) =>
            {
                string name = race.Name.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    races.Add((id.Id, name));
                }
            });

            races.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            raceSelect.Options = [];
            foreach ((_, string name) in races)
            {
                raceSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = name,
                    Value = name
                });
            }

            // A stored per-connection choice wins; only when none is stored is the owner race's
            // name looked up. If neither yields a name the select gets an empty value.
            string selectedRace = OrdnanceDesignerUiFeature.SelectedRaceByConnection.GetValueOrDefault(connectionId, string.Empty);
            if (string.IsNullOrWhiteSpace(selectedRace) && ownerRaceId != EntityId.Invalid)
            {
                context.World.ForEach((EntityId id, ref RaceComponent race) =>
                {
                    if (id == ownerRaceId)
                    {
                        selectedRace = race.Name.ToString();
                    }
                });
            }

            raceSelect.Value = selectedRace;
        }

        // "0" marks the placeholder entry; the stored design id selects a design and falls back to
        // the placeholder when it is zero or less.
        if (WidgetUtils.FindById(layout, "ordnance_previous_design_select") is SelectDefinition previousDesignSelect)
        {
            previousDesignSelect.Options =
            [
                new SelectOptionDefinition { Label = "Select a design to load", Value = "0" }
            ];

            for (int i = 0; i < designs.Count; i++)
            {
                OrdnanceDesignerUiFeature.OrdnanceDesignRecord row = designs[i];
                previousDesignSelect.Options.Add(new SelectOptionDefinition
                {
                    Label = $"{row.DisplayName} ({row.Design.TotalMsp:0.##} MSP)",
                    Value = row.Id.Id.ToString(CultureInfo.InvariantCulture)
                });
            }

            long selectedId = OrdnanceDesignerUiFeature.SelectedDesignByConnection.GetValueOrDefault(connectionId, 0L);
            previousDesignSelect.Value = selectedId > 0 ? selectedId.ToString(CultureInfo.InvariantCulture) : "0";
        }

        if (WidgetUtils.FindById(layout, "ordnance_freeze_name") is CheckboxDefinition freezeName)
        {
            // Unchecked when the connection has no stored freeze choice.
            freezeName.IsChecked = OrdnanceDesignerUiFeature.FreezeNameByConnection.GetValueOrDefault(connectionId, false);
        }
    }

    private static void PopulateMspGrid(WidgetDefinition layout, OrdnanceMspState msp, OrdnanceFlagState flags, OrdnanceCountState counts, OrdnanceStats? stats)
    {
        if (WidgetUtils.FindById(layout, "ordnance_msp_grid") is not DataGridDefinition grid)
        {
            return;
        }

        // Priority is fighter pod, then ship decoy, then laser warhead, then the plain warhead
        // label; the one row is relabelled rather than extra rows being added.
        string warheadLabel = flags.HasFighterPod ? "Pod Size" : (flags.ShipDecoy ? "Decoy Signature" : (flags.LaserWarhead ? "Laser Warhead" : "Warhead Strength"));

        // Each row is a dictionary keyed by column: id, label, msp for the stored input and value
        // for the calculated result.
        var rows = new List<Dictionary<string, object?>>();

        // ── Basics ───────────────────────────────────────────────────────
        AddNumberRow(rows, "msp_warhead", warheadLabel, msp.WarheadMsp, stats is null ? "-" : stats.WarheadStrength.ToString("0.##"));
        // Calculated columns show "-" whenever there are no stats; the msp column always shows the
        // stored input.
        AddNumberRow(rows, "msp_fuel", "Fuel Capacity", msp.FuelMsp, stats is null ? "-" : stats.FuelUnits.ToString("0"));
        // The reactor row shows the calculated reactor size with a read-only msp cell, so it has
        // no stored input of its own; without stats it reads 0.
        AddReadonlyRow(rows, "msp_reactor", "Reactor", stats?.ReactorMsp ?? 0.0, stats is null ? "-" : stats.ReactorMsp.ToString("0.###"));

        // ── Sensors & targeting (displayed in attribute order: Active, Thermal, EM, Geo) ──
        AddNumberRow(rows, "msp_active_sensor", "Active Sensor", msp.ActiveSensorMsp, stats is null ? "-" : stats.ActiveSensorStrength.ToString("0.##"));
        AddNumberRow(rows, "msp_thermal_sensor", "Thermal Sensor", msp.ThermalSensorMsp, stats is null ? "-" : stats.ThermalSensorStrength.ToString("0.##"));
        AddNumberRow(rows, "msp_em_sensor", "EM Sensor", msp.EmSensorMsp, stats is null ? "-" : stats.EmSensorStrength.ToString("0.##"));
        AddNumberRow(rows, "msp_geo_sensor", "Geo Sensor", msp.GeoSensorMsp, stats is null ? "-" : stats.GeoSensorStrength.ToString("0.##"));
        // Count rows reuse AddNumberRow, so each integer count passes through the double "0.####"
        // format in the msp column and is echoed unchanged in the value column.
        AddNumberRow(rows, "count_decoys", "Missile Decoys", counts.NumDecoys, counts.NumDecoys.ToString());
        AddNumberRow(rows, "count_warheads", "Multiple Warheads", counts.MultipleWarheads, counts.MultipleWarheads.ToString());
        AddNumberRow(rows, "count_resolution", "Active Resolution", counts.Resolution, counts.Resolution.ToString());

        // ── Booleans (follow the sensors) ───────────────────────────────
        AddCheckboxRow(rows, "flag_eccm", "ECCM", flags.Eccm);
        AddCheckboxRow(rows, "flag_atg", "Terminal Guidance", flags.Atg);
        AddCheckboxRow(rows, "flag_retargeting", "Retarget Capability", flags.Retargeting);
        AddCheckboxRow(rows, "flag_laser_warhead", "Laser Warhead", flags.LaserWarhead);
        // The detonation range rows exist only while the laser warhead flag is set; otherwise they
        // are left out of the row list, not hidden.
        if (flags.LaserWarhead)
        {
            AddNumberRow(rows, "count_min_det", "Min Deton. Range", counts.MinDetonation, counts.MinDetonation.ToString());
            AddNumberRow(rows, "count_max_det", "Max Deton. Range", counts.MaxDetonation, counts.MaxDetonation.ToString());
        }
        AddCheckboxRow(rows, "flag_ship_decoy", "Decoy Missile", flags.ShipDecoy);
        AddCheckboxRow(rows, "flag_enhanced_radiation", "Enhanced Radiation", flags.EnhancedRadiation);
        // Shown checked when a fighter pod is fitted even if NoEngine itself is false, matching
        // the engine suppression in PopulateEnginePanel.
        AddCheckboxRow(rows, "flag_no_engine", "No Engine", flags.NoEngine || flags.HasFighterPod);

        // Replaces the whole row list, so no earlier row survives a reload.
        grid.Rows = rows;
    }

    /// <summary>
    /// msp holds a string here, whereas AddCheckboxRow stores a bool in the same column.
    /// </summary>
    private static void AddNumberRow(List<Dictionary<string, object?>> rows, string id, string label, double mspValue, string displayValue)
    {
        rows.Add(new Dictionary<string, object?>
        {
            ["id"] = id,
            ["label"] = label,
            ["msp"] = mspValue.ToString("0.####", CultureInfo.InvariantCulture),
            ["value"] = displayValue
        });
    }

    /// <summary>
    /// The _cellEditors entry makes the grid render this row's msp cell as a checkbox; the value
    /// column is a fixed dash.
    /// </summary>
    private static void AddCheckboxRow(List<Dictionary<string, object?>> rows, string id, string label, bool isChecked)
    {
        rows.Add(new Dictionary<string, object?>
        {
            ["id"] = id,
            ["label"] = label,
            ["msp"] = isChecked,
            ["value"] = "-",
            ["_cellEditors"] = new Dictionary<string, object?>
            {
                ["msp"] = "checkbox"
            }
        });
    }

    /// <summary>
    /// Like AddNumberRow, but the msp cell is marked read-only through _cellEditors.
    /// </summary>
    private static void AddReadonlyRow(List<Dictionary<string, object?>> rows, string id, string label, double mspValue, string displayValue)
    {
        rows.Add(new Dictionary<string, object?>
        {
            ["id"] = id,
            ["label"] = label,
            ["msp"] = mspValue.ToString("0.####", CultureInfo.InvariantCulture),
            ["value"] = displayValue,
            ["_cellEditors"] = new Dictionary<string, object?>
            {
                ["msp"] = "readonly"
            }
        });
    }

    private static void PopulateDesignsGrid(WidgetDefinition layout, IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs, string connectionId)
    {
        if (WidgetUtils.FindById(layout, "ordnance_existing_designs_grid") is DataGridDefinition grid)
        {
            // Each row carries the entity id twice, as id and entityId, and isSelected compares it
            // against the stored per-connection choice.
            long selected = OrdnanceDesignerUiFeature.SelectedDesignByConnection.GetValueOrDefault(connectionId, 0L);
            grid.Rows = [];
            for (int i = 0; i < designs.Count; i++)
            {
                OrdnanceDesignerUiFeature.OrdnanceDesignRecord row = designs[i];
                grid.Rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = row.Id.Id,
                    ["entityId"] = row.Id.Id,
                    ["name"] = row.DisplayName,
                    ["type"] = BuildGridType(row),
                    ["msp"] = row.Design.TotalMsp.ToString("0.##", CultureInfo.InvariantCulture),
                    ["isSelected"] = row.Id.Id == selected
                });
            }

            // The footer switches to an explicit empty-state message when the race has no designs.
            grid.FooterLeftText = designs.Count == 0 ? "No ordnance designs exist for the current race." : $"{designs.Count} design(s) available.";
        }
    }

    private static void SetSummary(WidgetDefinition layout, IFeatureContext context, string connectionId, MissileDesignInput input, OrdnanceStats? stats, string? calculationError)
    {
        // Look up the player's interface preferences so we can choose between
        // the classic text layout and the new structured spec card.
        bool useCard = stats is not null && ResolveSpecDisplay(context, connectionId) == "card";

        if (useCard)
        {
            // ── Card layout: populate the spec panel ──
            if (WidgetUtils.FindById(layout, "ordnance_specs_glass") is PanelDefinition glassPanel)
            {
                // Replaces all children of the spec panel with a single vertical stack built from
                // stats.
                glassPanel.Children =
                [
                    new StackDefinition
                    {
                        Orientation = "Vertical",
                        Width = "100%",
                        Classes = ["ps-spec-panel"],
                        Children = OrdnanceSpecCardBuilder.Build(stats!)
                    }
                ];
            }

            // Returning here leaves the classic text label untouched while the card is in use.
            return;
        }

        // Classic text layout fallback.
        if (WidgetUtils.FindById(layout, "ordnance_specs_text") is not LabelDefinition label)
        {
            return;
        }

        if (stats is null)
        {
            // Without stats the label shows calculationError, or a configuration hint when the
            // error is blank.
            label.Text = string.IsNullOrWhiteSpace(calculationError) ? "Configure the ordnance designer to see missile statistics." : calculationError;
            return;
        }

        // Worked example: TotalFlightTime 7200 gives 2 hours, and TotalRange 45,000,000 prints as
        // "45.0m km".
        double flightHours = stats.TotalFlightTime / 3600.0;
        double rangeMillion = stats.TotalRange / 1_000_000.0;
        // The ATG modifier is clamped to at least 1, so it can raise the speeds below but never
        // lower them. Each figure is speed × 10 × modifier divided by 100, 50 or 25: at 20,000
        // km/s and modifier 1 that gives 2,000, 4,000 and 8,000 km/s.
        double atgModifier = Math.Max(1.0, stats.AtgModifier);
        double speed100 = stats.Speed * 10.0 * atgModifier / 100.0;
        double speed50 = stats.Speed * 10.0 * atgModifier / 50.0;
        double speed25 = stats.Speed * 10.0 * atgModifier / 25.0;

        var sb = new StringBuilder();
        sb.Append($"Missile Size: {stats.TotalMsp:0.##} MSP  ({stats.TotalTons:0.##} Tons)");
        // Warhead and radiation parts are appended to the first line only when their values are
        // positive.
        if (stats.WarheadStrength > 0)
        {
            sb.Append($"     Warhead: {stats.WarheadStrength:0.##}");
        }
        if (stats.RadiationDamage > 0)
        {
            sb.Append($"    Radiation Damage: {stats.RadiationDamage:0.##}");
        }
        sb.AppendLine();

        sb.AppendLine($"Speed: {stats.Speed:#,##0.#} km/s     Fuel: {stats.FuelUnits:#,##0}     Flight Time: {flightHours:#,##0} hours     Range: {rangeMillion:#,##0.0}m km");
        sb.AppendLine($"Cost Per Missile: {stats.Cost:0.##}     Development Cost: {stats.DevelopmentCost:#,##0}");
        sb.AppendLine();
        sb.AppendLine($"100% Chance to Hit: {speed100:#,##0} km/s   50% Chance: {speed50:#,##0} km/s   25% Chance: {speed25:#,##0} km/s");

        if (stats.LaserWarheadStrength > 0)
        {
            sb.AppendLine();
            // The far range printed is the larger of the two detonation ranges, so it never reads
            // below the near one.
            sb.AppendLine($"Laser Warhead: {stats.LaserWarheadStrength:0.##}  Impact: {input.MinDetonationRange:0} km -> {stats.LaserImpactAtMinRange:0.###} | {Math.Max(input.MinDetonationRange, input.MaxDetonationRange):0} km -> {stats.LaserImpactAtMaxRange:0.###}");
        }

        // The stage 1 range here uses stats.Range, whereas the speed line above reports
        // stats.TotalRange.
        if (input.SecondStage is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"Second Stage: {input.SecondStageCount} stage(s) | Stage 1 Range {stats.Range / 1_000_000.0:#,##0.0}m km | Separation Range {input.SeparationRange / 1_000_000.0:#,##0.0}m km");
        }

        // Chemical / mineral resource requirements for one missile.
        string materialBreakdown = BuildMaterialBreakdown(stats);
        // The materials heading appears only when some mineral cost is positive, and the fuel line
        // sits inside that block, so a design with no mineral costs shows no fuel line here
        // either.
        if (!string.IsNullOrWhiteSpace(materialBreakdown))
        {
            sb.AppendLine();
            sb.AppendLine("Materials Required");
            sb.Append(materialBreakdown);

            if (stats.FuelUnits > 0)
            {
                sb.AppendLine($"Fuel:  {stats.FuelUnits:#,##0}");
            }
        }

        label.Text = sb.ToString();
    }

    /// <summary>
    /// Returns "classic" when the settings service cannot be resolved or any lookup throws, and
    /// "card" when the player's SpecDisplay setting is blank; any other stored value passes
    /// through, and SetSummary uses the card only for exactly "card".
    /// </summary>
    private static string ResolveSpecDisplay(IFeatureContext context, string connectionId)
    {
        try
        {
            var settings = (context as IFeatureServiceContext)?.Services?.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
            if (settings is null)
            {
                return "classic";
            }

            // A missing Network gives an empty player id, which is still passed on to
            // GetInterfaceSettings.
            string playerId = context.Network?.GetPlayerId(connectionId) ?? string.Empty;
            string id = settings.GetInterfaceSettings(playerId).SpecDisplay;
            return string.IsNullOrWhiteSpace(id) ? "card" : id;
        }
        catch
        {
            return "classic";
        }
    }

    private static void SetStatus(WidgetDefinition layout, string connectionId, string? calculationError, OrdnanceStats? stats)
    {
        if (WidgetUtils.FindById(layout, "ordnance_status_text") is not LabelDefinition label)
        {
            return;
        }

        // Precedence: a stored per-connection status message first, then the calculation error,
        // then an empty label.
        string statusText = OrdnanceDesignerUiFeature.GetStatusText(connectionId);

        if (!string.IsNullOrWhiteSpace(statusText))
        {
            label.Text = statusText;
            return;
        }

        if (!string.IsNullOrWhiteSpace(calculationError))
        {
            label.Text = calculationError;
            return;
        }

        label.Text = stats is null ? string.Empty : string.Empty;
    }

    private static void SetActionButtons(WidgetDefinition layout, string connectionId)
    {
        if (WidgetUtils.FindById(layout, "ordnance_instant_button") is ButtonDefinition instantButton)
        {
            // The instant button is visible only for connections in space-master mode.
            instantButton.IsVisible = OrdnanceDesignerUiFeature.IsSpaceMasterMode(connectionId);
        }
    }

    private static void SetFieldPresentation(WidgetDefinition layout, OrdnanceFlagState flags, OrdnanceStats? stats)
    {
        if (WidgetUtils.FindById(layout, "ordnance_engine_panel") is PanelDefinition enginePanel)
        {
            // Same three flags as suppressEngine in PopulateEnginePanel. The second-stage panel
            // below ignores NoEngine, so an engineless missile still shows its second-stage panel.
            enginePanel.IsVisible = !flags.NoEngine && !flags.ShipDecoy && !flags.HasFighterPod;
        }

        if (WidgetUtils.FindById(layout, "ordnance_second_stage_panel") is PanelDefinition secondStagePanel)
        {
            secondStagePanel.IsVisible = !flags.ShipDecoy && !flags.HasFighterPod;
        }
    }

    private static void ApplyModalState(WidgetDefinition layout, string connectionId)
    {
        if (WidgetUtils.FindById(layout, "ordnance_load_confirm_modal") is ModalDefinition modal)
        {
            // Visibility comes from a per-connection flag and defaults to hidden; PopulateLayout
            // calls this last.
            modal.IsVisible = OrdnanceDesignerUiFeature.LoadConfirmVisibleByConnection.GetValueOrDefault(connectionId, false);
        }
    }

    // Mineral symbols, indexed to match OrdnanceStats.MaterialCosts.
    private static readonly string[] MineralNames =
    [
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
        "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    ];

    private static void PopulateAttributeGrid(WidgetDefinition layout, IFeatureContext context, MissileDesignInput? input, OrdnanceStats? stats)
    {
        if (WidgetUtils.FindById(layout, "ordnance_attribute_grid") is not PropertyGridDefinition atGrid)
        {
            return;
        }

        // Without a design input every field shows a dash. With one, the laser fields are added
        // only for laser-warhead designs, so the grid has 14 or 17 fields.
        if (input is null)
        {
            atGrid.Sections = PropertyGridBuilder.Create()
                .Section()
                    .Field("Warhead Strength per MSP", "—")
                    .Field("Engine Power per MSP", "—")
                    .Field("Fuel Consumption per EPH", "—")
                    .Field("Max Power Boost", "—")
                    .Field("ECCM Level", "—")
                    .Field("Active Sensor Strength per MSP", "—")
                    .Field("Thermal Sensor Strength per MSP", "—")
                    .Field("EM Sensor Strength per MSP", "—")
                    .Field("Geo Sensor Strength per MSP", "—")
                    .Field("Reactor Power per MSP", "—")
                    .Field("Missile ECM Level", "—")
                    .Field("Enhanced Radiation Modifier", "—")
                    .Field("Active Terminal Guidance", "—")
                    .Field("Multiple Warheads", "—")
                .Build();
            return;
        }

        var registry = context.Registry;

        var grid = PropertyGridBuilder.Create().Section();
        // Each tech field shows Additional Info 1 of the selected handle through
        // GetTechDisplayValue; the null-forgiving operator only satisfies its nullable return
        // type, since every path there returns a string.
        grid.Field("Warhead Strength per MSP", GetTechDisplayValue(registry, input.WarheadTechHandle)!);
        grid.Field("Engine Power per MSP", GetTechDisplayValue(registry, input.EnginePowerTechHandle)!);
        grid.Field("Fuel Consumption per EPH", GetTechDisplayValue(registry, input.FuelEfficiencyTechHandle)!);
        grid.Field("Max Power Boost", GetTechDisplayValue(registry, input.MaxEngineThrustModifierTechHandle)!);
        grid.Field("ECCM Level", GetTechDisplayValue(registry, input.EccmTechHandle)!);
        grid.Field("Active Sensor Strength per MSP", GetTechDisplayValue(registry, input.ActiveSensorTechHandle)!);
        grid.Field("Thermal Sensor Strength per MSP", GetTechDisplayValue(registry, input.ThermalSensorTechHandle)!);
        grid.Field("EM Sensor Strength per MSP", GetTechDisplayValue(registry, input.EmSensorTechHandle)!);
        grid.Field("Geo Sensor Strength per MSP", GetTechDisplayValue(registry, input.GeoSensorTechHandle)!);
        grid.Field("Reactor Power per MSP", GetTechDisplayValue(registry, input.ReactorTechHandle)!);

        if (input.HasLaserWarhead)
        {
            grid.Field("Laser Warhead Damage Efficiency", GetTechDisplayValue(registry, input.LaserWarheadTechHandle)!);
            grid.Field("Laser Warhead Focus", $"{input.MinDetonationRange:#,##0} km");
            grid.Field("Laser Warhead Tracking Range", $"{input.MaxDetonationRange:#,##0} km");
        }

        grid.Field("Missile ECM Level", GetTechDisplayValue(registry, input.EccmTechHandle)!);
        // A negative radiation handle gives "No Tech" directly, the same text GetTechDisplayValue
        // returns for it.
        string radDisplay = input.RadiationTechHandle >= 0 ? GetTechDisplayValue(registry, input.RadiationTechHandle)! : "No Tech";
        grid.Field("Enhanced Radiation Modifier", radDisplay);
        // ATG reads Additional Info 0, not 1 as the other techs do, and shows "0%" when the design
        // has no ATG.
        string atgDisplay = input.HasAtg ? FormatTechDisplay(TechnologyRegistry.GetAdditionalInfo(registry, input.AtgTechHandle, 0)) : "0%";
        grid.Field("Active Terminal Guidance", atgDisplay);
        // Only a count above one reports Yes.
        grid.Field("Multiple Warheads", input.MultipleWarheads > 1 ? "Yes" : "No");

        atGrid.Sections = grid.Build();
    }

    private static string? GetTechDisplayValue(IGameRegistry registry, int handle)
    {
        // A negative handle means no technology is selected; a zero or negative Additional Info 1
        // also reads as "No Tech".
        if (handle < 0)
        {
            return "No Tech";
        }

        double val = TechnologyRegistry.GetAdditionalInfo(registry, handle, 1);
        return val > 0.0 ? FormatTechDisplay(val) : "No Tech";
    }

    private static string FormatTechDisplay(double value)
    {
        // Whole numbers print without decimals (3.0 gives "3"), others keep up to four decimals
        // (1.23456 gives "1.2346"), and zero or negative values print "0".
        if (value <= 0)
        {
            return "0";
        }
        if (value == System.Math.Floor(value))
        {
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        }
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static string BuildMaterialBreakdown(OrdnanceStats stats)
    {
        var sb = new StringBuilder();
        // Stops at the shorter of the cost array and the eleven names, so costs past the name list
        // are not shown, and zero or negative costs are skipped.
        for (int i = 0; i < stats.MaterialCosts.Length && i < MineralNames.Length; i++)
        {
            double cost = stats.MaterialCosts[i];
            if (cost <= 0)
            {
                continue;
            }

            // "Duranium   525"
            sb.AppendLine($"{MineralNames[i]}  {cost:0.###}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Maps an ordnance design to a compact grid type tag, suffixed when it
    /// is a prototype or still in R&amp;D.
    /// </summary>
    private static string BuildGridType(OrdnanceDesignerUiFeature.OrdnanceDesignRecord row)
    {
        // Unlisted OrdnanceType values fall back to the enum member's name.
        string baseType = row.Design.OrdnanceType switch
        {
            OrdnanceType.AntiShipMissile => "ASM",
            OrdnanceType.AntiMissileMissile => "AMM",
            OrdnanceType.ShipDecoy => "Decoy",
            OrdnanceType.Buoy => "Buoy",
            OrdnanceType.MissileStage => "Stage",
            OrdnanceType.BombardmentPod => "BPod",
            OrdnanceType.AutocannonPod => "APod",
            OrdnanceType.AirToAirPod => "ATAPod",
            _ => row.Design.OrdnanceType.ToString()
        };

        // The prototype check runs first, so a prototype gets "Proto" whatever its State.
        // Otherwise only a State equal to the enum's default value gets the "R&D" suffix, and
        // every other State shows the bare tag.
        if (row.Status.IsPrototype)
        {
            return $"{baseType} Proto";
        }

        if (row.Status.State != default(DesignState))
        {
            return baseType;
        }

        return $"{baseType} R&D";
    }
}
