/*
 * Checks several routes into the game through the server: the external query path refusing a
 * command verb, a forced game speed holding against a player's request, and the contents of the
 * social roster. Players join and start games through the shared session helpers, and the results
 * are read from the server's services or from the raw text of the view.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;

namespace Torlavan.Tests.Server;

/// <summary>
/// ServerFixture changes the working directory and environment, so this collection runs its tests
/// one at a time.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepChannelTests
{
    [Fact]
    public async Task APairedToolsQueryOfACommandVerbIsRefused()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        using var http = server.CreateClient();
        var pairing = await http.GetFromJsonAsync<JsonElement>("api/externaltools/pairing");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.GetProperty("token").GetString());

        // fleet.move is a command verb, posted here to the query route.
        var query = await http.PostAsJsonAsync("api/external/v1/query/fleet.move", new { fleet = "Survey Squadron 1", body = "Mars" });

        // A move is a command: a query of it is refused as an unknown read verb, before it runs.
        Assert.Equal(HttpStatusCode.NotFound, query.StatusCode);
        // The error code separates an unknown verb from other 404 responses.
        Assert.Equal("unknown_verb", (await query.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task ASpeedTheSpaceMasterForcesInAStartedGameHoldsAgainstAPlayersRequest()
    {
        // As InitialAdmin, Alice may assign herself the SpaceMaster role.
        using var server = new ServerFixture("Multiplayer", config => config["Server"]!["InitialAdmin"] = "Alice");
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var console = await server.OpenConsoleAsync(alice);
        await console.ExecuteAsync("core.assign_role Alice SpaceMaster");
        await alice.SendAndWaitForViewAsync("p4x.game.quick_start", null, "system_view");
        // Watch before forcing the speed, since Time.SpeedChanged is not recorded by default.
        alice.Watch("Time.SpeedChanged");

        await alice.SendCommandAsync("core.force_speed", new { value = 5 });
        // The test moves on only once a change reports the speed as locked.
        await alice.WaitForAsync("Time.SpeedChanged", s => s.GetProperty("isSpeedLocked").GetBoolean());
        await alice.SendCommandAsync("core.request_speed", new { value = 120 });
        // The console line runs on the game loop after the request.
        await alice.ConsoleAsync(server, "player.roles");

        // The game loop's scale is still the forced 5, not the requested 120.
        Assert.Equal(5, server.Services.GetRequiredService<IGameLoop>().TimeScale);
    }

    [Fact]
    public async Task ThePlayerWhoStartedTheGameIsListedInTheSocialRoster()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        var roster = await player.SendAndWaitForViewAsync("social.roster.show", null, "social_roster");

        // The raw JSON is searched for the local player's id under the player_id key.
        Assert.Contains($"\"player_id\":\"{Torlavan.Server.Hubs.GameHub.LocalPlayerId}\"", roster.GetRawText());
    }

    [Fact]
    public async Task TheSocialRosterListsOnlyThePlayersConnectedThroughTheGameHub()
    {
        using var server = new ServerFixture("Multiplayer");
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        // Alice starts the game, but the roster must still list both connected players.
        await alice.SendAndWaitForViewAsync("p4x.game.quick_start", null, "system_view");

        var roster = await alice.SendAndWaitForViewAsync("social.roster.show", null, "social_roster");

        // Not the game loop's "server" nor the hot reload's local player: both are only mapped.
        var listed = System.Text.RegularExpressions.Regex.Matches(roster.GetRawText(), "\"player_id\":\"([^\"]*)\"")
            .Select(m => m.Groups[1].Value).Order(StringComparer.Ordinal);
        // An exact match on the two ordinal-sorted ids shows that no other player_id appears in
        // the roster.
        Assert.Equal(["Alice", "Bob"], listed);
    }
}
