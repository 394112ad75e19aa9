/*
 * Drives a quick-started game and a bare module simulation to check terraforming and population
 * loss from colony cost. The two session tests open Earth's colony screen through the same client
 * commands, let time run, then read the world's components back. The fleet test also gives a
 * standing order and samples the world repeatedly while time runs. The last test registers only
 * the population growth system on hand-built entities, so no other system changes the numbers it
 * checks.
 */
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Ships;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Systems;

namespace Torlavan.Tests.Module.Economy;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class TerraformingTests
{
    [Fact]
    public async Task TerraformingEarthAddsTheChosenGasAtItsInstallationsRateToTheAtmosphereItHas()
    {
        await using var session = await QuickStartSession.StartAsync();
        // Finds Earth's colony entity by its metadata name; Single throws if no colony, or more
        // than one, is named Earth.
        var earthId = session.All<ColonyComponent>().Select(c => c.Id).Single(id => session.World.GetEntity(id)!.Get<MetadataComponent>().Name.ToString() == "Earth");
        // Sets Earth's terraforming installation count to ten on the game loop, before the screen
        // commands below switch terraforming on.
        await session.OnGameLoopAsync(world => world.GetEntity(earthId)!.Get<ColonyIndustryCapacityComponent>().TerraformingInstallationCount = 10);
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 10 });
        await session.SendAsync("core.terraform_toggle_mode", new { isChecked = true });
        await session.SendAsync("core.terraform_select_gas", new { value = "13" });

        // About three months at a month a second.
        var start = GameSeconds(session);
        await session.RunAsync(2_592_000, 3000);

        // Maps gas id to partial pressure for every gas entry whose atmosphere link points at
        // Earth's body; ToDictionary throws if Earth held two entries for one gas.
        var gases = session.All<GasEntry>().Where(g => session.World.GetEntity(g.Id)!.Get<AtmosphereBodyLink>().BodyEntityId == earthId.Id)
            .ToDictionary(g => g.Value.GasId, g => g.Value.PartialPressureAtm);
        var earth = session.World.GetEntity(earthId)!;
        // Annual capacity scaled by elapsed game seconds over 31,536,000, the seconds in a 365-day
        // year: for example, 0.1 atm a year over 7,884,000 seconds gives 0.025 atm.
        var added = earth.Get<TerraformRateComponent>().AnnualCapacityAtm * (GameSeconds(session) - start) / 31_536_000.0;
        Assert.True(added > 0);
        Assert.Equal(added, gases[13], added * 0.02);
        // Earth keeps its nitrogen and oxygen, and with them its pressure and warmth.
        Assert.Equal(0.78, gases[7], 6);
        Assert.Equal(0.21, gases[10], 6);
        // Total pressure must equal the sum of every partial pressure to nine digits, so the added
        // gas is counted in it.
        Assert.Equal(gases.Values.Sum(), earth.Get<AtmosphereComponent>().TotalPressureAtm, 9);
        Assert.InRange(earth.Get<BodyEnvironmentComponent>().SurfaceTemperature, 280, 300);
    }

    [Fact]
    public async Task AFleetWithTheTerraformColonyStandingOrderStaysInOrbitOfEarthWithItsModulesCountedAt3600x()
    {
        await using var session = await QuickStartSession.StartAsync();
        var earthId = session.All<ColonyComponent>().Select(c => c.Id).Single(id => session.World.GetEntity(id)!.Get<MetadataComponent>().Name.ToString() == "Earth");
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        // Takes the class of the first ship whose fleet reference is the squadron; that class's
        // terraforming rate is raised next.
        var classId = session.World.GetEntity(session.All<ShipFleetRef>().First(s => s.Value.FleetEntityId == fleetId.Id).Id)!.Get<ShipClassRef>().ClassEntityId;
        // The squadron's class carries terraforming modules; Earth is terraformed.
        await session.OnGameLoopAsync(world => world.GetEntity(new EntityId((int)classId, 0))!.Get<ShipClassStats>().TerraformingRate = 0.01);
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 10 });
        await session.SendAsync("core.terraform_toggle_mode", new { isChecked = true });
        await session.SendAsync("core.terraform_select_gas", new { value = "13" });
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.TerraformColony).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");
        Assert.Equal(earthId.Id, session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId);

        // Earth, the nearest colony being terraformed, is where the order sends the squadron: it
        // stays in orbit there, and its modules add to Earth's terraforming all the while.
        await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 3600 });
        // Polls up to 300 times at 100 ms, about 30 seconds, until Earth has a terraforming rate;
        // the loop ends without failing if none appears, and the samples below then count misses.
        for (var i = 0; i < 300 && !session.World.GetEntity(earthId)!.Has<TerraformRateComponent>(); i++)
            await Task.Delay(100);
        // A look from the test's thread may catch the loop in the middle of a step, so a few looks
        // may miss; a fleet that chased Earth instead would miss a third of them or more.
        var outOfOrbit = 0;
        // Sixty samples 50 ms apart; each one counts a miss if the fleet orbits another body,
        // Earth has no rate, or the module part of the rate is not positive.
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(50);
            var earth = session.World.GetEntity(earthId)!;
            if (session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId != earthId.Id
                || !earth.Has<TerraformRateComponent>() || earth.Get<TerraformRateComponent>().ModuleRate <= 0)
                outOfOrbit++;
        }
        await session.SendAsync("core.speed_pause");
        Assert.True(outOfOrbit <= 5, $"{outOfOrbit} of 60 looks found the squadron out of orbit or its modules not counted");
    }

    [Fact]
    public void AColonyWithNoneOfTheInfrastructureItsCostAsksForLosesHalfItsPopulationAYearAtCost2()
    {
        // A module simulation with only population growth registered, holding a race with default
        // species traits and one colony it owns.
        var sim = new ModuleSimulation();
        sim.Register(new PopulationGrowthSystem());
        var race = sim.World.CreateEntity();
        race.Set(SpeciesComponent.CreateDefault());
        var colony = sim.World.CreateEntity();
        colony.Set(new ColonyComponent { OwnerRaceId = race.Id });
        colony.Set(new PopulationComponent { Count = 1_000_000 });
        colony.Set(new ColonyCostComponent { ColonyCost = 2, PopulationCapacity = 1e9 });
        colony.Set(new InfrastructureComponent { Current = 0, Needed = 200 });

        // A tenth of a year at -(1 * 2 * 25) * 1 / 100 = -0.5 a year.
        sim.RunDays(36.525);
        // A tenth of a year at a loss of half a year removes 0.05 of one million, which is 50,000,
        // leaving 950,000 within one person.
        Assert.Equal(950_000, sim.Entity(colony.Id).Get<PopulationComponent>().Count, 1.0);
    }

    /// <summary>
    /// Reads the total game time of the single clock entity; Single throws if there are none or
    /// several.
    /// </summary>
    private static double GameSeconds(QuickStartSession session) => session.All<GameTimeComponent>().Single().Value.TotalTime;
}
