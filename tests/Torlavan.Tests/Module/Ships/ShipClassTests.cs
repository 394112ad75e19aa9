/*
 * Makes a new ship class in a quick-started game through class-design commands, adds two copies of
 * one component design to it, and checks the size, cost, fuel and mineral totals kept on the class
 * entity.
 */
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class ShipClassTests
{
    [Fact]
    public async Task AClassSizeAndCostAreTheSumsOfItsComponentsTimesTheirCount()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.SendAsync("core.toggle_class_design");
        // The ids that exist beforehand, so the one class the command makes is found by
        // difference; Assert.Single fails if none or several appeared.
        var before = session.All<ShipClass>().Select(c => c.Id).ToHashSet();

        // A new class gets a bridge, engineering, crew quarters and a fuel tank: 4 HS, cost 35.
        await session.SendAsync("core.class_design.new_class");
        var classId = Assert.Single(session.All<ShipClass>(), c => !before.Contains(c.Id)).Id;
        var largeTank = session.All<ComponentDesign>().First(d => d.Value.ComponentName.ToString() == "Fuel Storage - Large").Id;
        // Each large tank: 5 HS, cost 30, 15 duranium and 15 boronide.
        await session.SendAsync("core.class_design.add_component", new { value = largeTank.Id });
        // The same design is added a second time, and the totals below expect it counted twice.
        await session.SendAsync("core.class_design.add_component", new { value = largeTank.Id });

        var entity = session.World.GetEntity(classId)!;
        // 4 HS from the new class plus 2 × 5 for the tanks gives 14; cost 35 + 2 × 30 gives 95.
        Assert.Equal(14, entity.Get<ShipClass>().TotalSize);
        Assert.Equal(95, entity.Get<ShipClassStats>().TotalBuildCost);
        Assert.Equal(500_000 + 50_000, entity.Get<ShipClassStats>().FuelCapacity);
        var cost = entity.Get<ClassBuildCost>();
        // Each tank adds 15 duranium and 15 boronide, so 2 × 15 = 30 is added to each; corbomite
        // stays at the class's own 5.
        Assert.Equal(20 + 30, cost.Duranium);
        Assert.Equal(5 + 30, cost.Boronide);
        Assert.Equal(5, cost.Corbomite);
    }
}
