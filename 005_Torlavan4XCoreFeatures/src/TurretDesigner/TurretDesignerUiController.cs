/*
 * Builds and refreshes the turret designer view for one client connection. PopulateLayout fills a
 * fresh clone of the stored widget asset from per-connection state held by TurretDesignerUiFeature
 * and from the world's component designs and unlocked technologies. A single TryCalculate result
 * feeds the calculation grid, the specs area and the status label, so all three describe the same
 * design. ReloadDesigner sends the whole filled layout through navigation. PatchDesigner fills the
 * same kind of layout but sends only chosen widget properties in a UI.Patch message. The specs
 * area is either a card panel or plain text, chosen from the player's interface settings.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.TurretDesigner.Calculations;
using Torlavan4X.Core.Features.TurretDesigner.State;
using Torlavan4X.Core.Features.TurretDesigner.UI;

namespace Torlavan4X.Core.Features.TurretDesigner;

internal sealed partial class TurretDesignerUiController
{
    /// <summary>
    /// Key for the widget asset lookup, and also the view id passed to navigation.
    /// </summary>
    internal const string AssetId = "turret_designer";
    /// <summary>
    /// Tech type ids handed to the technology registry. The best unlocked value of each type feeds
    /// the gear speed, the fire control label and the armour pick.
    /// </summary>
    internal const int TurretRotationGearTechTypeId = 75;
    internal const int FireControlSpeedTechTypeId = 5;
    internal const int ArmourTechTypeId = 84;

    /// <summary>
    /// Index i names the mineral at index i of a design's MaterialCosts and of the calculator
    /// output's MaterialCosts. TryCalculate copies this many entries and SetSpecsText prints them,
    /// so the order and the length of 11 must match those arrays.
    /// </summary>
    private static readonly string[] MineralNames = new[]
    {
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
        "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    };

    /// <summary>
    /// Three shapes occur. All fields are null when no base weapon is chosen. Error is set, with
    /// Input null if the weapon entity is gone or Input filled if the size check or the calculator
    /// fails. Input and Output are set on success. Callers test Output first, then Error.
    /// </summary>
    internal readonly record struct TurretCalcResult(
        TurretDesignInput? Input,
        TurretDesignOutput? Output,
        string? Error);

    public void ReloadDesigner(IFeatureContext context, string connectionId, NavMode navMode = NavMode.PushToTab)
    {
        // A missing asset is logged and nothing is sent to the client.
        var asset = context.Assets.Get<WidgetDefinition>(AssetId);
        if (asset == null)
        {
            context.Logger.Error("TurretDesigner", $"Missing UI asset: {AssetId}");
            return;
        }

        // PopulateLayout writes into the widgets, so it fills a clone and leaves the stored asset
        // unchanged for later calls.
        var layout = WidgetUtils.CloneWidget(asset);
        PopulateLayout(layout, context, connectionId);
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Designer, layout, NavMode.ReplaceActive);
    }

    /// <summary>
    /// Builds a full layout the same way as ReloadDesigner but sends only the listed properties.
    /// The race select, the weapon select, the parameter grid, the company name and the obsolete
    /// checkbox keep their client-side state. A missing asset returns without logging.
    /// </summary>
    public void PatchDesigner(IFeatureContext context, string connectionId)
    {
        var asset = context.Assets.Get<WidgetDefinition>(AssetId);
        if (asset == null)
            return;

        var layout = WidgetUtils.CloneWidget(asset);
        PopulateLayout(layout, context, connectionId);

        // Each operation is an anonymous object with id, key and value. A widget that is missing
        // from the layout or has another type adds nothing.
        var updates = new System.Collections.Generic.List<object>();

        if (WidgetUtils.FindById(layout, "turret_calc_grid") is PropertyGridDefinition calcGrid)
            updates.Add(new { id = "turret_calc_grid", key = "Sections", value = calcGrid.Sections });

        // This must pick the same mode that SetSpecsText used to build the layout. Otherwise a
        // patch would push the card panel while the layout holds text, or the reverse. SetSpecsText
        // fills the (empty in the view) specs panel only in card mode with an output. In card mode
        // the status label is left out.
        if (ResolveSpecDisplay(context, connectionId) == "card" &&
            WidgetUtils.FindById(layout, "turret_specs_panel") is PanelDefinition { Children.Count: > 0 } specsPanel)
        {
            updates.Add(new { id = "turret_specs_panel", key = "Children", value = specsPanel.Children });
        }
        else
        {
            if (WidgetUtils.FindById(layout, "turret_specs_text") is LabelDefinition specsText)
                updates.Add(new { id = "turret_specs_text", key = "Text", value = specsText.Text });

            if (WidgetUtils.FindById(layout, "turret_status_text") is LabelDefinition statusText)
                updates.Add(new { id = "turret_status_text", key = "Text", value = statusText.Text });
        }

        if (WidgetUtils.FindById(layout, "turret_tech_info") is LabelDefinition techText)
            updates.Add(new { id = "turret_tech_info", key = "Text", value = techText.Text });

        if (WidgetUtils.FindById(layout, "turret_fire_control_info") is LabelDefinition fireControlText)
            updates.Add(new { id = "turret_fire_control_info", key = "Text", value = fireControlText.Text });

        if (WidgetUtils.FindById(layout, "turret_instant_button") is ButtonDefinition instantBtn)
            updates.Add(new { id = "turret_instant_button", key = "IsVisible", value = (object)instantBtn.IsVisible });

        // A null selected value or a null name is skipped rather than sent as null.
        if (WidgetUtils.FindById(layout, "turret_count_group") is RadioGroupDefinition countGroup && countGroup.SelectedValue != null)
            updates.Add(new { id = "turret_count_group", key = "SelectedValue", value = (object)countGroup.SelectedValue });

        if (WidgetUtils.FindById(layout, "turret_design_name_input") is InputDefinition nameInput && nameInput.Value != null)
            updates.Add(new { id = "turret_design_name_input", key = "Value", value = (object)nameInput.Value });

        // When nothing matched, no message goes out at all.
        if (updates.Count > 0)
            context.Network.SendToConnection(connectionId, "UI.Patch", new { operations = updates.ToArray() });
    }

    /// <summary>
    /// EnsureConnectionDefaults runs before the GetOrCreate calls so that they read seeded state.
    /// The calculation runs once here and is passed on, so the grid, the specs and the status
    /// cannot disagree.
    /// </summary>
    private void PopulateLayout(WidgetDefinition layout, IFeatureContext context, string connectionId)
    {
        TurretDesignerUiFeature.EnsureConnectionDefaults(connectionId);
        var weapon = TurretDesignerUiFeature.GetOrCreateWeaponSelection(connectionId);
        var parameters = TurretDesignerUiFeature.GetOrCreateParameterState(connectionId);
        var nameState = TurretDesignerUiFeature.GetOrCreateNameState(connectionId);
        var playerId = TurretDesignerUiFeature.GetPlayerId(connectionId);
        var ownerRaceId = TurretDesignerUiFeature.ResolveOwnerRaceId(context.World, playerId);

        PopulateToolbar(layout, context, connectionId, ownerRaceId);
        PopulateWeaponSelect(layout, context, ownerRaceId, weapon);
        PopulateWeaponCount(layout, weapon);
        PopulateParameterGrid(layout, parameters);

        var result = TryCalculate(context, ownerRaceId, weapon, parameters);
        PopulateCalcGrid(layout, result);
        SetSpecsText(layout, context, connectionId, result, weapon, parameters);
        SetInputText(layout, "turret_company_name_input", nameState.CompanyName);

        // Design name derived from weapon name + count
        var autoName = BuildAutoDesignation(context, weapon);
        // The name input is overwritten with the auto designation on every populate; nameState
        // supplies only the company name.
        SetInputText(layout, "turret_design_name_input", autoName);

        // A connection with no stored entry shows the checkbox unchecked.
        SetCheckbox(layout, "turret_show_obsolete", TurretDesignerUiFeature.ShowObsoleteByConnection.GetValueOrDefault(connectionId, false));

        SetStatus(layout, connectionId, result);
        SetActionButtons(layout, connectionId);
    }

    /// <summary>
    /// Runs the turret calculator on the selected base weapon's stored stats, the player's
    /// parameters and the best unlocked rotation gear and armour. With no weapon selected there is
    /// neither output nor error; a missing weapon or a failing calculation gives an error.
    /// </summary>
    internal static unsafe TurretCalcResult TryCalculate(
        IFeatureContext context,
        EntityId ownerRaceId,
        TurretWeaponSelection weapon,
        TurretParameterState parameters)
    {
        // An id of zero or below means nothing is selected. This gives the all-null result, so no
        // error is shown.
        if (weapon.BaseWeaponEntityId <= 0)
            return new TurretCalcResult(null, null, null);

        // The lookup uses generation 0 together with the stored id.
        var entity = context.World.GetEntity(new EntityId(weapon.BaseWeaponEntityId, 0));
        if (entity == null || !entity.Has<ComponentDesign>())
            return new TurretCalcResult(null, null, "The selected base weapon no longer exists.");

        var design = entity.Get<ComponentDesign>();
        // A stat key that is missing reads as 0 through GetValueOrDefault. For example, a design
        // without "size_hs" gets BaseWeaponSize 0 and stops at the size check below.
        var stats = ParseStatsJson(design.StatsJson.ToString());
        // Copies the first 11 material costs, one for each entry of MineralNames.
        var materials = new double[MineralNames.Length];
        for (int i = 0; i < materials.Length; i++)
            materials[i] = design.MaterialCosts[i];

        var input = new TurretDesignInput(
            BaseWeaponSize: stats.GetValueOrDefault("size_hs"),
            BaseWeaponCost: stats.GetValueOrDefault("cost"),
            BaseWeaponCrew: stats.GetValueOrDefault("crew"),
            BaseWeaponHtk: stats.GetValueOrDefault("htk"),
            BaseWeaponPower: stats.GetValueOrDefault("power_requirement"),
            BaseWeaponRecharge: stats.GetValueOrDefault("recharge_rate"),
            BaseWeaponDamage: stats.GetValueOrDefault("damage"),
            BaseWeaponRangeModifier: stats.GetValueOrDefault("range_modifier"),
            BaseWeaponMaterials: materials,
            WeaponCount: weapon.WeaponCount,
            DesiredTrackingSpeed: parameters.DesiredTrackingSpeed,
            TurretArmourStrength: parameters.ArmourStrength,
            TurretGearSpeed: GetBestTechValue(context, TurretRotationGearTechTypeId),
            ArmourTypeStrength: GetBestArmourTypeStrength(context),
            ArmourTypeCost: GetBestArmourTypeCost(context));

        // Checked before the calculator runs, so a zero-size weapon gets a readable message and
        // the input is kept in the result.
        if (input.BaseWeaponSize <= 0)
            return new TurretCalcResult(input, null, "The selected base weapon has no size.");

        try
        {
            return new TurretCalcResult(input, TurretCalculator.Calculate(input), null);
        }
        catch (Exception ex)
        {
            // Shows the innermost exception's message, not the wrapper's.
            return new TurretCalcResult(input, null, $"Calculation failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Scans every tech of the given type. When the unlocked set is empty, nothing is filtered and
    /// every tech counts. The largest value in additional-info slot 1 wins. For example, unlocked
    /// values 1000 and 2500 give 2500. If no value is positive, the result is 1250.
    /// </summary>
    private static double GetBestTechValue(IFeatureContext context, int techTypeId)
    {
        var unlockedTechs   = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, context.Registry, 0, 0);
        var techsOfType     = TechnologyRegistry.GetTechsByTechTypeId(context.Registry, techTypeId);
        double bestValue    = 0.0;
        foreach (var techId in techsOfType)
        {
            if (unlockedTechs.Count > 0 && !unlockedTechs.Contains(techId))
                continue;
            var techValue = TechnologyRegistry.GetAdditionalInfo(context.Registry, techId, 1);
            if (techValue > bestValue)
                bestValue = techValue;
        }
        return bestValue > 0.0 ? bestValue : 1250.0;
    }

    /// <summary>
    /// Picks the armour tech with the largest slot 1 value and takes the cost from slot 2 of that
    /// same tech, not the cheapest cost. Ties keep the first one seen because the comparison is
    /// strict. For example, A (3, 1.5) and B (5, 0) give strength 5 and cost 0.2, since B's zero
    /// cost falls back. With no positive strength the result is (1.0, 0.2).
    /// </summary>
    private static (double value, double cost) GetBestArmourType(IFeatureContext context)
    {
        var unlockedTechs = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(context.World, context.Registry, 0, 0);
        var armourTechs   = TechnologyRegistry.GetTechsByTechTypeId(context.Registry, ArmourTechTypeId);
        double bestValue  = 0.0;
        double bestCost   = 0.0;
        foreach (var techId in armourTechs)
        {
            if (unlockedTechs.Count > 0 && !unlockedTechs.Contains(techId))
                continue;
            var techValue = TechnologyRegistry.GetAdditionalInfo(context.Registry, techId, 1);
            var techCost  = TechnologyRegistry.GetAdditionalInfo(context.Registry, techId, 2);
            if (techValue > bestValue)
            {
                bestValue = techValue;
                bestCost  = techCost;
            }
        }
        var cost = bestCost > 0.0 ? bestCost : 0.2;
        return bestValue > 0.0 ? (bestValue, cost) : (1.0, 0.2);
    }

    /// <summary>
    /// Each wrapper runs the full scan, so TryCalculate scans the armour techs twice. Both scans
    /// pick the same tech while the state is unchanged.
    /// </summary>
    private static double GetBestArmourTypeStrength(IFeatureContext context) => GetBestArmourType(context).value;
    private static double GetBestArmourTypeCost(IFeatureContext context) => GetBestArmourType(context).cost;

    /// <summary>
    /// A flat splitter, not a JSON parser. It strips the outer braces, splits on commas and then on
    /// colons, and keeps pairs whose value parses as an invariant-culture number. For example,
    /// {"size_hs": 6, "cost": 24.5} gives size_hs 6 and cost 24.5. Parts with no colon or with more
    /// than one are skipped, quoted text values fail to parse, and a later duplicate key overwrites
    /// an earlier one. Keys compare without regard to case.
    /// </summary>
    private static Dictionary<string, double> ParseStatsJson(string? json)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            foreach (var part in json.TrimStart('{').TrimEnd('}').Split(','))
            {
                var kvp = part.Split(':');
                if (kvp.Length != 2) continue;
                var key = kvp[0].Trim().Trim('"');
                if (double.TryParse(kvp[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var val))
                    result[key] = val;
            }
        }
        catch { }
        return result;
    }

    private static void PopulateToolbar(WidgetDefinition layout, IFeatureContext context, string connectionId, EntityId ownerRaceId)
    {
        // Options use the race name as their value, so both the stored selection and the owner
        // match work by name. Races without a name are left out, and the rest are sorted by name,
        // ignoring case, behind a placeholder whose value is empty.
        if (WidgetUtils.FindById(layout, "turret_race_select") is SelectDefinition raceSelect)
        {
            var races = new List<(long Id, string Name)>();
            context.World.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
            {
                var name = race.Name.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                    races.Add((id.Id, name));
            });
            races.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            raceSelect.Options = new List<SelectOptionDefinition>
            {
                new SelectOptionDefinition { Label = "Select race", Value = "" }
            };
            foreach (var race in races)
                raceSelect.Options.Add(new SelectOptionDefinition { Label = race.Name, Value = race.Name });

            // A stored selection wins. Otherwise a second scan finds the owner race's name. If
            // neither gives a name, the value stays empty and matches the placeholder.
            var selectedRace = TurretDesignerUiFeature.SelectedRaceByConnection.GetValueOrDefault(connectionId, string.Empty);
            if (string.IsNullOrWhiteSpace(selectedRace) && ownerRaceId != EntityId.Invalid)
            {
                context.World.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
                {
                    if (id == ownerRaceId)
                        selectedRace = race.Name.ToString();
                });
            }
            raceSelect.Value = selectedRace;
        }

        var rotationGear = GetBestTechValue(context, TurretRotationGearTechTypeId);
        // The "0,0" format groups thousands using the current culture, so 1250 shows as 1,250
        // where commas are used. When no tech of the type has a positive value, the 1250 fallback
        // is shown.
        SetLabel(layout, "turret_tech_info", $"Turret Tracking Speed (10% Gear): {rotationGear:0,0} km/s");

        var fireControl = GetBestTechValue(context, FireControlSpeedTechTypeId);
        SetLabel(layout, "turret_fire_control_info", $"Fire Control Speed Rating: {fireControl:0,0} km/s");
    }

    private static void PopulateWeaponSelect(WidgetDefinition layout, IFeatureContext context, EntityId ownerRaceId, TurretWeaponSelection weapon)
    {
        if (WidgetUtils.FindById(layout, "turret_weapon_select") is not SelectDefinition select)
            return;

        var options = new List<SelectOptionDefinition>
        {
            new() { Label = "Select base weapon", Value = "0" }
        };

        // Lists only designs in a turretable category whose entity has a status of Available or
        // Obsolete. They appear in the order the world iterates them.
        context.World.ForEach<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign>((EntityId id, ref Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign design) =>
        {
            if (!IsTurretableCategory(design.CategoryId.ToString()))
                return;

            var entity = context.World.GetEntity(id);
            if (entity == null || !entity.Has<ComponentDesignStatus>())
                return;
            var status = entity.Get<ComponentDesignStatus>();
            if (status.State != DesignState.Available && status.State != DesignState.Obsolete)
                return;

            // The label falls back from the component name to the auto designation, then to
            // "Weapon #id".
            var label = design.ComponentName.ToString();
            if (string.IsNullOrWhiteSpace(label))
                label = design.AutoDesignation.ToString();
            if (string.IsNullOrWhiteSpace(label))
                label = $"Weapon #{id.Id}";

            options.Add(new SelectOptionDefinition
            {
                Label = label,
                Value = id.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        });

        select.Options = options;
        // Invariant-culture formatting keeps the value identical to the option strings built
        // above. The placeholder "0" is used when nothing is selected.
        select.Value = weapon.BaseWeaponEntityId > 0
            ? weapon.BaseWeaponEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Matching is exact and case-sensitive on the category string. Both spellings of rail guns are
    /// accepted, and the singular ids the research data and the NPC designer use.
    /// </summary>
    private static bool IsTurretableCategory(string categoryId)
        => categoryId is "Core:Lasers"
            or "Core:ParticleBeams"
            or "Core:MesonCannons"
            or "Core:GaussCannons"
            or "Core:RailGuns"
            or "Core:Railguns"
            or "Core:PlasmaCarronades"
            or "Core:HighPowerMicrowaves"
            or "Core:Railgun" or "Core:ParticleBeam" or "Core:PlasmaCarronade" or "Core:MesonCannon" or "Core:GaussCannon";

    private static void PopulateWeaponCount(WidgetDefinition layout, TurretWeaponSelection weapon)
    {
        if (WidgetUtils.FindById(layout, "turret_count_group") is not RadioGroupDefinition group)
            return;

        // The radio value is the count as an invariant string, so the group's option values must
        // use the same text.
        group.SelectedValue = weapon.WeaponCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void PopulateParameterGrid(WidgetDefinition layout, TurretParameterState parameters)
    {
        if (WidgetUtils.FindById(layout, "turret_parameter_grid") is not DataGridDefinition grid)
            return;

        // Both rows are rebuilt on each populate. The "0" format rounds to whole numbers, for
        // example 12.6 shows as 13.
        grid.Rows = new List<Dictionary<string, object?>>
        {
            new()
            {
                ["id"] = "param_tracking_speed",
                ["label"] = "Desired Tracking Speed",
                ["value"] = parameters.DesiredTrackingSpeed.ToString("0", CultureInfo.InvariantCulture)
            },
            new()
            {
                ["id"] = "param_armour_strength",
                ["label"] = "Turret Armour Strength",
                ["value"] = parameters.ArmourStrength.ToString("0", CultureInfo.InvariantCulture)
            }
        };
    }

    private static void PopulateCalcGrid(WidgetDefinition layout, TurretCalcResult result)
    {
        if (WidgetUtils.FindById(layout, "turret_calc_grid") is not PropertyGridDefinition grid)
            return;

        // Without an output, the same eight fields show a dash so the grid keeps its shape between
        // states.
        if (result.Output == null)
        {
            grid.Sections = PropertyGridBuilder.Create()
                .Section("Intermediate Calculations")
                .Field("Individual Weapon Size", "—", readOnly: true)
                .Field("Individual Weapon Cost", "—", readOnly: true)
                .Field("Total Weapon Size", "—", readOnly: true)
                .Field("Total Weapon Cost", "—", readOnly: true)
                .Field("Rotation Gear %", "—", readOnly: true)
                .Field("Gear Size", "—", readOnly: true)
                .Field("Armour Cost", "—", readOnly: true)
                .Field("Armour Size", "—", readOnly: true)
                .Build();
            return;
        }

        var output = result.Output;
        grid.Sections = PropertyGridBuilder.Create()
            .Section("Intermediate Calculations")
            .Field("Individual Weapon Size", $"{output.IndividualWeaponSize:0.##} HS", readOnly: true)
            .Field("Individual Weapon Cost", $"{output.IndividualWeaponCost:0.##}", readOnly: true)
            .Field("Total Weapon Size", $"{output.TotalWeaponSize:0.##} HS", readOnly: true)
            .Field("Total Weapon Cost", $"{output.TotalWeaponCost:0.##}", readOnly: true)
            .Field("Rotation Gear %", $"{output.GearRatioPercent:0.##}%", readOnly: true)
            .Field("Gear Size", $"{output.GearSize:0.##} HS", readOnly: true)
            .Field("Armour Cost", output.ArmourCost > 0 ? $"{output.ArmourCost:0.##}" : "—", readOnly: true)
            .Field("Armour Size", output.ArmourSize > 0 ? $"{output.ArmourSize:0.##} HS" : "—", readOnly: true)
            .Build();
    }

    private static void SetSpecsText(
        WidgetDefinition layout,
        IFeatureContext context,
        string connectionId,
        TurretCalcResult result,
        TurretWeaponSelection weapon,
        TurretParameterState _)
    {
        // Card mode needs an output. Card mode without an output falls through to the text path,
        // which matches PatchDesigner's choice of fields to patch.
        if (result.Output != null && ResolveSpecDisplay(context, connectionId) == "card")
        {
            if (WidgetUtils.FindById(layout, "turret_specs_panel") is PanelDefinition panel)
            {
                var cardName = BuildAutoDesignation(context, weapon);
                // BuildAutoDesignation returns empty when the weapon cannot be resolved, so the
                // card title falls back to "Turret".
                if (string.IsNullOrWhiteSpace(cardName))
                    cardName = "Turret";

                panel.Children = new List<WidgetDefinition>
                {
                    new StackDefinition
                    {
                        Orientation = "Vertical",
                        Width = "100%",
                        Classes = new List<string> { "ps-spec-panel" },
                        Children = TurretSpecCardBuilder.Build(cardName, result.Output.WeaponCountLabel, result.Output)
                    }
                };
            }

            // Returns even when the panel is not found. In card mode the text label keeps its
            // asset text.
            return;
        }

        if (result.Output == null)
        {
            // A calculation error takes precedence over the hint for choosing a weapon.
            SetLabel(layout, "turret_specs_text", result.Error ?? "Select a base weapon to begin turret design.");
            return;
        }

        var output = result.Output!;
        var sb = new System.Text.StringBuilder();
        // "0,0" groups thousands and "0" rounds to whole units, so a firing interval of 4.6 shows
        // as 5 seconds.
        sb.AppendLine($"Damage Output {output.Damage:0.##}    Rate of Fire {output.FiringInterval:0} seconds     Range Modifier {output.RangeModifier:0,0}");
        sb.AppendLine($"Max Range {output.MaxRange:0,0} km     Turret Size {output.TurretSize:0.##} HS  ({output.TurretSizeTons:0} tons)     HTK {output.Htk:0}");
        sb.AppendLine($"Power Requirement {output.Power:0.##}    Recharge Rate {output.Recharge:0.##}");
        sb.AppendLine($"Cost {output.Cost:0.##}    Crew {output.Crew}");
        sb.AppendLine($"Maximum Tracking Speed: {output.TrackingSpeed:0,0} km/s");
        sb.AppendLine($"Development Cost {output.DevelopmentCost:0,0} RP");
        sb.AppendLine();
        sb.AppendLine("Materials Required");

        // The bound of 11 equals MineralNames.Length. Minerals with a zero cost are left off the
        // list.
        for (var i = 0; i < 11; i++)
        {
            if (output!.MaterialCosts[i] > 0)
                sb.AppendLine($"{MineralNames[i]}  {output.MaterialCosts[i]:0.##}");
        }

        SetLabel(layout, "turret_specs_text", sb.ToString());
    }

    /// <summary>
    /// Priority order: the stored command status for this connection, then the calculation error,
    /// then a ready summary. With no weapon and no error, the label keeps its asset text.
    /// </summary>
    private static void SetStatus(WidgetDefinition layout, string connectionId, TurretCalcResult result)
    {
        var cmdError = TurretDesignerUiFeature.StatusTextByConnection.GetValueOrDefault(connectionId, string.Empty);
        if (!string.IsNullOrWhiteSpace(cmdError))
        {
            SetLabel(layout, "turret_status_text", cmdError);
            return;
        }

        if (result.Error != null)
            SetLabel(layout, "turret_status_text", result.Error);
        else if (result.Output != null)
            SetLabel(layout, "turret_status_text", $"Turret design ready — {result.Output.TurretSize:0.##} HS, {result.Output.Cost:0.##} cost");
    }

    private static void SetActionButtons(WidgetDefinition layout, string connectionId)
    {
        // The instant button is visible only when this connection is in space master mode.
        var isMaster = TurretDesignerUiFeature.IsSpaceMasterMode(connectionId);
        if (WidgetUtils.FindById(layout, "turret_instant_button") is ButtonDefinition instantBtn)
            instantBtn.IsVisible = isMaster;
    }

    /// <summary>
    /// Shared by PopulateLayout for the name input and by SetSpecsText for the card title. Returns
    /// an empty string when the weapon is unset or its entity is gone. Otherwise the result has the
    /// form "&lt;count label&gt; &lt;name&gt; Turret", where the count label comes from
    /// TurretCalculator.CountLabel.
    /// </summary>
    internal static string BuildAutoDesignation(IFeatureContext context, TurretWeaponSelection weapon)
    {
        if (weapon.BaseWeaponEntityId <= 0)
            return string.Empty;
        var entity = context.World.GetEntity(new EntityId(weapon.BaseWeaponEntityId, 0));
        if (entity == null || !entity.Has<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign>())
            return string.Empty;
        var design = entity.Get<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign>();
        var componentName = design.ComponentName.ToString();
        if (string.IsNullOrWhiteSpace(componentName))
            componentName = design.AutoDesignation.ToString();
        return $"{TurretCalculator.CountLabel(weapon.WeaponCount)} {componentName} Turret";
    }

    /// <summary>
    /// Each of these setters does nothing when the id is missing or the widget has another type.
    /// </summary>
    private static void SetInputText(WidgetDefinition layout, string id, string value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
            input.Value = value;
    }

    private static void SetLabel(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is LabelDefinition label)
            label.Text = text;
    }

    private static void SetCheckbox(WidgetDefinition layout, string id, bool value)
    {
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
            checkbox.IsChecked = value;
    }

    /// <summary>
    /// Returns the primary stat when the key is present, even if its value is 0. Otherwise it
    /// returns the fallback stat, or 0 when that is missing too.
    /// </summary>
    private static double StatFallback(Dictionary<string, double> stats, string primary, string fallback)
        => stats.TryGetValue(primary, out var value)
            ? value
            : stats.GetValueOrDefault(fallback, 0.0);

    /// <summary>
    /// Returns "classic" when there is no settings service or on any exception, and "card" when the
    /// stored mode is blank. Otherwise it returns the stored string unchanged. Callers compare
    /// against "card" exactly, so any other value, including a different casing, gives the text
    /// view.
    /// </summary>
    private static string ResolveSpecDisplay(IFeatureContext context, string connectionId)
    {
        try
        {
            var settingsSvc = (context as IFeatureServiceContext)?.Services?.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
            if (settingsSvc is null) return "classic";
            var playerId = context.Network?.GetPlayerId(connectionId) ?? string.Empty;
            var mode = settingsSvc.GetInterfaceSettings(playerId).SpecDisplay;
            return string.IsNullOrWhiteSpace(mode) ? "card" : mode;
        }
        catch { return "classic"; }
    }

}
