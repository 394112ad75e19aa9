using System.Text.RegularExpressions;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Colony;

/// <summary>Empire screens driven as the client drives them, with the values their widgets offer.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepEmpireTests
{
    [Fact]
    public async Task TheMineralSearchsAsteroidChoiceOffersOnlyAsteroidsWhichLeavesEarthOut()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_mineral_survey", null, "mineral_survey");
        var filter = QuickStartSession.Widget(view, "ms_asteroid_filter");

        var since = player.Count;
        await player.SendCommandAsync(filter.GetProperty("command").GetString()!,
            new { id = "ms_asteroid_filter", value = QuickStartSession.OptionValue(filter, "Only asteroids") });
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "mineral_survey"
            && QuickStartSession.Widget(u, "ms_body_count").GetProperty("text").GetString() == "No bodies shown", since);
    }

    [Fact]
    public async Task TheResearchTabsScientistChoiceOffersTheMatchingScientists()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 5 });
        var radio = QuickStartSession.Widget(view, "radio_matching_scientists");

        var since = player.Count;
        await player.SendCommandAsync(radio.GetProperty("command").GetString()!,
            new { id = "radio_matching_scientists", value = QuickStartSession.OptionValue(radio, "Matching scientists") });
        await player.WaitForAsync("UI.Patch", p => Regex.IsMatch(p.GetRawText(),
            """radio_matching_scientists",\s*"property":\s*"SelectedValue",\s*"value":\s*"matching"""), since);
    }
}
