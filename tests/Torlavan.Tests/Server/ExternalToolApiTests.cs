/*
 * Exercises the external-tool HTTP surface. Each test first fetches a pairing token from
 * api/externaltools/pairing and then sends it as a Bearer header on calls under api/external/v1,
 * where query verbs are posted to query/ and command verbs to command/. The tests cover a token
 * that stops working once its pairing is deleted, a game loaded at boot with no game client
 * joined, and the CORS preflight before the external hub's negotiate call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;

namespace Torlavan.Tests.Server;

/// <summary>
/// ServerFixture changes the process's current directory and environment variables, so these tests
/// share a collection and run one at a time.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ExternalToolApiTests
{
    [Fact]
    public async Task APairedToolReadsTheGameUntilItsPairingIsRevoked()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        using var http = server.CreateClient();

        var pairing = await http.GetFromJsonAsync<JsonElement>("api/externaltools/pairing");
        // The pairing request itself carries no token; every later request from this client sends
        // it.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.GetProperty("token").GetString());

        var capabilities = await http.GetFromJsonAsync<JsonElement>("api/external/v1/capabilities");
        // The verb is checked as advertised before the test calls it.
        Assert.Contains(capabilities.GetProperty("verbs").EnumerateArray(), v => v.GetString() == "systems.query");
        var query = await http.PostAsJsonAsync("api/external/v1/query/systems.query", new { });
        // The response body is the failure message, so a refused query shows the server's reason.
        Assert.True(query.IsSuccessStatusCode, await query.Content.ReadAsStringAsync());
        var systems = (await query.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        // The tool sees the same systems as a Stagecraft caller.
        var staged = (await server.StageAsync("systems.query", new { })).GetProperty("data");
        Assert.True(systems.GetArrayLength() > 1);
        // Only the counts are compared, not the systems' contents.
        Assert.Equal(staged.GetArrayLength(), systems.GetArrayLength());
        // With a valid token, an unknown verb name gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("api/external/v1/query/no.such_verb", new { })).StatusCode);

        // The old token stays in the client's header, so the 401 below shows the revoked token
        // being refused rather than a missing one.
        await http.DeleteAsync("api/externaltools/pairing");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/external/v1/capabilities")).StatusCode);
    }

    [Fact]
    public async Task APairedToolsQueryIsAnsweredInAGameLoadedAtBootBeforeAnyGameClientJoined()
    {
        byte[] save;
        // Disposing the first fixture deletes its working folder, so the save's bytes are read
        // into memory inside this block.
        using (var first = new ServerFixture())
        {
            await using var player = await first.QuickStartAsync();
            await player.ConsoleAsync(first, "save external");
            save = File.ReadAllBytes(Path.Combine(first.DataDirectory, "Saves", "external.json"));
        }

        // A new server (no profile yet) boots with --load-save=external; no game client joins it.
        using var server = new ServerFixture();
        // The fixture points TORLAVAN_SAVE_DIR at DataDirectory/Saves, so the copied save sits
        // where the server looks for saves.
        Directory.CreateDirectory(Path.Combine(server.DataDirectory, "Saves"));
        File.WriteAllBytes(Path.Combine(server.DataDirectory, "Saves", "external.json"), save);
        // WithWebHostBuilder returns a derived factory that carries the load-save setting;
        // requests must go through it, not through the plain fixture.
        using var booted = server.WithWebHostBuilder(builder => builder.UseSetting("load-save", "external"));
        using var http = booted.CreateClient();

        var pairing = await http.GetFromJsonAsync<JsonElement>("api/externaltools/pairing");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.GetProperty("token").GetString());
        // No quick start happens here, so any game the query sees comes from the loaded save.
        var query = await http.PostAsJsonAsync("api/external/v1/query/systems.query", new { });

        var body = await query.Content.ReadFromJsonAsync<JsonElement>();
        // The body is read even when the status fails, and its "ok" flag is asserted with the body
        // as the message.
        Assert.True(body.GetProperty("ok").GetBoolean(), body.ToString());
        Assert.True(body.GetProperty("data").GetArrayLength() > 1);
    }

    [Fact]
    public async Task ABrowserToolFromAnotherOriginMayNegotiateWithTheExternalToolHub()
    {
        using var server = new ServerFixture();
        using var http = server.CreateClient();

        // The browser's preflight before the hub's negotiate, as before each REST call.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "hubs/external/negotiate?negotiateVersion=1");
        preflight.Headers.Add("Origin", "http://localhost:3000");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        // The preflight announces an authorization header because a browser tool sends its Bearer
        // token on the real request.
        preflight.Headers.Add("Access-Control-Request-Headers", "authorization,content-type");
        var response = await http.SendAsync(preflight);

        Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
        // The allowed origin must be a single wildcard value, not an echo of the requesting
        // origin.
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task TheIdsResearchSetAndProductionQueueAnswerAreTheNumbersTheGameHolds()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        using var http = server.CreateClient();
        var pairing = await http.GetFromJsonAsync<JsonElement>("api/externaltools/pairing");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.GetProperty("token").GetString());

        // Commands are posted to command/ rather than query/, with their arguments as JSON
        // properties.
        var research = await (await http.PostAsJsonAsync("api/external/v1/command/research.set", new { tech = "Alpha Shields" })).Content.ReadFromJsonAsync<JsonElement>();
        var queued = await (await http.PostAsJsonAsync("api/external/v1/command/production.queue", new { colony = "Earth", template = "p4x:construction.mine" })).Content.ReadFromJsonAsync<JsonElement>();

        // As raceId and colonyId beside them, the new project's and queue item's ids are plain numbers.
        var projectId = research.GetProperty("data").GetProperty("projectId");
        // A string holding digits would fail here; the id must be a JSON number.
        Assert.Equal(JsonValueKind.Number, projectId.ValueKind);
        var projects = (await server.StageAsync("inspect_research", new { race = "Humans" })).GetProperty("data").GetProperty("projects");
        // The same id has to appear among the Humans' research projects reported through
        // Stagecraft.
        Assert.Contains(projects.EnumerateArray(), p => p.GetProperty("entityId").GetInt64() == projectId.GetInt64());
        // Only the queue item's JSON kind is checked, not its value.
        Assert.Equal(JsonValueKind.Number, queued.GetProperty("data").GetProperty("queueItem").ValueKind);
    }
}
