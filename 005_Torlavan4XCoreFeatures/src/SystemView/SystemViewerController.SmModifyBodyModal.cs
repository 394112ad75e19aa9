// Torlavan4X – Torlavan4X.Core/Features/SystemView/SystemViewerController.cs
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Decides whether the add and delete Lagrange buttons can be clicked. Both are disabled when
    /// no body or system is selected, or when the selected body is a star. Otherwise exactly one of
    /// the two is enabled: add when the body has no Lagrange point yet, delete when it already has
    /// one.
    /// </summary>
    private static void ApplyLagrangeButtonEnablement(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0)
        {
            SetSmButtonEnabled(layout, "sv_sm_add_lagrange", false);
            SetSmButtonEnabled(layout, "sv_sm_delete_lagrange", false);
            return;
        }
        // A body that is not found, or that has no CelestialBodyComponent, is not treated as a
        // star, so it falls through to the Lagrange lookup below.
        IEntityRef? body = world.GetEntity(state.SelectedBodyId);
        if (body != null && body.Has<CelestialBodyComponent>() && body.Get<CelestialBodyComponent>().Type == CelestialType.Star)
        {
            SetSmButtonEnabled(layout, "sv_sm_add_lagrange", false);
            SetSmButtonEnabled(layout, "sv_sm_delete_lagrange", false);
            return;
        }
        bool hasLp = BodyHasLagrangePoint(world, state.SelectedBodyId.Id);
        SetSmButtonEnabled(layout, "sv_sm_add_lagrange",   !hasLp);
        SetSmButtonEnabled(layout, "sv_sm_delete_lagrange", hasLp);
    }

    /// <summary>
    /// Scans every LagrangePointComponent in the world and reports whether any of them is attached
    /// to the given body id. The scan does not stop at the first match, so its cost grows with the
    /// total number of Lagrange points rather than with the result.
    /// </summary>
    private static bool BodyHasLagrangePoint(IWorld world, long bodyEntityId)
    {
        bool found = false;
        world.ForEach<LagrangePointComponent>((EntityId _, ref LagrangePointComponent lp) =>
        {
            if (lp.BodyEntityId == bodyEntityId) found = true;
        });
        return found;
    }

    /// <summary>
    /// Shows or hides the two delete-body confirmation modals from the session flags and writes the
    /// pending body name into the first modal's question.
    /// </summary>
    private static void ApplyDeleteBodyModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        // If the first modal is absent from the layout, the method returns here, so the second
        // modal's visibility is not updated either.
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_delete_body_confirm1_modal") is not ModalDefinition m1)
            return;

        m1.IsVisible = state.DeleteBodyConfirm1ModalVisible;
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_delete_body_confirm1_name") is LabelDefinition lbl1)
            lbl1.Text = $"Are you sure you want to delete {state._pendingDeleteBodyName}?";

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_delete_body_confirm2_modal") is ModalDefinition m2)
            m2.IsVisible = state.DeleteBodyConfirm2ModalVisible;
    }

    /// <summary>
    /// The delete-body button needs a selected body and a positive system id; any body type
    /// qualifies, stars included.
    /// </summary>
    private static void ApplyDeleteBodyButtonEnablement(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0)
        {
            SetSmButtonEnabled(layout, "sv_sm_delete_body", false);
            return;
        }
        SetSmButtonEnabled(layout, "sv_sm_delete_body", true);
    }

    /// <summary>
    /// Copies the modify-body session values into the modal's inputs, then rebuilds its option
    /// lists and read-only grids. When the modal is hidden, only the visibility flag is written and
    /// nothing else is populated.
    /// </summary>
    private static void ApplyModifyBodyModalState(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_modal") is not ModalDefinition modal)
            return;

        modal.IsVisible = state.ModifyBodyModalVisible;
        if (!state.ModifyBodyModalVisible)
            return;

        // Each input is looked up by id and written only if it exists with the expected widget
        // type, so a missing widget is skipped silently.
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_distance") is InputDefinition distInput)
            distInput.Value = state.ModifyBodyDistance;
        // Moon distances are labelled in km and other bodies in millions of km; the value itself
        // is passed through unchanged.
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_distance_label") is LabelDefinition distLbl)
            distLbl.Text = state.ModifyBodyIsMoon ? "Distance (km)" : "Distance (m km)";

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_diameter") is InputDefinition diaInput)
            diaInput.Value = state.ModifyBodyDiameter;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_hydro") is InputDefinition hydInput)
            hydInput.Value = state.ModifyBodyHydroExtent;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_albedo") is InputDefinition albInput)
            albInput.Value = state.ModifyBodyAlbedo;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_density") is InputDefinition denInput)
            denInput.Value = state.ModifyBodyDensity;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_day_length") is InputDefinition dayInput)
            dayInput.Value = state.ModifyBodyDayLength;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_bearing") is InputDefinition bearInput)
            bearInput.Value = state.ModifyBodyBearing;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_radiation") is InputDefinition radInput)
            radInput.Value = state.ModifyBodyRadiation;
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_dust") is InputDefinition dustInp)
            dustInp.Value = state.ModifyBodyDustLevel;

        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_eccentricity") is InputDefinition eccInput)
            eccInput.Value = state.ModifyBodyEccentricity;
        // The eccentricity row is hidden for moons, so only non-moon bodies expose that field.
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_ecc_row") is WidgetDefinition eccRow)
            eccRow.IsVisible = !state.ModifyBodyIsMoon;

        // Gas amount input field
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_gas_amount") is InputDefinition gasAmtInput)
            gasAmtInput.Value = state.ModifyBodyGasAmount;

        // Terrain select options from the static catalog; value set from session state
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_terrain") is SelectDefinition terrSel)
        {
            // The option list is rebuilt from the registry on every refresh, which replaces any
            // options already on the widget.
            terrSel.Options = GroundCombatDataRegistry.TerrainTypes
                .Select(t => new SelectOptionDefinition { Label = t.Name, Value = t.Id })
                .ToList();
            terrSel.Value = state.ModifyBodyTerrainId;
        }

        // Gas select options from the static catalog; value set from session state
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_gas_select") is SelectDefinition gasSel)
        {
            // Catalog entries whose id is not positive are left out of the selectable gases.
            gasSel.Options = Terraforming.GasCatalog.All
                .Where(g => g.Id > 0)
                .Select(g => new SelectOptionDefinition { Label = g.Name, Value = g.Id })
                .ToList();
            // An empty session value leaves the select's current value as it is. Text that does
            // not parse as an invariant-culture integer clears the value to null.
            if (!string.IsNullOrEmpty(state.ModifyBodySelectedGasId))
                gasSel.Value = int.TryParse(state.ModifyBodySelectedGasId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sId) ? sId : null;
        }

        // Populate read-only atmosphere DataGrid
        PopulateModifyBodyAtmosphereGrid(layout, world, state);

        // Populate read-only Info grid
        PopulateModifyBodyInfoGrid(layout, world, state);
    }

    /// <summary>
    /// Builds the atmosphere table for the selected body: one row per gas linked to it, ordered by
    /// partial pressure from highest to lowest, followed by three surface-stat rows when the body
    /// has a BodyEnvironmentComponent. If no body is selected, the grid gets an empty row list.
    /// </summary>
    private static void PopulateModifyBodyAtmosphereGrid(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_atmo_grid") is not DataGridDefinition grid)
            return;

        IEntityRef? body = FindSelectedBody(world, state);
        if (body == null) { grid.Rows = new List<Dictionary<string, object?>>(); return; }

        long bodyId = body.Id.Id;
        var rows = new List<Dictionary<string, object?>>();

        // Each gas entry is matched to the selected body by its link, so every gas entity in the
        // world is visited. A gas's share of the atmosphere is stored as a percentage (0 to 100).
        world.ForEach<GasEntry, AtmosphereBodyLink>((EntityId _, ref GasEntry gas, ref AtmosphereBodyLink link) =>
        {
            // Gas entries linked to other bodies are skipped; only entries whose link names this
            // body's id produce rows.
            if (link.BodyEntityId != bodyId) return;
            rows.Add(new Dictionary<string, object?>
            {
                ["gas"]          = GasCatalog.GetById(gas.GasId).Name,
                ["percentage"]   = $"{gas.Percentage:0.00}%",
                ["pressure"]     = $"{gas.PartialPressureAtm:0.0000} atm",
                ["pressureSort"] = gas.PartialPressureAtm
            });
        });

        // Sorting must happen before the surface rows are appended. Those rows have no
        // "pressureSort" key, so indexing them here would throw, and appending them afterwards
        // keeps them at the bottom.
        rows = rows.OrderByDescending(r => r["pressureSort"]).ToList();

        // Append surface stats from BodyEnvironmentComponent as a second section
        if (body.Has<BodyEnvironmentComponent>())
        {
            // The surface rows reuse the gas, percentage and pressure columns to show pairs of
            // values. For example, the first row puts the GH factor in the percentage column and
            // the albedo in the pressure column.
            BodyEnvironmentComponent env = body.Get<BodyEnvironmentComponent>();
            rows.Add(new Dictionary<string, object?>
            {
                ["gas"]          = "GH Factor / Albedo",
                ["percentage"]   = $"{env.GHFactor:0.00}",
                ["pressure"]     = $"{env.Albedo:0.00}"
            });
            rows.Add(new Dictionary<string, object?>
            {
                ["gas"]          = "AGH Factor / Dust",
                ["percentage"]   = $"{env.AGHFactor:0.00}",
                ["pressure"]     = $"{env.DustLevel:0.00}"
            });
            rows.Add(new Dictionary<string, object?>
            {
                ["gas"]          = "Base / Surf Temp",
                ["percentage"]   = $"{env.BaseTemperature:0.0} K",
                ["pressure"]     = $"{env.SurfaceTemperature:0.0} K"
            });
        }

        grid.Rows = rows;
    }

    /// <summary>
    /// Fills the read-only info grid with two sections. The first holds the body's physical and
    /// orbital stats; the second holds the overall colony cost and its parts, computed against the
    /// species selected in the session. Any component the body lacks falls back to 0, "Unknown" or
    /// "N/A", so a partially built body still renders.
    /// </summary>
    private static void PopulateModifyBodyInfoGrid(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        if (Torlavan.Api.UI.WidgetUtils.FindById(layout, "sv_modify_body_info_grid") is not PropertyGridDefinition grid)
            return;

        IEntityRef? body = FindSelectedBody(world, state);
        if (body == null) { grid.Sections = new List<PropertySection>(); return; }

        var name    = body.Has<MetadataComponent>()    ? body.Get<MetadataComponent>().Name.ToString() : "Unknown";
        var type    = body.Has<CelestialBodyComponent>()? body.Get<CelestialBodyComponent>().Type.ToString() : "Unknown";
        // Gas giants skip the whole colony-cost breakdown and show "N/A" for overall, gravity and
        // temperature cost, and 0 for water.
        bool isGG   = body.Has<CelestialBodyComponent>() && IsGasGiantOrSuperjovian(body);

        // Core physics (always visible)
        double surfGrav = body.Has<BodyEnvironmentComponent>()    ? body.Get<BodyEnvironmentComponent>().SurfaceGravity : 0;
        double surfPres = body.Has<AtmosphereComponent>()         ? body.Get<AtmosphereComponent>().TotalPressureAtm : 0;
        bool tidalLocked= body.Has<BodyEnvironmentComponent>()    && body.Get<BodyEnvironmentComponent>().TidalLocked;
        double orbPeriod= body.Has<OrbitComponent>()              ? body.Get<OrbitComponent>().OrbitalPeriod : 0;
        double mass     = body.Has<CelestialBodyComponent>()       ? body.Get<CelestialBodyComponent>().Mass : 0;
        float  ecc      = body.Has<OrbitComponent>()              ? body.Get<OrbitComponent>().Eccentricity : 0f;
        // The stored radius is doubled to give a diameter; terraform rate and maximum population
        // both start from this value.
        double diameterKm = body.Has<CelestialBodyComponent>()     ? body.Get<CelestialBodyComponent>().Radius * 2 : 0;

        SpeciesComponent species = ResolveSelectedSpecies(world, state.SelectedRaceId);

        // Colony Cost (N/A for gas giants)
        string? ccStr = isGG ? "N/A" : null;
        if (ccStr == null && body.Has<BodyEnvironmentComponent>())
        {
            BodyEnvironmentComponent envSnap = body.Get<BodyEnvironmentComponent>();
            // A computed cost of 10000 or more is shown as "N/A" instead of a number, and so is a
            // body without a BodyEnvironmentComponent.
            double colonyCost = PopulationGrowthRules.ComputeColonyCost(world, body, in envSnap, in species);
            ccStr = colonyCost >= 10000 ? "N/A" : $"{colonyCost:0.0000}";
        }
        ccStr ??= "N/A";

        // CC components (N/A for gas giants)
        string ccGrav = isGG ? "N/A" : (body.Has<BodyEnvironmentComponent>()
            ? PopulationGrowthRules.ComputeGravityColonyCost(
                body.Get<BodyEnvironmentComponent>().SurfaceGravity, in species).ToString("0.0000") : "N/A");

        string ccTemp = isGG ? "N/A" : (body.Has<BodyEnvironmentComponent>()
            ? PopulationGrowthRules.ComputeTemperatureColonyCost(
                body.Get<BodyEnvironmentComponent>().SurfaceTemperature,
                body.Get<BodyEnvironmentComponent>().TidalLocked, in species).ToString("0.0000") : "N/A");

        // The breathable cost is either 0 or 2. It is 0 only when the breathable gas's partial
        // pressure lies within the species' min/max oxygen range and its share of the atmosphere
        // is at most 30%.
        PopulationGrowthRules.AtmosphereData atm = PopulationGrowthRules.GetAtmosphereData(world, body.Id, species.BreathableGasId);
        double breathablePP = atm.BreathablePartialPressure;
        double breathablePct = atm.BreathablePercentage;
        string ccBreath = breathablePP >= species.MinOxygen && breathablePP <= species.MaxOxygen && breathablePct <= 30.0
            ? "0.0000" : "2.0000";

        // The gas-derived total pressure is used when it is positive; otherwise the grid falls
        // back to the AtmosphereComponent total.
        double totalPres = atm.TotalPressure > 0 ? atm.TotalPressure : surfPres;
        // Any pressure above the species maximum costs at least 2. For example, with a maximum of
        // 2 atm, 3 atm gives 1.5, raised to 2.0000, while 5 atm gives 2.5000.
        string ccPressure = totalPres > species.MaxPressure
            ? $"{Math.Max(2.0, totalPres / species.MaxPressure):0.0000}" : "0.0000";

        // CC - Water: dryness penalty for barren planets (HydroExtent < 20%)
        string ccWater = "0.0000";
        if (!isGG && body.Has<BodyEnvironmentComponent>())
        {
            double hydroPct = body.Get<BodyEnvironmentComponent>().HydroExtent;
            // The dryness penalty grows linearly below 20% hydrosphere: 5% gives (20 - 5) / 10 =
            // 1.5000, and 20% or more gives 0.
            if (hydroPct < 20.0)
                ccWater = ((20.0 - hydroPct) / 10.0).ToString("0.0000");
        }

        // Terraform Rate vs Earth
        // Earth surface area ≈ 5.1006×10^8 km²
        const double earthSurfaceAreaM2 = 5.1006447190978825e8;
        // The rate is the Earth area constant divided by this body's sphere area. A radius of 6371
        // gives about 5.1e8 and a rate near 1.00, half that radius gives about 4.00, and a zero
        // diameter gives 0.
        double radiusM      = diameterKm / 2.0 ;
        double surfaceAreaM2 = 4 * Math.PI * radiusM * radiusM;
        double terraformRateVsEarth = surfaceAreaM2 > 0 ? earthSurfaceAreaM2 / surfaceAreaM2 : 0.0;

        // Maximum Population
        double cc             = body.Has<ColonyCostComponent>() ? body.Get<ColonyCostComponent>().ColonyCost : 2.0;
        // Capacity uses the ColonyCostComponent value, or 2.0 when the body has none. It does not
        // use the colony cost shown in the grid, so the two figures can differ.
        double maxPopulation  = PopulationGrowthRules.ComputePopulationCapacity(diameterKm, cc);

        // The first Section call opens the physical-stats block and the second opens the
        // colony-cost block; each Field call goes into whichever section was opened last.
        var sections = PropertyGridBuilder.Create()
            .Section()
                .Field("Name",                  name)
                .Field("Body Type",             type)
                .Field("Maximum Population",    $"{maxPopulation:0}")
                .Field("Hydrosphere",           body.Has<BodyEnvironmentComponent>()
                    ? $"{body.Get<BodyEnvironmentComponent>().HydroExtent:0.0}%" : "N/A")
                .Field("Gravity",               $"{surfGrav:0.0000} G")
                .Field("Pressure",              $"{surfPres:0.0000} atm")
                .Field("Eccentricity",          $"{ecc:0.0000}")
                .Field("Tidal Lock",            tidalLocked ? "Yes" : "No")
                .Field("Year",                  orbPeriod > 0 ? FormatOrbitalPeriod(orbPeriod) : "N/A")
                .Field("Mass",                  $"{mass / EarthMassKg:0.0000} ME")
                .Field("Terraform Rate vs Earth", $"{terraformRateVsEarth:0.00}")
                .Field("Atmosphere Retention",  surfGrav >= 0.1 ? "Yes" : "No")
                .Field("Terrain", body.Has<BodyEnvironmentComponent>() && body.Get<BodyEnvironmentComponent>().DominantTerrain > 0
                    ? GroundCombatDataRegistry.GetTerrainType(body.Get<BodyEnvironmentComponent>().DominantTerrain).Name
                    : "Barren")
            .Section()
                .Field("Colony Cost",           ccStr)
                .Field("CC - Gravity",          ccGrav)
                .Field("CC - Temperature",      ccTemp)
                .Field("CC - Breathable",       ccBreath)
                .Field("CC - Dangerous Gas",    atm.MaxDangerousLevel.ToString("0.0000"))
                .Field("CC - Pressure",         ccPressure)
                .Field("CC - Water",            ccWater)
            .Build();

        grid.Sections = sections;
    }

    /// <summary>
    /// Converts seconds to the largest fitting unit: under one day as seconds, under 365.25 days as
    /// days, and otherwise as years of 365.25 days. For example, 3,155,760 s is 36.525 days and
    /// prints "36.5d", while 63,115,200 s prints "2.00y".
    /// </summary>
    private static string FormatOrbitalPeriod(double seconds)
    {
        double days = seconds / 86400.0;
        if (days < 1) return $"{seconds:0.0}s";
        if (days < 365.25) return $"{days:0.0}d";
        return $"{days / 365.25:0.00}y";
    }

    /// <summary>
    /// Uses the same condition as the delete-body button: a selected body and a positive system id.
    /// </summary>
    private static void ApplyModifyBodyButtonEnablement(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0)
        {
            SetSmButtonEnabled(layout, "sv_sm_modify_body", false);
            return;
        }

        SetSmButtonEnabled(layout, "sv_sm_modify_body", true);
    }

    // =========================================================================
    // Add Body handlers
    // =========================================================================

    private void HandleSmAddBody(IFeatureContext context, CommandContext ctx)
    {
        // Opening the add-body modal requires the mode guard to pass and both a system and a star
        // to be selected; otherwise the command is ignored without a reload.
        if (!GuardSmMode(ctx)) return;
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (browser.SelectedSystemId <= 0 || browser.SelectedStarId <= 0) return;

        // Resets the type, orbit and moon fields to defaults each time the modal opens. The
        // trojan, comet, asteroid and belt fields are not touched here and keep their earlier
        // session values.
        browser.AddBodyModalVisible = true;
        browser.AddBodyBodyType = "Planet";
        browser.AddBodyOrbitDistance = "";
        browser.AddBodyGenerateMoons = false;
        browser.AddBodyNumMoons = "0";
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodyCancel(IFeatureContext context, CommandContext ctx)
    {
        // Cancelling only hides the modal. The values typed so far stay in the session until the
        // next open resets some of them.
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).AddBodyModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodyTypeChanged(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // A blank or whitespace-only value is ignored, so the body type never becomes empty
        // through this handler.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim();
        if (!string.IsNullOrEmpty(val)) browser.AddBodyBodyType = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetOrbit(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // Unlike the type handler, a missing value is stored as an empty string. The text is kept
        // trimmed but not parsed or validated here.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyOrbitDistance = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodyToggleMoons(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // A payload without a readable checked flag counts as unchecked, so the moon option is
        // switched off.
        browser.AddBodyGenerateMoons = TryGetPayloadBool(payload, "isChecked", "IsChecked") ?? false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetNumMoons(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The moon count is kept as raw trimmed text, so non-numeric input is stored as entered.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyNumMoons = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodyToggleTrojans(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // As with moons, a missing checked flag turns trojan generation off.
        browser.AddBodyGenerateTrojans = TryGetPayloadBool(payload, "isChecked", "IsChecked") ?? false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetNumTrojans(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The trojan count is stored as trimmed text, and a missing value becomes an empty string.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyNumTrojans = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetCometStart(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The comet start distance is kept as trimmed text without range checks.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyCometStartDistance = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetNumAsteroids(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The asteroid count is stored as given after trimming, and a missing value becomes an
        // empty string.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyNumAsteroids = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmAddBodySetBeltWidth(IFeatureContext context, CommandContext ctx, object? payload)
    {
        SystemViewerSessionState browser = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The belt width follows the same pattern: it is written to session state as trimmed text,
        // then the viewer is reloaded so the modal shows it.
        var val = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        browser.AddBodyBeltWidth = val;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }
}
