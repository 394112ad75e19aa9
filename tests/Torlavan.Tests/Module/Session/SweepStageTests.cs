/*
 * Drives a server fixture through stage calls and console commands to check two world rules: every
 * jump point in the exported IR lies in one of the exported systems, and after 40 debug spawns
 * every system in the Humans race's survey has at least one jump point. Each test builds its own
 * server and unwraps stage results through Data.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// Stagecraft verbs and Space Master console tools, driven as a tool or a Space Master would.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepStageTests
{
    /// <summary>
    /// Fails the test, with the raw JSON as the message, unless "ok" is true; otherwise it returns
    /// the "data" payload the assertions read.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("ok").GetBoolean(), result.GetRawText());
        return result.GetProperty("data");
    }

    [Fact]
    public async Task ExportedJumpPointsNameTheExportedSystemTheyAreIn()
    {
        using var server = new ServerFixture();
        Data(await server.StageAsync("start_game", new { npr_count = 0 }));

        var ir = Data(await server.StageAsync("export_aurora_ir", new { })).GetProperty("ir");

        var systems = ir.GetProperty("systems").EnumerateArray().Select(s => s.GetProperty("systemId").GetInt32()).ToList();
        var jumpPoints = ir.GetProperty("jumpPoints").EnumerateArray().ToList();
        Assert.NotEmpty(jumpPoints);
        // Each jump point's systemId must be among the ids collected from the systems array.
        Assert.All(jumpPoints, jp => Assert.Contains(jp.GetProperty("systemId").GetInt32(), systems));
    }

    [Fact]
    public async Task DebugNprSpawnsLeaveNoSystemWithoutAJumpPoint()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // A catalog system drawn without a planet is retried; each retry used to stay behind, unlinked.
        for (var i = 0; i < 40; i++)
            Assert.StartsWith("DEBUG: Created system", await player.ConsoleAsync(server, "core.sm_debug_spawn_npr"));

        var systems = Data(await server.StageAsync("inspect_survey", new { race = "Humans" })).GetProperty("systems").EnumerateArray().ToList();
        // Each of the 40 spawns reported a created system, and the game's own systems come on top,
        // so the survey lists more than 40.
        Assert.True(systems.Count > 40);
        Assert.DoesNotContain(systems, s => s.GetProperty("jumpPoints").GetInt32() == 0);
    }
}
