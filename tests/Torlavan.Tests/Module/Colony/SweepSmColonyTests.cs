/*
 * Two tests: the Space Master terraform edit dialogs on the colony screen, and the system viewer's
 * moon filter. Space Master mode is switched on through the console before the colony screen
 * opens, then the tab 10 buttons are clicked and the patches checked for an open dialog with a
 * numeric value.
 */
using System.Text.RegularExpressions;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Colony;

/// <summary>Colony and system viewer screens driven as the client drives them, with the values their widgets offer.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepSmColonyTests
{
    [Fact]
    public async Task TheSpaceMastersSetAtmosphereAndHydrosphereDialogsOpenWithTheCurrentValues()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The console reply must confirm Space Master mode is active before the screen is opened.
        Assert.StartsWith("Space Master mode is now ACTIVE.", await player.ConsoleAsync(server, "sm.toggle"));
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 10 });

        // Each tuple names a button, the dialog it should open and that dialog's input; both
        // dialogs are checked the same way.
        foreach (var (button, modal, input) in new[] { ("btn_sm_terraform_edit_atm", "modal_sm_terraform_set_atm", "input_sm_terraform_atm"),
                                                       ("btn_sm_terraform_edit_hydro", "modal_sm_terraform_set_hydro", "input_sm_terraform_hydro") })
        {
            var since = player.Count;
            await player.SendCommandAsync(QuickStartSession.Widget(view, button).GetProperty("command").GetString()!);
            // In the $$ raw strings {{modal}} and {{input}} are interpolated while single braces
            // stay literal; the patch must show the dialog visible and its input holding digits
            // and dots.
            await player.WaitForAsync("UI.Patch", p => Regex.IsMatch(p.GetRawText(),
                $$"""{{modal}}",\s*"property":\s*"IsVisible",\s*"value":\s*true""")
                && Regex.IsMatch(p.GetRawText(), $$"""{{input}}",\s*"property":\s*"Value",\s*"value":\s*"[0-9.]+"""), since);
        }
    }

    [Fact]
    public async Task TheSystemViewersMoonChoiceHidesTheMoons()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        var filter = QuickStartSession.Widget(view, "sv_moon_filter");

        var since = player.Count;
        await player.SendCommandAsync(filter.GetProperty("command").GetString()!,
            new { id = "sv_moon_filter", value = QuickStartSession.OptionValue(filter, "Hide moons") });
        // Passes once no row of the body table is named "Luna", the moon the Quick Start's Sol is
        // expected to list.
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "system_viewer"
            && QuickStartSession.Widget(u, "sv_body_table_grid").GetProperty("rows").EnumerateArray()
                .All(row => row.GetProperty("name").GetString() != "Luna"), since);
    }
}
