using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepDesignerTests
{
    [Fact]
    public async Task TheDesignersCompanyButtonNamesTheCompanyTheCreatedComponentCarries()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_designer", "component_designer");
        await session.InputAsync(session.View("component_designer"), "designer_category_select", "Core:Engines");
        var since = session.Player.Count;

        await session.ClickAsync(session.View("component_designer"), "designer_company_button");

        var patch = await session.Player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out var c)
            && c.EnumerateArray().Any(x => x.GetProperty("widgetId").GetString() == "designer_company_name_input"), since, TimeSpan.FromSeconds(30));
        var company = patch.GetProperty("changes").EnumerateArray()
            .First(x => x.GetProperty("widgetId").GetString() == "designer_company_name_input").GetProperty("value").GetString()!;
        Assert.False(string.IsNullOrWhiteSpace(company));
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

        var view = await session.Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "component_designer"
            && Widget(u, "designer_specs_glass").GetRawText().Contains("Lasers"), since, TimeSpan.FromSeconds(30));
        var specs = Widget(view, "designer_specs_glass").GetRawText();
        Assert.Contains("Damage Output", specs);
        Assert.Contains("30,000", specs);
    }
}
