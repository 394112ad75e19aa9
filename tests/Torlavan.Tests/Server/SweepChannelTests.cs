using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;

namespace Torlavan.Tests.Server;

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

        var query = await http.PostAsJsonAsync("api/external/v1/query/fleet.move", new { fleet = "Survey Squadron 1", body = "Mars" });

        // A move is a command: a query of it is refused as an unknown read verb, before it runs.
        Assert.Equal(HttpStatusCode.NotFound, query.StatusCode);
        Assert.Equal("unknown_verb", (await query.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }
}
