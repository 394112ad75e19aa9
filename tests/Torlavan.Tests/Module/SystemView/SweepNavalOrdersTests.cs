using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// Naval Organization window jobs found broken by use, driven over the game hub as the client
/// drives them, in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepNavalOrdersTests
{
    [Fact]
    public async Task AShipDetachedFromAFleetOrbitingEarthFormsAFleetStillOrbitingEarth()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var created = (await server.StageAsync("spawn_fleet", new { player = "Humans", at = "Earth", ships = 2, @class = "Columbus", name = "Escort Two" })).GetProperty("created");
        long Id(int i) => created[i].GetProperty("id").GetProperty("id").GetInt64();
        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = Id(0) });
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_fleet_location", v => v.GetString()!.Contains("Orbiting Earth")), since);

        await player.SendCommandAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { Id(2).ToString() } });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.detach_naval_selection");
        var patches = (await player.WaitForAsync("UI.Patch", u => Has(u, "naval_status", v => v.GetString()!.StartsWith("Detached 1 ship")), since)).GetProperty("patches");

        Assert.Contains("Orbiting Earth", patches.EnumerateArray().Last(p => Is(p, "naval_fleet_location", v => v.GetString() != "")).GetProperty("value").GetString());
    }

    private static bool Is(JsonElement p, string id, Func<JsonElement, bool> match)
        => p.TryGetProperty("elementId", out var e) && e.GetString() == id && match(p.GetProperty("value"));

    private static bool Has(JsonElement u, string id, Func<JsonElement, bool> match) => u.GetProperty("patches").EnumerateArray().Any(p => Is(p, id, match));
}
