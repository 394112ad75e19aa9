using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Ships;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Combat;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepGroundTests
{
    [Fact]
    public async Task TheTemplateAsTextWindowShowsTheSelectedTemplatesText()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_element_grid", r => r.GetProperty("name").GetString() == "Infantry");
        await session.ClickAsync(session.View("ground_forces"), "gf_as_text_btn");

        var text = Widget(session.View("ground_forces"), "gf_template_text_content").GetProperty("value").GetString();
        Assert.StartsWith("Infantry", text);
        Assert.Contains("12x Infantry", text);
    }
}
