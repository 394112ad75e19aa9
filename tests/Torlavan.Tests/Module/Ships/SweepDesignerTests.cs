/*
 * Drives the component and ordnance designers through a quick-start session and checks what their
 * screens show and what designs they create. Most tests open the designer view, pick a category
 * with the category select, and fill its slots by dropdown option or typed value. They then click
 * the create button and take the new ComponentDesign as the single one whose id was missing from a
 * snapshot taken just before the click. The design's StatsJson is parsed, and its figures are
 * compared with formulas recomputed from the registry values of the picked techs. Waits read only
 * messages after a recorded Player.Count, so only replies to the step just taken can satisfy them.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepDesignerTests
{
    /// <summary>
    /// Asks the designer for a company name and reads the name it patches into the name input, then
    /// creates an engine design and checks that the design's component name begins with that name.
    /// </summary>
    [Fact]
    public async Task TheDesignersCompanyButtonNamesTheCompanyTheCreatedComponentCarries()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_designer", "component_designer");
        await session.InputAsync(session.View("component_designer"), "designer_category_select", "Core:Engines");
        // Records how many messages the player has received, so the wait below matches only a
        // patch sent after the button click and not one left from selecting the category.
        var since = session.Player.Count;

        await session.ClickAsync(session.View("component_designer"), "designer_company_button");

        // Waits up to 30 seconds for a UI.Patch whose changes list touches the company name input;
        // TryGetProperty skips patches that have no changes property.
        var patch = await session.Player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out var c)
            && c.EnumerateArray().Any(x => x.GetProperty("widgetId").GetString() == "designer_company_name_input"), since, TimeSpan.FromSeconds(30));
        var company = patch.GetProperty("changes").EnumerateArray()
            .First(x => x.GetProperty("widgetId").GetString() == "designer_company_name_input").GetProperty("value").GetString()!;
        // An empty name would let the StartsWith check below pass for any design name, so it is
        // ruled out first.
        Assert.False(string.IsNullOrWhiteSpace(company));
        // Ids of existing designs are taken before the click; Assert.Single then fails if the
        // click creates no design or more than one.
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();
        await session.ClickAsync(session.View("component_designer"), "designer_create_button");
        var created = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id)).Value;
        Assert.StartsWith(company, created.ComponentName.ToString());
    }

    [Fact]
    public async Task SelectingLasersShowsTheLaserSpecsInTheSpecsPanel()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_designer", "component_designer");
        var since = session.Player.Count;

        await session.InputAsync(session.View("component_designer"), "designer_category_select", "Core:Lasers");

        // The update must already mention Lasers in the specs panel, because updates still showing
        // the previous category could otherwise match first.
        var view = await session.Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "component_designer"
            && Widget(u, "designer_specs_glass").GetRawText().Contains("Lasers"), since, TimeSpan.FromSeconds(30));
        var specs = Widget(view, "designer_specs_glass").GetRawText();
        Assert.Contains("Damage Output", specs);
        // The damage figure is compared as formatted text, thousands separator included, so a
        // change in number formatting also fails this check.
        Assert.Contains("30,000", specs);
    }

    /// <summary>
    /// Unlocks every tech so each named label is on offer, then builds a meson cannon, a high power
    /// microwave and a magazine, and recomputes their stats from the registry values of the picked
    /// techs.
    /// </summary>
    [Fact]
    public async Task MesonCannonMicrowaveAndMagazineDesignsTakeCostRangeAndExplosionChanceFromThePickedTechs()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.SendAsync("console.execute", new { value = "sm.toggle" });
        await session.SendAsync("console.execute", new { value = "dev.unlock_all_tech" });
        await session.OpenAsync("core.toggle_designer", "component_designer");

        // Picks each slot's tech by its label and creates the design; returns its stats and the picked techs' first values.
        async Task<(ComponentDesign Design, JsonElement Stats, double[] Values)> Create(string category, params string[] techs)
        {
            await session.InputAsync(session.View("component_designer"), "designer_category_select", category);
            var values = new double[techs.Length];
            for (var slot = 0; slot < techs.Length; slot++)
            {
                // The current view is read again for each slot, so each option is looked up in the
                // state left by the previous pick.
                var designer = session.View("component_designer");
                // OptionValue finds the option whose label matches the tech name; its value is the
                // tech's id as text, which is why it is parsed as an int below.
                var handle = OptionValue(Widget(designer, $"designer_dropdown_{slot}"), techs[slot]);
                await session.InputAsync(designer, $"designer_dropdown_{slot}", handle);
                // The first additional value of each picked tech is kept by slot index, and the
                // formulas below read them in that order, so techs must be passed in the
                // category's slot order.
                values[slot] = TechnologyRegistry.GetAdditionalInfo(session.Registry, int.Parse(handle), 1);
            }
            var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();
            await session.ClickAsync(session.View("component_designer"), "designer_create_button");
            var design = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id)).Value;
            // StatsJson is parsed into a JSON root so each stat can be read by name.
            return (design, JsonDocument.Parse(design.StatsJson.ToString()).RootElement, values);
        }

        var (meson, mesonStats, m) = await Create("Core:MesonCannons", "10cm Meson Focal Size", "Meson Focusing Technology 1", "Capacitor Recharge Rate 1");
        // Range is power x focus / 2; cost is sqrt(power) x focus / 10,000 x recharge; research costs floor(sqrt(cost x 5000)).
        var mesonCost = Math.Round(Math.Sqrt(m[0]) * m[1] / 10_000 * m[2], 1);
        Assert.Equal(m[0] * m[1] / 2, mesonStats.GetProperty("max_range").GetDouble());
        Assert.Equal(mesonCost, mesonStats.GetProperty("cost").GetDouble());
        Assert.Equal(Math.Floor(Math.Sqrt(mesonCost * 5000)), meson.DevelopmentCost);
        // Pins the concrete figures as well as the formulas, so a change in either a formula or a
        // tech's registry value is caught.
        Assert.Equal((15_000d, 1.7, 92d), (mesonStats.GetProperty("max_range").GetDouble(), mesonCost, (double)meson.DevelopmentCost));

        var (hpm, hpmStats, h) = await Create("Core:HighPowerMicrowaves", "10cm Microwave Focal Size", "Microwave Focusing Technology 1", "Capacitor Recharge Rate 1");
        // Same form as the meson cost, times 2, then rounded; with the asserted 3.5, research cost
        // is floor(sqrt(3.5 x 5000)) = floor(132.3) = 132.
        var hpmCost = Math.Round(h[1] / 10_000 * h[2] * Math.Sqrt(h[0]) * 2, 1);
        Assert.Equal(h[0] * h[1] / 2, hpmStats.GetProperty("max_range").GetDouble());
        Assert.Equal(hpmCost, hpmStats.GetProperty("cost").GetDouble());
        Assert.Equal(Math.Floor(Math.Sqrt(hpmCost * 5000)), hpm.DevelopmentCost);
        Assert.Equal((15_000d, 3.5, 132d), (hpmStats.GetProperty("max_range").GetDouble(), hpmCost, (double)hpm.DevelopmentCost));

        var (_, magazineStats, g) = await Create("Core:Magazine", "Magazine Feed System Efficiency - 75%", "Magazine Neutralization System - 70% Chance", "Duranium Armour");
        // A 1 HS magazine: capacity is 20 x the feed efficiency, explosion chance 100 minus the neutralization chance.
        Assert.Equal(Math.Floor(g[0] * 20), magazineStats.GetProperty("capacity").GetDouble());
        Assert.Equal(100 - g[1], magazineStats.GetProperty("explosion_chance").GetDouble());
        // The pinned figures match a feed value of 0.75, giving floor(0.75 x 20) = 15, and a
        // neutralization value of 70, giving 100 - 70 = 30.
        Assert.Equal((15d, 30d), (magazineStats.GetProperty("capacity").GetDouble(), magazineStats.GetProperty("explosion_chance").GetDouble()));
    }

    /// <summary>
    /// Checks that switching category drops a slot whose techs are unresearched, instead of leaving
    /// the earlier category's dropdown in its place.
    /// </summary>
    [Fact]
    public async Task ASlotWithNoResearchedTechShowsNoDropdownInsteadOfThePreviousCategorysOne()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_designer", "component_designer");
        // The default category's panel is checked first, so the later absence of its sensor label
        // shows that the panel was replaced.
        Assert.Contains("Active Sensor Strength 10", Widget(session.View("component_designer"), "designer_dropdowns_panel").GetRawText());

        // A fresh game has researched no Meson focal size and no Microwave focusing technology.
        async Task<string> Select(string category, string shownLabel)
        {
            // Each call records the message count and waits for an update whose dropdowns panel
            // shows a label of the new category, so the panel returned belongs to that category
            // and not to the one before.
            var since = session.Player.Count;
            await session.InputAsync(session.View("component_designer"), "designer_category_select", category);
            var view = await session.Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "component_designer"
                && Widget(u, "designer_dropdowns_panel").GetRawText().Contains(shownLabel), since, TimeSpan.FromSeconds(30));
            return Widget(view, "designer_dropdowns_panel").GetRawText();
        }

        var meson = await Select("Core:MesonCannons", "Meson Focusing Technology");
        Assert.DoesNotContain("Active Sensor Strength", meson);
        // With the slot empty, no widget id for dropdown 0 appears anywhere in the panel's JSON.
        Assert.DoesNotContain("designer_dropdown_0", meson);
        var hpm = await Select("Core:HighPowerMicrowaves", "Capacitor Recharge Rate");
        // The meson label must be gone, showing that the microwave panel kept no slot from the
        // previous category.
        Assert.DoesNotContain("Meson Focusing Technology", hpm);
        Assert.DoesNotContain("designer_dropdown_1", hpm);
    }

    [Fact]
    public async Task AMagazinesSizeAndExtraHtkInputsSetItsCapacityExplosionChanceAndHtk()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.SendAsync("console.execute", new { value = "dev.unlock_all_tech" });
        await session.OpenAsync("core.toggle_designer", "component_designer");
        await session.InputAsync(session.View("component_designer"), "designer_category_select", "Core:Magazine");
        var designer = session.View("component_designer");
        var techs = new[] { "Magazine Feed System Efficiency - 75%", "Magazine Neutralization System - 70% Chance", "Duranium Armour" };
        var g = new double[3];
        for (var slot = 0; slot < 3; slot++)
        {
            var handle = OptionValue(Widget(designer, $"designer_dropdown_{slot}"), techs[slot]);
            await session.InputAsync(designer, $"designer_dropdown_{slot}", handle);
            g[slot] = TechnologyRegistry.GetAdditionalInfo(session.Registry, int.Parse(handle), 1);
        }

        // Slots 3 and 4 take typed values rather than tech ids: a size of 4 HS and 2 extra HTK.
        await session.InputAsync(designer, "designer_dropdown_3", "4");
        await session.InputAsync(designer, "designer_dropdown_4", "2");
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();
        await session.ClickAsync(session.View("component_designer"), "designer_create_button");
        var design = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id)).Value;
        var stats = JsonDocument.Parse(design.StatsJson.ToString()).RootElement;

        // 4 HS: explosion chance is (100 - neutralization) / sqrt(4); 2 extra HTK plus 1 for the size;
        // the internal armour (2 x a tenth of the pool's surface / armour strength) takes capacity.
        var armour = Math.Round(2 * (4 * 3.1416 * Math.Pow(4 * 0.75 / 3.1416, 2.0 / 3.0) / 10) / g[2], 2);
        Assert.Equal(4, stats.GetProperty("size_hs").GetDouble());
        // With 4 HS the divisor is sqrt(4) = 2, so, for example, a neutralization value of 70
        // gives 30 / 2 = 15.
        Assert.Equal((100 - g[1]) / 2, stats.GetProperty("explosion_chance").GetDouble());
        Assert.Equal(3, stats.GetProperty("htk").GetDouble());
        // The armour term uses 4 x 3.1416 x r squared, where r cubed is 4 x 0.75 / 3.1416, that is
        // 3V / (4 x 3.1416) for V = 4 HS; the armour, rounded to two places, comes off the 4 HS
        // before the feed and x 20 factors apply.
        Assert.Equal(Math.Floor((4 - armour) * g[0] * 20), stats.GetProperty("capacity").GetDouble());
    }

    /// <summary>
    /// Picks Capacitor Recharge Rate 1 in four beam categories, then creates the last one and
    /// checks that its designation carries the picked rate.
    /// </summary>
    [Fact]
    public async Task BeamWeaponsOfferTheCapacitorRechargeRateTheirCalculatorReads()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.SendAsync("console.execute", new { value = "dev.unlock_all_tech" });
        await session.OpenAsync("core.toggle_designer", "component_designer");

        // Slot indexes differ by category: the plasma carronade's capacitor slot is 1, and the
        // other three use slot 2.
        foreach (var (category, slot) in new[] { ("Core:Railgun", 2), ("Core:ParticleBeam", 2), ("Core:PlasmaCarronade", 1), ("Core:Lasers", 2) })
        {
            await session.InputAsync(session.View("component_designer"), "designer_category_select", category);
            var handle = OptionValue(Widget(session.View("component_designer"), $"designer_dropdown_{slot}"), "Capacitor Recharge Rate 1");
            await session.InputAsync(session.View("component_designer"), $"designer_dropdown_{slot}", handle);
        }

        // The laser's name carries the picked capacitor's rate: C1, not C0.
        var rate = TechnologyRegistry.GetAdditionalInfo(session.Registry, TechnologyRegistry.GetTechsByTechTypeId(session.Registry, 299)[0], 1);
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();
        // Lasers are the last category picked in the loop, so the click builds a laser with the
        // capacitor just chosen.
        await session.ClickAsync(session.View("component_designer"), "designer_create_button");
        var laser = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id)).Value;
        Assert.Equal($"10cm C{rate:0}", laser.AutoDesignation.ToString());
    }

    /// <summary>Selects the category, types the values into its inputs and creates the design; returns its stats.</summary>
    private static async Task<JsonElement> CreateWithInputs(QuickStartSession session, string category, params (string Id, string Value)[] inputs)
    {
        await session.InputAsync(session.View("component_designer"), "designer_category_select", category);
        // The view is fetched again for each input, so each value is sent against the view as left
        // by the input before it.
        foreach (var (id, value) in inputs)
            await session.InputAsync(session.View("component_designer"), id, value);
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();
        await session.ClickAsync(session.View("component_designer"), "designer_create_button");
        var design = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id)).Value;
        return JsonDocument.Parse(design.StatsJson.ToString()).RootElement;
    }

    /// <summary>
    /// Types size, ship size, resolution, modifier and shot values into each category's numbered
    /// inputs and checks that the created design's stats carry them; here the dropdown ids name
    /// typed inputs, not tech pickers.
    /// </summary>
    [Fact]
    public async Task TheSizeShipSizeResolutionModifierAndShotsInputsReachTheirCalculators()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.SendAsync("console.execute", new { value = "dev.unlock_all_tech" });
        await session.OpenAsync("core.toggle_designer", "component_designer");

        // With no launcher size tech the launcher is as large as its missile; crew is 3 per MSP.
        var launcher = await CreateWithInputs(session, "Core:MissileLaunchers", ("designer_dropdown_2", "4"));
        // A 4 MSP missile gives 4 HS, 200 tons (50 per HS) and 12 crew (3 x 4).
        Assert.Equal((4d, 4d, 200d, 12d), (launcher.GetProperty("max_missile_size").GetDouble(), launcher.GetProperty("size_hs").GetDouble(),
            launcher.GetProperty("size_tons").GetDouble(), launcher.GetProperty("crew").GetDouble()));
        var jump = await CreateWithInputs(session, "Core:JumpEngines", ("designer_dropdown_3", "10000"));
        Assert.Equal(10_000d, jump.GetProperty("max_ship_size").GetDouble());
        var active = await CreateWithInputs(session, "Core:ActiveSensors", ("designer_dropdown_2", "2"), ("designer_dropdown_3", "20"));
        Assert.Equal((2d, 20d), (active.GetProperty("size_hs").GetDouble(), active.GetProperty("resolution").GetDouble()));
        var mfc = await CreateWithInputs(session, "Core:MissileFireControl", ("designer_dropdown_2", "2"), ("designer_dropdown_3", "20"));
        Assert.Equal((2d, 20d), (mfc.GetProperty("size_hs").GetDouble(), mfc.GetProperty("resolution").GetDouble()));
        var thermal = await CreateWithInputs(session, "Core:ThermalSensors", ("designer_dropdown_1", "2"));
        Assert.Equal(2d, thermal.GetProperty("size_hs").GetDouble());
        var em = await CreateWithInputs(session, "Core:EMDetectionSensors", ("designer_dropdown_1", "2"));
        Assert.Equal(2d, em.GetProperty("size_hs").GetDouble());
        // Size is range modifier x tracking modifier / 2, halved for the default radio choice.
        var bfc = await CreateWithInputs(session, "Core:DirectFireControl", ("designer_dropdown_2", "2"), ("designer_dropdown_3", "1.5"));
        // Worked through: 2 x 1.5 / 2 = 1.5, halved to 0.75.
        Assert.Equal(0.75, bfc.GetProperty("size_hs").GetDouble());
        var plant = await CreateWithInputs(session, "Core:PowerPlants", ("designer_dropdown_2", "4"));
        Assert.Equal(4d, plant.GetProperty("size_hs").GetDouble());
        var shield = await CreateWithInputs(session, "Core:ShieldGenerators", ("designer_dropdown_2", "20"));
        Assert.Equal(20d, shield.GetProperty("size_hs").GetDouble());
        var railgun = await CreateWithInputs(session, "Core:Railgun", ("designer_dropdown_3", "2"));
        Assert.Equal(2d, railgun.GetProperty("shots").GetDouble());
    }

    /// <summary>
    /// Creates one missile through grid edits, reopens the ordnance designer, and checks that its
    /// existing designs grid has exactly one row with a non-empty name and a column bound to the
    /// name field.
    /// </summary>
    [Fact]
    public async Task TheOrdnanceDesignersExistingDesignsGridShowsADesignsNameInAColumn()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        // Grid edits send each amount as text, the same way an edited cell does.
        await session.SendAsync("core.ordnance.grid_edit", new { rowKey = "msp_warhead", field = "msp", value = "1" });
        await session.SendAsync("core.ordnance.grid_edit", new { rowKey = "msp_fuel", field = "msp", value = "0.5" });
        await session.ClickAsync(session.View("ordnance_designer"), "ordnance_create_button");

        // The screen is opened again to read the grid whole.
        await session.OpenAsync("core.toggle_ordnance_designer", "system_view");
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        var grid = Widget(session.View("ordnance_designer"), "ordnance_existing_designs_grid");
        // Assert.Single also requires that the quick-start game shows no other design in this
        // grid.
        var name = Assert.Single(grid.GetProperty("rows").EnumerateArray()).GetProperty("name").GetString();
        Assert.False(string.IsNullOrEmpty(name));
        Assert.Contains("name", grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()));
    }

    /// <summary>
    /// Runs the missile calculator directly, with no session, passing null as its second argument.
    /// </summary>
    [Fact]
    public void AMissileWithALaserWarheadIsClassedAsAMissileNotAStage()
    {
        // 1 MSP of laser warhead and 0.5 of fuel: under 4 MSP in all, an anti-missile missile.
        var stats = new MissileDesignCalculator().Calculate(
            new MissileDesignInput(WarheadMsp: 1, FuelMsp: 0.5, ActiveSensorMsp: 0, ThermalSensorMsp: 0, EmSensorMsp: 0, GeoSensorMsp: 0, HasLaserWarhead: true),
            null);

        // A positive laser strength shows that the laser warhead flag reached the calculator.
        Assert.True(stats.LaserWarheadStrength > 0);
        Assert.Equal(OrdnanceType.AntiMissileMissile, stats.OrdnanceType);
    }
}
