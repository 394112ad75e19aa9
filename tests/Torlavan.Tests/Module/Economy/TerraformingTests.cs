using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Ships;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan.Tests.Module.Economy;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class TerraformingTests
{
    [Fact]
    public async Task TerraformingEarthAddsTheChosenGasAtItsInstallationsRateToTheAtmosphereItHas()
    {
        await using var session = await QuickStartSession.StartAsync();
        var earthId = session.All<ColonyComponent>().Select(c => c.Id).Single(id => session.World.GetEntity(id)!.Get<MetadataComponent>().Name.ToString() == "Earth");
        await session.OnGameLoopAsync(world => world.GetEntity(earthId)!.Get<ColonyIndustryCapacityComponent>().TerraformingInstallationCount = 10);
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 10 });
        await session.SendAsync("core.terraform_toggle_mode", new { isChecked = true });
        await session.SendAsync("core.terraform_select_gas", new { value = "13" });

        // About three months at a month a second.
        var start = GameSeconds(session);
        await session.RunAsync(2_592_000, 3000);

        var gases = session.All<GasEntry>().Where(g => session.World.GetEntity(g.Id)!.Get<AtmosphereBodyLink>().BodyEntityId == earthId.Id)
            .ToDictionary(g => g.Value.GasId, g => g.Value.PartialPressureAtm);
        var earth = session.World.GetEntity(earthId)!;
        var added = earth.Get<TerraformRateComponent>().AnnualCapacityAtm * (GameSeconds(session) - start) / 31_536_000.0;
        Assert.True(added > 0);
        Assert.Equal(added, gases[13], added * 0.02);
        // Earth keeps its nitrogen and oxygen, and with them its pressure and warmth.
        Assert.Equal(0.78, gases[7], 6);
        Assert.Equal(0.21, gases[10], 6);
        Assert.Equal(gases.Values.Sum(), earth.Get<AtmosphereComponent>().TotalPressureAtm, 9);
        Assert.InRange(earth.Get<BodyEnvironmentComponent>().SurfaceTemperature, 280, 300);
    }

    private static double GameSeconds(QuickStartSession session) => session.All<GameTimeComponent>().Single().Value.TotalTime;
}
